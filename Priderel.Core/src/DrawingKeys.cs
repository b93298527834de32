namespace Priderel.Core;

/// <summary>Mida klahvivajutus joonistamise ajal teeb.</summary>
public enum DrawingKey { Pass, CancelText, ClearAndLeave, Undo }

/// <summary>
/// Joonistamise ajal vajutatud klahvi otsus ilma aknata, nii et iga haru
/// on eraldi kontrollitav.
///
/// Esc katkestab teksti kirjutamise või, kui teksti ei kirjutata, kustutab
/// joonised ja lõpetab joonistamise. Ctrl+Z võtab viimase joonise tagasi.
/// </summary>
public static class DrawingKeys
{
    public static DrawingKey Decide(int vk, bool ctrl, bool editingText)
    {
        // While text is being edited, Esc only cancels the text and the drawings stay.
        if (vk == KeyCaption.VkEscape) return editingText
            ? DrawingKey.CancelText
            : DrawingKey.ClearAndLeave;
        // During text editing Ctrl+Z gives Pass, so no mark is removed mid-edit.
        if (ctrl && vk == MarkupKeys.VkZ && !editingText) return DrawingKey.Undo;
        return DrawingKey.Pass;
    }
}
