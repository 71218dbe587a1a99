/*
 * Connects the live-session window's controls to dictionary checks, audio playback options, the
 * start/stop button, capture-window selection and the keep-awake level. Most methods null-check
 * the optional controls, call into services or helpers, and write results back to the log box, the
 * status line or the overlay. They share session state: pipeline, liveAudio, activeCapture,
 * activeFrameSource and captureProcessName. ReloadWindowsFor sets captureProcessName before it
 * calls ApplyAwakeLevel, which reads that field along with the running state.
 */
using App.Composition;
using Microsoft.Win32;
using App.Media;
using DictionaryCatalog;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Dictionary;
using RemotePlay.Sessions;
using PS5Translator.Core.Modules.LiveSession;
using PS5Translator.Windows.Modules.LiveSessionAndCapture;
using PS5Translator.Windows.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
namespace App.LiveSession;
public sealed partial class LiveSessionController
{
	/// <summary>
	/// Cancelling the dialog returns before anything is loaded, so the log box keeps its previous
	/// text.
	/// </summary>
	public void BrowseAndValidateDictionary()
	{
		OpenFileDialog dialog = new OpenFileDialog
		{
			Filter = "词库文件 (*.*)|*.*"
		};
		if (dialog.ShowDialog() != true)
		{
			return;
		}
		DictionaryValidationReport dictionaryValidationReport = DictionaryFile.LoadReport(dialog.FileName);
		List<string> list = new List<string>
		{
			"当前选择：" + Path.GetFileName(dialog.FileName),
			"格式状态：" + (dictionaryValidationReport.IsValid ? "通过" : "需要修正"),
			$"有效词数：{dictionaryValidationReport.ValidEntries} / 有效行：{dictionaryValidationReport.TotalNonEmptyLines}",
			$"精确同键歧义：{dictionaryValidationReport.AmbiguousExactKeys}"
		};
		// Only the first 30 errors are listed. A report with 45 errors gives the four summary
		// lines plus 30 error lines.
		foreach (DictionaryValidationError item in dictionaryValidationReport.Errors.Take(30))
		{
			list.Add($"第 {item.LineNumber} 行：{item.Message}");
		}
		if (controls.LogSearchBox != null)
		{
			controls.LogSearchBox.Text = string.Join(Environment.NewLine, list);
		}
	}
	/// <summary>
	/// The lookup key is the filter box text, or an empty string when that box is missing. The
	/// stopwatch covers only the Lookup call, not the formatting of the result.
	/// </summary>
	public void RunDictionaryLookup()
	{
		Stopwatch stopwatch = Stopwatch.StartNew();
		DictionaryLookupResult dictionaryLookupResult = services.LocalDictionary.Lookup(controls.LogFilterBox?.Text ?? string.Empty);
		stopwatch.Stop();
		if (controls.LogSearchBox != null)
		{
			controls.LogSearchBox.Text = $"匹配状态：{dictionaryLookupResult.Status}；方式：{dictionaryLookupResult.Method}；耗时 {stopwatch.Elapsed.TotalMilliseconds:F0} ms；分数 {dictionaryLookupResult.Score:F0}\r\n原文：{dictionaryLookupResult.MatchedEn}\r\n译文：{dictionaryLookupResult.Translation}\r\n说明：{dictionaryLookupResult.Reason}";
		}
	}
	public void ApplyAudioOptions()
	{
		// A missing checkbox or an unset IsChecked counts as off.
		bool playbackEnabled = controls.LiveAudioSpeakCheck?.IsChecked == true;
		if (!playbackEnabled)
		{
			// The player is cleared even when no live audio session exists, so queued audio stops
			// either way.
			audioPlayer?.ClearAndStop();
		}
		if (liveAudio == null)
		{
			return;
		}
		liveAudio.Options.EnableAudioPlayback = playbackEnabled;
		// Status, overlay reset and save are skipped while UI settings are loading or before the
		// window has loaded.
		if (!desktopOverlay.IsLoadingUiSettings && services.IsWindowLoaded())
		{
			SetStatus(playbackEnabled ? "回放器音录制解码已开启" : (desktopOverlay.IsVoiceOnlyChecked ? "选音轨播放器安全模式（已开启）" : "正在收听"), LiveSessionStatusTone.Info);
			desktopOverlay.ResetOverlayState();
			desktopOverlay.SaveSettings();
		}
	}
	public void SetPlaceholderVisual(bool isRunning)
	{
		// The pipeline-running flag reaches roiAndMenu before the null check, so it is updated
		// even when the button parts are missing.
		roiAndMenu.SetPipelineRunning(isRunning);
		if (controls.StartStopButton == null || controls.StartStopText == null || controls.StartStopIcon == null)
		{
			return;
		}
		if (isRunning)
		{
			controls.StartStopText.Text = "停止";
			// If a resource is missing or has an unexpected type, the previous icon or style
			// stays.
			if (services.FindResource("RunningIconGeometry") is Geometry runningIcon)
			{
				controls.StartStopIcon.Data = runningIcon;
			}
			if (services.FindResource("RunningButtonStyle") is Style runningStyle)
			{
				controls.StartStopButton.Style = runningStyle;
			}
		}
		else
		{
			controls.StartStopText.Text = "开始";
			if (services.FindResource("IdleIconGeometry") is Geometry idleIcon)
			{
				controls.StartStopIcon.Data = idleIcon;
			}
			if (services.FindResource("IdleButtonStyle") is Style idleStyle)
			{
				controls.StartStopButton.Style = idleStyle;
			}
		}
	}
	private void ScheduleRefreshIfNeeded()
	{
		// This returns early only on the UI thread with the share box explicitly unchecked. A
		// missing box leaves IsChecked null, which is not false, so the upload still starts.
		if (services.UiDispatcher.CheckAccess() && controls.ShareCommunitySourceLinesCheck?.IsChecked == false)
		{
			return;
		}
		// The upload runs on the thread pool and its task is discarded, so its exceptions are not
		// observed here.
		_ = Task.Run(UploadSourceBatchAsync);
	}
	private bool HasActiveCapture()
	{
		// Any one of these three conditions counts as active capture.
		if (pipeline != null && pipeline.IsRunning)
		{
			return true;
		}
		if (liveAudio != null && liveAudio.IsRunning)
		{
			return true;
		}
		return activeCapture != null;
	}
	private void ApplyAwakeLevel()
	{
		// The result depends on captureProcessName and on the running state, so call this after
		// either one changes.
		DisplayAwakeLevel level = DisplayAwakeController.ResolveLevelForSession(activeFrameSource, activeFrameSource is CaptureCardSource, HasActiveCapture(), keepAwakeSetting, captureProcessName);
		awakeLevelSink.SetLevel(level);
	}
	private bool ShouldSkipPlayback()
	{
		// Playback is skipped for a capture card and for a remote play session unless it is a
		// headless TV companion or has fatally disconnected. Any other source, including null,
		// allows playback.
		if (activeFrameSource is CaptureCardSource)
		{
			return true;
		}
		return activeFrameSource is RemotePlaySession frameSource && !frameSource.IsHeadlessTvCompanion && !frameSource.IsFatalDisconnected;
	}
	private bool MatchesSelectedDevice(int sourceIndex)
	{
		bool isCaptureCard = activeFrameSource is CaptureCardSource;
		// Both IDs are null when the source is not a capture card or the combo item is not device
		// info.
		string activeDeviceId = (activeFrameSource as CaptureCardSource)?.DeviceId;
		string selectedDeviceId = (controls.EngineCombo?.SelectedItem as CaptureCardDeviceInfo)?.DeviceId;
		return SubtitleHelpers.IsSessionUsable(sourceIndex, activeFrameSource, isCaptureCard, activeDeviceId, selectedDeviceId);
	}
	private bool IsGamePlayerVisibleFor(int sourceIndex)
	{
		return SubtitleHelpers.IsPlaybackActive(sourceIndex, roiAndMenu.IsGamePlayerVisible, activeFrameSource, activeFrameSource is CaptureCardSource);
	}
	private void ResetPlaceholders()
	{
		SetPlaceholderVisual(false);
		controls.StatusDot?.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "StatusIdleBrush");
		if (controls.StatusText != null)
		{
			controls.StatusText.Text = "未开始";
		}
	}
	private void SyncSourceFromState()
	{
		if (activeFrameSource is RemotePlaySession frameSource)
		{
			roiAndMenu.ReattachSession(frameSource);
			return;
		}
		if (activeFrameSource is CaptureCardSource captureCard)
		{
			roiAndMenu.AttachCaptureCardSession(captureCard);
		}
	}
	internal void CloseOtherWindows(int sourceIndex)
	{
		// This branch applies only to source index 0 with a selected window. Other indexes
		// activate every non-minimized game-related window instead.
		if (sourceIndex == 0 && controls.WindowListCombo?.SelectedItem is CapturableWindowInfo selected)
		{
			// A zero handle cannot be minimized or activated, so the method stops before the
			// preview refresh.
			if (selected.Handle == IntPtr.Zero)
			{
				return;
			}
			// With auto-borderless on, a window that is not yet minimized gets minimized. In every
			// other case the window is activated.
			if (controls.AutoBorderlessCheck?.IsChecked == true && !AppStartup.IsWindowMinimized(selected.Handle))
			{
				AppStartup.MinimizeWindow(selected.Handle);
			}
			else
			{
				AppStartup.ActivateWindow(selected.Handle);
			}
			RefreshWindowPreview();
			return;
		}
		foreach (CapturableWindowInfo window in WindowCaptureSource.ListCapturableWindows())
		{
			if (!window.IsMinimized && window.IsGameRelated)
			{
				AppStartup.ActivateWindow(window.Handle);
			}
		}
	}
	public Task<IFrameSource> GetSelectedSourceAsync()
	{
		// Without the combo this falls back to index 0, and the load cannot be cancelled.
		return LoadSourceAsync(controls.PlayModeCombo?.SelectedIndex ?? 0, CancellationToken.None);
	}
	private void ReloadWindowsFor(CapturableWindowInfo window)
	{
		if (controls.WindowListCombo != null)
		{
			// isRefreshingWindows stays true while ItemsSource and SelectedItem change. The
			// finally block clears it even if listing the windows throws.
			isRefreshingWindows = true;
			try
			{
				IReadOnlyList<CapturableWindowInfo> monitors = WindowCaptureSource.ListMonitors();
				IReadOnlyList<CapturableWindowInfo> windows = WindowCaptureSource.ListCapturableWindows();
				List<CapturableWindowInfo> items = new List<CapturableWindowInfo>(monitors.Count + windows.Count);
				items.AddRange(monitors);
				items.AddRange(windows);
				controls.WindowListCombo.ItemsSource = items;
				// The match is made by handle because the rebuilt list holds new objects. If the
				// handle is gone, the passed window is selected even though it is not in the list.
				controls.WindowListCombo.SelectedItem = items.FirstOrDefault(item => item.Handle == window.Handle) ?? window;
			}
			finally
			{
				isRefreshingWindows = false;
			}
		}
		// This must be set before ApplyAwakeLevel below, which passes it to
		// ResolveLevelForSession.
		captureProcessName = window.ProcessName;
		services.ConnectTv();
		// RawTitle is used when it is non-empty; otherwise Title is used.
		services.GameIdentifierProvider()?.ApplyKnownGame(window.ProcessName, window.RawTitle.Length > 0 ? window.RawTitle : window.Title);
		services.ReloadDictionaries();
		RefreshWindowPreview();
		pipeline?.StopSession();
		ApplyAwakeLevel();
		ClearOverlayHold(true);
		desktopOverlay.ApplyOverlayBounds();
		SetStatus("已选择捕获窗口：" + window.Title, LiveSessionStatusTone.Success);
	}
	public void ApplySettings()
	{
		if (pipeline != null)
		{
			// Filters are assigned before StopSession so that its reset reads the new options.
			pipeline.Options.Filters = BuildFilterOptions();
			pipeline.StopSession();
		}
		if (controls.OcrLayoutModeCombo?.SelectedIndex == 3)
		{
			isApplyingFilters = false;
		}
		// This uses the same guard as ApplyAudioOptions, so settings are not saved while they are
		// being loaded or before the window exists.
		if (!desktopOverlay.IsLoadingUiSettings && services.IsWindowLoaded())
		{
			desktopOverlay.SaveSettings();
		}
	}
}
