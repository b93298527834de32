using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Priderel.Core;
using Priderel.Windows.Licensing;
using Priderel.Windows.Localization;
using Priderel.Windows.Native;
using Priderel.Windows.Rescue;

namespace Priderel.Windows.Ui;

public partial class MainWindow
{
	/// <summary>The bubble took a new look: apply it to the open window and remember it for the next one.
	/// Only the picks that actually changed, so a pass that changes nothing does not rewrite the settings file.</summary>
	private void OnBubbleLookChanged(object sender, RoutedEventArgs e)
	{
		// While the boxes are being filled, or when one has no pick, a cast would give an
		// unintended value, so nothing is saved.
		if (bubbleFilling || BubbleShapeBox.SelectedIndex < 0 || BubbleSizeBox.SelectedIndex < 0) return;
		// The casts need the box items to be in the same order as the BubbleShape and BubbleSize
		// values.
		var shape = (BubbleShape)BubbleShapeBox.SelectedIndex;
		var size = (BubbleSize)BubbleSizeBox.SelectedIndex;
		bool mirrored = BubbleMirrorBox.IsChecked == true;
		if (settings.BubbleShape == CameraBubbleLook.Raw(shape) && settings.BubbleSize == CameraBubbleLook.Raw(size) && settings.BubbleMirror == mirrored) return;
		settings.BubbleShape = CameraBubbleLook.Raw(shape);
		settings.BubbleSize = CameraBubbleLook.Raw(size);
		settings.BubbleMirror = mirrored;
		settings.Save();
		// With no bubble open, the look is only saved and is used by the next NewBubble.
		bubble?.Apply(shape, size, mirrored);
		AppLog.Write($"camera bubble: {settings.BubbleShape} {settings.BubbleSize} {(mirrored ? "mirrored" : "not mirrored")}");
		ShowCameraWhy();
	}

	private CameraBubble NewBubble() => new(LookShape, LookSize, settings.BubbleMirror) { ExcludedFromCapture = CameraFileBox.IsChecked == true };

	/// <summary>Says what the camera bubble does while the screen is recorded, and shows its look row then.</summary>
	private void ShowCameraWhy()
	{
		if (CameraWhyLine == null) return;
		// Entry 0 of the camera box is "off", so camera list positions are one lower. Index 0 and
		// below means no camera.
		int selected = CameraBox.SelectedIndex - 1;
		bool whileScreenRecording = selected >= 0 && selected < cameras.Count && RecordModes.IsScreen(Mode);
		BubbleRow.Visibility = whileScreenRecording ? Visibility.Visible : Visibility.Collapsed;
		CameraWhyLine.Visibility = whileScreenRecording ? Visibility.Visible : Visibility.Collapsed;
		if (!whileScreenRecording) return;
		// A separate camera file needs both the box and the Pro feature. Otherwise the mode
		// decides between on screen and combined.
		var feeding = CameraFileBox.IsChecked == true && ProAccess.Allows(ProFeature.DualCamera)
			? CameraBubbleLook.Where.OwnFile
			: Mode == RecordMode.Area ? CameraBubbleLook.Where.InVideoIfInArea : CameraBubbleLook.Where.InVideo;
		CameraWhyLine.Text = CameraBubbleLook.Line(LookShape, LookSize, settings.BubbleMirror, feeding, Strings.L("(kaamera)"), Strings.L, (k, a) => Strings.Lf(k, a));
	}

	/// <summary>Once a video stops, the camera goes back to off when the setting asks for it.</summary>
	private void CameraOffAtEnd()
	{
		// Only returns early when the setting, the mode or the camera choice says to leave it on.
		if (!CameraBubbleLook.TurnOffAtEnd(settings.CameraOffAtStop, Mode == RecordMode.Camera, CameraBox.SelectedIndex > 0)) return;
		CameraBox.SelectedIndex = 0;
		// Null stands for the "off" entry chosen above.
		settings.CameraId = null;
		settings.Save();
		AppLog.Write("camera: switched off at the end of the recording");
	}


	// --- checking before starting: does the space run out before the recording ends ---

	/// <summary>Ties the space check to the timer, the window's life and the choices that change the estimate.</summary>
	private void InitDiskCheck()
	{
		AutomationProperties.SetAutomationId(DiskWarningLine, "DiskWarningLine");
		diskTimer.Tick += (_, _) => RefreshDiskCheck();
		Loaded += (_, _) => { RefreshDiskCheck(); diskTimer.Start(); };
		Closed += (_, _) => diskTimer.Stop();
		// Every change of the choice asks again, once the change has gone through.
		foreach (var box in new CheckBox[] { MicBox, SystemBox })
		{
			box.Checked += (_, _) => RefreshDiskCheckLater();
			box.Unchecked += (_, _) => RefreshDiskCheckLater();
		}
		ModeBox.SelectionChanged += (_, _) => RefreshDiskCheckLater();
	}

	private void RefreshDiskCheckLater()
	{
		// Changes raised while the window is still being built are ignored. Loaded runs the first
		// check.
		if (IsInitialized) Dispatcher.BeginInvoke(new Action(RefreshDiskCheck));
	}

	/// <summary>Estimates the bytes a recording of the given length writes. With several takes the estimate comes from
	/// the takes' own rate per ten minutes.</summary>
	private long EstimateBytes(double seconds)
	{
		if (TakeActive)
		{
			var sources = TakeSources();
			if (sources is { Count: > 1 })
				return (long)(TakeBytesPer10Min(sources, MultiTake.Routes(sources, AppName).Item1) * (seconds / 600.0));
		}
		// Either audio source counts as having sound.
		bool hasAudio = MicBox.IsChecked == true || SystemBox.IsChecked == true;
		if (Mode == RecordMode.Sound) return SizeEstimate.Bytes(seconds, 0, true);
		var (w, h) = ExpectedOutputSize();
		return SizeEstimate.Bytes(seconds, w, h, EffectiveFps, ChosenQuality, hasAudio);
	}

	/// <summary>Names the disk for the warning: its label and letter, or the share root.</summary>
	private static string DriveName(string path)
	{
		try
		{
			string root = Path.GetPathRoot(Path.GetFullPath(path)) ?? path;
			// DriveInfo rejects share paths, so a share root is named as it is, without its
			// trailing backslash.
			if (root.StartsWith(@"\\", StringComparison.Ordinal)) return root.TrimEnd('\\');
			var info = new DriveInfo(root);
			string letter = root.TrimEnd('\\');
			// A drive that is not ready has no label to read and is named by its letter only.
			string label = info.IsReady ? info.VolumeLabel : "";
			return label.Length > 0 ? $"{label} ({letter})" : letter;
		}
		catch (Exception e) when (e is IOException or ArgumentException or UnauthorizedAccessException) { return path; }
	}

	/// <summary>The check itself. Shows a warning instead of blocking Start, and only when idle: the estimated size of the
	/// recording is held against the free space of the disk with the recording chunks and the disk with the finished file.</summary>
	private void RefreshDiskCheck()
	{
		if (!IsInitialized) return;
		string? warning = null;
		if (panel.State == PanelState.Ready && !series.IsRunning)
		{
			// Without an auto-stop the check assumes three hours.
			double seconds = settings.AutoStopMinutes is > 0 ? settings.AutoStopMinutes.Value * 60.0 : DiskGuard.AssumedSeconds;
			long need = EstimateBytes(seconds);
			var volumes = new List<DiskGuard.Volume>();
			// Sessions root comes first, so when both folders share a disk the one volume kept is
			// marked as holding the recording chunks.
			var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			// The recording chunks go under the sessions root, the finished file under the save root.
			foreach (var (path, holdsParts) in new[] { (folders.SessionsRoot, true), (folders.SaveRoot, false) })
			{
				string root;
				try { root = Path.GetPathRoot(Path.GetFullPath(path)) ?? path; }
				catch (Exception e) when (e is ArgumentException or NotSupportedException) { root = path; }
				if (!roots.Add(root)) continue; // the save folder and the library one on the same disk: one volume, not two warnings
				// When TestFreeBytes is set, it stands for every volume and the disk is not asked.
				if (TestFreeBytes is not long volumeFree)
				{
					// A disk whose free space cannot be read is left out and never warned about.
					if (WindowsShell.FreeBytes(path) is not long free) continue;
					volumeFree = free;
				}
				volumes.Add(new DiskGuard.Volume(DriveName(path), volumeFree, holdsParts));
			}
			bool splitWanted = settings.KeepSeparateTracks && ProAccess.Allows(ProFeature.SeparateTracks)
				&& Mode != RecordMode.Sound;
			(long biggest, IReadOnlyList<DiskGuard.Volume> unhappy) = DiskGuard.PreStart(need, volumes, splitWanted);
			if (unhappy.Count > 0)
			{
				var names = string.Join(", ", unhappy.Select(v => Strings.Lf("„%1$@“ on vaba %2$@", v.Name, SizeEstimate.Text(v.Free, Strings.LanguageCode))));
				warning = Strings.Lf("Ruumi võib jääda väheks: %1$@ salvestus vajab lõpetamisel kuni %2$@ (salvestuse tükid ja valmis fail on siis korraga kettal), aga %3$@.",
					DiskGuard.Length(seconds), SizeEstimate.Text(biggest, Strings.LanguageCode), names);
				if (unhappy.Any(v => v.HoldsParts))
					warning += " " + Strings.Lf("Salvestus peatub ise ja salvestab kõik, kui vaba ruumi jääb alla %@.", SizeEstimate.Text(DiskGuard.StopBelow, Strings.LanguageCode));
				if (unhappy.Any(v => !v.HoldsParts)) warning += " " + Strings.L("Kui valmis fail salvestuste kausta ei mahu, jääb salvestus alles ja selle saab hiljem kokku panna (Salvestused → Paranda).");
			}
		}

		// Logged only when the text changes, so the timer does not repeat the same line each tick.
		// A warning that clears is not logged.
		if (warning != diskWarning) { diskWarning = warning; if (warning != null) AppLog.Write("disk check before start: " + warning); }
		DiskWarningLine.Text = warning ?? "";
		DiskWarningLine.Visibility = warning == null ? Visibility.Collapsed : Visibility.Visible;
	}

	// --- library backup and language choice ---

	/// <summary>The line about the last backup in settings.</summary>
	internal string? BackupMessage { get; private set; }
	internal BackupInfo? LastBackup { get => lastBackup; }

	/// <summary>Sets the translated captions of the done panel.</summary>
	private void ApplyDoneTexts()
	{
		OpenButton.Content = Strings.L("Ava");
		RevealButton.Content = Strings.L("Näita Exploreris");
		AutomationProperties.SetName(ShareButton, Strings.L("Jaga"));
		DoneLibraryLink.Content = "🎞  " + Strings.L("Salvestused");
		DoneLibraryLink.ToolTip = Strings.L("Kõik salvestused");
		AutomationProperties.SetName(DoneLibraryLink, Strings.L("Salvestused"));
		DoneDuration.ToolTip = Strings.L("Raja pikkus erineb salvestuse kellast (pausid välja arvatud) üle 50 ms. "
			+ "Fail on kasutatav; mõõtmine on salvestuse märkmetes.");
	}

	private void OnOpen(object sender, RoutedEventArgs e)
	{
		string? path = deliveredPath;
		// The file may have been moved or deleted since the recording ended.
		if (path == null || !File.Exists(path)) { System.Media.SystemSounds.Beep.Play(); return; }
		AppLog.Write("done: open " + path);
		// UseShellExecute opens the file with its associated app. When none can open it, the
		// folder is shown instead.
		try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { OpenInExplorer(path); }
	}

	private void OnReveal(object sender, RoutedEventArgs e)
	{
		string? path = deliveredPath;
		if (path != null && File.Exists(path)) { AppLog.Write("done: reveal " + path); OpenInExplorer(path); }
		else System.Media.SystemSounds.Beep.Play();
	}

	private void OnShareDone(object sender, RoutedEventArgs e)
	{
		string? path = deliveredPath;
		// The file is not checked for existence here. A failed sheet beeps in ShareFileAsync.
		if (path == null) { System.Media.SystemSounds.Beep.Play(); return; }
		_ = ShareFileAsync(path, "done");
	}

	/// <summary>Jumps to the library.</summary>
	private void OnDoneLibrary(object sender, RoutedEventArgs e) => OpenLibrarySection();

	internal void OpenLibrarySection() => OpenLibraryWindow();

	/// <summary>The track lengths and the one line the panel shows about them.</summary>
	private async Task ShowDoneDurationAsync(string file, string? sessionDir, double clock, bool expectAudio, double micNoInput)
	{
		// Measuring runs off the UI thread. The lines below run after the await, back on the
		// window's thread.
		List<TrackLength> lengths = await Task.Run(() => DurationCheck.Measure(file));
		string note = DurationCheck.Note(clock, lengths);
		AppLog.Write("done: " + note);
		if (sessionDir != null) ManifestStore.AddNote(sessionDir, note);
		DurationText? text = DurationCheck.DoneLine(clock, lengths, expectAudio, micNoInput);
		DoneDuration.Text = text == null ? "" : text.Arg.Length > 0 ? Strings.Lf(text.Key, text.Arg) : Strings.L(text.Key);
		DoneDuration.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
		// The colour follows the key's opening words. Rewording those keys turns the line back to
		// Muted.
		DoneDuration.Foreground = (Brush)FindResource(text?.Key.StartsWith("Failis pole", StringComparison.Ordinal) == true
			|| text?.Key.StartsWith("Mikrofonist", StringComparison.Ordinal) == true ? "Accent" : "Muted");
	}

	/// <summary>The newest deliverable home: the newest save that is a single file (audio or video).</summary>
	private string? LatestToShare()
	{
		try { return ShareChoice.Latest(RecordingLibrary.Scan(folders.SaveRoot), ShareChoice.Opens); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
	}

	// --- sharing ---

	/// <summary>Opens the system share sheet for a file over this window; beeps when it cannot.</summary>
	private async Task ShareFileAsync(string path, string from)
	{
		AppLog.Write($"share ({from}): {path}");
		// The sheet is owned by this window's handle, so the panel is shown first.
		if (!PanelShown) ShowPanel(); // the sheet belongs over the panel
		if (!await ShareSheet.ShowAsync(new System.Windows.Interop.WindowInteropHelper(this).Handle, path)) System.Media.SystemSounds.Beep.Play();
	}

	// --- the library backup ---

	private byte[] SettingsBytes() => System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(settings, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

	/// <summary>Settings and notes only: video files never get a backup.</summary>
	internal async Task BackupNowAsync(bool automatic = false)
	{
		// Settings are saved first, so the backup holds what the settings file holds.
		SaveSettings();
		byte[] data = SettingsBytes();
		// Paths and time are read here on the UI thread. Only these copies reach the background
		// task.
		string sessions = folders.SessionsRoot, save = folders.SaveRoot;
		DateTime now = DateTime.Now;
		try
		{
			// Scanning the save folder (every manifest) is the slow part, so it happens off the UI thread.
			BackupInfo done = await Task.Run(() => LibraryBackup.Make(data, sessions, save, now));
			lastBackup = done;
			AppLog.Write($"backup: {done.Path} ({done.Manifests} manifests){(automatic ? " automatic" : "")}");
			// An automatic backup leaves the message alone on success, but a failure is still
			// reported.
			if (!automatic) BackupMessage = Strings.Lf("Varukoopia tehtud: seaded ja %@ salvestuse märkmed.", (object)done.Manifests);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			AppLog.Write("backup failed: " + e.Message);
			BackupMessage = Strings.Lf("Varukoopiat ei saanud teha: %@", (object)e.Message);
		}
		settingsWindow?.Refresh(); // an open settings window shows the new state
	}

	private void BackupAfterDelivery() => _ = BackupNowAsync(automatic: true);

	/// <summary>Automatic backup, made when the newest one is old enough for LibraryBackup to call it due.</summary>
	private async Task AutoBackupIfDueAsync()
	{
		string save = folders.SaveRoot;
		// Null when there is no backup yet. IsDue then gets a null date.
		lastBackup = await Task.Run(() => LibraryBackup.List(save).FirstOrDefault());
		if (LibraryBackup.IsDue(lastBackup?.Date, DateTime.Now)) await BackupNowAsync(automatic: true);
		settingsWindow?.Refresh();
	}

	/// <summary>Rereads the newest backup.</summary>
	internal void RefreshBackupInfo() => lastBackup = LibraryBackup.List(folders.SaveRoot).FirstOrDefault();

	/// <summary>Restores settings and recording notes from a backup snapshot; video files are not touched.
	/// With restored settings the panel is rebuilt and the message is shown there.</summary>
	internal void RestoreBackup(string snapshot)
	{
		// A restore with settings rebuilds the panel, so it has the same limits as a language
		// change.
		if (!CanSwitchLanguage) { System.Media.SystemSounds.Beep.Play(); return; } // not while something is going on
		var parts = new List<string>();
		// The settings field keeps the old settings, and restored.Save writes the restored ones
		// straight to the file.
		bool settingsRestored = false;
		if (LibraryBackup.Settings(snapshot) is { } data)
		{
			try
			{
				using var doc = System.Text.Json.JsonDocument.Parse((ReadOnlyMemory<byte>)data);
				// Counts the top-level keys in the stored JSON, not the fields AppSettings read. A
				// file with 14 keys reports 14 even if some are no longer known.
				int seen = doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
					? doc.RootElement.EnumerateObject().Count() : 0;
				// A JSON literal null gives null here, and then no settings are restored.
				var restored = System.Text.Json.JsonSerializer.Deserialize<AppSettings>((ReadOnlySpan<byte>)data);
				if (restored != null)
				{
					restored.Save();
					parts.Add(Strings.Lf("%@ seadet", seen));
					settingsRestored = true;
				}
			}
			catch (System.Text.Json.JsonException e) { AppLog.Write("backup restore: settings unreadable " + e.Message); }
		}
		// Notes are restored whether or not the settings could be read.
		var written = LibraryBackup.RestoreManifests(snapshot, folders.SessionsRoot);
		parts.Add(Strings.Lf("%@ salvestuse märkmed", written.Count));
		string message = Strings.Lf("Taastatud varukoopiast: %@. Videofaile varukoopia ei puuduta.", string.Join(", ", parts));
		AppLog.Write($"backup restore {snapshot}: settings {settingsRestored}, manifests {written.Count}");
		// Kept for the rebuilt panel, where InitBackup shows it once.
		pendingBackupMessage = message;
		// skipSaveOnClose stops the closing window from writing its old in-memory settings over
		// the file just restored.
		if (settingsRestored) { skipSaveOnClose = true; RebuildPanel(); }
		else
		{
			BackupMessage = message;
			pendingBackupMessage = null;
			RefreshBackupInfo();
			settingsWindow?.Refresh();
		}
	}

	/// <summary>After a rebuild the message waits here and is shown once the panel is there to show it.</summary>
	private void InitBackup()
	{
		// Cleared after use, so the message is shown only once.
		if (pendingBackupMessage is { } message) { BackupMessage = message; pendingBackupMessage = null; }
	}

	// --- naming, and the name of the picture picked up from the screen ---

	/// <summary>The picture format as its type, read from the setting's word.</summary>
	private PictureFormat CurrentPictureFormat => FileNames.ParseFormat(settings.PictureFormat);

	private string PictureExt => FileNames.Extension(CurrentPictureFormat);

	/// <summary>The file name of a recording, from the prefix and title in settings.</summary>
	private string RecordingName(string stamp) => FileNames.Recording(settings.FilePrefix, settings.RecordingTitle, stamp);

	private string PictureName(string stamp) => FileNames.Picture(settings.FilePrefix, settings.PictureTitle, stamp, Strings.L("Kuvatõmmis"));

	/// <summary>The name of a picture series' folder: the same prefix and the picture title.</summary>
	private string SeriesFolderName(string stamp) => FileNames.SeriesFolder(settings.FilePrefix, settings.PictureTitle, stamp, Strings.L("Pildisari"));

	/// <summary>
	/// Fills the naming rows for videos and pictures and the picture format choice. The rows are made once and reused;
	/// the format radios get their automation ids.
	/// </summary>
	private void ApplyFileNameTexts()
	{
		// Setting a format radio below raises OnPictureFormat. While this flag is on, that handler
		// does not save the restored choice as a new one.
		restoringNames = true;
		// The rows are built once. Later calls only refill them.
		videoName ??= MakeNameRow(picture: false);
		pictureName ??= MakeNameRow(picture: true);
		VideoNameHost.Content = videoName;
		PictureNameHost.Content = pictureName;
		videoName.Apply(settings.RecordingTitle);
		pictureName.Apply(settings.PictureTitle);
		PictureFormatLabel.Text = Strings.L("Vorming");
		(CurrentPictureFormat == PictureFormat.Jpg ? FormatJpg : FormatPng).IsChecked = true;
		AutomationProperties.SetAutomationId(FormatPng, "PictureFormat_png");
		AutomationProperties.SetAutomationId(FormatJpg, "PictureFormat_jpg");
		ShowPictureFormat();
		restoringNames = false;
	}

	/// <summary>The prefix and title row with a sample name.</summary>
	private FileNameRow MakeNameRow(bool picture)
	{
		var row = new FileNameRow(picture)
		{
			PreviewName = () => picture ? PictureName(SessionPaths.Stamp(DateTime.Now)) : RecordingName(SessionPaths.Stamp(DateTime.Now))
		};
		// Videos are always mp4. The picture extension follows the format and is updated in
		// ShowPictureFormat.
		row.Extension = picture ? PictureExt : "mp4";
		row.Prefix = () => settings.FilePrefix;
		// A title change only updates settings in memory. Committed saves them.
		row.TitleChanged += t => { if (picture) settings.PictureTitle = t; else settings.RecordingTitle = t; };
		row.Committed += SaveSettings;
		return row;
	}

	private void ShowPictureFormat()
	{
		PictureFormatHint.Text = CurrentPictureFormat == PictureFormat.Png ? Strings.L("Terav, iga piksel täpselt") : Strings.L("Väiksem fail, sobib saatmiseks");
		// Which of the two is on, read from the boxes
		AutomationProperties.SetItemStatus(FormatPng, FormatPng.IsChecked == true ? Strings.L("valitud") : "");
		AutomationProperties.SetItemStatus(FormatJpg, FormatJpg.IsChecked == true ? Strings.L("valitud") : "");
		// the sample name follows the format
		if (pictureName != null) { pictureName.Extension = PictureExt; pictureName.Refresh(); }
	}

	private void OnPictureFormat(object sender, RoutedEventArgs e)
	{
		// Only the radio that turned on counts. The hint check covers events raised before the
		// window's parts exist.
		if (sender is not RadioButton { IsChecked: true } button || !IsInitialized || PictureFormatHint == null) return;
		// Restoring the user's choice when the panel is shown must not count as their choice yet
		if (!restoringNames) { settings.PictureFormat = (string)button.Tag; SaveSettings(); }
		ShowPictureFormat();
	}

	// --- interface language ---

	/// <summary>Picks the interface language from the setting and the Windows display language, and notes for the log
	/// what it was picked from.</summary>
	private void InitLanguage()
	{
		// The test variables, when set and not empty, take the place of the display language and
		// region.
		string uiName = Environment.GetEnvironmentVariable("WHOLETAKE_TEST_DISPLAY_LANGUAGE") is { Length: > 0 } displayName
			? displayName
			: CultureInfo.CurrentUICulture.Name;
		string? regionName = Environment.GetEnvironmentVariable("WHOLETAKE_TEST_REGION") is { Length: > 0 } testRegion
			? testRegion
			: WindowsRegionName();
		Strings.LanguageCode = UiLanguage.Effective(settings.Language, uiName);
		Strings.LatinAmericanSpanish = UiLanguage.PrefersLatinAmericanSpanish(uiName, regionName);
		languageNote = $"language {Strings.LanguageCode}{(Strings.LanguageCode == "es" && Strings.LatinAmericanSpanish ? " (es_419)" : "")}: "
			+ $"stored {settings.Language ?? "none"}, display {uiName}, region {regionName}";
	}

	private static string? WindowsRegionName()
	{
		// With no readable region, null is used and logged as such.
		try { return RegionInfo.CurrentRegion.TwoLetterISORegionName; }
		catch (ArgumentException) { return null; }
	}

	/// <summary>A language change replaces the panel, so it is allowed only when nothing is recording, running,
	/// scheduled or counting down.</summary>
	private bool CanSwitchLanguage => panel.State == PanelState.Ready
		&& !series.IsRunning
		&& schedule?.IsScheduled != true
		&& recordCountdownLeft == null
		// The old panel goes through Close, which a start or a repair still running holds back.
		&& QuitDecisionFor(QuitReason.UserQuit) == QuitDecision.QuitNow;

	/// <summary>Applies a picked language: saves it and rebuilds the panel; true when the panel is rebuilt.
	/// Refused when the code is not a language, is the current one, or something is going on.</summary>
	internal bool SwitchLanguage(string code)
	{
		string? sanitized = UiLanguage.Sanitize(code);
		// Returns false for an unknown code or the language already in use, without rebuilding.
		if (sanitized == null || sanitized == Strings.LanguageCode) return false;
		if (!CanSwitchLanguage) return false;
		settings.Language = sanitized;
		Strings.LanguageCode = sanitized;
		AppLog.Write("language chosen: " + sanitized);
		RebuildPanel();
		return true;
	}

	/// <summary>Replaces this window with a new one at the same place, once the current work is done; an open settings
	/// window is noted so it can be opened again.</summary>
	internal void RebuildPanel()
	{
		// Background priority lets pending work run before the window is replaced.
		Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
		{
			var app = Application.Current;
			// Closing the only window would end the whole thing; the rebuilt panel goes up before the old one closes
			var old = app.ShutdownMode;
			// Set back to its old value only after the new window is shown.
			app.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
			double left = Left, top = Top;
			// The settings window's place and tab are kept for opening it again
			if (settingsWindow is { } settingsOpen)
				reopenSettingsWindow = (settingsOpen.Left, settingsOpen.Top, settingsOpen.Tab);
			Close();
			rebuiltForLanguage = true;
			// Manual start location keeps the new window where the old one was.
			var fresh = new MainWindow { WindowStartupLocation = WindowStartupLocation.Manual, Left = left, Top = top };
			app.MainWindow = fresh;
			fresh.Show();
			app.ShutdownMode = old;
		}));
	}

	/// <summary>Whether the library window is open.</summary>
	private bool LibraryOpen => libraryWindow is { IsLoaded: true };
}
