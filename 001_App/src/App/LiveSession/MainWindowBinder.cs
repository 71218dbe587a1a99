/*
 * Connects the main window's feature modules to one another when the window starts up.
 * InitializeWindow calls the binders in a fixed order, and each binder stores its module in a
 * property on the MainWindow, such as ConnectionPage, FeatureTour or VoiceModels. The small bridge
 * classes each hold the window, and their methods are passed to module constructors as delegates.
 * Those methods read the window's module properties through null-conditional access at the moment
 * they are called, not when they are bound. A module can therefore be created before a module it
 * calls back into, and a missing module gives a fallback value instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using App.Composition;
using App.Media;
using DictionaryCatalog;
using Messaging;
using PronounGuides;
using RemotePlay.Sessions;
using ScreenTranslation;
using Microsoft.Win32;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Dictionary;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.Modules.ScreenAr;
using PS5Translator.Core.Pipeline;
using PS5Translator.Core.Security;
using PS5Translator.Core.Translation;
using PS5Translator.Core.Updates;
using PS5Translator.Windows.Modules.ApiKeysAndRouting;
using PS5Translator.Windows.Modules.CatalogAndUpdates;
using PS5Translator.Windows.Modules.LiveSessionAndCapture;
using PS5Translator.Windows.Modules.Ps5Bridge;
using PS5Translator.Windows.Modules.StudioAndPresets;
using PS5Translator.Windows.Modules.TtsAndVoice;
using PS5Translator.Windows.Modules.TvAndLanCompanion;
using PS5Translator.Windows.Services;
using PS5Translator.Windows.Views;
using static App.Composition.EmbeddedResourceStore;

namespace App.LiveSession;

internal static partial class MainWindowBinder
{
    /// <summary>
    /// Wires every module onto the window in a fixed order. CreatePageCoordinator reads
    /// window.Overlay and only hooks the overlay's profile saver if Overlay is already set at that
    /// point. BindCatalogAndUpdates runs after it, so a move changes which modules exist when each
    /// binder runs.
    /// </summary>
    internal static void InitializeWindow(MainWindow window, string startupArgument)
    {
        // The handler state holds the window so that its instance method can be given to the event
        // bus as a delegate. Every binder below gets the window through this object.
        var refreshState = new PageRefreshState { Window = window };
        BindApiKeysModule(refreshState.Window);
        BindGamePlayerModule(refreshState.Window);
        CreateFeatureTour(refreshState.Window);
        BindPs5Bridge(refreshState.Window);
        BindTtsAndVoice(refreshState.Window);
        // CreatePageCoordinator sets window.ConnectionPage. Later binders and the bridge callbacks
        // look it up through that property.
        CreatePageCoordinator(refreshState.Window);
        BindCatalogAndUpdates(refreshState.Window);
        // VoiceModelService is only built when the Turbo feature is enabled. Otherwise window.VoiceModels,
        // the VoiceRuntimeInstaller's installer and the validator runtime are not set by this method.
        if (TurboFeature.IsEnabled)
        {
            CreateVoiceModelService(refreshState.Window);
        }

        // Subscribed after all modules are bound, so the first progress event already finds
        // Speech set if a binder assigned it.
        refreshState.Window.EventBus.Publish<InstallCheck>(refreshState.OnDownloadProgress);
        // The studio and TV companion binders run after the progress handler has been given to the
        // bus, and BindStudioAndPresets is the only binder here that receives the startup
        // argument.
        BindStudioAndPresets(refreshState.Window, startupArgument);
        BindTvCompanion(refreshState.Window);
    }

    /// <summary>
    /// Builds the voice model service from the runtime installer's install directory and its
    /// model-path lookup, then stores the service on the window. It registers the service's
    /// installer and download method with the same installer and attaches the service's runtime to
    /// the subtitle speaker. VoiceRuntimeInstaller and SubtitleSpeaker are dereferenced without
    /// null checks, so both must already be set when this runs.
    /// </summary>
    private static void CreateVoiceModelService(MainWindow window)
    {
        var service = new VoiceModelService(window.VoiceRuntimeInstaller.InstallDirectory, window.VoiceRuntimeInstaller.GetModelPath, window.EventBus);
        window.VoiceModels = service;
        window.VoiceRuntimeInstaller.RegisterInstaller(service.Installer, service.DownloadModelAsync);
        window.SubtitleSpeaker.AttachEngine(service.Runtime);
    }

    /// <summary>
    /// Passes the window's controls to the OverlayControls constructor by position. The order here
    /// must match the constructor's parameters exactly. Swapping two controls of the same type
    /// still compiles but connects the wrong control.
    /// </summary>
    private static OverlayControls CreateOverlayControls(MainWindow window)
    {
        return new OverlayControls(
            window.StatusDot, window.StatusText, window.StartStopButton, window.ShareIcon, window.ShareText,
            window.SelectRoiButton, window.TranslateMenuButton, window.PauseIcon, window.MenuStatusText,
            window.FavoriteText, window.FavoriteLabel, window.FavoriteDot, window.FavoriteCount,
            window.SearchBorder, window.SearchHint, window.SearchResultText, window.SidebarTipActionButton,
            window.EmptyStateText, window.SidebarConnectionRadio, window.ThemeRadioDark, window.JumpTtsButton,
            window.ThemesFooterRadioA, window.ThemesFooterRadioB, window.ThemesFooterRadioC, window.ThemesFooterBorder,
            window.ThemesToolbarBorder, window.ThemesToolbarHeaderBorder, window.PlayModeCombo, window.ThemesAccentCombo,
            window.ToggleBorderlessButton, window.AutoBorderlessCheck, window.ThemesFontCombo, window.LiveAudioSpeakCheck,
            window.ThemesToolbarPopupFooterComboJ, window.HideDesktopOverlayCheck, window.RollingSubCheck,
            window.ChiakiActionButton, window.ThemesIcon, window.ThemesHintText, window.ThemesStatusText,
            window.ChiakiUpdateButton, window.ThemesNameText, window.PsnNumericIdTextBox, window.PsnAccountIdTextBox,
            window.OcrBruteForceCheck, window.ThemesToolbarHeaderFrame, window.ThemesToolbarRadioA,
            window.ThemesToolbarRadioB, window.ThemesToolbarRadioC, window.ThemesToolbarHeaderDot,
            window.ThemesToolbarCaptionText, window.OcrLayoutModeCombo, window.OcrMinContrastSlider,
            window.ThemesToolbarCaption, window.OcrDedupSlider, window.ThemesToolbarOpacityText,
            window.OcrSmartCooldownCheck, window.OcrIgnoreSfxCheck, window.OcrIgnoreOutliersCheck,
            window.OcrIgnoreSkewCheck, window.OcrIgnoreMenuCheck, window.ThemesToolbarLabelText,
            window.ThemesToolbarList, window.ThemesToolbarListPanel, window.ThemesToolbarSortCombo,
            window.ThemesToolbarSortText, window.ManualGameInputBox, window.ThemesToolbarPopupRadioA,
            window.ThemesToolbarPopupRadioB, window.ShareCommunitySourceLinesCheck, window.ThemesToolbarPopupFooterTitle,
            window.ThemesToolbarPopupFooterIcon, window.ThemesToolbarPopupFooterStackB, window.ThemesToolbarPopupFooterFieldA,
            window.ThemesToolbarPopupFooterFieldB, window.ThemesToolbarPopupFooterComboC, window.FilterBorder,
            window.FilterCountText, window.FilterHintText, window.ThemesSizeCombo, window.ThemesWeightCombo,
            window.ThemesSpacingCombo, window.ThemesAlignCombo, window.ThemesShadowCombo, window.ThemesOutlineCombo,
            window.ThemesLabelText, window.CaptureCardApplyReconnectButton);
    }

    /// <summary>
    /// Packs controls positionally for the options page view, so the argument order must match the
    /// constructor's parameter order. Several controls, such as PlayModeCombo and the OCR checks,
    /// are also passed to OverlayControls, so both views hold the same instances.
    /// </summary>
    private static OptionsPageView CreateOptionsPageView(MainWindow window)
    {
        return new OptionsPageView(
            window.PlayModeCombo, window.ThemesRadioDefault, window.SmartTvRadio, window.ThemesBorder,
            window.ThemesRadioOne, window.ThemesRadioTwo, window.ThemesRadioThree, window.ThemesRadioFour,
            window.ThemesPanel, window.ThemesAccentCombo, window.AutoBorderlessCheck, window.ThemesListPanel,
            window.ThemesOptionsPanel, window.ThemesPreviewBorder, window.OpenGamePlayerButton, window.ThemesSubtitleText,
            window.ThemesEffectBorder, window.ThemesToolbarPanel, window.HideDesktopOverlayCheck, window.ThemesFooterSubText,
            window.ThemesBodyGrid, window.ThemesToolbarGrid, window.ThemesToolbarCheck, window.ThemesToolbarText,
            window.SelectRoiButton, window.QuickTranslateButton, window.HistoryButton, window.TranslateMenuButton, window.MenuStatusText,
            window.ThemesTailPanelI, window.TtsRouteCombo, window.ThemesToolbarPopupFooterBorderJ,
            window.TestOverlayButton, window.ThemesToolbarPopupFooterBorderK,
            window.ThemesToolbarPopupFooterOutlineA, window.ThemesToolbarPopupFooterOutlineB,
            window.ThemesToolbarPopupFooterTextM, window.ThemesToolbarPopupFooterBorderL,
            window.ThemesToolbarPopupFooterOutlineC, window.ThemesToolbarPopupFooterOutlineD,
            window.ThemesToolbarPopupFooterOutlineE, window.OverlayVisualStyleCombo,
            window.OverlayFontSizeSlider, window.ThemesToolbarPopupFooterLabelN,
            window.OverlayMaxWidthSlider, window.ThemesToolbarPopupFooterTextN,
            window.ThemesToolbarPopupFooterStackK, window.OverlaySettingsSlider,
            window.ThemesToolbarPopupFooterLabelO, window.ThemesToolbarPopupFooterLabelP,
            window.ThemesToolbarPopupFooterLabelQ, window.SpeakerLayoutCombo, window.SpeakerColorCombo,
            window.ShowEnglishCheck, window.RollingSubCheck, window.OverlayDisplayModeCombo, window.ThemesTailPanelA,
            window.SourceCoverStyleCombo, window.ThemesTailPanelB, window.ThemesTailTextA, window.OverlayBottomMarginBox,
            window.ToggleAutoAlignOverlayButton, window.ThemesTailIconA, window.ThemesTailTextB, window.ToggleMoveOverlayButton,
            window.ThemesTailIconB, window.ThemesTailTextC, window.ThemesTailPanelC, window.ThemesTailTextD,
            window.CalibrateCaptureViewportButton, window.ThemesTailTextE, window.SubtitleScrollModeCombo, window.ThemesTailPanelD,
            window.HistoryScaleStepSlider, window.ThemesTailTextF, window.HistoryFadeStepSlider, window.ThemesTailTextG,
            window.TtsEnabledCheck, window.VoiceOnlyHideSubtitlesCheck, window.LiveAudioSpeakCheck, window.TtsVoiceCombo,
            window.TtsSpeechRateSlider, window.ThemesTailTextQ, window.TtsVolumeSlider, window.ThemesTailTextR,
            window.TtsSpeakSpeakerCheck, window.TtsOverlapModeCombo, window.TtsQueueCatchUpSlider, window.ThemesTailTextT,
            window.TtsAutoSpeedLongLinesCheck, window.TtsMultiVoiceCheck, window.OcrLayoutModeCombo, window.OcrBruteForceCheck,
            window.OcrMinContrastSlider, window.ThemesToolbarCaption, window.OcrDedupSlider,
            window.ThemesToolbarOpacityText, window.OcrSmartCooldownCheck, window.OcrIgnoreSfxCheck,
            window.OcrIgnoreOutliersCheck, window.OcrIgnoreSkewCheck, window.OcrIgnoreMenuCheck,
            window.TvSubModeCombo, window.TvVisualStyleCombo, window.TvBgOpacitySlider, window.ThemesTailTextI,
            window.TvSpeakerLayoutCombo, window.TvSubWidthCombo, window.TvScrollModeCombo, window.TvHistoryScaleStepSlider,
            window.ThemesTailTextN, window.TvHistoryFadeStepSlider, window.ThemesTailTextO, window.TvShowSourceCheck,
            window.TvSpeakerColorCombo, window.TvKeepLastCombo, window.TvVoiceVolumeSlider, window.ThemesTailTextS,
            window.PronounCheck, window.PronounRewriteCheck,
            window.ProfanitySoftenCheck, window.PronounAiLearnCheck,
            window.ShareCommunitySourceLinesCheck, window.ThemesToolbarPopupCheck, window.LanPortBox,
            window.LanPinBox, window.AutoCheckUpdatesCheck);
    }

    /// <summary>
    /// Creates the connection page coordinator from three parts: the window's event bus and image
    /// cache, a set of connection-page controls, and a ShellCallbacks bundle whose members mostly
    /// route through a DialogBridge. Afterwards it hooks the stream-profile saver onto the desktop
    /// overlay, which feeds profile changes back into the new coordinator's pairing panel.
    /// </summary>
    private static void CreatePageCoordinator(MainWindow window)
    {
        // The bridge keeps only the window. Every callback it supplies re-reads the window's
        // module properties when invoked.
        var bridge = new DialogBridge { Window = window };
        var controls = new ConnectionPageControls(
            window.ActionPanel, window.ProgressGrid, window.ProgressDot, window.ProgressLabel, window.ErrorGrid,
            window.SidebarConnectionRadio, window.PlayModeCombo, window.ThemesColorCombo, window.ProbePs5NowButton,
            window.ThemesTitleText, window.ThemesTitleIcon, window.ThemesDot, window.ThemesCountText,
            window.ThemesFooterPanel, window.ThemesHeaderPanel, window.ThemesStatusDot, window.ThemesVersionText,
            window.DiscoverPs5LanButton, window.ThemesModeRadioA, window.ThemesModeRadioB, window.ThemesModeRadioC,
            window.ThemesModeCombo, window.ThemesModePanel, window.ThemesColorPanel, window.Ps5IpBox,
            window.ThemesHexLabel, window.Ps5ConsolePinBox, window.ThemesRgbLabel, window.DiagnosePs5Button,
            window.ThemesSwatchBorder, window.ThemesSwatchText, window.ThemesSwatchPanel, window.ThemesGradientPanel,
            window.ThemesEffectsPanel, window.ThemesEffectCombo, window.ThemesEffectTypeCombo,
            window.ThemesEffectSourceCombo, window.ThemesEffectTargetCombo, window.ThemesEffectEnabledCheck,
            window.ThemesEffectSlider, window.ThemesEffectText, window.ThemesEffectInvertCheck,
            window.ThemesEffectVisibleCheck, window.ThemesEffectBlendCombo, window.ThemesEffectLabel,
            window.Ps5StreamApplyReconnectButton, window.Ps5PairIpMirrorBox, window.ThemesGradientLabel, window.ThemesGradientDot,
            window.ThemesGradientText, window.TogglePsnStepBodyButton, window.ThemesShadowText, window.ToggleManualPsnIdButton,
            window.ThemesOutlineText, window.ThemesOutlineDot, window.ThemesOpacityText, window.ThemesOpacityPanel,
            window.PsnRedirectTextBox, window.PsnRedirectHintText, window.ExchangeSonyOAuthButton, window.ThemesBlurPanel,
            window.PsnNumericIdTextBox, window.PsnNumericIdHintText, window.PsnAccountIdTextBox,
            window.PsnAccountIdHintText, window.Ps5PairPinTextBox, window.Ps5PairPinHintText, window.PairPs5PinButton);
        // The lambdas read window.Overlay, window.TvCompanion and window.ConnectionPage when they
        // are invoked, not now. Modules bound after this point, such as the TV companion, are
        // therefore seen once they exist. The discovery refresh returns a completed task while
        // ConnectionPage is null.
        var callbacks = new ShellCallbacks(
            window.Dispatcher,
            window.ApiClient,
            bridge.GetActiveFrameSource,
            bridge.GetConnectedDeviceCount,
            bridge.IsWindowLoaded,
            bridge.FindResource,
            bridge.SetStatus,
            message => window.Overlay?.PipelineAndLogs.AppendStatusMessage(message),
            () => window.TvCompanion?.DeviceController.RefreshOverlay(),
            () => window.Overlay?.RoiAndMenu.RunFullScreenMenuTranslateAsync(),
            bridge.ConfirmPairing,
            bridge.PickSaveFilePath,
            bridge.PickOpenFilePath,
            bridge.GetStreamProfile,
            bridge.ApplyStreamProfile,
            () => window.ConnectionPage?.RemotePlay.RefreshDiscoveryAsync() ?? Task.CompletedTask,
            bridge.ResolveSmartTvAccount);
        // ConnectionPage is assigned before the overlay check. The discovery lambda above and
        // DialogBridge.SaveStreamProfile both reach back through this property, so they only work
        // after this assignment.
        window.ConnectionPage = new PageCoordinator(window.EventBus, window.ImageCache, callbacks, controls);

        var overlay = window.Overlay;
        // Without an overlay, the page coordinator is still created but the desktop overlay gets no
        // profile saver.
        if (overlay == null)
        {
            return;
        }

        // From now on, each stream profile change reported by the desktop overlay is passed to
        // ConnectionPage.PairingPanel.ApplyStreamSettings.
        overlay.DesktopOverlay.SetStreamProfileChangedCallback(bridge.SaveStreamProfile);
    }

    /// <summary>
    /// Creates the feature tour host and loads its controller right away, so window.FeatureTour is
    /// usable by every binder that InitializeWindow runs after it.
    /// </summary>
    private static void CreateFeatureTour(MainWindow window)
    {
        var bridge = new ShowcaseBridge { Window = window };
        // The store path is a file under the user's LocalApplicationData folder: one looked-up
        // folder segment followed by one looked-up file name.
        var storePath = Path.Combine(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Lookup(124, 3521, 13, -1200436743)),
            Lookup(2743, 87174, 19, -46890615));
        // The dependencies combine fixed values with live callbacks. The fixed values are the app
        // version string, the store path and one more looked-up string. The callbacks are checked
        // on each call: window loaded and visible, entitlement unlocked, desktop overlay settings
        // save, status text, showcase display and link handling.
        var dependencies = new OverlayDependencies(
            window.Dispatcher,
            window.ApiClient,
            AppUpdater.GetVersionString(),
            storePath,
            Lookup(2742, 87151, 23, -1166313635),
            bridge.IsWindowLoaded,
            bridge.IsWindowVisible,
            SharedCallbacks.IsUnlocked,
            () => window.Overlay?.DesktopOverlay.SaveSettings(),
            bridge.SetStatusText,
            bridge.ShowShowcase,
            bridge.OpenUrl);
        // The host receives the window's shared event bus together with the dependency bundle.
        window.FeatureTour = new ControllerHost(window.EventBus, dependencies);
        // Loads the controller's state immediately instead of waiting for first use.
        window.FeatureTour.Controller.EnsureLoaded();
    }

    /// <summary>
    /// Prefers the game player's video stage when the player is loaded, visible and not minimized.
    /// Modes 1 and 3 take the stage even when the player reports it as not visible. If the player
    /// yields no bounds, this falls back to the desktop overlay, and to null when there is no
    /// overlay.
    /// </summary>
    private static PixelRect? GetVideoStageBounds(MainWindow window)
    {
        // The play mode comes from the combo's selected index and is 0 when the combo is missing.
        // For example, index 3 sets forceStage, so a visible, non-minimized player gives its stage
        // bounds even if it reports the live stage as hidden.
        int mode = window.PlayModeCombo?.SelectedIndex ?? 0;
        bool forceStage = mode == 1 || mode == 3;
        var player = window.Overlay?.RoiAndMenu.ActiveGamePlayerWindow;
        if (player != null
            && player.IsLoaded
            && player.IsVisible
            && player.WindowState != WindowState.Minimized
            && (forceStage || player.IsLiveVideoStageVisible))
        {
            // The bounds come in physical pixels, and the player may return no value. In that case
            // the method falls through to the overlay's capture region instead of returning null
            // early.
            var bounds = player.GetVideoStageBoundsPhysical();
            if (bounds.HasValue)
            {
                return bounds;
            }
        }

        return window.Overlay?.DesktopOverlay.GetCaptureRegion();
    }

    /// <summary>
    /// Picks the window handle for capture from the play mode. In mode 0, if the accent combo's
    /// selected item is a CapturableWindowInfo, its handle is returned. In modes 1 and 3, a loaded,
    /// visible player gives its own HWND through WindowInteropHelper; unlike GetVideoStageBounds,
    /// this does not check whether the player is minimized. Every other case returns IntPtr.Zero,
    /// so mode 2 always yields zero.
    /// </summary>
    private static nint GetCaptureHandle(MainWindow window)
    {
        int mode = window.PlayModeCombo?.SelectedIndex ?? 0;
        if (mode == 0 && window.ThemesAccentCombo?.SelectedItem is CapturableWindowInfo selected)
        {
            return selected.Handle;
        }

        bool usePlayer = mode == 1 || mode == 3;
        var player = window.Overlay?.RoiAndMenu.ActiveGamePlayerWindow;
        if (usePlayer && player != null && player.IsLoaded && player.IsVisible)
        {
            return new WindowInteropHelper(player).Handle;
        }

        return IntPtr.Zero;
    }

    private static void ApplyScreenArModeVisuals(MainWindow window, int mode)
    {
        // Once the dispatcher has begun shutting down, nothing is queued or changed.
        if (window.Dispatcher.HasShutdownStarted)
        {
            return;
        }

        // When called off the UI thread, the window and mode are captured in a small state object.
        // Its method re-enters this one through BeginInvoke, where CheckAccess then passes. The
        // call returns at once without waiting for the update.
        if (!window.Dispatcher.CheckAccess())
        {
            var state = new ScreenArBorderState { Window = window, ScreenArMode = mode };
            window.Dispatcher.BeginInvoke(new Action(state.ApplyBorderStyles));
            return;
        }

        // One accent colour per active mode. Mode 0 and any unknown value share the grey fallback.
        Color color = mode switch
        {
            1 => Color.FromRgb(47, 113, 243),
            3 => Color.FromRgb(56, 189, 248),
            2 => Color.FromRgb(34, 197, 94),
            _ => Color.FromRgb(82, 82, 91),
        };

        if (window.PauseDot != null)
        {
            window.PauseDot.Fill = new SolidColorBrush(color);
            // The dot and the icon below are mutually exclusive: mode 0 shows the pause icon, and
            // any other mode shows the coloured dot.
            window.PauseDot.Visibility = mode != 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        if (window.PauseIcon != null)
        {
            window.PauseIcon.Visibility = mode == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // Each queue button stands for one mode: cancel for 0, retry for 1, skip for 3, clear for
        // 2. The matching button gets the first looked-up resource key and the others get the
        // second. SetResourceReference keeps the border brush following later changes to that
        // resource.
        window.QueueCancelButton?.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty,
            mode == 0 ? Lookup(14, 482, 11, -1430735729) : Lookup(53, 1881, 17, -1435832439));
        window.QueueRetryButton?.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty,
            mode == 1 ? Lookup(14, 482, 11, -1430735729) : Lookup(53, 1881, 17, -1435832439));
        window.QueueSkipButton?.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty,
            mode == 3 ? Lookup(14, 482, 11, -1430735729) : Lookup(53, 1881, 17, -1435832439));
        // A missing clear button ends the method here, so the status text below is not updated
        // either.
        if (window.QueueClearButton == null)
        {
            return;
        }

        window.QueueClearButton.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty,
            mode == 2 ? Lookup(14, 482, 11, -1430735729) : Lookup(53, 1881, 17, -1435832439));

        var statusText = window.MenuStatusText;
        if (statusText == null)
        {
            return;
        }

        var current = statusText.Text;
        // While the status text equals either of these two looked-up strings, it is left as it is
        // and the mode does not overwrite it.
        if (current == Lookup(166, 5378, 12, -205916515) || current == Lookup(167, 5390, 9, -1829322781))
        {
            return;
        }

        // Picks the status text for each mode. Mode 0 and unknown values share the last text.
        statusText.Text = mode switch
        {
            1 => Lookup(130, 4038, 10, -299914969),
            3 => Lookup(131, 4048, 10, -756848951),
            2 => Lookup(132, 4058, 10, -1816303885),
            _ => Lookup(133, 4068, 22, -1298589321),
        };
    }

    /// <summary>
    /// Menu translation counts as busy while a loaded player is minimized, its quality popup is
    /// open, the AR mode popup is open, or the overlay is analysing a menu. With no overlay and
    /// none of these, it is not busy.
    /// </summary>
    private static bool IsMenuTranslateBusy(MainWindow window)
    {
        var player = window.Overlay?.RoiAndMenu.ActiveGamePlayerWindow;
        if (player != null && player.IsLoaded && player.WindowState == WindowState.Minimized)
        {
            return true;
        }

        // The quality-popup check does not require the player to be loaded, unlike the minimized
        // check above.
        if (player != null && player.IsQualityPopupOpen)
        {
            return true;
        }

        var popup = window.ArModePopup;
        if (popup != null && popup.IsOpen)
        {
            return true;
        }

        return window.Overlay?.RoiAndMenu.IsMenuAnalyzing ?? false;
    }

    /// <summary>
    /// Handles a showcase link in one of two forms, each chosen by a case-insensitive prefix: an
    /// external URL or an in-app navigation target. Null or whitespace-only input is ignored, and
    /// text matching neither prefix does nothing.
    /// </summary>
    private static void HandleShowcaseLink(MainWindow window, string link)
    {
        var action = (link ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(action))
        {
            return;
        }

        var urlPrefix = Lookup(2745, 87213, 9, -2082188297);
        if (action.StartsWith(urlPrefix, StringComparison.OrdinalIgnoreCase))
        {
            var target = action.Substring(urlPrefix.Length).Trim();
            // Only absolute https URIs are opened. Other schemes and unparsable targets are
            // dropped without feedback.
            if (Uri.TryCreate(target, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
            {
                try
                {
                    // Opens the URI through the shell's default handler. Any exception from
                    // starting the process is swallowed, so a failed launch leaves no trace.
                    Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                }
                catch
                {
                }
            }

            return;
        }

        var navigatePrefix = Lookup(2746, 87222, 9, -2024711801);
        if (!action.StartsWith(navigatePrefix, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var destination = action.Substring(navigatePrefix.Length).Trim();
        // Targets with this prefix always switch to the connection sidebar. A recognised suffix
        // then also checks ThemesRadioDefault and one sub-page radio. A prefix match with no
        // recognised suffix only selects the sidebar.
        if (destination.StartsWith(Lookup(2747, 87231, 15, -589203501), StringComparison.OrdinalIgnoreCase))
        {
            window.SidebarConnectionRadio.IsChecked = true;
            if (destination.EndsWith(Lookup(2748, 87246, 11, -1175155933), StringComparison.OrdinalIgnoreCase))
            {
                window.ThemesRadioDefault.IsChecked = true;
                window.ThemesRadioFour.IsChecked = true;
                return;
            }

            if (destination.EndsWith(Lookup(2749, 87257, 11, -630299025), StringComparison.OrdinalIgnoreCase))
            {
                window.ThemesRadioDefault.IsChecked = true;
                window.ThemesRadioTwo.IsChecked = true;
                return;
            }

            if (destination.EndsWith(Lookup(2750, 87268, 13, -1779981567), StringComparison.OrdinalIgnoreCase))
            {
                window.ThemesRadioDefault.IsChecked = true;
                window.ThemesRadioThree.IsChecked = true;
            }

            return;
        }

        // The remaining targets must match whole, ignoring case, and each checks exactly one radio
        // or toggle. A target matching none of them is ignored.
        if (destination.Equals(Lookup(2751, 87281, 10, -2062071129), StringComparison.OrdinalIgnoreCase))
        {
            window.JumpModelsButton.IsChecked = true;
            return;
        }

        if (destination.Equals(Lookup(2752, 87291, 12, -2055198313), StringComparison.OrdinalIgnoreCase))
        {
            window.ThemeRadioDark.IsChecked = true;
            return;
        }

        if (destination.Equals(Lookup(2753, 87303, 14, -376546491), StringComparison.OrdinalIgnoreCase))
        {
            window.JumpAppearanceButton.IsChecked = true;
            return;
        }

        if (destination.Equals(Lookup(2754, 87317, 7, -1097179935), StringComparison.OrdinalIgnoreCase))
        {
            window.JumpTtsButton.IsChecked = true;
            return;
        }

        if (destination.Equals(Lookup(2755, 87324, 10, -576135349), StringComparison.OrdinalIgnoreCase))
        {
            window.RegionRadioUs.IsChecked = true;
            return;
        }

        if (destination.Equals(Lookup(2756, 87334, 8, -1997095687), StringComparison.OrdinalIgnoreCase))
        {
            window.RegionRadioOther.IsChecked = true;
        }
    }

    private static class SharedCallbacks
    {
        internal static Brush ResolveSpeakerBrush(string speaker, int style, bool highlighted)
        {
            // The style is clamped to 0–5 before the cast. For example, 9 becomes 5 and -1 becomes
            // 0.
            return SubtitleOverlayWindow.ResolveSpeakerBrush(speaker, (OverlayVisualStyle)Math.Clamp(style, 0, 5), highlighted);
        }

        internal static bool IsUnlocked()
        {
            // Queries the entitlement status on every call with a null argument, so the result
            // reflects the current state and is not cached here.
            return EntitlementManager.GetEntitlementStatus(null).IsUnlocked;
        }

        internal static bool IsUnlockedAlt()
        {
            return EntitlementManager.GetEntitlementStatus(null).IsUnlocked;
        }
    }

    /// <summary>
    /// Bus handler state that refreshes the speech panel's quality state whenever an install-check
    /// event arrives.
    /// </summary>
    private sealed class PageRefreshState
    {
        public MainWindow Window;

        internal void OnDownloadProgress(InstallCheck progress)
        {
            // The event payload is not read. BeginInvoke queues the refresh on the window's
            // dispatcher, so it runs on the UI thread whichever thread raised the event.
            Window.Dispatcher.BeginInvoke(new Action(RefreshModules));
        }

        internal void RefreshModules()
        {
            // Nothing happens if the speech module has not been bound.
            Window.Speech?.Panel.RefreshQualityState();
        }
    }

    /// <summary>
    /// Callbacks for the API keys module. Each reads the catalog presenter or overlay when called
    /// and gives null or false while that module is absent.
    /// </summary>
    private sealed class GameIdentifierBridge
    {
        public MainWindow Window;

        internal GameSessionTracker GetGameIdentifier()
        {
            return Window.CatalogPresenter?.Dictionaries.GameIdentifier;
        }

        internal bool IsWindowLoaded()
        {
            return Window.IsLoaded;
        }

        internal bool IsLoadingSettings()
        {
            return Window.Overlay?.DesktopOverlay.IsLoadingUiSettings ?? false;
        }

        internal void SetApiKeysStatus(string message, ApiKeysStatusTone tone)
        {
            // The API keys tone is cast to LiveSessionStatusTone by its numeric value.
            Window.Overlay?.PipelineAndLogs.SetStatus(message, (LiveSessionStatusTone)tone);
        }
    }

    /// <summary>
    /// Callbacks for the feature tour. Every one reads the window when invoked and tolerates a
    /// missing overlay or studio.
    /// </summary>
    private sealed class ShowcaseBridge
    {
        public MainWindow Window;

        internal bool IsWindowLoaded()
        {
            return Window.IsLoaded;
        }

        internal bool IsWindowVisible()
        {
            return Window.IsVisible;
        }

        internal void SetStatusText(string message, int tone)
        {
            // The tone arrives as a plain int and is cast straight to LiveSessionStatusTone, so
            // out-of-range values are passed through unchecked.
            Window.Overlay?.PipelineAndLogs.SetStatus(message, (LiveSessionStatusTone)tone);
        }

        internal OverlayDecision ShowShowcase(ShowcaseCampaign campaign, bool autoPlay, string source)
        {
            // The showcase opens over the main window, and OnShowcaseClosed is passed along so the
            // studio redraws its theme visuals once the showcase closes.
            return FeatureShowcaseWindow.ShowOverOwner(Window, campaign, autoPlay, source, OnShowcaseClosed);
        }

        internal void OnShowcaseClosed()
        {
            Window.Studio?.Controller.RefreshThemeVisuals();
        }

        internal void OpenUrl(string link)
        {
            // Showcase link clicks go through HandleShowcaseLink, which either opens an https URL
            // or checks a navigation control.
            HandleShowcaseLink(Window, link);
        }
    }

    /// <summary>
    /// Callbacks for the game player module. They resolve the overlay, pipeline, TV companion and
    /// ScreenText at call time, and most fall back to null, 0 or false when the module is missing.
    /// </summary>
    private sealed class GamePlayerBindings
    {
        public MainWindow Window;

        internal GameGlossary LoadGameGlossary(string gameId)
        {
            return Window.LoadGameGlossarySafe(gameId);
        }

        internal IFrameSource GetActiveFrameSource()
        {
            return Window.Overlay?.PipelineAndLogs.ActiveFrameSource;
        }

        internal int GetSelectedDictionaryIndex()
        {
            // Returns PlayModeCombo's selected index, or 0 when the combo is missing.
            return Window.PlayModeCombo?.SelectedIndex ?? 0;
        }

        internal bool IsDesktopOverlayActive()
        {
            return Window.Overlay?.DesktopOverlay.ActiveSubtitleOverlay?.IsVisible ?? false;
        }

        internal PixelRect GetOverlayPixelRect()
        {
            // Unlike GetVideoStageBoundsNullable, this always returns a rectangle: without an
            // overlay, it uses the primary screen bounds.
            return Window.Overlay?.DesktopOverlay.GetCaptureRegion() ?? WindowCaptureSource.GetPrimaryScreenBounds();
        }

        internal PixelRect? GetVideoStageBoundsNullable()
        {
            return MainWindowBinder.GetVideoStageBounds(Window);
        }

        internal nint GetCaptureHandle()
        {
            return MainWindowBinder.GetCaptureHandle(Window);
        }

        internal bool IsMenuTranslateBusy()
        {
            return MainWindowBinder.IsMenuTranslateBusy(Window);
        }

        internal SubtitleNormBoxDto GetActiveSubtitleBox()
        {
            return Window.Overlay?.PipelineAndLogs.ActivePipeline?.CurrentActiveSubtitleBox;
        }

        internal void SetSubtitlesEnabled(bool enabled)
        {
            Window.Overlay?.PipelineAndLogs.ActivePipeline?.SetSubtitlesEnabled(enabled);
        }

        internal ClientHub GetActiveLanServer()
        {
            return Window.TvCompanion?.ServerManager.ActiveServer;
        }

        /// <summary>
        /// Updates the host's mode visuals first, then pushes the same mode, cast to int, to the
        /// active player if there is one.
        /// </summary>
        internal void ApplyScreenArMode(ScreenArOperationMode mode)
        {
            ApplyScreenArModeVisuals(Window, (int)mode);
            Window.Overlay?.RoiAndMenu.ActiveGamePlayerWindow?.SyncLiveScreenArMode((int)mode);
        }

        internal void ShowTransientNotice(string message, bool isError)
        {
            Window.Overlay?.RoiAndMenu.ActiveGamePlayerWindow?.ShowTransientStatusNotice(message, isError);
        }

        internal void SetStatusMessage(string message)
        {
            Window.Overlay?.PipelineAndLogs.SetStatus(message, LiveSessionStatusTone.Info);
        }

        /// <summary>
        /// When menu translation is neither busy nor available, the mode visuals are redrawn from
        /// the controller's current mode, or mode 0 when there is no ScreenText.
        /// </summary>
        internal void SetMenuTranslateState2(bool busy, bool available)
        {
            // The player gets the busy and available flags whether or not the host redraws its
            // visuals below.
            Window.Overlay?.RoiAndMenu.ActiveGamePlayerWindow?.SetMenuTranslateState(busy, available);
            if (!busy && !available)
            {
                var screenText = Window.ScreenText;
                ApplyScreenArModeVisuals(Window, screenText == null ? 0 : (int)screenText.Controller.CurrentMode);
            }
        }

        internal void AppendTranslationLog(TranslationLogEntry entry)
        {
            Window.Overlay?.PipelineAndLogs.AppendLogEntry(entry);
        }

        internal void ShowTvStatus(string message)
        {
            Window.TvCompanion?.TvSession.ReportStatus(message);
        }

        internal void NotifyFullscreenChanged()
        {
            Window.Overlay?.DesktopOverlay.RefreshIfRunning();
        }

        /// <summary>
        /// Handlers are attached but never detached in this class. Subscribing the same player
        /// twice runs each handler twice. The player then starts in the host's current mode, or
        /// mode 0 when there is no ScreenText.
        /// </summary>
        internal void SubscribeGamePlayer(GamePlayerWindow player)
        {
            player.OnScreenArModeSelected += SelectScreenArMode;
            player.OnMenuTranslateIntercepted += InterceptMenuTranslate;
            player.OnVideoBoundsChanged += OnVideoBoundsChanged;
            player.OnFullscreenTransitioning += OnFullscreenTransitioning;
            player.Loaded += OnPlayerLoaded;
            player.IsVisibleChanged += OnPlayerVisibleChanged;
            player.StateChanged += OnPlayerStateChanged;
            player.Closed += OnPlayerClosed;
            var host = Window.ScreenText;
            player.SyncLiveScreenArMode(host == null ? 0 : (int)host.Controller.CurrentMode);
        }

        internal void SelectScreenArMode(int mode)
        {
            // The selection is forwarded to the ScreenText controller with true and a looked-up
            // string as extra arguments. Nothing happens without ScreenText.
            Window.ScreenText?.Controller.SetMode((ScreenArOperationMode)mode, true, Lookup(2757, 87342, 6, -2138774467));
        }

        internal bool InterceptMenuTranslate()
        {
            return Window.ScreenText?.Controller.TryInterceptMenuTranslate() ?? false;
        }

        /// <summary>
        /// The new bounds are not passed on. The controller is only told to refresh, so it reads
        /// the current bounds itself.
        /// </summary>
        internal void OnVideoBoundsChanged(Rect? bounds)
        {
            Window.ScreenText?.Controller.RefreshVideoBounds();
        }

        internal void OnFullscreenTransitioning()
        {
            Window.ScreenText?.Controller.HandleFullscreenTransition();
        }

        internal void RefreshLayout()
        {
            Window.Studio?.Controller.RefreshThemeVisuals();
        }

        internal void OnPlayerLoaded(object sender, RoutedEventArgs args)
        {
            RefreshLayout();
        }

        internal void OnPlayerVisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
            RefreshLayout();
        }

        internal void OnPlayerStateChanged(object sender, EventArgs args)
        {
            RefreshLayout();
        }

        /// <summary>
        /// Loaded, visibility and state changes refresh the layout straight away, but a close only
        /// queues the refresh, and not at all once dispatcher shutdown has begun.
        /// </summary>
        internal void OnPlayerClosed(object sender, EventArgs args)
        {
            if (!Window.Dispatcher.HasShutdownStarted)
            {
                Window.Dispatcher.BeginInvoke(new Action(RefreshLayout));
            }
        }
    }

    /// <summary>
    /// Holds the window and mode for a deferred ApplyScreenArModeVisuals call that is queued on the
    /// dispatcher from another thread.
    /// </summary>
    private sealed class ScreenArBorderState
    {
        public MainWindow Window;
        public int ScreenArMode;

        internal void ApplyBorderStyles()
        {
            ApplyScreenArModeVisuals(Window, ScreenArMode);
        }
    }

    /// <summary>
    /// Callbacks for the PS5 bridge module. They reach the TV companion, catalog presenter, API
    /// keys, studio, speech, update and feature tour modules when called, and return defaults when
    /// a module is absent.
    /// </summary>
    private sealed class Ps5ModulesBridge
    {
        public MainWindow Window;

        /// <summary>The saved speech output mode (PersistedUiSettings.TtsAudioOutputMode); no control shows it.</summary>
        internal string AudioOutputMode = new PersistedUiSettings().TtsAudioOutputMode;

        internal ClientHub GetActiveLanServer()
        {
            return Window.TvCompanion?.ServerManager.ActiveServer;
        }

        internal GameSessionTracker GetGameIdentifier()
        {
            return Window.CatalogPresenter?.Dictionaries.GameIdentifier;
        }

        internal DeltaSyncClient GetDeltaSyncService()
        {
            return Window.CatalogPresenter?.Dictionaries.DeltaSyncService;
        }

        internal bool IsWindowLoaded()
        {
            return Window.IsLoaded;
        }

        internal bool IsWindowVisible()
        {
            return Window.IsVisible;
        }

        internal double GetWindowHeight()
        {
            return Window.ActualHeight;
        }

        internal bool HasAnyCloudApiKey()
        {
            return Window.ApiKeys?.HasAnyCloudApiKey ?? false;
        }

        internal string GetFirstGeminiKey()
        {
            return Window.ApiKeys?.FirstGeminiRawKey;
        }

        internal GameGlossary LoadGameGlossaryForTv(string gameId)
        {
            // The studio loads the game's glossary; without the primary view the glossary is empty.
            return Window.Studio?.Coordinator.LoadGlossary(gameId) ?? GameGlossary.Empty(gameId);
        }

        internal void SetDisabledVoiceIds(IReadOnlyList<string> ids)
        {
            // Disabled voice IDs go to the speech panel. Without the speech module they are
            // dropped, and reading them back gives an empty list.
            Window.Speech?.Panel.LoadDisabledVoiceIds(ids);
        }

        internal List<string> GetDisabledVoiceIds()
        {
            return Window.Speech?.Panel.GetDisabledVoiceIds() ?? new List<string>();
        }

        /// <summary>
        /// Applied only when TvCompanion exists. Without it, the settings are dropped. The TV
        /// settings are in memory; the window's own settings file keeps them.
        /// </summary>
        internal void SaveLanSettings(bool enabled, string lastTvIp, string ackVersion, Dictionary<string, PerGameTvLayoutProfile> layouts)
        {
            Window.TvCompanion?.SharedState.ApplySettings(enabled, lastTvIp, ackVersion, layouts);
        }

        internal (bool, string, string, Dictionary<string, PerGameTvLayoutProfile>) LoadLanSettings()
        {
            // Defaults without a TV companion: LAN server on, no last TV IP, no acknowledged
            // version, and an empty layout map keyed case-insensitively like the stored one.
            if (Window.TvCompanion == null)
            {
                return (true, string.Empty, null, new Dictionary<string, PerGameTvLayoutProfile>(StringComparer.OrdinalIgnoreCase));
            }

            var lan = Window.TvCompanion.SharedState;
            return (lan.LanServerEnabled, lan.LastTvIp, lan.TvReinstallNoticeAckVersion, lan.GetLayoutProfiles());
        }

        internal void ReloadDictionaries()
        {
            Window.CatalogPresenter?.ReloadCatalog();
        }

        internal void ResetPsnState()
        {
            Window.CatalogPresenter?.Presence.ClearAll();
        }

        internal void SetPsnAccount(string accountId)
        {
            // The returned task is discarded, so this returns before the account update finishes
            // and does not see its outcome.
            _ = Window.CatalogPresenter?.Presence.UpdateFromAccountAsync(accountId);
        }

        internal DictionaryCatalogEntry FindDictionaryEntry(string gameId, IReadOnlyList<DictionaryCatalogEntry> catalog)
        {
            // Resolves the installed dictionary for the game, passing a looked-up string and a
            // null last argument. It returns null without a catalog presenter.
            return Window.CatalogPresenter?.Dictionaries.ResolveInstalledDictionary(gameId, Lookup(202, 6478, 7, -1809615039), catalog, null);
        }

        internal void SelectDictionary(string path)
        {
            Window.CatalogPresenter?.ReloadAndRefresh();
        }

        internal void SetPsnPreferences(bool autoSwitch, bool dismissedForever)
        {
            Window.CatalogPresenter?.SetPromptDismissed(autoSwitch, dismissedForever);
        }

        internal (bool, bool) GetPsnPreferences()
        {
            // Without a catalog presenter, auto-switch defaults to on and the prompt to not dismissed.
            return (Window.CatalogPresenter?.PsnAutoSwitchEnabled ?? true, Window.CatalogPresenter?.PsnPromptDismissedForever ?? false);
        }

        internal void MarkVersionNotified(string version)
        {
            Window.Updates?.RecordNotifiedVersion(version);
        }

        internal string GetLastNotifiedVersion()
        {
            return Window.Updates?.LastNotifiedAppVersion;
        }

        /// <summary>
        /// Always passes true to the window's heartbeat sender and returns its task for the caller
        /// to await.
        /// </summary>
        internal Task SendUsageHeartbeat()
        {
            return Window.SendUsageHeartbeatSafeAsync(true);
        }

        internal Task ProbePs5StatusAsync(bool force)
        {
            // Forwards the caller's force flag and always passes false as the second argument.
            return Window.ProbeActivePs5StatusAsync(force, false);
        }

        internal Task<RemotePlaySession> CreateRemotePlayFrameSourceAsync(bool interactive, bool forceReconnect, CancellationToken token)
        {
            return Window.CreatePs5RemotePlayFrameSourceAsync(interactive, forceReconnect, token);
        }

        internal bool ShowStartupFaq(bool firstRun)
        {
            // Returns the dialog's don't-show-again choice, not whether the FAQ was confirmed.
            return StartupFaqWindow.ShowOverOwner(Window, firstRun).DontShowAgain;
        }

        internal bool ShowQuickSetup()
        {
            // Returns whether the user asked for the tour to start once quick setup closes.
            return QuickSetupWindow.ShowOverOwner(Window, Window.ApiClient).StartTourAfterClose;
        }

        /// <summary>
        /// Same dialog call as Confirm below, differing only in the last argument (true here, false
        /// there).
        /// </summary>
        internal bool ConfirmDangerous(string title, string message, string confirmText, string cancelText)
        {
            return ConfirmDialogWindow.ShowConfirm(Window, title, message, confirmText, cancelText, null, true);
        }

        internal bool Confirm(string title, string message, string confirmText, string cancelText)
        {
            return ConfirmDialogWindow.ShowConfirm(Window, title, message, confirmText, cancelText, null, false);
        }

        internal void HandleFullscreenTransition()
        {
            Window.ScreenText?.Controller.HandleFullscreenTransition();
        }

        internal void SetDismissedShowcaseIds(IReadOnlyList<string> ids)
        {
            Window.FeatureTour?.Controller.SetDismissedIds(ids);
        }

        internal List<string> GetDismissedShowcaseIds()
        {
            return Window.FeatureTour?.Controller.GetDismissedIds() ?? new List<string>();
        }

        internal Task RunShowcaseLoopAsync()
        {
            // Without a feature tour there is no loop, and a completed task is returned.
            if (Window.FeatureTour == null)
            {
                return Task.CompletedTask;
            }

            return Window.FeatureTour.Controller.RunOverlayLoopAsync();
        }

        internal void ReportControllerState()
        {
            Window.Speech?.Panel.RefreshEngineVisibility();
        }
    }

    /// <summary>
    /// Dialog and status callbacks for the page coordinator. Tone enums are cast to
    /// LiveSessionStatusTone by numeric value, so both enums must keep the same order.
    /// </summary>
    private sealed class DialogBridge
    {
        public MainWindow Window;

        internal IFrameSource GetActiveFrameSource()
        {
            return Window.Overlay?.PipelineAndLogs.ActiveFrameSource;
        }

        /// <summary>
        /// Reports 0 connected devices when no TV companion is bound.
        /// </summary>
        internal int GetConnectedDeviceCount()
        {
            return Window.TvCompanion?.ServerManager.ConnectedDeviceCount ?? 0;
        }

        internal bool IsWindowLoaded()
        {
            return Window.IsLoaded;
        }

        internal object FindResource(string key)
        {
            // TryFindResource searches the window's resource lookup and returns null instead of
            // throwing when the key is missing.
            return Window.TryFindResource(key);
        }

        internal void SetStatus(string message, Ps5ModuleStatusTone tone)
        {
            Window.Overlay?.PipelineAndLogs.SetStatus(message, (LiveSessionStatusTone)tone);
        }

        /// <summary>
        /// The title and message are built from looked-up text fragments around the device name and
        /// the PIN, with the same dialog flag as ConfirmDangerous.
        /// </summary>
        internal bool ConfirmPairing(string deviceName, string pin)
        {
            return ConfirmDialogWindow.ShowConfirm(
                Window,
                Lookup(2052, 58731, 11, -516742557) + deviceName + Lookup(2683, 84889, 1, -1617145845),
                Lookup(2758, 87348, 34, -704159299) + pin + Lookup(2759, 87382, 124, -1624067449),
                Lookup(2760, 87506, 15, -1623020229),
                Lookup(2761, 87521, 11, -1546847027),
                null,
                true);
        }

        internal string PickSaveFilePath()
        {
            var dialog = new SaveFileDialog
            {
                Title = Lookup(2762, 87532, 47, -1580812485),
                Filter = Lookup(2763, 87579, 20, -1737395241),
                FileName = Lookup(2764, 87599, 16, -349799185),
                DefaultExt = Lookup(2765, 87615, 5, -1895275393),
            };
            // ShowDialog returns a nullable bool, so "!= true" treats both cancel (false) and no
            // result (null) as no choice, which gives null.
            if (dialog.ShowDialog(Window) != true)
            {
                return null;
            }

            return dialog.FileName;
        }

        internal string PickOpenFilePath()
        {
            var dialog = new OpenFileDialog
            {
                Title = Lookup(2766, 87620, 47, -1801682855),
                Filter = Lookup(2767, 87667, 41, -236066461),
            };
            if (dialog.ShowDialog(Window) != true)
            {
                return null;
            }

            return dialog.FileName;
        }

        internal BitrateMapper GetStreamProfile()
        {
            // Without an overlay, the default profile is returned instead of null.
            return Window.Overlay?.DesktopOverlay.Ps5StreamProfile ?? BitrateMapper.Default;
        }

        internal void ApplyStreamProfile(BitrateMapper profile, bool persist)
        {
            Window.Overlay?.RoiAndMenu.ApplyStreamProfile(profile, persist);
        }

        internal Task RunRoiMenuTask()
        {
            return Window.Overlay?.RoiAndMenu.RunFullScreenMenuTranslateAsync() ?? Task.CompletedTask;
        }

        internal (bool, string) ResolveSmartTvAccount(string accountId)
        {
            // Both conditions must hold: smart TV mode selected and the Remote Play account
            // matching the main PSN account. Only then is the online ID from the second check
            // returned. Otherwise the result is false with an empty string.
            if (!Window.IsSmartTvModeSelected() || !Window.IsRemotePlayAccountSameAsMainPsn(accountId, out var onlineId))
            {
                return (false, string.Empty);
            }

            return (true, onlineId);
        }

        /// <summary>
        /// Hooked onto the desktop overlay in CreatePageCoordinator. It does nothing while
        /// ConnectionPage is null.
        /// </summary>
        internal void SaveStreamProfile(BitrateMapper profile)
        {
            Window.ConnectionPage?.PairingPanel.ApplyStreamSettings(profile);
        }
    }

    /// <summary>
    /// Callbacks for the catalog and update modules: dialogs for updates, confirmations and PSN
    /// login, plus window event handlers for presence.
    /// </summary>
    private sealed class UpdateDialogBridge
    {
        public MainWindow Window;

        internal IReadOnlyList<DictionaryCatalogEntry> GetDictionaryCatalog()
        {
            // A new empty list is returned on each call when there is no overlay, so callers never
            // get null.
            return Window.Overlay?.PipelineAndLogs.DictionaryCatalog ?? new List<DictionaryCatalogEntry>();
        }

        internal string GetSelectedDictionaryPath()
        {
            return Window.Overlay?.PipelineAndLogs.SelectedDictionaryPath;
        }

        internal bool IsWindowLoaded()
        {
            return Window.IsLoaded;
        }

        internal bool IsLoadingSettings()
        {
            return Window.Overlay?.DesktopOverlay.IsLoadingUiSettings ?? false;
        }

        internal Style FindStyle(object key)
        {
            // The "as" cast gives null both for a missing resource and for one that is not a
            // Style.
            return Window.TryFindResource(key) as Style;
        }

        internal void SetStatus(string message, ModuleStatusTone tone)
        {
            Window.Overlay?.PipelineAndLogs.SetStatus(message, (LiveSessionStatusTone)tone);
        }

        internal void ResetPipelineLogs()
        {
            Window.Overlay?.PipelineAndLogs.ClearLog();
        }

        internal void SyncOverviewStyle()
        {
            // Without an overlay, the window's editor sync receives a null game ID.
            Window.SyncOverviewStyleEditorToGame(Window.Overlay?.PipelineAndLogs.ResolveGameId());
        }

        internal (bool, StagedWindowsUpdate) ShowUpdateDialog(string currentVersion, AppReleaseInfo release)
        {
            return AppUpdateDialogWindow.ShowUpdateDialog(Window, Window.ApiClient, currentVersion, release);
        }

        internal void ShowChangelogDialog(string currentVersion, AppReleaseInfo release)
        {
            AppUpdateDialogWindow.ShowChangelogDialog(Window, Window.ApiClient, currentVersion, release);
        }

        internal (bool, StagedWindowsUpdate, bool, bool) ShowMandatoryLockDialog(string currentVersion, AppReleaseInfo release, RuntimeEntitlementStatus status)
        {
            return AppUpdateDialogWindow.ShowMandatoryLockDialog(Window, Window.ApiClient, Window.ImageCache, currentVersion, release, status);
        }

        internal bool ConfirmVersionChange(string version, string currentVersion, string targetVersion)
        {
            // The title wraps the version between two looked-up fragments. The message places the
            // current and target versions between three more.
            var title = Lookup(2768, 87708, 14, -308502999) + version + Lookup(2683, 84889, 1, -1617145845);
            var message = Lookup(2769, 87722, 7, -14449215)
                + currentVersion
                + Lookup(2770, 87729, 56, -1761071011)
                + targetVersion
                + Lookup(2771, 87785, 69, -369224765);
            return ConfirmDialogWindow.ShowConfirm(
                Window,
                title,
                message,
                Lookup(2772, 87854, 13, -425244619),
                Lookup(84, 2273, 5, -66000675),
                Lookup(2773, 87867, 114, -891664125),
                true);
        }

        internal PsnModalResult ShowPsnLogin(System.Windows.Window owner, int mode, Func<string, bool, Task<(bool, bool, string)>> onSubmitNpsso)
        {
            // The dialog falls back to the main window as owner. The mode and result are cast
            // between enums by numeric value, so their orders must line up.
            return (PsnModalResult)PsnPresenceLoginWindow.ShowDialogModal(owner ?? Window, (PsnPresenceDialogMode)mode, onSubmitNpsso, Window.OpenExternalUrl);
        }

        internal bool OpenFrame(string target)
        {
            // Returns whether the pairing manager has a paired account for the target, and false
            // without a connection page.
            return Window.ConnectionPage?.PairingManager.HasPairedAccount(target) ?? false;
        }

        internal bool ConfirmReset()
        {
            return ConfirmDialogWindow.ShowConfirm(
                Window,
                Lookup(2774, 87981, 44, -476461859),
                Lookup(2775, 88025, 213, -1574385129),
                Lookup(2776, 88238, 34, -1149394345),
                Lookup(2761, 87521, 11, -1546847027),
                Lookup(2777, 88272, 151, -540762097),
                true);
        }

        internal async Task RunOnboardingAsync()
        {
            // The startup check is scheduled first. Console discovery is then awaited only if the
            // connection page exists; otherwise the task completes at once.
            Window.Overlay?.Onboarding.ScheduleStartupCheck();
            if (Window.ConnectionPage != null)
            {
                await Window.ConnectionPage.PairingPanel.DiscoverConsolesAsync();
            }
        }

        internal void NotifyGameIdentifierChanged()
        {
            // The game identification is queued on the UI thread and applied later, reading
            // CatalogPresenter when it runs.
            Window.Dispatcher.BeginInvoke(new Action(() => Window.CatalogPresenter?.ApplyGameIdentification()));
        }

        internal void OnWindowStateChanged(object sender, EventArgs args)
        {
            // Presence counts as foreground in every window state except minimized.
            Window.CatalogPresenter?.Presence.SetForeground(Window.WindowState != WindowState.Minimized);
        }

        internal void OnWindowClosed(object sender, EventArgs args)
        {
            Window.CatalogPresenter?.Presence.CancelRefresh();
        }
    }

    /// <summary>
    /// Callbacks for the TTS and voice module: load checks, overlay refresh, speaker control
    /// refresh and status messages.
    /// </summary>
    private sealed class SpeakerVoiceBridge
    {
        public MainWindow Window;

        internal bool IsWindowLoaded()
        {
            return Window.IsLoaded;
        }

        internal bool IsLoadingSettings()
        {
            return Window.Overlay?.DesktopOverlay.IsLoadingUiSettings ?? false;
        }

        internal void DesktopOverlayDetach()
        {
            Window.Overlay?.DesktopOverlay.RefreshIfRunning();
        }

        internal void RefreshSpeakerControls()
        {
            // The speaker voice combo is repopulated before the chip labels are refreshed.
            Window.PopulateSpeakerVoiceCombo();
            Window.RefreshSpeakerChipLabels();
        }

        internal void SetStatus(string message, TtsModuleStatusTone tone)
        {
            Window.Overlay?.PipelineAndLogs.SetStatus(message, (LiveSessionStatusTone)tone);
        }
    }

    /// <summary>
    /// Callbacks for the TV and LAN companion: overlay visibility and styling, ROI and source
    /// control, menu translation, and the TV dialogs.
    /// </summary>
    private sealed class TvDialogBridge
    {
        public MainWindow Window;

        internal bool IsWindowLoaded()
        {
            return Window.IsLoaded;
        }

        internal bool IsWindowVisible()
        {
            return Window.IsVisible;
        }

        internal bool IsLoadingSettings()
        {
            return Window.Overlay?.DesktopOverlay.IsLoadingUiSettings ?? false;
        }

        internal void SetOverlayVisible(bool visible)
        {
            if (visible)
            {
                Window.Overlay?.DesktopOverlay.EnsureOverlayShown();
            }
            else
            {
                Window.Overlay?.DesktopOverlay.HideOverlayWindow();
            }
        }

        /// <summary>
        /// Pending while the mandatory-lock modal is open, or while the app is shutting down for a
        /// self-update. It is false when there is no update manager.
        /// </summary>
        internal bool IsShutdownPending()
        {
            if (!(Window.Updates?.IsMandatoryLockModalOpen ?? false))
            {
                return Window.Updates?.IsShuttingDownForSelfUpdate ?? false;
            }

            return true;
        }

        internal (double, double, bool, int) GetOverlayStyle()
        {
            // Fallback style tuple used when there is no overlay.
            return Window.Overlay?.DesktopOverlay.GetOverlayAppearanceSettings() ?? (0.5, 0.84, false, 12);
        }

        internal (bool, bool, bool) GetOverlayToggles()
        {
            // With no overlay, all three live status flags read false.
            return Window.Overlay?.GetLiveStatusFlags() ?? (false, false, false);
        }

        internal bool IsOverlayEnabled()
        {
            // Without an overlay, the hidden check defaults to true, so the overlay counts as not
            // enabled.
            return !(Window.Overlay?.DesktopOverlay.IsDesktopOverlayHidden() ?? true);
        }

        internal void SetSubtitleRoi(NormalizedRect region)
        {
            Window.Overlay?.PipelineAndLogs.SetSubtitleRoi(region);
        }

        internal void SetActiveSource(ClientHub server)
        {
            Window.Overlay?.SetActiveSource(server);
        }

        internal Task<(bool, int, string)> TranslateMenuAsync(CancellationToken token)
        {
            // Runs the binder's menu translate routine for this window with the caller's
            // cancellation token.
            return ExecuteMenuTranslateAsync(Window, token);
        }

        internal void ClearRoiSelection()
        {
            Window.Overlay?.RoiAndMenu.HideAllOverlays(null);
        }

        internal void ShowInfo(string message, string detail)
        {
            // An informational dialog: the message and detail are joined by a looked-up separator,
            // and the dialog's result is ignored.
            ConfirmDialogWindow.ShowConfirm(
                Window,
                Lookup(2778, 88423, 24, -698493225),
                message + Lookup(1366, 37017, 2, -1510607495) + detail,
                Lookup(2779, 88447, 11, -1370916053),
                Lookup(22, 747, 6, -1046221447),
                null,
                false);
        }

        internal bool ShowOutdatedPrompt(ConnectedTvDeviceInfo device, ClientHub server)
        {
            return TvOutdatedDialogWindow.ShowPrompt(Window, device, server);
        }

        internal string ShowInstaller(System.Windows.Window owner, string resolvedIp, int port, string platform, Func<string, string, Action<string>, CancellationToken, Task> onPostInstall)
        {
            // The installer window is owned by the given window or, when none is given, by the
            // main window. ShowDialog blocks until it closes, and the IP it last used is returned.
            var installer = new TvInstallerWindow(Window.ApiClient, resolvedIp, port, platform, onPostInstall) { Owner = owner ?? Window };
            installer.ShowDialog();
            return installer.LastTvIp;
        }

        internal (bool, string) ShowAndroidPinPairing(string deviceName, Func<string, Task<(bool, string)>> submitPinAsync)
        {
            return TvRemoteActionDialogWindow.ShowAndroidPinPairing(Window, deviceName, submitPinAsync);
        }

        internal (DeviceIdentity, TvDevice, bool)? ShowLanTvPicker(
            Func<CancellationToken, Task<IReadOnlyList<DeviceIdentity>>> discover,
            Func<IReadOnlyList<TvDevice>> loadSaved)
        {
            // A null selection, for instance when the picker returns nothing, becomes a null
            // tuple.
            var selection = TvRemoteActionDialogWindow.ShowLanTvPicker(Window, discover, loadSaved);
            if (selection != null)
            {
                return (selection.Discovered, selection.Saved, selection.OpenWebBrowser);
            }

            return null;
        }

        internal void SetStatus(string message, TvModuleStatusTone tone)
        {
            Window.Overlay?.PipelineAndLogs.SetStatus(message, (LiveSessionStatusTone)tone);
        }
    }

    /// <summary>
    /// Callbacks for the studio and presets module: pipeline and dictionary access, window state
    /// checks, update URL, theme selection sync and confirmations.
    /// </summary>
    private sealed class PipelineBridge
    {
        public MainWindow Window;

        internal SubtitlePipeline GetActivePipeline()
        {
            return Window.Overlay?.PipelineAndLogs.ActivePipeline;
        }

        internal IReadOnlyList<DictionaryCatalogEntry> GetDictionaryCatalog()
        {
            return Window.Overlay?.PipelineAndLogs.DictionaryCatalog ?? new List<DictionaryCatalogEntry>();
        }

        internal string GetSelectedDictionaryPath()
        {
            return Window.Overlay?.PipelineAndLogs.SelectedDictionaryPath;
        }

        internal bool IsWindowLoaded()
        {
            return Window.IsLoaded;
        }

        internal bool IsLoadingSettings()
        {
            return Window.Overlay?.DesktopOverlay.IsLoadingUiSettings ?? false;
        }

        /// <summary>
        /// Treats the session as minimized only when no showcase is open and neither the game
        /// player nor the main window is both visible and not minimized. For example, a hidden
        /// player with the main window minimized returns true, but an open showcase always returns
        /// false.
        /// </summary>
        internal bool IsGamePlayerMinimized()
        {
            if (FeatureShowcaseWindow.IsAnyShowcaseOpen)
            {
                return false;
            }

            var player = Window.Overlay?.RoiAndMenu.ActiveGamePlayerWindow;
            if (player != null && player.IsVisible && player.WindowState != WindowState.Minimized)
            {
                return false;
            }

            if (Window.IsVisible && Window.WindowState != WindowState.Minimized)
            {
                return false;
            }

            return true;
        }

        internal string GetLatestReleaseUrl()
        {
            return Window.Updates?.LatestReleaseUrl;
        }

        internal void SyncSelection()
        {
            // Does nothing while the themes page is not set.
            Window.ThemesPage?.SyncSelectionState();
        }

        internal void SetStatus(string message, StudioModuleStatusTone tone)
        {
            Window.Overlay?.PipelineAndLogs.SetStatus(message, (LiveSessionStatusTone)tone);
        }

        internal bool Confirm(string title, string message, string confirmText, string cancelText, string tip)
        {
            // Passes the caller's tip to the dialog and always uses true as the final flag.
            return ConfirmDialogWindow.ShowConfirm(Window, title, message, confirmText, cancelText, tip, true);
        }
    }
}
