/*
 * Builds the main window's whole interface in code. Every control is a field created when the
 * window is constructed. InitializeComponent attaches the handlers to those fields and then calls
 * PlaceControls, which sets the properties that markup would set and nests the controls into
 * panels through Put. Put gives each child the same spacing and, inside a Grid, a column of its
 * own. The header, notes, ready, live, saving and done panels and the error lines all stack in one
 * column inside a scroll viewer, and a few parts start collapsed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Priderel.Core;
using Priderel.Windows.Localization;

namespace Priderel.Windows.Ui;

public partial class MainWindow : Window, IScheduleHost
{
    // Header
    internal Button ThemeButton = new();
    internal ToggleButton PinButton = new();

    // Rescue note
    internal Border RescueBox = new();
    internal TextBlock RescueBusy = new();
    internal ItemsControl RescueLines = new();
    internal Button RescueClose = new();

    // Schedule note
    internal Border ScheduleNoteBox = new();
    internal TextBlock ScheduleNoteText = new();
    internal Button ScheduleNoteClose = new();

    // Running picture series
    internal StackPanel SeriesPanel = new();
    internal TextBlock SeriesTitle = new();
    internal TextBlock SeriesStatus = new();
    internal TextBlock SeriesFolderLine = new();
    internal Button StopSeriesButton = new();
    internal Button SeriesOpenButton = new();

    // Ready panel: sources
    internal StackPanel ReadyPanel = new();
    internal ComboBox ModeBox = new();
    internal TextBlock ModeLine = new();
    internal ComboBox MonitorBox = new();
    internal ComboBox WindowBox = new();
    internal Grid AreaRow = new();
    internal Button AreaButton = new();
    internal TextBlock AreaLabel = new();
    internal CheckBox MicBox = new();
    internal ComboBox MicDeviceBox = new();
    internal ProgressBar MicLevelBar = new();
    internal TextBlock MicWhyLine = new();
    internal CheckBox SystemBox = new();
    internal CheckBox AppOnlyBox = new();
    internal StackPanel AppsRow = new();
    internal Button AppsButton = new();
    internal TextBlock AppsWhy = new();

    // Camera
    internal TextBlock CameraLabel = new();
    internal ComboBox CameraBox = new();
    internal WrapPanel BubbleRow = new();
    internal TextBlock BubbleShapeLabel = new();
    internal ComboBox BubbleShapeBox = new();
    internal TextBlock BubbleSizeLabel = new();
    internal ComboBox BubbleSizeBox = new();
    internal CheckBox BubbleMirrorBox = new();
    internal TextBlock CameraWhyLine = new();
    internal CheckBox CameraFileBox = new();
    internal CheckBox CameraMicBox = new();

    // Takes
    internal StackPanel TakeSection = new();
    internal TextBlock TakeFileOneLine = new();
    internal StackPanel TakeCardsHost = new();
    internal TextBlock TakeCameraLine = new();
    internal Button AddTakeButton = new();
    internal TextBlock TakeNotices = new();
    internal TextBlock TakeSummary = new();

    // Video options
    internal Expander VideoExpander = new();
    internal ToggleButton VideoLongButton = new();
    internal TextBlock VideoResLabel = new();
    internal TextBlock VideoResValue = new();
    internal WrapPanel VideoResPills = new();
    internal TextBlock VideoQualityLabel = new();
    internal TextBlock VideoQualityValue = new();
    internal WrapPanel VideoQualityRow1 = new();
    internal WrapPanel VideoQualityRow2 = new();
    internal TextBlock VideoFpsLabel = new();
    internal TextBlock VideoFpsValue = new();
    internal WrapPanel VideoFpsPills = new();
    internal TextBlock VideoCodecLabel = new();
    internal TextBlock VideoCodecValue = new();
    internal WrapPanel VideoCodecPills = new();
    internal TextBlock VideoCodecNote = new();
    internal CheckBox VideoCursorBox = new();
    internal TextBlock VideoSizeLine = new();

    // Record countdown
    internal WrapPanel RecordCountdownRow = new();
    internal TextBlock RecordCountdownLabel = new();
    /// <summary>
    /// The three countdown pills share one radio group and one handler, OnRecordCountdownPill. The
    /// Tag that PlaceControls gives each, "0", "3" or "5", is what tells them apart.
    /// </summary>
    internal RadioButton RecCount0 = new();
    internal RadioButton RecCount3 = new();
    internal RadioButton RecCount5 = new();
    /// <summary>
    /// Like PictureNameHost, this is placed empty by PlaceControls; nothing here gives it content.
    /// </summary>
    internal ContentControl VideoNameHost = new();
    internal TextBlock DiskWarningLine = new();

    // App sound
    internal StackPanel AppSoundBox = new();
    internal TextBlock AppSoundText = new();
    internal Button AppSoundAll = new();
    internal Button AppSoundKeep = new();

    // Record
    internal Button RecordButton = new();
    internal TextBlock RecordHint = new();
    internal TextBlock ProtectedLine = new();

    // Picture
    internal TextBlock PictureHeader = new();
    internal ContentControl PictureNameHost = new();
    internal Grid PictureFormatRow = new();
    internal TextBlock PictureFormatLabel = new();
    internal TextBlock PictureFormatHint = new();
    internal RadioButton FormatPng = new();
    internal RadioButton FormatJpg = new();
    internal TextBlock TimerLabel = new();
    internal WrapPanel DelayPills = new();
    /// <summary>
    /// All five delay pills go to OnDelayPill. DelayCustom's Tag is "custom" rather than a number,
    /// so that handler receives one Tag that is not numeric.
    /// </summary>
    internal RadioButton Delay0 = new();
    internal RadioButton Delay3 = new();
    internal RadioButton Delay5 = new();
    internal RadioButton Delay10 = new();
    internal RadioButton DelayCustom = new();
    internal WrapPanel CustomDelayRow = new();
    internal TextBlock CustomDelayBefore = new();
    internal TextBox CustomDelayBox = new();
    /// <summary>
    /// Both step buttons go to OnCustomDelayStep. Their Tags, "-1" and "1", are the only thing that
    /// distinguishes them.
    /// </summary>
    internal Button CustomDelayDown = new();
    internal Button CustomDelayUp = new();
    internal TextBlock CustomDelayAfter = new();
    internal TextBlock DelayHint = new();
    internal Grid PictureMarkupRow = new();
    internal TextBlock MarkupLabel = new();
    internal CheckBox MarkupBox = new();
    internal TextBlock ShutterLabel = new();
    internal CheckBox ShutterBox = new();

    // Picture series
    internal CheckBox SeriesBox = new();
    internal StackPanel SeriesOptions = new();
    internal TextBlock SeriesEveryLabel = new();
    internal TextBox SeriesIntervalBox = new();
    internal TextBlock SeriesSecondsLabel = new();
    /// <summary>
    /// The four quick buttons share OnSeriesQuick and differ only by their Tags: "5", "10", "30"
    /// and "60".
    /// </summary>
    internal Button SeriesQuick5 = new();
    internal Button SeriesQuick10 = new();
    internal Button SeriesQuick30 = new();
    internal Button SeriesQuick60 = new();
    internal TextBlock SeriesEndLabel = new();
    internal ComboBox SeriesStopBox = new();
    internal TextBox SeriesLimitBox = new();
    internal TextBlock SeriesLimitUnit = new();
    internal CheckBox KeepAwakeBox = new();
    internal TextBlock SeriesSentence = new();
    internal Button ShotButton = new();
    internal Button StartSeriesButton = new();
    internal StackPanel CountdownRow = new();
    internal TextBlock CountdownText = new();
    internal Button CountdownCancel = new();
    internal TextBlock PictureResult = new();
    internal Button PictureOpenFolder = new();

    // Auto stop
    internal Expander AutoStopExpander = new();
    internal TextBlock AutoStopHint = new();
    internal WrapPanel AutoStopPills = new();
    internal WrapPanel AutoStopCustomRow = new();
    internal TextBox AutoStopHoursBox = new();
    internal TextBlock AutoStopHoursUnit = new();
    internal TextBox AutoStopMinutesBox = new();
    internal TextBlock AutoStopMinutesUnit = new();
    internal Button AutoStopSetButton = new();
    internal TextBlock AutoStopProblemText = new();

    // Overlay tools
    internal Expander OverlayExpander = new();
    internal CheckBox ShowClicksBox = new();
    internal TextBlock ShowClicksWhy = new();
    internal CheckBox ShowKeysBox = new();
    internal TextBlock ShowKeysWhy = new();
    internal CheckBox DrawingBarBox = new();
    internal TextBlock DrawingBarWhy = new();
    internal TextBlock OverlayModeWarning = new();

    // Schedule
    internal Expander ScheduleExpander = new();
    internal StackPanel ScheduleForm = new();
    internal TextBlock ScheduleTimeLabel = new();
    internal TextBox ScheduleTimeBox = new();
    internal ComboBox ScheduleDayBox = new();
    internal CheckBox ScheduleEndBox = new();
    internal TextBox ScheduleEndTimeBox = new();
    internal TextBlock ScheduleLinkLabel = new();
    internal TextBox ScheduleLinkBox = new();
    internal Button ScheduleFileButton = new();
    internal StackPanel ScheduleLinkOptions = new();
    internal TextBlock ScheduleLeadLabel = new();
    internal ComboBox ScheduleLeadBox = new();
    internal CheckBox ScheduleWindowBox = new();
    internal TextBlock ScheduleWindowHint = new();
    internal TextBlock SchedulePreflight = new();
    internal Button ScheduleButton = new();
    internal StackPanel ScheduleArmed = new();
    internal TextBlock ScheduleArmedText = new();
    internal TextBlock ScheduleArmedEnd = new();
    internal TextBlock ScheduleArmedMore = new();
    internal Button CancelScheduleButton = new();

    // Library
    internal Button LibraryButton = new();
    /// <summary>
    /// Starts collapsed, so the library content parked inside it takes no room at the bottom of the
    /// ready panel.
    /// </summary>
    internal ContentControl LibraryParking = new();
    internal StackPanel LibraryContent = new();
    internal TextBlock LibraryFolderLine = new();
    internal TextBlock LibraryNotice = new();
    internal TextBlock LibraryEmpty = new();
    internal Button LibraryTrashSelected = new();
    internal StackPanel LibraryRows = new();
    internal Button LibraryMoreButton = new();
    internal Button LibraryRefreshButton = new();
    internal Button LibraryFolderButton = new();
    internal Button SettingsButton = new();

    // Live panel
    internal StackPanel LivePanel = new();
    internal TextBlock LiveStatus = new();
    internal TextBlock DurationLabel = new();
    internal TextBlock DurationValue = new();
    internal LevelWaveform LevelWave = new();
    internal Grid LiveLevels = new();
    internal TextBlock LiveMicLabel = new();
    internal TextBlock LiveMicText = new();
    internal ProgressBar LiveMicBar = new();
    internal TextBlock LiveSystemLabel = new();
    internal TextBlock LiveSystemText = new();
    internal ProgressBar LiveSystemBar = new();
    internal TextBlock LiveSoundWarning = new();
    internal TextBlock LiveMicBack = new();
    internal TextBlock AutoStopLiveLabel = new();
    internal TextBlock AutoStopLiveValue = new();
    internal Button EndTimeButton = new();
    internal Border EndTimeBox = new();
    internal TextBlock EndTimeHeader = new();
    internal WrapPanel EndTimePresets = new();
    internal TextBlock EndTimeClockLabel = new();
    internal ComboBox EndTimeHourBox = new();
    internal ComboBox EndTimeMinuteBox = new();
    internal Button EndTimeApply = new();
    internal TextBlock EndTimeHint = new();
    internal Button EndTimeClear = new();
    internal TextBlock LiveDiskLine = new();
    internal TextBlock LiveCameraLine = new();
    internal TextBlock LiveTakeLines = new();
    internal WrapPanel LiveToolChips = new();
    /// <summary>
    /// These chips go to their own handler, OnOverlayChip, not to OnOverlayTool, which the three
    /// overlay check boxes use.
    /// </summary>
    internal ToggleButton ChipClicks = new();
    internal ToggleButton ChipKeys = new();
    internal ToggleButton ChipBar = new();
    internal Button PauseButton = new();
    internal Button StopButton = new();
    internal TextBlock PausedLine = new();

    // Saving
    internal StackPanel SavingPanel = new();
    internal TextBlock SavingText = new();

    // Done panel
    internal StackPanel DonePanel = new();
    internal TextBlock DoneTitle = new();
    internal TextBlock DoneStopReason = new();
    internal TextBlock DoneFile = new();
    internal TextBlock DoneCameraFile = new();
    internal TextBlock DoneTracksFile = new();
    internal TextBlock DoneTakeFiles = new();
    internal TextBlock DoneNotes = new();
    internal Button DoneAllApps = new();
    internal TextBlock DoneDuration = new();
    internal Button OpenButton = new();
    internal Button ShareButton = new();
    internal Button RevealButton = new();
    internal Button NewButton = new();
    internal Button DoneLibraryLink = new();

    // Errors and repair
    internal TextBlock ErrorLine = new();
    internal WrapPanel RepairButtons = new();
    internal Button RepairNowButton = new();
    internal Button RepairLaterButton = new();

    /// <summary>
    /// Attaches every handler before PlaceControls runs, so events raised while the tree is built
    /// already reach them. Check boxes and toggle buttons send both Checked and Unchecked to one
    /// handler, so it runs on either change. Radio pills hook only Checked, because one pill in a
    /// group is unchecked only when another is checked. The window's PreviewKeyDown sees each key
    /// before the focused control does. The custom delay box uses PreviewKeyDown so the arrow
    /// handler gets keys before the text box moves its caret with them. Its value and the series
    /// fields commit on Enter handling as well as on losing keyboard focus.
    /// </summary>
    private void InitializeComponent() {
        PreviewKeyDown += OnWindowKey;

        ThemeButton.Click += OnThemeButton;
        RescueClose.Click += OnCloseRescue;
        ScheduleNoteClose.Click += OnDismissScheduleNote;
        StopSeriesButton.Click += OnStopSeries;
        SeriesOpenButton.Click += OnOpenSeriesFolder;

        ModeBox.SelectionChanged += OnModeChanged;
        MonitorBox.SelectionChanged += OnMonitorChanged;
        WindowBox.SelectionChanged += OnWindowChanged;
        WindowBox.DropDownOpened += OnWindowListOpened;
        AreaButton.Click += OnPickArea;
        MicDeviceBox.SelectionChanged += OnMicDeviceChanged;

        CameraBox.SelectionChanged += OnCameraChanged;
        BubbleShapeBox.SelectionChanged += OnBubbleLookChanged;
        BubbleSizeBox.SelectionChanged += OnBubbleLookChanged;
        BubbleMirrorBox.Checked += OnBubbleLookChanged;
        BubbleMirrorBox.Unchecked += OnBubbleLookChanged;
        CameraFileBox.Checked += OnCameraFileChanged;
        CameraFileBox.Unchecked += OnCameraFileChanged;
        CameraMicBox.Checked += OnCameraMicChanged;
        CameraMicBox.Unchecked += OnCameraMicChanged;

        AddTakeButton.Click += OnAddTake;

        VideoExpander.Expanded += OnVideoExpanded;
        VideoLongButton.Checked += OnVideoLong;
        VideoLongButton.Unchecked += OnVideoLong;
        VideoCursorBox.Checked += OnVideoCursor;
        VideoCursorBox.Unchecked += OnVideoCursor;

        RecCount0.Checked += OnRecordCountdownPill;
        RecCount3.Checked += OnRecordCountdownPill;
        RecCount5.Checked += OnRecordCountdownPill;

        AppSoundAll.Click += OnAppSoundAll;
        AppSoundKeep.Click += OnAppSoundKeep;
        RecordButton.Click += OnRecord;

        FormatPng.Checked += OnPictureFormat;
        FormatJpg.Checked += OnPictureFormat;
        Delay0.Checked += OnDelayPill;
        Delay3.Checked += OnDelayPill;
        Delay5.Checked += OnDelayPill;
        Delay10.Checked += OnDelayPill;
        DelayCustom.Checked += OnDelayPill;
        CustomDelayBox.KeyDown += OnCustomDelayKey;
        CustomDelayBox.PreviewKeyDown += OnCustomDelayArrow;
        CustomDelayBox.LostKeyboardFocus += OnCustomDelayCommit;
        CustomDelayDown.Click += OnCustomDelayStep;
        CustomDelayUp.Click += OnCustomDelayStep;
        MarkupBox.Checked += OnMarkupToggle;
        MarkupBox.Unchecked += OnMarkupToggle;
        ShutterBox.Checked += OnShutterToggle;
        ShutterBox.Unchecked += OnShutterToggle;

        SeriesBox.Checked += OnSeriesToggle;
        SeriesBox.Unchecked += OnSeriesToggle;
        SeriesIntervalBox.KeyDown += OnSeriesFieldKey;
        SeriesIntervalBox.LostKeyboardFocus += OnSeriesFieldCommit;
        SeriesQuick5.Click += OnSeriesQuick;
        SeriesQuick10.Click += OnSeriesQuick;
        SeriesQuick30.Click += OnSeriesQuick;
        SeriesQuick60.Click += OnSeriesQuick;
        SeriesStopBox.SelectionChanged += OnSeriesStopChanged;
        SeriesLimitBox.KeyDown += OnSeriesFieldKey;
        SeriesLimitBox.LostKeyboardFocus += OnSeriesFieldCommit;
        KeepAwakeBox.Checked += OnSeriesFieldChanged;
        KeepAwakeBox.Unchecked += OnSeriesFieldChanged;
        ShotButton.Click += OnShot;
        StartSeriesButton.Click += OnStartSeries;
        CountdownCancel.Click += OnCancelCountdown;
        PictureOpenFolder.Click += OnOpenPictureFolder;

        AutoStopHoursBox.KeyDown += OnAutoStopFieldKey;
        AutoStopMinutesBox.KeyDown += OnAutoStopFieldKey;
        AutoStopSetButton.Click += OnAutoStopSet;

        ShowClicksBox.Checked += OnOverlayTool;
        ShowClicksBox.Unchecked += OnOverlayTool;
        ShowKeysBox.Checked += OnOverlayTool;
        ShowKeysBox.Unchecked += OnOverlayTool;
        DrawingBarBox.Checked += OnOverlayTool;
        DrawingBarBox.Unchecked += OnOverlayTool;

        ScheduleTimeBox.LostFocus += OnScheduleTimeLostFocus;
        ScheduleEndBox.Checked += OnScheduleEndToggled;
        ScheduleEndBox.Unchecked += OnScheduleEndToggled;
        ScheduleLinkBox.TextChanged += OnScheduleLinkChanged;
        ScheduleFileButton.Click += OnScheduleChooseFile;
        ScheduleButton.Click += OnSchedule;
        CancelScheduleButton.Click += OnCancelSchedule;

        LibraryButton.Click += OnOpenLibrary;
        LibraryTrashSelected.Click += OnLibraryTrashSelected;
        LibraryMoreButton.Click += OnLibraryMore;
        LibraryRefreshButton.Click += OnLibraryRefresh;
        LibraryFolderButton.Click += OnLibraryFolder;
        SettingsButton.Click += OnOpenSettings;

        EndTimeButton.Click += OnEndTimeButton;
        EndTimeApply.Click += OnEndTimeApply;
        EndTimeClear.Click += OnEndTimeClear;
        ChipClicks.Checked += OnOverlayChip;
        ChipClicks.Unchecked += OnOverlayChip;
        ChipKeys.Checked += OnOverlayChip;
        ChipKeys.Unchecked += OnOverlayChip;
        ChipBar.Checked += OnOverlayChip;
        ChipBar.Unchecked += OnOverlayChip;
        PauseButton.Click += OnPauseResume;
        StopButton.Click += OnStop;

        DoneAllApps.Click += OnDoneAllApps;
        OpenButton.Click += OnOpen;
        ShareButton.Click += OnShareDone;
        RevealButton.Click += OnReveal;
        NewButton.Click += OnNew;
        DoneLibraryLink.Click += OnDoneLibrary;

        RepairNowButton.Click += OnRepairNow;
        RepairLaterButton.Click += OnRepairLater;
        PlaceControls();
    }

    /// <summary>
    /// Puts the controls into the window in the order of the groups above, with what markup would
    /// set: the pills' groups and the Tag values their handlers parse, the texts no other piece
    /// sets, the parts hidden until used. Content is set last because it marks the window
    /// initialized, so changes raised while the tree is built still find IsInitialized false.
    /// </summary>
    private void PlaceControls()
    {
        // The ScrollViewer that becomes Content at the end lets the stacked panels grow taller
        // than this starting height.
        Width = 400;
        Height = 760;
        // SetResourceReference keeps a live link to the PanelBg resource, so the background
        // follows it if that resource is replaced later.
        SetResourceReference(BackgroundProperty, "PanelBg");
        // Radio buttons that share a GroupName uncheck one another wherever they sit in the tree.
        // Naming the groups keeps them apart, so checking the "3" record countdown pill leaves the
        // "3" delay pill alone. Each pill also takes the Pill style by resource reference.
        foreach (var (group, pills) in new[] { ("reccount", new[] { RecCount0, RecCount3, RecCount5 }), ("format", new[] { FormatPng, FormatJpg }),
            ("delay", new[] { Delay0, Delay3, Delay5, Delay10, DelayCustom }) })
            foreach (var pill in pills) { pill.GroupName = group; pill.SetResourceReference(StyleProperty, "Pill"); }
        (RecCount0.Tag, RecCount3.Tag, RecCount5.Tag, FormatPng.Tag, FormatJpg.Tag) = ("0", "3", "5", "png", "jpg");
        (Delay0.Tag, Delay3.Tag, Delay5.Tag, Delay10.Tag, DelayCustom.Tag) = ("0", "3", "5", "10", "custom");
        (SeriesQuick5.Tag, SeriesQuick10.Tag, SeriesQuick30.Tag, SeriesQuick60.Tag) = ("5", "10", "30", "60");
        (CustomDelayDown.Tag, CustomDelayUp.Tag, CustomDelayDown.Content, CustomDelayUp.Content) = ("-1", "1", "−", "+");
        // The constructor calls this before InitLanguage, so only texts that read the same in every
        // language are set here; the icon buttons get their names from code.
        foreach (var seconds in new ContentControl[] { RecCount3, RecCount5, Delay3, Delay5, Delay10, SeriesQuick5, SeriesQuick10, SeriesQuick30, SeriesQuick60 })
            seconds.Content = Strings.Lf("%@ s", seconds.Tag);
        (FormatPng.Content, FormatJpg.Content, ShareButton.Content) = ("PNG", "JPG", "\uE72D");
        // A comma-separated FontFamily is a fallback list: the second icon font is used where the
        // first is missing. The glyph set as ShareButton's content just above relies on it.
        foreach (var icon in new Control[] { ThemeButton, PinButton, ShareButton }) icon.FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        // SetBar gives the level as a fraction of 1.
        foreach (var bar in new[] { MicLevelBar, LiveMicBar, LiveSystemBar }) { bar.Maximum = 1; bar.Height = 6; }
        // Gives the short number and time boxes a usable width while they are empty; in a wrap
        // panel a TextBox otherwise sizes to its text.
        foreach (var field in new[] { CustomDelayBox, SeriesIntervalBox, SeriesLimitBox, AutoStopHoursBox, AutoStopMinutesBox, ScheduleTimeBox, ScheduleEndTimeBox }) field.MinWidth = 44;
        // Collapsed elements take no space in their panels until other code makes them visible.
        foreach (var hidden in new UIElement[] { CountdownRow, EndTimeBox, PictureResult, PictureOpenFolder, AutoStopProblemText, ErrorLine, RepairButtons, LibraryParking })
            hidden.Visibility = Visibility.Collapsed;

        // A Border takes a single Child, so each note's parts go into a StackPanel first. Put
        // returns that panel, which lets these calls nest.
        RescueBox.Child = Put(new StackPanel(), RescueBusy, RescueLines, RescueClose);
        ScheduleNoteBox.Child = Put(new StackPanel(), ScheduleNoteText, ScheduleNoteClose);
        // The two series buttons sit side by side in a nested WrapPanel. Because that WrapPanel is
        // itself a child here, Put gives it the same margin as the texts.
        Put(SeriesPanel, SeriesTitle, SeriesStatus, SeriesFolderLine, Put(new WrapPanel(), StopSeriesButton, SeriesOpenButton));

        // In this Grid, AreaButton gets column 0 at Auto width, and AreaLabel, as the last child,
        // gets star column 1 with the rest of the width.
        Put(AreaRow, AreaButton, AreaLabel);
        Put(AppsRow, AppsButton, AppsWhy);
        Put(BubbleRow, BubbleShapeLabel, BubbleShapeBox, BubbleSizeLabel, BubbleSizeBox, BubbleMirrorBox);
        Put(TakeSection, TakeFileOneLine, TakeCardsHost, TakeCameraLine, AddTakeButton, TakeNotices, TakeSummary);
        // An Expander shows one Content, so the video options are gathered into a StackPanel. The
        // resolution, quality, fps and codec pill panels go in empty here.
        VideoExpander.Content = Put(new StackPanel(), VideoLongButton, VideoResLabel, VideoResValue, VideoResPills, VideoQualityLabel, VideoQualityValue,
            VideoQualityRow1, VideoQualityRow2, VideoFpsLabel, VideoFpsValue, VideoFpsPills, VideoCodecLabel, VideoCodecValue, VideoCodecPills, VideoCodecNote,
            VideoCursorBox, VideoSizeLine);
        // As a WrapPanel, this row moves its label and pills onto another line when the narrow
        // window cannot fit them.
        Put(RecordCountdownRow, RecordCountdownLabel, RecCount0, RecCount3, RecCount5);
        Put(AppSoundBox, AppSoundText, Put(new WrapPanel(), AppSoundAll, AppSoundKeep));
        // Four children make four Grid columns. The label, PNG and JPG take Auto widths, and
        // PictureFormatHint takes star column 3, where its wrapping has a bounded width; an Auto
        // column lets a TextBlock run its full length.
        Put(PictureFormatRow, PictureFormatLabel, FormatPng, FormatJpg, PictureFormatHint);
        Put(DelayPills, Delay0, Delay3, Delay5, Delay10, DelayCustom);
        Put(CustomDelayRow, CustomDelayBefore, CustomDelayBox, CustomDelayDown, CustomDelayUp, CustomDelayAfter);
        // MarkupLabel takes the Auto column, and MarkupBox, as the last child, takes the star
        // column.
        Put(PictureMarkupRow, MarkupLabel, MarkupBox);
        // Two inner WrapPanels keep each set together: the interval box with its unit and quick
        // buttons, and the end choice with its limit box and unit. Each set flows on its own line.
        Put(SeriesOptions, Put(new WrapPanel(), SeriesEveryLabel, SeriesIntervalBox, SeriesSecondsLabel, SeriesQuick5, SeriesQuick10, SeriesQuick30, SeriesQuick60),
            Put(new WrapPanel(), SeriesEndLabel, SeriesStopBox, SeriesLimitBox, SeriesLimitUnit), KeepAwakeBox, SeriesSentence);
        Put(CountdownRow, CountdownText, CountdownCancel);
        // AutoStopCustomRow is filled in place and nested straight into the expander's panel,
        // while AutoStopPills goes in empty.
        AutoStopExpander.Content = Put(new StackPanel(), AutoStopHint, AutoStopPills,
            Put(AutoStopCustomRow, AutoStopHoursBox, AutoStopHoursUnit, AutoStopMinutesBox, AutoStopMinutesUnit, AutoStopSetButton), AutoStopProblemText);
        OverlayExpander.Content = Put(new StackPanel(), ShowClicksBox, ShowClicksWhy, ShowKeysBox, ShowKeysWhy, DrawingBarBox, DrawingBarWhy, OverlayModeWarning);
        // ScheduleLinkOptions is filled in place, so the lead-time and window options form a
        // single element within the form.
        Put(ScheduleForm, ScheduleTimeLabel, Put(new WrapPanel(), ScheduleTimeBox, ScheduleDayBox), Put(new WrapPanel(), ScheduleEndBox, ScheduleEndTimeBox),
            ScheduleLinkLabel, ScheduleLinkBox, ScheduleFileButton, Put(ScheduleLinkOptions, ScheduleLeadLabel, ScheduleLeadBox, ScheduleWindowBox, ScheduleWindowHint),
            SchedulePreflight, ScheduleButton);
        Put(ScheduleArmed, ScheduleArmedText, ScheduleArmedEnd, ScheduleArmedMore, CancelScheduleButton);
        // Both the form and the armed view go into one expander, and neither is collapsed by this
        // method.
        ScheduleExpander.Content = Put(new StackPanel(), ScheduleForm, ScheduleArmed);
        // The library window borrows this content; it is parked here, out of sight, while no window has it.
        LibraryParking.Content = Put(LibraryContent, LibraryFolderLine, LibraryNotice, Put(new WrapPanel(), LibraryRefreshButton, LibraryFolderButton, LibraryTrashSelected),
            LibraryEmpty, LibraryRows, LibraryMoreButton);
        // A WPF element can have only one parent, so each row built above is added exactly once,
        // here, in top-to-bottom order, with LibraryParking last.
        Put(ReadyPanel, ModeBox, ModeLine, MonitorBox, WindowBox, AreaRow, MicBox, MicDeviceBox, MicLevelBar, MicWhyLine, SystemBox, AppOnlyBox, AppsRow,
            CameraLabel, CameraBox, BubbleRow, CameraWhyLine, CameraFileBox, CameraMicBox, TakeSection, VideoExpander, RecordCountdownRow, VideoNameHost,
            DiskWarningLine, AppSoundBox, RecordButton, RecordHint, ProtectedLine,
            PictureHeader, PictureNameHost, PictureFormatRow, TimerLabel, DelayPills, CustomDelayRow, DelayHint, PictureMarkupRow, Put(new WrapPanel(), ShutterLabel, ShutterBox),
            SeriesBox, SeriesOptions, Put(new WrapPanel(), ShotButton, StartSeriesButton), CountdownRow, PictureResult, PictureOpenFolder,
            AutoStopExpander, OverlayExpander, ScheduleExpander, Put(new WrapPanel(), LibraryButton, SettingsButton), LibraryParking);

        // EndTimeBox is a Border and was collapsed above, so the end-time editor sits hidden
        // inside the live panel. Its presets and hour and minute boxes go in empty.
        EndTimeBox.Child = Put(new StackPanel(), EndTimeHeader, EndTimePresets, Put(new WrapPanel(), EndTimeClockLabel, EndTimeHourBox, EndTimeMinuteBox, EndTimeApply),
            EndTimeHint, EndTimeClear);
        // LiveLevels gets a single star column for its one StackPanel. In each inner Grid the
        // label and text take Auto columns 0 and 1, and the bar takes star column 2, filling
        // whatever width the texts leave.
        Put(LiveLevels, Put(new StackPanel(), Put(new Grid(), LiveMicLabel, LiveMicText, LiveMicBar), Put(new Grid(), LiveSystemLabel, LiveSystemText, LiveSystemBar)));
        Put(LivePanel, LiveStatus, Put(new WrapPanel(), DurationLabel, DurationValue), LevelWave, LiveLevels, LiveSoundWarning, LiveMicBack,
            Put(new WrapPanel(), AutoStopLiveLabel, AutoStopLiveValue, EndTimeButton), EndTimeBox, LiveDiskLine, LiveCameraLine, LiveTakeLines,
            Put(LiveToolChips, ChipClicks, ChipKeys, ChipBar), Put(new WrapPanel(), PauseButton, StopButton), PausedLine);
        Put(SavingPanel, SavingText);
        // The open, share and reveal buttons share one WrapPanel row, and the new and library
        // buttons each get a line below it.
        Put(DonePanel, DoneTitle, DoneStopReason, DoneFile, DoneCameraFile, DoneTracksFile, DoneTakeFiles, DoneNotes, DoneAllApps, DoneDuration,
            Put(new WrapPanel(), OpenButton, ShareButton, RevealButton), NewButton, DoneLibraryLink);
        Put(RepairButtons, RepairNowButton, RepairLaterButton);

        // The outer StackPanel keeps its 12-unit margin because it is Put's panel, not a child;
        // only children have their margins replaced. The header WrapPanel keeps its right
        // alignment, since Put sets only the vertical one.
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = Put(new StackPanel { Margin = new Thickness(12) }, Put(new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right }, ThemeButton, PinButton),
                RescueBox, ScheduleNoteBox, SeriesPanel, ReadyPanel, LivePanel, SavingPanel, DonePanel, ErrorLine, RepairButtons)
        };
    }

    /// <summary>Adds the children in order, a little apart, texts wrapping; in a Grid each takes a column, the last one the rest of the width.</summary>
    static T Put<T>(T panel, params FrameworkElement[] children) where T : Panel
    {
        // With no children the loop does nothing, and the panel comes back unchanged.
        foreach (var child in children)
        {
            // This replaces any margin set before the call, nested panels included. Each child
            // ends up with 6 to its right and 4 below it.
            child.Margin = new Thickness(0, 0, 6, 4);
            child.VerticalAlignment = VerticalAlignment.Center;
            if (child is TextBlock text) text.TextWrapping = TextWrapping.Wrap;
            if (panel is Grid grid)
            {
                // The column index counts the columns already in the Grid, so a second Put on the
                // same Grid continues to the right. With three children, columns 0 and 1 are Auto
                // and column 2 is star; a single child gets one star column.
                Grid.SetColumn(child, grid.ColumnDefinitions.Count);
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = child == children[^1] ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            }
            // Grid.Column is an attached value read at layout, so setting it before the add works.
            // Adding an element that already has a parent throws, so each control can pass through
            // Put only once.
            panel.Children.Add(child);
        }
        // Returning the panel as T lets the result go straight into Child or Content, or into
        // another Put as a child.
        return panel;
    }
}
