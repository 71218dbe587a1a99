/*
 * Builds the live-session controllers behind the main view and wires them together: a subtitle
 * overlay controller, a region-and-menu controller, a pipeline-and-logs controller, a hotkey panel
 * and a guided tour. These objects depend on one another, so the constructor creates them in a
 * fixed order. It then hands each one the others' members as delegates through BindCallbacks,
 * BindHandlers and similar calls. Status messages raised by any of them go through one shared
 * delegate into the pipeline controller's SetStatus. After construction, the public methods pass
 * view-wide actions such as reset, stop and settings loading on to the matching controllers.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using PS5Translator.Windows.Modules.LiveSessionAndCapture;
using PS5Translator.Windows.Services;
using PS5Translator.Windows.Views;

namespace App.LiveSession
{
	public sealed class OverlayController
	{
		/// <summary>
		/// Holds the pipeline reference that the status delegate reads. The delegate can therefore
		/// be created before the pipeline controller exists and start forwarding once this field is
		/// set.
		/// </summary>
		private sealed class StatusForwarder
		{
			public LiveSessionController pipeline;
		}

		/// <summary>
		/// Supplied by the owner and never called directly here; both are handed on to the subtitle
		/// overlay controller, either as given or wrapped by RefreshTtsVisibility.
		/// </summary>
		private readonly Action updateTtsContextualVisibility;

		private readonly Action updateLanPinWatermark;

		private readonly global::App.Media.SubtitleHelpers subtitleHelpers;

		private readonly SubtitleOverlayController desktopOverlay;

		private readonly LiveSessionController2 roiAndMenu;

		private readonly LiveSessionController pipelineAndLogs;

		private readonly HotkeyPanel hotkeys;

		private readonly GuidedTourController onboarding;

		private Action UpdateTtsContextualVisibility => updateTtsContextualVisibility;

		private Action UpdateLanPinWatermark => updateLanPinWatermark;

		public global::App.Media.SubtitleHelpers SubtitleHelpers => subtitleHelpers;

		public SubtitleOverlayController DesktopOverlay => desktopOverlay;

		public LiveSessionController2 RoiAndMenu => roiAndMenu;

		public LiveSessionController PipelineAndLogs => pipelineAndLogs;

		public HotkeyPanel Hotkeys => hotkeys;

		public GuidedTourController Onboarding => onboarding;

		public OverlayController(global::Messaging.EventBus eventBus, MainViewContext context, OverlayControls controls, OptionsPageView optionsPage, ChoicePanelView choicePanel, ScrollPanelView scrollPanel, Action updateTtsContextualVisibility, Action updateLanPinWatermark)
		{
			StatusForwarder forwarder = new StatusForwarder();
			this.updateTtsContextualVisibility = updateTtsContextualVisibility;
			this.updateLanPinWatermark = updateLanPinWatermark;
			subtitleHelpers = new global::App.Media.SubtitleHelpers();
			forwarder.pipeline = null;
			// Until the pipeline controller is assigned below, the forwarder holds null and the ?.
			// call does nothing, so any status raised while the earlier controllers are being
			// built is dropped.
			Action<string, LiveSessionStatusTone> status = delegate(string detail, LiveSessionStatusTone tone)
			{
				forwarder.pipeline?.SetStatus(detail, tone);
			};
			// Creation order matters because later controllers take earlier ones as constructor
			// arguments: the overlay first, then the region-and-menu controller, then the
			// pipeline, which needs both.
			desktopOverlay = new SubtitleOverlayController(context, optionsPage, status, updateTtsContextualVisibility);
			roiAndMenu = new LiveSessionController2(context, controls, DesktopOverlay, status);
			pipelineAndLogs = new LiveSessionController(eventBus, context, controls, DesktopOverlay, RoiAndMenu);
			// From here on, every call to the shared status delegate reaches the pipeline
			// controller's SetStatus.
			forwarder.pipeline = PipelineAndLogs;
			hotkeys = new HotkeyPanel(context, choicePanel, DesktopOverlay.SaveSettings, status);
			// The tour receives this class's private helpers as delegates, so it reads menu and
			// source state at call time rather than values fixed now.
			onboarding = new GuidedTourController(context, scrollPanel, GetLastPcSourceMode, RefreshTtsVisibility, DesktopOverlay.SaveSettings, status, Hotkeys.HandleRecordingKey, IsMenuAnalyzing, IsMenuOverlayVisible, CancelFullscreenTranslation, RoiAndMenu.HideAllOverlays);
			// The region-and-menu controller was built before the pipeline, so it only now
			// receives the pipeline's members as callbacks; the lambdas read PipelineAndLogs each
			// time they run.
			RoiAndMenu.BindCallbacks(() => PipelineAndLogs.ActiveFrameSource, () => PipelineAndLogs.GetSelectedSourceAsync(), PipelineAndLogs.SetPipelineEnabled, PipelineAndLogs.SetSubtitleRoi, IsAnyLiveStreamRunning, () => PipelineAndLogs.StopAndReportAsync(), PipelineAndLogs.TryStartCaptureAsync, PipelineAndLogs.StartCaptureAsync, () => PipelineAndLogs.ConnectAsync(), () => PipelineAndLogs.ResolveGameId(), PipelineAndLogs.ResetAndRefreshWindows, PipelineAndLogs.AppendStatusMessage, PipelineAndLogs.AppendLogEntry);
			// The overlay controller gets getters and setters spanning every other controller,
			// with onboarding flags and hotkey specs bundled as value tuples that it can write
			// back through Onboarding.RestoreFlags and Hotkeys.ApplySpecs.
			DesktopOverlay.BindHandlers(() => PipelineAndLogs.ResolveGameId(), () => PipelineAndLogs.SelectedDictionaryPath, PipelineAndLogs.SetDictionaryPath, () => RoiAndMenu.IsMenuAnalyzing, RoiAndMenu.HideAllOverlays, PipelineAndLogs.SetPipelineEnabled, () => RoiAndMenu.ActiveGamePlayerWindow, () => RoiAndMenu.ActiveMenuOverlay, () => PipelineAndLogs.UpdateStatusIndicator(), () => PipelineAndLogs.ReadPacingSelection(), PipelineAndLogs.SetPacingSelection, () => PipelineAndLogs.StartSessionAsync(false), () => new ValueTuple<bool, bool, bool>(Onboarding.HasCompletedOnboardingSetup, Onboarding.HasCompletedAppTour, Onboarding.HideStartupFaqPopup), Onboarding.RestoreFlags, () => new ValueTuple<string, string, string>(Hotkeys.HotkeySelectRoiSpec, Hotkeys.HotkeyMenuTranslateSpec, Hotkeys.HotkeyQuickTranslateSpec), Hotkeys.ApplySpecs);
			DesktopOverlay.SetCaptureCardProfileChangedCallback(RoiAndMenu.ApplyCaptureCardProfile);
			// The snapshot tuple holds: player window open, its source mode, player stream active
			// or connecting, any live stream running, and whether the active frame source runs
			// (false when it is null). The switch calls ApplyOverlayPlan back.
			DesktopOverlay.BindLiveSessionSwitch(() => new ValueTuple<bool, int?, bool, bool, bool>(RoiAndMenu.IsPlayerWindowOpen, RoiAndMenu.OpenPlayerSourceMode, RoiAndMenu.IsPlayerStreamActiveOrConnecting, PipelineAndLogs.IsAnyLiveStreamRunning, PipelineAndLogs.ActiveFrameSource?.IsRunning == true), ApplyOverlayPlan);
			RoiAndMenu.BindHotkeySpecs(() => new ValueTuple<string, string, string>(Hotkeys.HotkeySelectRoiSpec, Hotkeys.HotkeyMenuTranslateSpec, Hotkeys.HotkeyQuickTranslateSpec));
			// After hotkeys are persisted, the region-and-menu controller refreshes its hotkey
			// badges.
			Hotkeys.SetPersistCallback(RoiAndMenu.ApplyHotkeyBadges);
		}

		public void RefreshTtsVisibility()
		{
			DesktopOverlay.RefreshAndRun(UpdateTtsContextualVisibility);
		}

		/// <summary>
		/// Returns whatever TryLoadSettings reports; the TTS and watermark refresh callbacks are
		/// passed in for it to run.
		/// </summary>
		public bool ApplyWatermarkState()
		{
			return DesktopOverlay.TryLoadSettings(RefreshTtsVisibility, UpdateLanPinWatermark);
		}

		public void ApplySettings(PersistedUiSettings settings)
		{
			DesktopOverlay.ApplySettings(settings, RefreshTtsVisibility, UpdateLanPinWatermark);
		}

		/// <summary>
		/// Tuple order: any live stream running, menu analyzing, then the remote-play-specific
		/// running flag.
		/// </summary>
		public ValueTuple<bool, bool, bool> GetLiveStatusFlags()
		{
			bool flag = PipelineAndLogs.IsAnyLiveStreamRunning;
			bool flag2 = RoiAndMenu.IsMenuAnalyzing;
			// The third flag is true only when the active source is a RemotePlaySession and is
			// running. A running source of any other type reports false.
			global::RemotePlay.Sessions.RemotePlaySession source = PipelineAndLogs.ActiveFrameSource as global::RemotePlay.Sessions.RemotePlaySession;
			return new ValueTuple<bool, bool, bool>(flag, flag2, source != null && source.IsRunning);
		}

		public void SetActiveSource(global::DictionaryCatalog.ClientHub source)
		{
			PipelineAndLogs.ApplyFrameSettings(source);
		}

		/// <summary>
		/// Awaits the pipeline stop before touching any window, then hides the placeholder, closes
		/// a quick popup, hides overlays and clears subtitle text; each window step is skipped when
		/// that window is null.
		/// </summary>
		public async Task ResetTransientUiAsync()
		{
			await PipelineAndLogs.StopAsync();
			PipelineAndLogs.SetPlaceholderVisual(false);
			QuickRoiPopupWindow activeQuickPopup = RoiAndMenu.ActiveQuickPopup;
			if (activeQuickPopup != null)
			{
				activeQuickPopup.Close();
			}
			RoiAndMenu.HideAllOverlays(null);
			SubtitleOverlayWindow activeSubtitleOverlay = DesktopOverlay.ActiveSubtitleOverlay;
			if (activeSubtitleOverlay != null)
			{
				activeSubtitleOverlay.ClearSubtitle();
			}
		}

		/// <summary>
		/// Unlike ResetTransientUiAsync, this awaits nothing, also tears down players, and closes
		/// the subtitle overlay instead of only clearing it.
		/// </summary>
		public void StopAllSessions()
		{
			PipelineAndLogs.StopAll();
			RoiAndMenu.TearDownPlayers();
			DesktopOverlay.CloseSubtitleOverlay();
		}

		/// <summary>
		/// Returns true only if there is no tour, no active pipeline or live audio, no visible game
		/// player window, and no visible window in the collection other than the subtitle overlay,
		/// quick popup or menu overlay. For example, one visible window outside those three makes
		/// the result false.
		/// </summary>
		public bool IsBlockedByOpenWindows(WindowCollection windows)
		{
			if (Onboarding.IsTourActive)
			{
				return false;
			}
			if (PipelineAndLogs.ActivePipeline != null || PipelineAndLogs.ActiveLiveAudio != null)
			{
				return false;
			}
			GamePlayerWindow activeGamePlayerWindow = RoiAndMenu.ActiveGamePlayerWindow;
			if (activeGamePlayerWindow != null && activeGamePlayerWindow.IsVisible)
			{
				return false;
			}
			foreach (Window w in windows)
			{
				if (w.IsVisible && w != DesktopOverlay.ActiveSubtitleOverlay && w != RoiAndMenu.ActiveQuickPopup && w != RoiAndMenu.ActiveMenuOverlay)
				{
					return false;
				}
			}
			return true;
		}

		private int GetLastPcSourceMode()
		{
			return DesktopOverlay.LastPcSourceMode;
		}

		private bool IsMenuAnalyzing()
		{
			return RoiAndMenu.IsMenuAnalyzing;
		}

		private bool IsMenuOverlayVisible()
		{
			MenuOverlayWindow activeMenuOverlay = RoiAndMenu.ActiveMenuOverlay;
			return activeMenuOverlay != null && activeMenuOverlay.IsVisible;
		}

		private void CancelFullscreenTranslation()
		{
			RoiAndMenu.CancelFullscreenTranslation("StopLanShareStreams");
		}

		private bool IsAnyLiveStreamRunning()
		{
			return PipelineAndLogs.IsAnyLiveStreamRunning;
		}

		/// <summary>
		/// Applies each reset flag in turn: dismiss overlays, cancel a pending player connect,
		/// close the player window. The label builder gets two mutually exclusive stop flags; with
		/// StopActiveSession true, hadActivePipeline false and hadLiveSource true, it receives
		/// false then true.
		/// </summary>
		private void ApplyOverlayPlan(global::App.Media.SessionResetFlags request, int lastPcSourceMode, bool hadActivePipeline, bool hadLiveSource)
		{
			if (request.DismissTransientOverlays)
			{
				RoiAndMenu.ResetOverlays();
			}
			if (request.CancelInFlightPlayerConnect)
			{
				RoiAndMenu.CancelConnectAttempt();
			}
			if (request.ClosePlayerWindow)
			{
				RoiAndMenu.ClosePlayerWindow();
			}
			string message = global::App.Media.SubtitleHelpers.BuildPrefixedLabel(lastPcSourceMode, request.ClosePlayerWindow, request.StopActiveSession && hadActivePipeline, request.StopActiveSession && !hadActivePipeline && hadLiveSource);
			if (!string.IsNullOrWhiteSpace(message))
			{
				PipelineAndLogs.SetStatus(message, LiveSessionStatusTone.Info);
			}
			if (request.StopActiveSession)
			{
				// Runs even when the message is blank, so stopping does not depend on a status
				// having been shown.
				PipelineAndLogs.ReportStatusAndFinishAsync(message);
			}
		}
	}
}
