using System.Windows;
using Priderel.Core;

namespace Priderel.Windows.Ui;

public partial class MainWindow : Window, IScheduleHost
{
    /// <summary>The last chosen screen or window, set aside while a schedule for
    /// another window runs and put back afterwards.</summary>
    sealed record SavedChoices(int Mode, nint Window, bool SystemAudio, bool AppOnly);

    /// <summary>One entry of a pick list: shown by its text, and what picking it does.</summary>
    sealed record Choice(string Text, Action Do)
    {
        /// <summary>
        /// Pick lists without a template show ToString; without this, the record's generated form
        /// with both members would appear.
        /// </summary>
        public override string ToString() => Text;
    }
}
