using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Priderel.Windows.Ui;

/// <summary>A container that UI Automation shows as one group, with the name and id set on it.</summary>
public sealed class UiaGroup : Decorator
{
    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    private sealed class Peer(UiaGroup owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;

        protected override string GetClassNameCore() => nameof(UiaGroup);
    }
}
