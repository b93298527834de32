namespace Priderel.Core;

/// <summary>
/// The zoom sheet's own strings, in Estonian, for the processes without a language of their
/// own (JustVideo.app, which has no engine to ask) — the Texts pattern.
/// </summary>
public static class ZoomTexts
{
    // The menu item, and the sheet the library opens for a video it has not edited yet.
    public const string Menu = "Lisa suumid…";
    /// <summary>
    /// `%@` is filled in by the caller in order. Translations must keep the same number of
    /// placeholders.
    /// </summary>
    public const string Title = "Lisa suumid: %@";
    public const string Loading = "Loen logi…";
    public const string Density = "Suume";
    public const string Regenerate = "Loo uuesti";
    public const string RemoveAll = "Eemalda kõik suumid";
    public const string SharpLine = "Selle salvestuse terav piir on %@.";
    public const string SofterLine = "Suurem suum teeb teksti suuremaks, aga pehmemaks.";
    public const string FourK =
        "Parima suumi jaoks salvesta „Kuni 4K“. Nii saab salvestada ka HD-ekraanilt. Vali vähemalt 1080p.";
    public const string Info = "Lisainfo";
    // The segments line when a recording gave no zoom places; „Palju“ is the densest setting.
    public const string Empty = "Suumikohti ei leitud. Proovi valikut „Palju“.";
    public const string Block = "Suum %@";
    public const string Seek = "Näita eelvaates";
    public const string Times = "Muuda suumi algust ja lõppu";
    public const string Softer = "pehmem";
    public const string Delete = "Kustuta suum";
    public const string TimeTitle = "Suumi aeg";
    public const string Start = "Algus";
    public const string End = "Lõpp";
    /// <summary>
    /// The placeholder is a number of seconds, with the unit in the text.
    /// </summary>
    public const string Length = "Pikkus %@ s";
    /// <summary>
    /// `%%` prints one percent sign after the number.
    /// </summary>
    public const string Percent = "%@ %%";
    // Export, progress and results.
    public const string Cancel = "Katkesta";
    public const string Done = "Valmis: %@";
    public const string Play = "Esita";
    public const string Reveal = "Näita Exploreris";
    public const string Close = "Sulge";
    public const string Cancelled = "Eksport katkestatud. Originaal jäi puutumata.";
    public const string NewFile = "Uus fail: „%@“. Originaal jääb alles.";
    public const string Export = "Ekspordi";
    // Why a file cannot be zoomed, as passive sentences (the toolbar's convention —
    // never "cannot open" commands).
    public const string AlreadyZoomed =
        "See fail on juba suumitud. Ava originaal ja lisa suumid sellele.";
    public const string CannotOpen = "Seda faili ei õnnestunud avada.";
    public const string NoLog = "Selle faili kohta pole tegevuste logi, nii et suumikohti ei saa leida.";
    public const string BadLog = "Selle faili tegevuste logi ei saa lugeda.";
    public const string OlderRecording = "Vanem salvestus: suumide ajastus võib olla veidi nihkes.";
    public const string Resized = "Aken muutis salvestamise ajal suurust. Klikkidele, mis tehti teises suuruses, suume ei loodud.";
    // Ahead of exporting, when the drive holds less than the export needs. Written out rather than
    // left to fail in the middle of writing, which deletes the half file but still wastes the
    // wait. Leaving it costs a minute, not the render.
    public const string DiskShort =
        "Kettal on vaba %@, eksport vajab umbes %@. Vabasta ruumi ja proovi uuesti.";
    // A render that failed for any other reason, with the engine's own reason.
    // The original is untouched either way.
    public const string Failed = "Eksport ebaõnnestus (%@). Originaal jäi puutumata.";
    /// <summary>
    /// The keys ZoomEditing returns are repeated here as literals, so a wording changed there has
    /// to be changed here too, or All stops holding it.
    /// </summary>
    public static readonly string[] All = [
        Menu, Title, Loading, Density, Regenerate, RemoveAll, SharpLine, SofterLine,
        FourK, Info, Empty, Block,
        Seek, Times, Softer, Delete, TimeTitle, Start, End, Length, Percent,
        Cancel, Done, Play, Reveal, Close, Cancelled, NewFile, Export,
        AlreadyZoomed, CannotOpen, NoLog, BadLog, OlderRecording, Resized,
        DiskShort, Failed,
        // The zoomed files' suffix and the density choices
        ZoomNames.SuffixKey, "Vähe", "Keskmine", "Palju",
        // The export's time line (ZoomEditing.EtaText and RemainingText)
        "Lõpetan faili…", "Teen faili väiksemaks…", "Arvutan, kui kaua läheb…",
        "Teen faili väiksemaks, jäänud %@", "Jäänud %@", "umbes %@ s", "umbes %@ min",
    ];
}
