/*
 * Drives the live session's log panel, filter controls and pacing radio buttons.
 * BuildFilterOptions reads the filter controls into one options object. RefreshFilterUi and
 * ApplyFiltersAndSettings push that object into pipeline.Options.Filters and then save settings.
 * Each translation entry goes through AppendLogEntry: CreateLogItem builds a text line and a view
 * model, WriteToLog writes the line to sessionLog, TriggerTranslation may update status and
 * forward the source text, and AddLogItem keeps the visible list at 250 items or fewer. The
 * isApplyingFilters flag is shared with ApplyPacingMode to hold the log border hidden, and
 * logCount numbers entries until ClearLog resets it.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using App.Composition;
using App.Media;
using PS5Translator.Core.Pipeline;
using PS5Translator.Core.Text;
using PS5Translator.Windows.Modules.LiveSessionAndCapture;

namespace App.LiveSession;

public sealed partial class LiveSessionController
{
    /// <summary>
    /// Sets the hold flag and hides the log border, resets the layout combo, forces Adaptive pacing
    /// on the running pipeline and posts an Info status.
    /// </summary>
    public void StopSession()
    {
        // The flag is cleared only by ClearOverlayHold(true); until then ApplyPacingMode will not
        // show the log border, even in Manual mode.
        isApplyingFilters = true;
        if (controls.LogBorder != null)
        {
            controls.LogBorder.Visibility = Visibility.Collapsed;
        }
        ComboBox voiceCombo = controls.OcrLayoutModeCombo;
        // Only selection index 3 is moved back to the first entry; any other selection is kept.
        if (voiceCombo != null && voiceCombo.SelectedIndex == 3)
        {
            controls.OcrLayoutModeCombo.SelectedIndex = 0;
        }
        // The field is copied to a local so the null check and the call use the same reference.
        var activePipeline = pipeline;
        if (activePipeline != null)
        {
            activePipeline.SetPacingOverride(SubtitlePacingMode.Adaptive);
        }
        SetStatus(EmbeddedResourceStore.Lookup(2289, 67418, 79, -1125085827), LiveSessionStatusTone.Info);
    }

    /// <summary>
    /// Same hold-and-collapse as the start of StopSession, without touching the combo, pipeline or
    /// status.
    /// </summary>
    public void HideOverlay()
    {
        isApplyingFilters = true;
        if (controls.LogBorder != null)
        {
            controls.LogBorder.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Labels are reset and the change is published before any visibility decision, so subscribers
    /// see every mode, including those that return early.
    /// </summary>
    private void ApplyPacingMode(SubtitlePacingMode mode)
    {
        (string logText, string hintText, string notice) = SubtitleHelpers.GetDefaultLabels();
        if (controls.LogLabel != null)
        {
            controls.LogLabel.Text = logText;
        }
        if (controls.LogHintLabel != null)
        {
            controls.LogHintLabel.Text = hintText;
        }
        bus.Publish(new SubtitlePacingChanged(mode, ResolveGameId()));
        if (mode != SubtitlePacingMode.Manual)
        {
            if (controls.LogBorder != null)
            {
                controls.LogBorder.Visibility = Visibility.Collapsed;
            }
            return;
        }
        // Any mode other than Manual has already collapsed the border and returned, so the notice
        // below appears only for Manual.
        if (!isApplyingFilters && controls.LogBorder != null)
        {
            controls.LogBorder.Visibility = Visibility.Visible;
        }
        SetStatus(notice, LiveSessionStatusTone.Info);
    }

    /// <summary>
    /// With resetHold false, the border is collapsed but the hold flag stays set, so a later Manual
    /// mode still won't show it.
    /// </summary>
    private void ClearOverlayHold(bool resetHold)
    {
        if (resetHold)
        {
            isApplyingFilters = false;
        }
        if (controls.LogBorder != null)
        {
            controls.LogBorder.Visibility = Visibility.Collapsed;
        }
    }

    public void RefreshFilterUi()
    {
        if (controls.OcrDedupValueText != null && controls.OcrDedupSlider != null)
        {
            // The cast truncates, so a slider value of 79.6 shows as 79 followed by the suffix.
            controls.OcrDedupValueText.Text = $"{(int)controls.OcrDedupSlider.Value}{EmbeddedResourceStore.Lookup(78, 2218, 1, -738528763)}";
        }
        if (controls.OcrMinContrastValueText != null && controls.OcrMinContrastSlider != null)
        {
            controls.OcrMinContrastValueText.Text = $"{(int)controls.OcrMinContrastSlider.Value}";
        }
        // Filters reach the pipeline even while settings are loading; only saving is skipped then,
        // and it also needs a loaded window.
        if (pipeline != null)
        {
            pipeline.Options.Filters = BuildFilterOptions();
        }
        if (desktopOverlay.IsLoadingUiSettings || !services.IsWindowLoaded())
        {
            return;
        }
        desktopOverlay.SaveSettings();
    }

    /// <summary>
    /// Unlike RefreshFilterUi, this returns before pushing filters while settings are loading; the
    /// status indicator is updated in every case.
    /// </summary>
    public void ApplyFiltersAndSettings()
    {
        UpdateStatusIndicator();
        if (desktopOverlay.IsLoadingUiSettings)
        {
            return;
        }
        if (pipeline != null)
        {
            pipeline.Options.Filters = BuildFilterOptions();
        }
        if (!services.IsWindowLoaded())
        {
            return;
        }
        desktopOverlay.SaveSettings();
    }

    /// <summary>
    /// Maps the radios to 1, 2 or 3. Off is checked before Auto, so it wins if both are checked.
    /// SpeakOnRadio is never read: when neither of the other two is checked, or they are null, the
    /// result is 1.
    /// </summary>
    public int ReadPacingSelection()
    {
        if (controls.SpeakOffRadio?.IsChecked == true)
        {
            return 2;
        }
        if (controls.SpeakAutoRadio?.IsChecked == true)
        {
            return 3;
        }
        return 1;
    }

    public void SetPacingSelection(int selection)
    {
        // Out-of-range input is clamped, so 0 selects 1 and 7 selects 3; each present radio is
        // then set, leaving exactly one checked.
        int value = Math.Clamp(selection, 1, 3);
        if (controls.SpeakOnRadio != null)
        {
            controls.SpeakOnRadio.IsChecked = value == 1;
        }
        if (controls.SpeakOffRadio != null)
        {
            controls.SpeakOffRadio.IsChecked = value == 2;
        }
        if (controls.SpeakAutoRadio != null)
        {
            controls.SpeakAutoRadio.IsChecked = value == 3;
        }
    }

    public void UpdateStatusIndicator()
    {
        // Only an explicit check shows ApiBorder; unchecked, indeterminate or a missing checkbox
        // hides it.
        bool apiEnabled = controls.OcrBruteForceCheck?.IsChecked == true;
        if (controls.ApiBorder != null)
        {
            controls.ApiBorder.Visibility = apiEnabled ? Visibility.Visible : Visibility.Collapsed;
        }
        (string voiceText, string brushKey) = SubtitleHelpers.GetHintPair(ReadPacingSelection());
        if (controls.VoiceLabel != null)
        {
            controls.VoiceLabel.Text = voiceText;
            // SetResourceReference keeps a live link to the brush resource, so a theme change
            // recolours the label and the dot without calling this again.
            controls.VoiceLabel.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        }
        Ellipse speakDot = controls.SpeakDot;
        if (speakDot == null)
        {
            // The label has already been updated by this point; only the dot is skipped.
            return;
        }
        speakDot.SetResourceReference(Shape.FillProperty, brushKey);
    }

    public SmartOcrFilterOptions BuildFilterOptions()
    {
        // Defaults apply when a control is missing: index 0, value 45 for the contrast slider and
        // 80 for the dedup slider.
        int voiceIndex = controls.OcrLayoutModeCombo?.SelectedIndex ?? 0;
        bool apiEnabled = controls.OcrBruteForceCheck?.IsChecked == true;
        int pacing = ReadPacingSelection();
        // Truncated to an int, so 45.9 becomes 45; the dedup value stays a double.
        int volume = (int)(controls.OcrMinContrastSlider?.Value ?? 45d);
        double speed = controls.OcrDedupSlider?.Value ?? 80d;
        // With "!= false", a missing checkbox or an indeterminate one counts as on, unlike
        // OcrBruteForceCheck above, where only an explicit check counts.
        bool notify = controls.OcrSmartCooldownCheck?.IsChecked != false;
        bool log = controls.OcrIgnoreSfxCheck?.IsChecked != false;
        bool dictionary = controls.OcrIgnoreOutliersCheck?.IsChecked != false;
        bool debug = controls.OcrIgnoreSkewCheck?.IsChecked != false;
        bool experimental = controls.OcrIgnoreMenuCheck?.IsChecked != false;
        return SubtitleHelpers.BuildOcrFilterOptions(voiceIndex, apiEnabled, pacing, volume, speed, notify, log, dictionary, debug, experimental);
    }

    /// <summary>
    /// CreateLogItem increments logCount first, so the label already counts this entry. The log
    /// line is written even when AddLogItem drops the item because HistoryList is null.
    /// </summary>
    public void AppendLogEntry(TranslationLogEntry entry)
    {
        LiveLogItemVm item = CreateLogItem(entry, out string logLine);
        WriteToLog(logLine);
        TriggerTranslation(entry);
        AddLogItem(item);
        if (controls.HistoryLabel != null)
        {
            controls.HistoryLabel.Text = $"{EmbeddedResourceStore.Lookup(2290, 67497, 12, -1599693267)}{logCount.ToString(EmbeddedResourceStore.Lookup(1501, 41185, 2, -25150301))}{EmbeddedResourceStore.Lookup(2291, 67509, 23, -56067327)}";
        }
    }

    /// <summary>
    /// Returns the view model and, through logLine, the text written to the session log. Both use
    /// the same timestamp format, provider text and latency summary.
    /// </summary>
    private LiveLogItemVm CreateLogItem(TranslationLogEntry entry, out string logLine)
    {
        logCount++;
        string separator = EmbeddedResourceStore.Lookup(31, 859, 5, -1713792143);
        // The model name is appended to the provider only when it is non-empty.
        string provider = string.IsNullOrEmpty(entry.ModelName)
            ? entry.ProviderName
            : entry.ProviderName + EmbeddedResourceStore.Lookup(80, 2221, 3, -664392947) + entry.ModelName;
        (string tierText, string background, string foreground) = ThemeManager.GetBadgeColors(entry.SourceTier);
        string latency = SubtitleHelpers.FormatLogSummary(entry);
        // The key slot label is inserted between provider and latency only when it has visible
        // text.
        string badge = !string.IsNullOrWhiteSpace(entry.KeySlotLabel)
            ? $"{provider}{separator}{entry.KeySlotLabel}{separator}{latency}"
            : provider + separator + latency;
        string timeFormat = EmbeddedResourceStore.Lookup(596, 18580, 8, -443228777);
        logLine = EmbeddedResourceStore.Lookup(595, 18579, 1, -340542787)
            + entry.Timestamp.ToString(timeFormat)
            + EmbeddedResourceStore.Lookup(2292, 67532, 3, -1722901141)
            + entry.SourceTier
            + separator
            + provider
            + separator
            + latency
            + EmbeddedResourceStore.Lookup(2293, 67535, 3, -1718719111)
            + EmbeddedResourceStore.Lookup(2294, 67538, 6, -1176526865)
            + entry.SourceEn
            + EmbeddedResourceStore.Lookup(59, 1997, 2, -2143295187)
            + EmbeddedResourceStore.Lookup(2295, 67544, 6, -1404002835)
            + entry.TranslatedVi
            + EmbeddedResourceStore.Lookup(1365, 37013, 4, -397913391);
        // Source text is hidden when it is blank or whitespace.
        return new LiveLogItemVm(
            entry.SourceTier,
            entry.Timestamp.ToString(timeFormat),
            tierText,
            new SolidColorBrush((Color)ColorConverter.ConvertFromString(background)),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString(foreground)),
            badge,
            entry.TranslatedVi,
            entry.SourceEn,
            string.IsNullOrWhiteSpace(entry.SourceEn) ? Visibility.Collapsed : Visibility.Visible);
    }

    /// <summary>
    /// Has two independent parts, both skipped for entries marked SkippedAiAndTts. The first sets a
    /// Success status only while the pipeline runs and the mode hint starts with either of two
    /// prefixes, compared case-insensitively. The second forwards non-blank source text.
    /// </summary>
    private void TriggerTranslation(TranslationLogEntry entry)
    {
        if (!entry.SkippedAiAndTts)
        {
            var activePipeline = pipeline;
            if (activePipeline != null && activePipeline.IsRunning)
            {
                string modeText = controls.ModeHintLabel?.Text;
                if (modeText != null
                    && (modeText.StartsWith(EmbeddedResourceStore.Lookup(2296, 67550, 20, -1137969191), StringComparison.OrdinalIgnoreCase)
                        || modeText.StartsWith(EmbeddedResourceStore.Lookup(2297, 67570, 18, -1954241593), StringComparison.OrdinalIgnoreCase)))
                {
                    // The fallback name is used when no frame source is active.
                    string sourceName = activeFrameSource?.SourceName ?? EmbeddedResourceStore.Lookup(2298, 67588, 4, -1906884561);
                    string message = EmbeddedResourceStore.Lookup(2299, 67592, 33, -2071256653)
                        + sourceName
                        + EmbeddedResourceStore.Lookup(31, 859, 5, -1713792143)
                        + SubtitleHelpers.GetDisplayLabel(services.OcrEngine.Name)
                        + EmbeddedResourceStore.Lookup(590, 18179, 2, -331990979);
                    SetStatus(message, LiveSessionStatusTone.Success);
                }
            }
        }
        if (!entry.SkippedAiAndTts && !string.IsNullOrWhiteSpace(entry.SourceEn))
        {
            var target = services.GameIdentifierProvider();
            if (target != null)
            {
                var forwarder = new TranslateForwarder();
                // When a speaker is present, it is prefixed to the source text with a separator.
                string text = string.IsNullOrWhiteSpace(entry.Speaker)
                    ? entry.SourceEn
                    : entry.Speaker + EmbeddedResourceStore.Lookup(565, 17778, 2, -1619680093) + entry.SourceEn;
                // Translator must be set before Translate is passed as the callback.
                forwarder.Translator = services.GetTranslationService();
                // The returned task is not awaited, so this method returns before observation
                // finishes.
                target.ObserveSampleAsync(GetGameIdOrDefault(), text, forwarder.Translate, services.GetInstalledSlugs(), null, default);
            }
        }
    }

    /// <summary>
    /// Adds a log item and a session log line for a status message. The same tier key is stored on
    /// the item and used for its colours, so RefreshBrushes can recompute them later. logCount is
    /// not changed.
    /// </summary>
    public void AppendStatusMessage(string message)
    {
        string text = SubtitleHelpers.NormalizeSubtitleText(message);
        string tierKey = EmbeddedResourceStore.Lookup(1110, 33503, 6, -166378321);
        (string tierText, string background, string foreground) = ThemeManager.GetBadgeColors(tierKey);
        string timeFormat = EmbeddedResourceStore.Lookup(596, 18580, 8, -443228777);
        var item = new LiveLogItemVm(
            EmbeddedResourceStore.Lookup(1110, 33503, 6, -166378321),
            DateTime.Now.ToString(timeFormat),
            tierText,
            new SolidColorBrush((Color)ColorConverter.ConvertFromString(background)),
            new SolidColorBrush((Color)ColorConverter.ConvertFromString(foreground)),
            EmbeddedResourceStore.Lookup(2300, 67625, 21, -502741775),
            text,
            string.Empty,
            Visibility.Collapsed);
        AddLogItem(item);
        WriteToLog(EmbeddedResourceStore.Lookup(595, 18579, 1, -340542787)
            + DateTime.Now.ToString(timeFormat)
            + EmbeddedResourceStore.Lookup(2301, 67646, 11, -631072637)
            + text
            + EmbeddedResourceStore.Lookup(59, 1997, 2, -2143295187));
    }

    /// <summary>
    /// Writes only to the session log: no list item is added and logCount is unchanged.
    /// </summary>
    public void AppendMessage(string message)
    {
        string text = SubtitleHelpers.NormalizeSubtitleText(message);
        WriteToLog(EmbeddedResourceStore.Lookup(595, 18579, 1, -340542787)
            + DateTime.Now.ToString(EmbeddedResourceStore.Lookup(596, 18580, 8, -443228777))
            + EmbeddedResourceStore.Lookup(2302, 67657, 9, -907237165)
            + text
            + EmbeddedResourceStore.Lookup(59, 1997, 2, -2143295187));
    }

    private void WriteToLog(string line)
    {
        sessionLog.WriteLine(line);
    }

    /// <summary>
    /// sessionLog is disposed here, so any later WriteToLog or OpenOutputFolder call would use a
    /// disposed writer.
    /// </summary>
    public void ReleaseResources()
    {
        awakeLevelSink.Dispose();
        awakeKeeper.Dispose();
        sessionLog.Dispose();
    }

    /// <summary>
    /// Without HistoryList the item is discarded entirely.
    /// </summary>
    private void AddLogItem(LiveLogItemVm item)
    {
        if (controls.HistoryList == null)
        {
            return;
        }
        liveLogItems.Add(item);
        // Trims the oldest items first: at 251 items, index 0 is removed, leaving 250.
        while (liveLogItems.Count > 250)
        {
            liveLogItems.RemoveAt(0);
        }
        controls.HistoryList.ScrollIntoView(item);
        if (controls.HistoryPanel != null)
        {
            // The panel is hidden once the list has items; ClearLog shows it again.
            controls.HistoryPanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Rebuilds both brushes for every item from its stored tier key, for example after a theme
    /// change; the tier text is kept.
    /// </summary>
    public void RefreshBrushes()
    {
        foreach (LiveLogItemVm item in liveLogItems)
        {
            (_, string background, string foreground) = ThemeManager.GetBadgeColors(item.SourceTierKey);
            item.RefreshBrushes(
                new SolidColorBrush((Color)ColorConverter.ConvertFromString(background)),
                new SolidColorBrush((Color)ColorConverter.ConvertFromString(foreground)));
        }
    }

    /// <summary>
    /// The item comes from the button's Tag. The method returns silently when the sender is not a
    /// button, the Tag is not an item, or the translation is blank. It posts a Warning status when
    /// Clipboard2.SetText returns false.
    /// </summary>
    public void OnCopyButtonClick(object sender)
    {
        if (sender is not Button button)
        {
            return;
        }
        if (button.Tag is not LiveLogItemVm item)
        {
            return;
        }
        if (string.IsNullOrWhiteSpace(item.TranslatedVi))
        {
            return;
        }
        if (!Clipboard2.SetText(item.TranslatedVi))
        {
            SetStatus(EmbeddedResourceStore.Lookup(2304, 67716, 73, -1966674645), LiveSessionStatusTone.Warning);
            return;
        }
        SetStatus(EmbeddedResourceStore.Lookup(2303, 67666, 50, -399498043), LiveSessionStatusTone.Info);
    }

    public void OpenOutputFolder()
    {
        try
        {
            // The flush writes buffered lines to the file before the shell opens the folder. Any
            // exception from the flush or the process start is shown as an Error status with its
            // message.
            sessionLog.Flush();
            Process.Start(new ProcessStartInfo(
                EmbeddedResourceStore.Lookup(2305, 67789, 12, -290705495),
                EmbeddedResourceStore.Lookup(2306, 67801, 9, -1536385291) + services.SessionLogPath + EmbeddedResourceStore.Lookup(653, 20536, 1, -236936535))
            {
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            SetStatus(EmbeddedResourceStore.Lookup(2307, 67810, 44, -608569985) + ex.Message, LiveSessionStatusTone.Error);
        }
    }

    public void ClearLog()
    {
        liveLogItems.Clear();
        // After the reset, the next entry is counted as 1; the session log file is left as it is.
        logCount = 0;
        if (controls.HistoryLabel != null)
        {
            controls.HistoryLabel.Text = EmbeddedResourceStore.Lookup(2308, 67854, 45, -13389133);
        }
        if (controls.HistoryPanel != null)
        {
            controls.HistoryPanel.Visibility = Visibility.Visible;
        }
    }

    public void StartSession()
    {
        // When the count is zero or negative, only an Info status is shown, with no prompt and no
        // clearing.
        int pendingCount = services.TranslationMemory.CountEntries(null);
        if (pendingCount <= 0)
        {
            SetStatus(EmbeddedResourceStore.Lookup(2313, 68183, 44, -504254079), LiveSessionStatusTone.Info);
            return;
        }
        string countFormat = EmbeddedResourceStore.Lookup(1501, 41185, 2, -25150301);
        string prompt = EmbeddedResourceStore.Lookup(2310, 67927, 11, -548242759)
            + pendingCount.ToString(countFormat)
            + EmbeddedResourceStore.Lookup(2311, 67938, 223, -215371643);
        bool confirmed = services.ConfirmDangerous(
            EmbeddedResourceStore.Lookup(2309, 67899, 28, -922223297),
            prompt,
            EmbeddedResourceStore.Lookup(2312, 68161, 22, -566326909),
            EmbeddedResourceStore.Lookup(84, 2273, 5, -66000675));
        if (!confirmed)
        {
            return;
        }
        // The translation service state is reset before the memory is cleared. The count reported
        // and published is the number ClearEntries returns, which may differ from the count shown
        // in the prompt.
        services.GetTranslationService().ResetState();
        int removedCount = services.TranslationMemory.ClearEntries(null);
        SetStatus(EmbeddedResourceStore.Lookup(2314, 68227, 10, -1477348091)
            + removedCount.ToString(countFormat)
            + EmbeddedResourceStore.Lookup(2315, 68237, 86, -839470021), LiveSessionStatusTone.Success);
        bus.Publish(new TranslationRequested(removedCount));
    }
}
