using System.Windows;
using Priderel.Core;
using Priderel.Windows.Localization;

namespace Priderel.Windows.Ui;

/// <summary>Asked when the markup editor closes with marks not yet saved.</summary>
public static class MarkupAskDialog
{
    /// <summary>None: the question went away without an answer (Tühista, Esc or ✕).</summary>
    public enum Answer { None, Done, DontSave }

    public static Answer Ask(Window owner) =>
        QuitDialog.Choose(owner, Strings.L(MarkupTexts.AskTitle), Strings.L(MarkupTexts.AskBody),
            Strings.L(MarkupTexts.Done), Strings.L(MarkupTexts.DontSave), Strings.L(MarkupTexts.Cancel)) switch
        {
            0 => Answer.Done,
            1 => Answer.DontSave,
            _ => Answer.None,
        };
}
