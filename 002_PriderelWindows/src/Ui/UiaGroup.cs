using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace Priderel.Windows.Ui;

/// <summary>
/// A holder that screen readers and UI tests see as one group, with the name, id and status set on
/// it: a plain Decorator has no automation element of its own.
/// </summary>
public sealed class UiaGroup : Decorator
{
    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    sealed class Peer(UiaGroup owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;

        protected override string GetClassNameCore() => nameof(UiaGroup);
    }
}
