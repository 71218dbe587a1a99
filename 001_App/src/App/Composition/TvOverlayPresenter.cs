/*
 * Keeps the TV subtitle layout in sync across three places: the per-game layout profile, the WPF
 * preview card, and any running LAN companion server. Profile edits come in three ways:
 * auto-alignment samples (ApplyNormBox), explicit overrides (ApplyProfileOverrides,
 * SaveCurrentProfile), and resets (ReportProfileStatus, ResetRoi). Each edit then takes the same
 * path: UpdateLabels, which also moves the sliders, then the preview, the TV session refresh,
 * PushTvState, and a GameSubtitleStyle event. While the shared loading-UI flag is set, the methods
 * that check it skip their work, so values written into the sliders are not read back as user
 * edits. All control reads tolerate missing controls by falling back to fixed defaults.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using App;
using App.LiveSession;
using DictionaryCatalog;
using Messaging;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.LanServer;
using PS5Translator.Windows.Modules.TvAndLanCompanion;
using ScreenTranslation;
using WpfColor = System.Windows.Media.Color;

namespace App.Composition;

/// <summary>
/// Coordinates TV overlay layout controls, the subtitle preview and LAN state pushes.
/// </summary>
public sealed class TvOverlayPresenter
{
    /// <summary>
    /// Receives a GameSubtitleStyle event after each layout change that alters the profile's SubY
    /// or FontScale.
    /// </summary>
    private readonly EventBus _eventBus;
    private readonly TvSettingsStore _settings;
    private readonly MainWindowCallbacks _callbacks;
    private readonly MainWindowControls _controls;
    /// <summary>
    /// Held as a delegate, not a value, so every push asks for the server current at that moment. A
    /// null result means there is no server, and both push methods then return without doing
    /// anything.
    /// </summary>
    private readonly Func<ClientHub?> _getActiveLanServer;

    public TvOverlayPresenter(
        EventBus eventBus,
        TvSettingsStore settings,
        MainWindowCallbacks callbacks,
        MainWindowControls controls,
        Func<ClientHub?> getActiveLanServer)
    {
        _eventBus = eventBus;
        _settings = settings;
        _callbacks = callbacks;
        _controls = controls;
        _getActiveLanServer = getActiveLanServer;
    }

    /// <summary>
    /// Both the passed game id and the callback's resolved id reach the settings store. Most
    /// callers here pass ResolveGameId() as gameId, so the two are usually the same value.
    /// </summary>
    public PerGameTvLayoutProfile LoadProfile(string gameId)
        => _settings.GetOrCreateLayoutProfile(gameId, _callbacks.ResolveGameId());

    /// <summary>
    /// Builds the overlay style DTO purely from the current control values and placement callbacks;
    /// nothing is written back to the UI. A missing control never throws, because every read falls
    /// back to a default.
    /// </summary>
    public SubtitleOverlayStyleDto BuildOverlayStyle()
    {
        // Only an exact index of 1 maps to 1. Any other index, including -1 for no selection or a
        // null combo, maps to 0. The same holds on the next line.
        var splitScreenIndex = _controls.OverlayDisplayModeCombo?.SelectedIndex == 1 ? 1 : 0;
        var splitGameIndex = _controls.SourceCoverStyleCombo?.SelectedIndex == 1 ? 1 : 0;

        // A null combo makes the comparison false, so both a null combo and a negative index give
        // 0.
        var resWidth = _controls.OverlayVisualStyleCombo?.SelectedIndex >= 0 ? _controls.OverlayVisualStyleCombo.SelectedIndex : 0;
        var underlineMode = _controls.SpeakerLayoutCombo?.SelectedIndex == 1 ? 1 : 0;

        // A null SpeakerColorCombo counts as index 1, which falls through to the default family.
        var displayFontFamily = (_controls.SpeakerColorCombo?.SelectedIndex ?? 1) switch
        {
            0 => EmbeddedResourceStore.Lookup(1667, 46596, 3, -675005565),
            2 => EmbeddedResourceStore.Lookup(1146, 33749, 4, -1916933965),
            _ => EmbeddedResourceStore.Lookup(818, 25963, 4, -1412331741)
        };
        // Slider values are passed through unclamped here; 26 and 65% are used only when the
        // sliders are missing.
        var displayFontSize = _controls.OverlayFontSizeSlider?.Value ?? 26;
        var displayFontScale = (_controls.OverlaySettingsSlider?.Value ?? 65) / 100d;
        var displayBold = _controls.ShowEnglishCheck?.IsChecked == true;
        var (roiX, roiY, roiUseDefault, roiBottomOffsetPx) = _callbacks.GetOverlayPlacement();
        // With the default placement the overlay is horizontally centred (0.5) and the vertical
        // value is derived from the bottom offset. Otherwise both come straight from the callback.
        var centerX = roiUseDefault ? 0.5 : roiX;
        // The vertical value is derived from a 1080-pixel reference height plus a 24-pixel
        // allowance. For example, an offset of 84 px gives 1 - 108/1080 = 0.9, and an offset of 0
        // gives about 0.978. The clamp keeps it between 0.5 and 0.99.
        var gameSpeechWidth = roiUseDefault
            ? Math.Clamp(1d - ((double)roiBottomOffsetPx + 24d) / 1080d, 0.5, 0.99)
            : roiY;
        // The combo index is shifted up by one. Index 0 gives 1, 1 gives 2, and 2 gives 3. A null
        // combo counts as index 1, giving 2, and -1 (no selection) clamps up to 1.
        var outlineStrength = Math.Clamp((_controls.SubtitleScrollModeCombo?.SelectedIndex ?? 1) + 1, 1, 3);
        // The slider values are rounded to whole percents before the shared clamps. For example,
        // 10.4 becomes 10.
        var liveCaptionFontSize = SubtitleScaling.ClampFontStepPercent((int)Math.Round(_controls.HistoryScaleStepSlider?.Value ?? 10d));
        var liveCaptionPaddingBottom = SubtitleScaling.ClampLineStepPercent((int)Math.Round(_controls.HistoryFadeStepSlider?.Value ?? 20d));
        var liveCaptionSpeechWidth = SubtitleLayout.ClampFontSize((int)Math.Round(_controls.OverlayMaxWidthSlider?.Value ?? 60d));
        var roi = _callbacks.GetSubtitleRoi();

        return SubtitleOverlayStyleDto.Create(
            splitScreenIndex,
            resWidth,
            underlineMode,
            displayFontSize,
            displayFontScale,
            displayBold,
            centerX,
            gameSpeechWidth,
            roi.X,
            roi.Y,
            roi.Width,
            roi.Height,
            outlineStrength,
            liveCaptionFontSize,
            liveCaptionPaddingBottom,
            splitGameIndex,
            liveCaptionSpeechWidth,
            displayFontFamily,
            _callbacks.IsDesktopOverlayShown());
    }

    /// <summary>
    /// TV mode means play mode index 4 exactly. A null selector counts as 0 and so is not TV mode.
    /// </summary>
    public bool IsTvModeSelected => (_controls.PlayModeCombo?.SelectedIndex ?? 0) == 4;

    /// <summary>
    /// Both pushes always run; only their order depends on the mode. In TV mode the style is sent
    /// before the state; otherwise the state goes first.
    /// </summary>
    public void RefreshOverlay()
    {
        if (IsTvModeSelected)
        {
            PushOverlayStyle();
            PushTvState();
            return;
        }

        PushTvState();
        PushOverlayStyle();
    }

    /// <summary>
    /// Unlike PushTvState, this does not check IsRunning. It sends whenever a server object exists.
    /// </summary>
    public void PushOverlayStyle()
    {
        var server = _getActiveLanServer();
        if (server == null)
        {
            return;
        }

        var settings = BuildOverlayStyle();
        // The returned tasks are discarded, so this method returns without awaiting either send,
        // and any failure is not observed here.
        _ = server.BroadcastOverlayStyle(settings, CancellationToken.None);
        _ = server.SetSubtitleActive(_callbacks.IsDesktopOverlayShown(), CancellationToken.None);
    }

    /// <summary>
    /// Needs both a server and IsRunning. After that it collects the profile, the TV display
    /// controls and the live flags into one SseStateDto broadcast.
    /// </summary>
    public void PushTvState()
    {
        var server = _getActiveLanServer();
        if (server == null)
        {
            return;
        }

        if (!server.IsRunning)
        {
            return;
        }

        var streamActive = _callbacks.IsDesktopOverlayShown();
        var profile = LoadProfile(_callbacks.ResolveGameId());
        var isTvMode = IsTvModeSelected;
        var (webCompanionEnabled, rawOcrEnabled, windowingOverlayEnabled) = _callbacks.GetLiveStatusFlags();

        // Each missing control supplies a fixed default (for example 65 for opacity and 100 for
        // volume). These defaults match the ones UpdatePreviewLayout uses, so the preview and the
        // TV agree when controls are absent.
        var displaySettings = TvSettingsStore.BuildDisplaySettings(
            profile,
            _controls.TvSubModeCombo?.SelectedIndex ?? 0,
            _controls.TvVisualStyleCombo?.SelectedIndex ?? 0,
            _controls.TvBgOpacitySlider?.Value ?? 65d,
            _controls.TvSpeakerLayoutCombo?.SelectedIndex ?? 1,
            _controls.TvSubWidthCombo?.SelectedIndex ?? 0,
            _controls.TvSpeakerColorCombo?.SelectedIndex ?? 1,
            _controls.TvKeepLastCombo?.SelectedIndex ?? 1,
            _controls.TvScrollModeCombo?.SelectedIndex ?? 1,
            _controls.TvHistoryScaleStepSlider?.Value ?? 10d,
            _controls.TvHistoryFadeStepSlider?.Value ?? 20d,
            _controls.TvShowSourceCheck?.IsChecked == true,
            (int)(_controls.TvVoiceVolumeSlider?.Value ?? 100d),
            streamActive);

        var state = new SseStateDto(
            webCompanionEnabled,
            rawOcrEnabled,
            profile.DisplayName,
            profile.GameId,
            _controls.AutoBorderlessCheck?.IsChecked != false,
            Array.Empty<string>(),
            _controls.Ps5IpBox?.Text?.Trim() ?? string.Empty,
            windowingOverlayEnabled,
            displaySettings,
            isTvMode);
        _ = server.BroadcastState(state, CancellationToken.None);
        // The subtitle-active flag uses the same overlay-shown value read at the start of the
        // method, so the state and the flag agree.
        _ = server.SetSubtitleActive(streamActive, CancellationToken.None);
    }

    /// <summary>
    /// Returns without touching the UI when the box is not applied. An applied but unchanged box
    /// only refreshes the labels. Only a change refreshes the TV session, rebroadcasts and
    /// publishes the layout event.
    /// </summary>
    public void ApplyNormBox(string gameId, SubtitleNormBoxDto normBox)
    {
        var profile = LoadProfile(gameId);
        var dirty = false;
        // dirty reports whether the sample actually moved the profile; the return value reports
        // whether the sample was applied at all.
        if (!TvLayoutAligner.AutoAlignFromSample(profile, normBox, out dirty))
        {
            return;
        }

        UpdateLabels();
        if (!dirty)
        {
            return;
        }

        _callbacks.RefreshTvSession();
        PushTvState();
        // The event carries the profile's values after alignment, not the incoming box.
        _eventBus.Publish(new GameSubtitleStyle(profile.GameId, profile.SubY, profile.FontScale));
    }

    /// <summary>
    /// The layout is loaded through ResolveGameId(); the gameId argument is not read. A null margin
    /// or scale leaves that value untouched. A non-null autoAlign only sets the checkbox.
    /// </summary>
    public void ApplyProfileOverrides(string gameId, int? subtitleMargin, double? fontScale, bool? autoAlign)
    {
        var profile = LoadProfile(_callbacks.ResolveGameId());
        // The previous flag value is captured so it can be restored afterwards, rather than forced
        // to false. This matters if this runs while the UI is already loading.
        var previousState = _callbacks.IsLoadingUiSettings();
        if (subtitleMargin.HasValue || fontScale.HasValue)
        {
            TvLayoutAligner.ApplyManualOverride(profile, subtitleMargin, fontScale);
        }

        if (autoAlign.HasValue && _controls.TvShowSourceCheck != null)
        {
            // The flag is raised around the checkbox write so that handlers checking it skip their
            // work. The finally block restores it even if the write throws.
            _callbacks.SetLoadingUiSettings(true);
            try
            {
                _controls.TvShowSourceCheck.IsChecked = autoAlign.Value;
            }
            finally
            {
                _callbacks.SetLoadingUiSettings(previousState);
            }
        }

        // Unlike ApplyNormBox, this refreshes everything and publishes unconditionally, even when
        // all three overrides are null.
        UpdateLabels();
        UpdatePreviewLayout();
        _callbacks.RefreshTvSession();
        PushTvState();
        _eventBus.Publish(new GameSubtitleStyle(profile.GameId, profile.SubY, profile.FontScale));
    }

    /// <summary>
    /// Returns before doing anything, including the slider sync at the end, unless both the
    /// sample-rate and latency labels exist.
    /// </summary>
    public void UpdateLabels()
    {
        if (_controls.SampleRateLabel == null || _controls.LatencyLabel == null)
        {
            return;
        }

        var profile = LoadProfile(_callbacks.ResolveGameId());
        // A profile whose GameId matches that looked-up id, compared case-insensitively, is shown
        // under a fixed looked-up name instead of its DisplayName.
        var profileName = profile.GameId.Equals(EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039), StringComparison.OrdinalIgnoreCase)
            ? EmbeddedResourceStore.Lookup(1668, 46599, 20, -566949401)
            : profile.DisplayName;
        _controls.SampleRateLabel.Text = EmbeddedResourceStore.Lookup(1669, 46619, 32, -985193739)
            + profileName
            + EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297);

        string source;
        // A manual override takes precedence over any auto-align samples. The sample count is
        // shown only when there is no override and at least one sample.
        if (profile.IsManualOverride)
        {
            source = EmbeddedResourceStore.Lookup(1673, 46700, 16, -1564124519);
        }
        else if (profile.AutoAlignSamples > 0)
        {
            source = $"{EmbeddedResourceStore.Lookup(1671, 46674, 19, -296546619)}{profile.AutoAlignSamples}{EmbeddedResourceStore.Lookup(1672, 46693, 7, -1797123665)}";
        }
        else
        {
            source = EmbeddedResourceStore.Lookup(1670, 46651, 23, -1735404877);
        }
        // 46 px is the reference font size. For example, a FontScale of 0.74 gives 46 × 0.74 =
        // 34.04, which rounds to 34. The same value is passed to ApplyProfileToSliders below.
        var fontPx = (int)Math.Round(46d * profile.FontScale);
        var scaleFormat = EmbeddedResourceStore.Lookup(1677, 46761, 2, -101924071);
        _controls.LatencyLabel.Text =
            $"{EmbeddedResourceStore.Lookup(1674, 46716, 19, -406087739)}{profile.SubY}" +
            $"{EmbeddedResourceStore.Lookup(1675, 46735, 19, -127619429)}{fontPx}" +
            $"{EmbeddedResourceStore.Lookup(1676, 46754, 7, -2092238357)}{profile.FontScale.ToString(scaleFormat)}" +
            $"{EmbeddedResourceStore.Lookup(104, 2869, 4, -1957639057)}{source}" +
            $"{EmbeddedResourceStore.Lookup(1678, 46763, 25, -1034848037)}";
        if (_controls.BufferValueLabel != null)
        {
            // The ROI text is built from GetEffectiveRoi(); HasCustomRoi only chooses which
            // surrounding wording is used.
            var roi = profile.GetEffectiveRoi();
            var roiFormat = EmbeddedResourceStore.Lookup(340, 11424, 2, -1218487341);
            var coordinates =
                $"{roi.X.ToString(roiFormat)}{EmbeddedResourceStore.Lookup(567, 17812, 4, -892401717)}" +
                $"{roi.Y.ToString(roiFormat)}{EmbeddedResourceStore.Lookup(1680, 46810, 9, -1290256287)}" +
                $"{roi.Width.ToString(roiFormat)}{EmbeddedResourceStore.Lookup(1681, 46819, 6, -1720835253)}" +
                $"{roi.Height.ToString(roiFormat)}";
            _controls.BufferValueLabel.Text = profile.HasCustomRoi
                ? $"{EmbeddedResourceStore.Lookup(1683, 46880, 23, -1206529513)}{profileName}{EmbeddedResourceStore.Lookup(1684, 46903, 4, -296189341)}{coordinates}{EmbeddedResourceStore.Lookup(590, 18179, 2, -331990979)}"
                : $"{EmbeddedResourceStore.Lookup(1679, 46788, 22, -397779925)}{coordinates}{EmbeddedResourceStore.Lookup(1682, 46825, 55, -1329510423)}";
        }

        // Runs last, so the labels above are built from the profile before the sliders are moved
        // to match it.
        ApplyProfileToSliders(profile, fontPx);
    }

    /// <summary>
    /// Writes profile values into controls with the loading flag raised, so slider handlers that
    /// check it skip their work. The earlier flag value is restored in the finally block.
    /// </summary>
    private void ApplyProfileToSliders(PerGameTvLayoutProfile profile, int fontPx)
    {
        var previousState = _callbacks.IsLoadingUiSettings();
        _callbacks.SetLoadingUiSettings(true);
        try
        {
            if (_controls.LatencySlider != null)
            {
                // The slider is clamped to 10–360, but the label below shows the unclamped SubY. A
                // SubY of 400 would therefore put the slider at 360 while the label still reads
                // 400.
                _controls.LatencySlider.Value = Math.Clamp(profile.SubY, 10, 360);
            }

            if (_controls.BufferLabel != null)
            {
                _controls.BufferLabel.Text = $"{profile.SubY}{EmbeddedResourceStore.Lookup(1685, 46907, 3, -589180171)}";
            }

            if (_controls.ThemeIntensitySlider != null)
            {
                // The scale is stored as a fraction and the slider works in percent. For example,
                // 0.74 becomes 74. The result is limited to 50–160.
                _controls.ThemeIntensitySlider.Value = Math.Clamp(Math.Round(profile.FontScale * 100d), 50d, 160d);
            }

            if (_controls.ThemeLabel != null)
            {
                var scaleFormat = EmbeddedResourceStore.Lookup(1677, 46761, 2, -101924071);
                _controls.ThemeLabel.Text =
                    $"{fontPx}{EmbeddedResourceStore.Lookup(1676, 46754, 7, -2092238357)}" +
                    $"{profile.FontScale.ToString(scaleFormat)}{EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297)}";
            }
        }
        finally
        {
            _callbacks.SetLoadingUiSettings(previousState);
        }
    }

    /// <summary>
    /// The two percentage labels are rebuilt from the truncated slider values, so 64.9 is shown as
    /// 64.
    /// </summary>
    public void UpdateSliderLabels()
    {
        if (_controls.TvBgOpacityValueText != null && _controls.TvBgOpacitySlider != null)
        {
            _controls.TvBgOpacityValueText.Text = $"{(int)_controls.TvBgOpacitySlider.Value}{EmbeddedResourceStore.Lookup(78, 2218, 1, -738528763)}";
        }

        if (_controls.TvVoiceVolumeValueText != null && _controls.TvVoiceVolumeSlider != null)
        {
            _controls.TvVoiceVolumeValueText.Text = $"{(int)_controls.TvVoiceVolumeSlider.Value}{EmbeddedResourceStore.Lookup(78, 2218, 1, -738528763)}";
        }

        // Preview, TV session and state are only updated while IsLoadingUiSettings() is false and
        // the window is loaded; the percentage labels above are refreshed regardless.
        if (_callbacks.IsLoadingUiSettings() || !_callbacks.IsWindowLoaded())
        {
            return;
        }

        UpdatePreviewLayout();
        _callbacks.RefreshTvSession();
        PushTvState();
    }

    /// <summary>
    /// Reads the two sliders back into the profile as a manual override. A missing slider keeps the
    /// profile's existing value.
    /// </summary>
    public void SaveCurrentProfile()
    {
        if (_callbacks.IsLoadingUiSettings() || !_callbacks.IsWindowLoaded())
        {
            return;
        }

        var profile = LoadProfile(_callbacks.ResolveGameId());
        var subY = _controls.LatencySlider != null
            ? (int)Math.Round(_controls.LatencySlider.Value)
            : profile.SubY;
        // Percent is converted back to a two-decimal fraction, for example 74 → 0.74. This mirrors
        // the ×100 conversion in ApplyProfileToSliders.
        var fontScale = _controls.ThemeIntensitySlider != null
            ? Math.Round(_controls.ThemeIntensitySlider.Value / 100d, 2)
            : profile.FontScale;
        // This is stored as a manual override. UpdateLabels then reports it as the layout source,
        // ahead of any auto-align samples.
        TvLayoutAligner.ApplyManualOverride(profile, subY, fontScale);
        UpdateLabels();
        UpdatePreviewLayout();
        _callbacks.RefreshTvSession();
        PushTvState();
        _eventBus.Publish(new GameSubtitleStyle(profile.GameId, profile.SubY, profile.FontScale));
    }

    public void ReportProfileStatus()
    {
        var profile = LoadProfile(_callbacks.ResolveGameId());
        // Unlike SaveCurrentProfile, this does not read the sliders: it puts the game's layout
        // back to the defaults (SubY 70, scale 0.74, auto-align on again), and UpdateLabels then
        // moves the sliders to those values.
        TvLayoutAligner.ResetToDefaults(profile);
        UpdateLabels();
        UpdatePreviewLayout();
        _callbacks.RefreshTvSession();
        PushTvState();
        // Unlike the other edit paths, this reports a status message and publishes no
        // GameSubtitleStyle event.
        _callbacks.SetTvModuleStatus(
            EmbeddedResourceStore.Lookup(1686, 46910, 62, -160725221) + profile.DisplayName + EmbeddedResourceStore.Lookup(1687, 46972, 30, -2059432349),
            TvModuleStatusTone.Info);
    }

    public void ResetRoi()
    {
        var profile = LoadProfile(_callbacks.ResolveGameId());
        // The reset ROI is read back through GetEffectiveRoi() and pushed to the callback. The
        // status text therefore shows the ROI that is actually in effect, not a separate default.
        profile.ResetRoiToDefault();
        var roi = profile.GetEffectiveRoi();
        _callbacks.SetSubtitleRoi(roi);
        UpdateLabels();
        // Unlike the other edit paths, this does not call PushTvState or update the preview.
        _callbacks.RefreshTvSession();

        var roiFormat = EmbeddedResourceStore.Lookup(340, 11424, 2, -1218487341);
        _callbacks.SetTvModuleStatus(
            $"{EmbeddedResourceStore.Lookup(1688, 47002, 38, -797267533)}{profile.DisplayName}" +
            $"{EmbeddedResourceStore.Lookup(1689, 47040, 28, -340950023)}{roi.X.ToString(roiFormat)}" +
            $"{EmbeddedResourceStore.Lookup(567, 17812, 4, -892401717)}{roi.Y.ToString(roiFormat)}" +
            $"{EmbeddedResourceStore.Lookup(1680, 46810, 9, -1290256287)}{roi.Width.ToString(roiFormat)}" +
            $"{EmbeddedResourceStore.Lookup(1681, 46819, 6, -1720835253)}{roi.Height.ToString(roiFormat)}" +
            $"{EmbeddedResourceStore.Lookup(590, 18179, 2, -331990979)}",
            TvModuleStatusTone.Success);
    }

    /// <summary>
    /// Positive steps get a wrapped label around the number. Zero and negative steps both get a
    /// single fixed label.
    /// </summary>
    private static string FormatStepLabel(int step)
    {
        if (step > 0)
        {
            return $"{EmbeddedResourceStore.Lookup(922, 28780, 1, -535774277)}{step}{EmbeddedResourceStore.Lookup(1690, 47068, 9, -1696945157)}";
        }

        return EmbeddedResourceStore.Lookup(1691, 47077, 10, -276653881);
    }

    /// <summary>
    /// Redraws only the preview; unlike UpdateSliderLabels, it skips the TV session refresh and the
    /// state push.
    /// </summary>
    public void RefreshIfAllowed()
    {
        if (!_callbacks.IsLoadingUiSettings() && _callbacks.IsWindowLoaded())
        {
            UpdatePreviewLayout();
        }
    }

    /// <summary>
    /// Keeps the preview card sizing, text and chrome in lockstep with the overlay controls.
    /// </summary>
    public void UpdatePreviewLayout()
    {
        // All four preview elements are required, because the helper methods below write to them
        // without null checks. The title and subtitle lines are optional and are checked one by
        // one.
        if (_controls.OverlayPreviewBorder == null ||
            _controls.OverlayCaptionText == null ||
            _controls.OverlayFooterText == null ||
            _controls.OverlayBadgeText == null)
        {
            return;
        }

        // The clamp limits the preset to 0–5, so the switch in ApplyPreviewCardChrome always hits
        // one of its cases.
        var stylePreset = Math.Clamp(_controls.TvVisualStyleCombo?.SelectedIndex ?? 0, 0, 5);
        var isCompact = _controls.TvSubModeCombo?.SelectedIndex == 1;
        // A null speaker-layout combo counts as index 1, which hides the caption line.
        var hideCaption = (_controls.TvSpeakerLayoutCombo?.SelectedIndex ?? 1) == 1;
        var colorMode = _controls.TvSpeakerColorCombo?.SelectedIndex ?? 1;
        var historyLines = _controls.TvScrollModeCombo?.SelectedIndex ?? 1;
        // The preview reads the font scale from the slider, not from the profile. An unsaved
        // slider move is therefore already visible here.
        var fontScale = (_controls.ThemeIntensitySlider?.Value ?? 74d) / 100d;

        // The real border width is used only when it is above 160 px, which also excludes the zero
        // width before layout. Otherwise a 940 px card is assumed.
        var cardWidth = _controls.OverlayBorder != null && _controls.OverlayBorder.ActualWidth > 160d
            ? _controls.OverlayBorder.ActualWidth
            : 940d;
        var cardScale = SubtitleLayout.ComputeAspectScale(cardWidth, 1920d, 1080d);
        // For example, a scale of 0.74 and a card scale of 0.5 give 46 × 0.74 × 0.5 ≈ 17.0 px. The
        // result is kept between 11 and 34 px.
        var fontPx = Math.Clamp(46d * fontScale * cardScale, 11d, 34d);
        var widthFraction = (_controls.TvSubWidthCombo?.SelectedIndex ?? 0) switch
        {
            1 => 0.6,
            2 => 0.75,
            3 => 0.9,
            _ => 0.84
        };
        // For example, a 940 px card at the default fraction of 0.84 gives min(916, 789.6) = 789.6
        // px. The outer Max keeps the width at 180 px or more on very narrow cards.
        _controls.OverlayPreviewBorder.MaxWidth = Math.Max(180d, Math.Min(cardWidth - 24d, cardWidth * widthFraction));
        var backgroundOpacity = (_controls.TvBgOpacitySlider?.Value ?? 65d) / 100d;
        var showBadge = _controls.TvShowSourceCheck?.IsChecked == true;

        UpdatePanelAvailability(stylePreset, isCompact, historyLines);
        var sizeStep = SubtitleScaling.ClampFontStepPercent((int)Math.Round(_controls.TvHistoryScaleStepSlider?.Value ?? 10d));
        var fadeStep = SubtitleScaling.ClampLineStepPercent((int)Math.Round(_controls.TvHistoryFadeStepSlider?.Value ?? 20d));
        if (_controls.TvHistoryScaleStepValueText != null)
        {
            _controls.TvHistoryScaleStepValueText.Text = FormatStepLabel(sizeStep);
        }

        if (_controls.TvHistoryFadeStepValueText != null)
        {
            _controls.TvHistoryFadeStepValueText.Text = FormatStepLabel(fadeStep);
        }

        // The stroke is scaled relative to a 26 px font. For example, 13 px gives 0.5, which
        // clamps up to 0.55, and 26 px gives exactly 1.
        var strokeScale = Math.Clamp(fontPx / 26d, 0.55, 1.45);
        // The text is styled before the card chrome because the chrome step overrides some of the
        // stroke thicknesses set here. Reversing the two calls would lose those per-preset
        // overrides.
        ApplyPreviewText(stylePreset, isCompact, hideCaption, colorMode, historyLines, fontPx, strokeScale, showBadge, sizeStep, fadeStep);
        ApplyPreviewCardChrome(stylePreset, isCompact, backgroundOpacity, strokeScale, cardScale);
    }

    private void UpdatePanelAvailability(int stylePreset, bool isCompact, int historyLines)
    {
        if (_controls.AdvancedPanel != null)
        {
            // Outside compact mode, only presets 2, 3 and 5 enable the panel. Otherwise it stays
            // visible but dimmed to 42% opacity.
            var enabled = isCompact || stylePreset is 2 or 3 or 5;
            _controls.AdvancedPanel.IsEnabled = enabled;
            _controls.AdvancedPanel.Opacity = enabled ? 1d : 0.42;
        }

        if (_controls.FooterPanel != null)
        {
            // The footer panel is collapsed in compact mode or when history lines is 0 or less.
            // Its opacity is reset to 1 either way.
            var visible = !isCompact && historyLines >= 1;
            _controls.FooterPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            _controls.FooterPanel.IsEnabled = visible;
            _controls.FooterPanel.Opacity = 1d;
        }

        if (_controls.TvBgOpacityValueText != null && _controls.TvBgOpacitySlider != null)
        {
            _controls.TvBgOpacityValueText.Text = $"{(int)_controls.TvBgOpacitySlider.Value}{EmbeddedResourceStore.Lookup(78, 2218, 1, -738528763)}";
        }
    }

    private void ApplyPreviewText(
        int stylePreset,
        bool isCompact,
        bool hideCaption,
        int colorMode,
        int historyLines,
        double fontPx,
        double strokeScale,
        bool showBadge,
        int sizeStep,
        int fadeStep)
    {
        var highlight = stylePreset == 1;
        // colorMode 0 uses the main brush everywhere. Mode 1 keeps the main fill and colours only
        // the prefix. Mode 2 uses the accent brush for both the fill and the prefix.
        var colored = colorMode != 0;
        Brush mainBrush = highlight
            ? new SolidColorBrush(WpfColor.FromRgb(253, 224, 71))
            : Brushes.White;
        var accentBrush = colored
            ? _callbacks.ResolveBrush(EmbeddedResourceStore.Lookup(1692, 47087, 7, -16084533), stylePreset, true)
            : mainBrush;

        _controls.OverlayFooterText.FontSize = fontPx;
        // The caption is 62% of the main font, but never below 9 px. For example, a 12 px main
        // font gives 7.44, which is raised to 9.
        _controls.OverlayCaptionText.FontSize = Math.Max(9d, fontPx * 0.62);
        _controls.OverlayFooterText.Fill = colorMode == 2 ? accentBrush : mainBrush;
        _controls.OverlayFooterText.PrefixFill = accentBrush;
        _controls.OverlayFooterText.StrokeThickness = 2.8 * strokeScale;

        if (hideCaption)
        {
            _controls.OverlayCaptionText.Visibility = Visibility.Collapsed;
            _controls.OverlayFooterText.Text = EmbeddedResourceStore.Lookup(1694, 47145, 60, -1673776533);
            // With the caption hidden, the prefix length is taken from the looked-up string's
            // length. That many leading characters of the footer text get the accent prefix fill.
            _controls.OverlayFooterText.PrefixLength = EmbeddedResourceStore.Lookup(1695, 47205, 9, -1785931875).Length;
        }
        else
        {
            _controls.OverlayCaptionText.Text = EmbeddedResourceStore.Lookup(1692, 47087, 7, -16084533);
            _controls.OverlayCaptionText.Visibility = Visibility.Visible;
            _controls.OverlayFooterText.Text = EmbeddedResourceStore.Lookup(1693, 47094, 51, -952589227);
            _controls.OverlayFooterText.PrefixLength = 0;
        }

        _controls.OverlayCaptionText.Fill = accentBrush;
        _controls.OverlayCaptionText.StrokeThickness = 2d * strokeScale;
        _controls.OverlayBadgeText.FontSize = Math.Max(8.5, fontPx * 0.56);
        _controls.OverlayBadgeText.StrokeThickness = 1.7 * strokeScale;
        _controls.OverlayBadgeText.Visibility = showBadge ? Visibility.Visible : Visibility.Collapsed;

        if (_controls.OverlayTitleText != null)
        {
            _controls.OverlayTitleText.FontSize = Math.Max(9d, fontPx * SubtitleScaling.GetFontScaleFactor(sizeStep, 2));
            // The title line needs at least 2 history lines and the subtitle line needs at least
            // 1, so raising the history count reveals the subtitle line first.
            _controls.OverlayTitleText.Visibility = !isCompact && historyLines >= 2 ? Visibility.Visible : Visibility.Collapsed;
            // The size and fade factors are taken at level 2 for the title and level 1 for the
            // subtitle. Each steps further from the main line as the level rises.
            _controls.OverlayTitleText.Opacity = SubtitleScaling.GetLineScaleFactor(fadeStep, 2);
            _controls.OverlayTitleText.StrokeThickness = 2.1 * strokeScale;
        }

        if (_controls.OverlaySubtitleText != null)
        {
            _controls.OverlaySubtitleText.FontSize = Math.Max(9.5, fontPx * SubtitleScaling.GetFontScaleFactor(sizeStep, 1));
            _controls.OverlaySubtitleText.Visibility = !isCompact && historyLines >= 1 ? Visibility.Visible : Visibility.Collapsed;
            _controls.OverlaySubtitleText.Opacity = SubtitleScaling.GetLineScaleFactor(fadeStep, 1);
            _controls.OverlaySubtitleText.StrokeThickness = 2.4 * strokeScale;
        }

        if (_controls.OverlayTitleText != null)
        {
            Brush titleBrush = highlight
                ? new SolidColorBrush(WpfColor.FromRgb(254, 240, 138))
                : new SolidColorBrush(WpfColor.FromRgb(226, 232, 240));
            var titleAccent = colored
                ? _callbacks.ResolveBrush(EmbeddedResourceStore.Lookup(557, 17632, 5, -1383864775), stylePreset, true)
                : titleBrush;
            _controls.OverlayTitleText.Fill = colorMode == 2 ? titleAccent : titleBrush;
            _controls.OverlayTitleText.PrefixFill = titleAccent;
        }

        if (_controls.OverlaySubtitleText != null)
        {
            Brush subtitleBrush = highlight
                ? new SolidColorBrush(WpfColor.FromRgb(253, 224, 71))
                : new SolidColorBrush(WpfColor.FromRgb(241, 245, 249));
            var subtitleAccent = colored
                ? _callbacks.ResolveBrush(EmbeddedResourceStore.Lookup(560, 17682, 5, -117272651), stylePreset, true)
                : subtitleBrush;
            _controls.OverlaySubtitleText.Fill = colorMode == 2 ? subtitleAccent : subtitleBrush;
            _controls.OverlaySubtitleText.PrefixFill = subtitleAccent;
        }
    }

    private void ApplyPreviewCardChrome(int stylePreset, bool isCompact, double backgroundOpacity, double strokeScale, double cardScale)
    {
        var card = _controls.OverlayPreviewBorder;
        // For example, an opacity of 0.65 gives round(165.75) = 166. The clamp keeps out-of-range
        // slider values within a valid byte.
        var alpha = (byte)Math.Clamp(Math.Round(backgroundOpacity * 255d), 0d, 255d);
        // The bottom margin follows the slider at 14% of its value. For example, 70 gives
        // round(9.8) = 10. The result is kept between 8 and 30 px.
        var bottomMargin = Math.Clamp(Math.Round((_controls.LatencySlider?.Value ?? 70d) * 0.14), 8d, 30d);

        // The effect, border, radius and padding are reset before the switch so that the previous
        // preset's chrome does not carry over; each case then sets only what differs.
        card.Effect = null;
        card.BorderThickness = new Thickness(0d);
        card.BorderBrush = Brushes.Transparent;
        card.CornerRadius = new CornerRadius(Math.Round(10d * cardScale));
        card.Padding = new Thickness(Math.Round(18d * cardScale), Math.Round(8d * cardScale), Math.Round(18d * cardScale), Math.Round(8d * cardScale));

        switch (stylePreset)
        {
            case 0:
            case 1:
                card.Background = Brushes.Transparent;
                card.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 8d, ShadowDepth = 2d, Opacity = 0.85 };
                break;
            case 2:
                card.Background = new SolidColorBrush(WpfColor.FromArgb(alpha, 10, 12, 18));
                // The border alpha is half the background alpha, capped at 70. For example, an
                // alpha of 166 gives min(70, 83) = 70.
                card.BorderBrush = new SolidColorBrush(WpfColor.FromArgb((byte)Math.Min(70, alpha / 2), 255, 255, 255));
                card.BorderThickness = new Thickness(1d);
                card.CornerRadius = new CornerRadius(Math.Round(12d * cardScale));
                card.Padding = new Thickness(Math.Round(20d * cardScale), Math.Round(10d * cardScale), Math.Round(20d * cardScale), Math.Round(10d * cardScale));
                _controls.OverlayFooterText.StrokeThickness = 1.6 * strokeScale;
                if (_controls.OverlayTitleText != null)
                {
                    _controls.OverlayTitleText.StrokeThickness = 1.2 * strokeScale;
                }

                if (_controls.OverlaySubtitleText != null)
                {
                    _controls.OverlaySubtitleText.StrokeThickness = 1.4 * strokeScale;
                }
                break;
            case 3:
                // The gradient runs vertically from fully transparent at the top to the chosen
                // alpha at the bottom.
                card.Background = new LinearGradientBrush(
                    WpfColor.FromArgb(0, 6, 8, 14),
                    WpfColor.FromArgb(alpha, 6, 8, 14),
                    new Point(0.5, 0d),
                    new Point(0.5, 1d));
                // The radius has a 4 px floor that the other presets lack, so it stays visible on
                // small cards.
                card.CornerRadius = new CornerRadius(Math.Max(4d, Math.Round(6d * cardScale)));
                card.Padding = new Thickness(Math.Round(28d * cardScale), Math.Round(14d * cardScale), Math.Round(28d * cardScale), Math.Round(12d * cardScale));
                _controls.OverlayFooterText.StrokeThickness = 2.2 * strokeScale;
                break;
            case 4:
                card.Background = Brushes.Transparent;
                // This preset relies on the drop shadow instead of outlines. Every stroke,
                // including the caption and the badge, is set to zero.
                _controls.OverlayFooterText.StrokeThickness = 0d;
                _controls.OverlayCaptionText.StrokeThickness = 0d;
                _controls.OverlayBadgeText.StrokeThickness = 0d;
                if (_controls.OverlayTitleText != null)
                {
                    _controls.OverlayTitleText.StrokeThickness = 0d;
                }

                if (_controls.OverlaySubtitleText != null)
                {
                    _controls.OverlaySubtitleText.StrokeThickness = 0d;
                }

                card.Effect = new DropShadowEffect { Color = Colors.Black, BlurRadius = 12d, ShadowDepth = 3d, Opacity = 0.95 };
                break;
            case 5:
            {
                // The background is at least 210 alpha, so the opacity slider can only make this
                // preset more opaque, never less.
                var solidAlpha = (byte)Math.Max((int)alpha, 210);
                card.Background = new SolidColorBrush(WpfColor.FromArgb(solidAlpha, 8, 10, 14));
                card.BorderBrush = new SolidColorBrush(WpfColor.FromArgb(55, 255, 255, 255));
                card.BorderThickness = new Thickness(1d);
                card.CornerRadius = new CornerRadius(Math.Round(10d * cardScale));
                card.Padding = new Thickness(Math.Round(22d * cardScale), Math.Round(11d * cardScale), Math.Round(22d * cardScale), Math.Round(11d * cardScale));
                _controls.OverlayFooterText.StrokeThickness = 1.2 * strokeScale;
                if (_controls.OverlayTitleText != null)
                {
                    _controls.OverlayTitleText.StrokeThickness = 1d * strokeScale;
                }

                if (_controls.OverlaySubtitleText != null)
                {
                    _controls.OverlaySubtitleText.StrokeThickness = 1.1 * strokeScale;
                }
                break;
            }
        }

        // The reference check matches presets 0, 1 and 4, which assign Brushes.Transparent itself.
        // In compact mode those get a dark background with alpha of at least 220.
        if (isCompact && ReferenceEquals(card.Background, Brushes.Transparent))
        {
            var compactAlpha = (byte)Math.Max((int)alpha, 220);
            card.Background = new SolidColorBrush(WpfColor.FromArgb(compactAlpha, 8, 10, 14));
        }

        // The margin is set after the switch because no preset changes it; only the bottom margin
        // depends on the latency slider.
        card.Margin = new Thickness(16d, 8d, 16d, bottomMargin);
    }
}
