/*
 * Decides whether the captured screen is showing a game menu, document or phone overlay rather
 * than ordinary gameplay, and keeps a lock while it does. Each full frame is reduced to per-cell
 * luma, gradient and edge statistics on a 16-column by 9-row grid. Successive samples of that grid
 * yield stability and activity scores. ConfirmMenuAsync combines a region detector, OCR layout
 * rules and those pixel scores to set the lock, remembering rejected scenes and quads so they are
 * not retried at once. While locked, the polling and watchdog methods feed new frames through
 * AnalyzePixels and the OCR checks. They report Close once the saved snapshot no longer matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App;
using App.Media;
using DictionaryCatalog;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Modules.ScreenAr;
using Support;

namespace ScreenTranslation;

/// <summary>
/// Stateful guard whose cell buffers, baselines and lock fields are shared by every public method,
/// so calls on one instance are expected to come from a single processing loop; only IsMenuLocked
/// reads state without going through those methods.
/// </summary>
public sealed class MenuGuard {
	/// <summary>
	/// Records which confirmation path set the lock, and therefore which unlock test ShouldUnlock
	/// applies: detector re-detection, a footer-snapshot comparison, or top-cell motion.
	/// </summary>
	private enum GuardLockKind : byte
	{
		None,
		TextAnchored,
		PixelDiff,
		DetectorMode
	}

	private readonly SubtitleRegionDetector _detector = new SubtitleRegionDetector();

	/// <summary>
	/// Per-cell statistics of the latest analysed frame, indexed row * 16 + column; indices 0 to 95
	/// are the six top rows and 96 to 143 the three footer rows.
	/// </summary>
	private readonly float[] _cellLuma = new float[144];

	private readonly float[] _cellGradient = new float[144];

	private readonly int[] _cellEdges = new int[144];

	/// <summary>
	/// Statistics from the previous baseline sample, used to measure motion and stability between
	/// samples.
	/// </summary>
	private readonly float[] _previousLuma = new float[144];

	private readonly float[] _previousGradient = new float[144];

	/// <summary>
	/// Snapshot of the cell statistics taken when the lock was set; unlock tests compare the
	/// current frame against it.
	/// </summary>
	private readonly float[] _lockedLuma = new float[144];

	private readonly float[] _lockedGradient = new float[144];

	/// <summary>
	/// Top cells whose motion counts toward unlocking; LockGuard fills it, and only the first 96
	/// entries are read.
	/// </summary>
	private readonly bool[] _trackedCells = new bool[144];

	private readonly bool[] _lockedTopCells = new bool[144];

	private readonly int[] _lockedTopEdges = new int[144];

	private readonly bool[] _lockedFooterCells = new bool[144];

	private readonly int[] _lockedFooterEdges = new int[144];

	/// <summary>
	/// Cells that held still across the last motion sample, written by UpdateMenuCandidate and used
	/// by LockGuard to choose tracked cells.
	/// </summary>
	private readonly bool[] _stableCells = new bool[144];

	/// <summary>
	/// Top-cell luma captured when OCR rejected a scene, so the same still scene is not re-checked
	/// during the cooldown.
	/// </summary>
	private readonly float[] _negativeSceneLuma = new float[144];

	/// <summary>
	/// Scratch buffer for the detector's region signature; only its feature count is used here.
	/// </summary>
	private readonly ulong[] _signatureBuffer = new ulong[60];

	/// <summary>
	/// Centre memory for detector quads that failed confirmation; the streak is capped at 4 and
	/// expires at _negativeQuadUntil.
	/// </summary>
	private NormalizedQuad _lastNegativeQuad;

	private int _negativeQuadStreak;

	private DateTimeOffset _lastSampleTime = DateTimeOffset.MinValue;

	private DateTimeOffset _lastBaselineTime = DateTimeOffset.MinValue;

	private ulong _lastSequenceId;

	private bool _hasBaseline;

	private DateTimeOffset _lastBaselineAttempt = DateTimeOffset.MinValue;

	/// <summary>
	/// True once a sample has been compared with an earlier baseline at least MinTemporalMotionGap
	/// apart, which makes _menuCandidate and _stableCells reflect real stability rather than the
	/// first frame alone.
	/// </summary>
	private bool _hasMotionSample;

	private bool _negativeSceneActive;

	private bool _menuCandidate;

	private DateTimeOffset _negativeSceneUntil = DateTimeOffset.MinValue;

	private int _topActivity;

	private int _footerActivity;

	private int _lockedActiveTopCount;

	private int _lockedEdgeActivity;

	private int _detectorMisses;

	private int _watchdogFailures;

	private DateTimeOffset _lastWatchdogCheck = DateTimeOffset.MinValue;

	private GuardLockKind _lockKind;

	/// <summary>
	/// Volatile because IsMenuLocked reads it without any other synchronisation; LockGuard writes
	/// it after the snapshot fields.
	/// </summary>
	private volatile bool _isLocked;

	private DateTimeOffset _negativeQuadUntil = DateTimeOffset.MinValue;

	/// <summary>
	/// Timing values are read from LexiconCache.Weights as milliseconds each time a property is
	/// accessed.
	/// </summary>
	private static TimeSpan FullFrameSampleInterval => TimeSpan.FromMilliseconds(LexiconCache.Weights[29]);

	private static TimeSpan PreCroppedUnlockPollInterval => TimeSpan.FromMilliseconds(LexiconCache.Weights[30]);

	private static TimeSpan PreCroppedBaselineMinGap => TimeSpan.FromMilliseconds(LexiconCache.Weights[31]);

	private static TimeSpan MinTemporalMotionGap => TimeSpan.FromMilliseconds(LexiconCache.Weights[32]);

	private static TimeSpan NegativeSceneCooldown => TimeSpan.FromMilliseconds(LexiconCache.Weights[33]);

	private static TimeSpan PhoneFirstNegativeCooldown => TimeSpan.FromMilliseconds(LexiconCache.Weights[34]);

	/// <summary>
	/// Reads the same weight entry as NegativeSceneCooldown, so the two durations are always equal.
	/// </summary>
	private static TimeSpan PhoneStaticNegativeCooldown => TimeSpan.FromMilliseconds(LexiconCache.Weights[33]);

	private static TimeSpan WatchdogReverifyInterval => TimeSpan.FromMilliseconds(LexiconCache.Weights[35]);

	/// <summary>
	/// Word sets are fetched from LexiconCache by index on each access.
	/// </summary>
	private static HashSet<string> StrongGameMenuVocabulary => LexiconCache.GetWordSet(42);

	private static HashSet<string> ConversationalDialogueTokens => LexiconCache.GetWordSet(43);

	private static HashSet<string> NonCharacterUiColonPrefixes => LexiconCache.GetWordSet(44);

	private static HashSet<string> BookExclusivePrompts => LexiconCache.GetWordSet(45);

	private static HashSet<string> GeneralInspectPrompts => LexiconCache.GetWordSet(46);

	private static HashSet<string> SupportingDocumentPrompts => LexiconCache.GetWordSet(47);

	private static HashSet<string> PhoneFooterCorePrompts => LexiconCache.GetWordSet(48);

	public bool IsMenuLocked => _isLocked;

	/// <summary>
	/// Returns the guard to its initial state. Clearing _hasBaseline makes the next AnalyzePixels
	/// call reseed the cell baselines, so the stored luma and gradient arrays need not be cleared
	/// here.
	/// </summary>
	public void ResetState()
	{
		Array.Clear(_trackedCells);
		_lastNegativeQuad = default(NormalizedQuad);
		_negativeQuadStreak = 0;
		_lastSampleTime = DateTimeOffset.MinValue;
		_lastBaselineTime = DateTimeOffset.MinValue;
		_lastSequenceId = 0uL;
		_hasBaseline = false;
		_lastBaselineAttempt = DateTimeOffset.MinValue;
		_hasMotionSample = false;
		_negativeSceneActive = false;
		_menuCandidate = false;
		_negativeSceneUntil = DateTimeOffset.MinValue;
		_topActivity = 0;
		_footerActivity = 0;
		_lockedActiveTopCount = 0;
		_lockedEdgeActivity = 0;
		_detectorMisses = 0;
		_watchdogFailures = 0;
		_lastWatchdogCheck = DateTimeOffset.MinValue;
		_lockKind = GuardLockKind.None;
		_isLocked = false;
		_negativeQuadUntil = DateTimeOffset.MinValue;
		Array.Clear(_lockedTopCells);
		Array.Clear(_lockedTopEdges);
		Array.Clear(_lockedFooterCells);
		Array.Clear(_lockedFooterEdges);
		Array.Clear(_stableCells);
	}

	/// <summary>
	/// Null input is treated as empty. Quotes, brackets and common punctuation separate tokens, but
	/// question and exclamation marks do not. If no token is in the dialogue set, any '?' or '!' in
	/// the text still counts as conversational; for example, a line with no listed token that ends
	/// in "?" returns true.
	/// </summary>
	public static bool IsConversationalText(string visionText)
	{
		string[] tokens = (visionText ?? string.Empty).Split(new char[12]
		{
			' ', '\r', '\n', '\t', ',', '.', ';', '"', '“', '”',
			'(', ')'
		}, StringSplitOptions.RemoveEmptyEntries);
		for (int i = 0; i < tokens.Length; i++)
		{
			string token = tokens[i];
			if (ConversationalDialogueTokens.Contains(token))
			{
				return true;
			}
		}
		if (string.IsNullOrWhiteSpace(visionText))
		{
			return false;
		}
		return visionText.Contains('?', StringComparison.Ordinal) || visionText.Contains('!', StringComparison.Ordinal);
	}

	/// <summary>
	/// True only for a "prefix: text" line whose normalised prefix is at least two characters long,
	/// is in the menu vocabulary or has a translation, and is not in the non-character UI prefix
	/// set. ConfirmMenuAsync declines to lock when this returns true.
	/// </summary>
	public static bool IsMenuText(string visionText)
	{
		if (string.IsNullOrWhiteSpace(visionText))
		{
			return false;
		}
		if (!SpeakerParser.TryParseColonLine(visionText, out string speaker, out string dialogue))
		{
			return false;
		}
		if (string.IsNullOrWhiteSpace(speaker) || string.IsNullOrWhiteSpace(dialogue))
		{
			return false;
		}
		string key = SpeakerParser.NormalizeSpeaker(speaker);
		if (key.Length < 2)
		{
			return false;
		}
		if (!StrongGameMenuVocabulary.Contains(key) && ScreenTextTranslator.Translate(key) == null)
		{
			return false;
		}
		return !NonCharacterUiColonPrefixes.Contains(key);
	}

	/// <summary>
	/// Synchronous entry point for full frames. Frames below 160x120 are ignored. Unless
	/// forceFullScan is set, calls within FullFrameSampleInterval of the last sample are dropped. A
	/// non-None result comes only from the locked path of AnalyzePixels.
	/// </summary>
	public MenuGuardTransition EvaluateFrame(FrameSnapshot frame, DateTimeOffset now, bool forceFullScan = false)
	{
		if (frame?.BgraPixels == null || frame.Width < 160 || frame.Height < 120)
		{
			return MenuGuardTransition.None;
		}
		if (!forceFullScan && now - _lastSampleTime < FullFrameSampleInterval)
		{
			return MenuGuardTransition.None;
		}
		return AnalyzePixels(frame.BgraPixels, frame.Width, frame.Height, frame.Stride, frame.SequenceId, now);
	}

	/// <summary>
	/// Background baseline refresh while unlocked. The attempt time is stamped before capturing, so
	/// a failing or slow capture is also throttled by PreCroppedBaselineMinGap. Pre-cropped frames
	/// are skipped because the cell grid must cover the whole screen. Any exception is swallowed,
	/// leaving state unchanged.
	/// </summary>
	public async Task ProcessFrameAsync(IFrameSource captureHost, DateTimeOffset now, CancellationToken cancellationToken)
	{
		if (!_isLocked && !(now - _lastSampleTime < PreCroppedBaselineMinGap) && !(now - _lastBaselineAttempt < PreCroppedBaselineMinGap))
		{
			_lastBaselineAttempt = now;
			try
			{
				FrameSnapshot frame = await captureHost.CaptureFrameAsync(0uL, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
				if (frame != null && !frame.PreCroppedRoi.HasValue && frame.Width >= 160 && frame.Height >= 120)
				{
					AnalyzePixels(frame.BgraPixels, frame.Width, frame.Height, frame.Stride, frame.SequenceId, now);
				}
			}
			catch (OperationCanceledException)
			{
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Polls a fresh frame while locked, at most once per PreCroppedUnlockPollInterval. A usable
	/// frame resets the failure count and goes through AnalyzePixels' unlock test. A missing,
	/// pre-cropped, too-small or faulting capture counts as a failure, and the fourth consecutive
	/// failure forces Close. Cancellation neither counts as a failure nor advances the sample time.
	/// </summary>
	public async Task<MenuGuardTransition> EvaluateFrameAsync(IFrameSource captureHost, DateTimeOffset now, CancellationToken cancellationToken)
	{
		if (!_isLocked || now - _lastSampleTime < PreCroppedUnlockPollInterval)
		{
			return MenuGuardTransition.None;
		}
		try
		{
			FrameSnapshot frame = await captureHost.CaptureFrameAsync(0uL, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			if (frame != null && !frame.PreCroppedRoi.HasValue && frame.Width >= 160 && frame.Height >= 120)
			{
				// Cleared before analysis so that only consecutive bad captures can force the lock
				// open.
				_watchdogFailures = 0;
				return AnalyzePixels(frame.BgraPixels, frame.Width, frame.Height, frame.Stride, frame.SequenceId, now);
			}
			_lastSampleTime = now;
			_watchdogFailures++;
			if (_watchdogFailures >= 4)
			{
				ResetLock();
				return MenuGuardTransition.Close;
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch
		{
			_lastSampleTime = now;
			_watchdogFailures++;
			if (_watchdogFailures >= 4)
			{
				ResetLock();
				return MenuGuardTransition.Close;
			}
		}
		return MenuGuardTransition.None;
	}

	/// <summary>
	/// Watchdog that re-runs the confirmation that set the lock, at most once per
	/// WatchdogReverifyInterval. It prefers the supplied live frame when it is a full frame of at
	/// least 160x120 and otherwise captures one. Having no usable frame is treated as the menu
	/// being gone.
	/// </summary>
	public async Task<MenuGuardTransition> EvaluateLiveFrameAsync(FrameSnapshot liveFullFrame, IFrameSource captureHost, IOcrEngine recognitionHost, string promptPreset, DateTimeOffset now, CancellationToken cancellationToken)
	{
		if (!_isLocked || now - _lastWatchdogCheck < WatchdogReverifyInterval)
		{
			return MenuGuardTransition.None;
		}
		// Stamped before the awaits so a slow OCR call does not let overlapping calls re-verify
		// again.
		_lastWatchdogCheck = now;
		FrameSnapshot frame = ((liveFullFrame != null && !liveFullFrame.PreCroppedRoi.HasValue && liveFullFrame.Width >= 160 && liveFullFrame.Height >= 120) ? liveFullFrame : (await TryCaptureFrameAsync(captureHost, cancellationToken).ConfigureAwait(continueOnCapturedContext: false)));
		if (frame == null || frame.PreCroppedRoi.HasValue || frame.Width < 160 || frame.Height < 120)
		{
			ResetLock();
			return MenuGuardTransition.Close;
		}
		bool stillMenu;
		if (_lockKind == GuardLockKind.DetectorMode)
		{
			// trackNegatives is false so a failed re-check while locked does not add the quad to
			// the negative memory used when confirming new menus.
			stillMenu = await ConfirmDetectorAsync(frame, recognitionHost, promptPreset, now, trackNegatives: false, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		}
		else
		{
			// Any layout kind counts, so a lock set as TextAnchored is kept when OCR now sees a
			// document or phone layout.
			stillMenu = await RecognizeGuardLockAsync(frame, recognitionHost, promptPreset, cancellationToken).ConfigureAwait(continueOnCapturedContext: false) != GuardLockKind.None;
		}
		if (!stillMenu)
		{
			ResetLock();
			return MenuGuardTransition.Close;
		}
		return MenuGuardTransition.None;
	}

	/// <summary>
	/// Ordered confirmation pipeline; returns true when already locked. First the detector runs on
	/// a usable live frame. If that fails, a source line that IsMenuText accepts ends the check.
	/// Otherwise the pixel statistics are refreshed from the live or a newly captured frame, and
	/// the detector is retried on a captured frame. Then cheap pixel and text vetoes run before the
	/// OCR layout check. An OCR rejection marks the scene negative.
	/// </summary>
	public async Task<bool> ConfirmMenuAsync(string sourceText, FrameSnapshot? liveFullFrame, IFrameSource captureHost, IOcrEngine recognitionHost, string promptPreset, DateTimeOffset now, CancellationToken cancellationToken)
	{
		if (_isLocked)
		{
			return true;
		}
		bool noLiveFrame = liveFullFrame == null;
		if (!noLiveFrame && !liveFullFrame.PreCroppedRoi.HasValue && liveFullFrame.Width >= 160 && liveFullFrame.Height >= 120
			&& await ConfirmDetectorAsync(liveFullFrame, recognitionHost, promptPreset, now, trackNegatives: true, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
		{
			// Refreshes the cell statistics from this frame before LockGuard snapshots them, so
			// the lock compares later frames against the confirmed menu.
			AnalyzePixels(liveFullFrame.BgraPixels, liveFullFrame.Width, liveFullFrame.Height, liveFullFrame.Stride, liveFullFrame.SequenceId, now);
			LockGuard(GuardLockKind.DetectorMode, _hasMotionSample, now);
			return true;
		}
		if (IsMenuText(sourceText))
		{
			return false;
		}
		FrameSnapshot frame;
		if (liveFullFrame != null && !liveFullFrame.PreCroppedRoi.HasValue && liveFullFrame.Width >= 160 && liveFullFrame.Height >= 120)
		{
			frame = liveFullFrame;
		}
		else
		{
			frame = await TryCaptureFrameAsync(captureHost, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		}
		if (frame == null || frame.PreCroppedRoi.HasValue || frame.Width < 160 || frame.Height < 120)
		{
			return false;
		}
		AnalyzePixels(frame.BgraPixels, frame.Width, frame.Height, frame.Stride, frame.SequenceId, now);
		// The detector has already been tried on the live frame above, so it is only run again
		// when a different frame was captured.
		if (!ReferenceEquals(frame, liveFullFrame) && await ConfirmDetectorAsync(frame, recognitionHost, promptPreset, now, trackNegatives: true, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
		{
			LockGuard(GuardLockKind.DetectorMode, _hasMotionSample, now);
			return true;
		}
		if (IsInNegativeSceneCooldown(now))
		{
			return false;
		}
		// The conversational-text veto applies only without a live frame and before any motion
		// sample exists, when pixels alone cannot judge stability.
		if (noLiveFrame && !_hasMotionSample && IsConversationalText(sourceText))
		{
			return false;
		}
		if (_hasMotionSample && !_menuCandidate)
		{
			return false;
		}
		// Without a motion sample the first-frame activity must reach the same thresholds
		// AnalyzePixels uses for a seed candidate: at least 4 active top cells or 2 active footer
		// cells.
		if (!_hasMotionSample && _topActivity < 4 && _footerActivity < 2)
		{
			return false;
		}
		GuardLockKind lockKind = await RecognizeGuardLockAsync(frame, recognitionHost, promptPreset, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		if (lockKind != GuardLockKind.None)
		{
			LockGuard(lockKind, _hasMotionSample, now);
			return true;
		}
		MarkNegativeScene(now);
		return false;
	}

	/// <summary>
	/// Accepts a detected region only if it is not a recently rejected nearby quad, has a signature
	/// with at least 6 features, and its warped image reads as at least two lines with letters. On
	/// success the negative quad memory is cleared. When trackNegatives is set, each failure after
	/// detection records the quad.
	/// </summary>
	private async Task<bool> ConfirmDetectorAsync(FrameSnapshot frame, IOcrEngine recognitionHost, string promptPreset, DateTimeOffset now, bool trackNegatives, CancellationToken cancellationToken)
	{
		DetectionResult detection = _detector.Detect(frame.BgraPixels, frame.Width, frame.Height, frame.Stride);
		if (!detection.Detected)
		{
			return false;
		}
		if (trackNegatives && IsRecentNegativeQuad(detection.ScreenQuad, now))
		{
			return false;
		}
		if (!SubtitleRegionDetector.TryComputeSignature(frame.BgraPixels, frame.Width, frame.Height, frame.Stride, detection.ScreenQuad, _signatureBuffer, out int featureCount, 0.0, 0.0) || featureCount < 6)
		{
			if (trackNegatives)
			{
				RegisterNegativeQuad(detection.ScreenQuad, now);
			}
			return false;
		}
		if (await ConfirmOcrMenuAsync(frame, detection, recognitionHost, promptPreset, cancellationToken).ConfigureAwait(continueOnCapturedContext: false))
		{
			_negativeQuadStreak = 0;
			_negativeQuadUntil = DateTimeOffset.MinValue;
			return true;
		}
		if (trackNegatives)
		{
			RegisterNegativeQuad(detection.ScreenQuad, now);
		}
		return false;
	}

	/// <summary>
	/// Any exception, including cancellation, is reported as a null frame, which callers treat as
	/// unusable.
	/// </summary>
	private static async Task<FrameSnapshot?> TryCaptureFrameAsync(IFrameSource captureHost, CancellationToken cancellationToken)
	{
		try
		{
			return await captureHost.CaptureFrameAsync(0uL, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
		}
		catch (OperationCanceledException)
		{
			return null;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Runs OCR over the whole frame, downsampled if needed, and maps the lines to a lock kind; any
	/// exception yields None.
	/// </summary>
	private static async Task<GuardLockKind> RecognizeGuardLockAsync(FrameSnapshot frame, IOcrEngine recognitionHost, string promptPreset, CancellationToken cancellationToken)
	{
		try
		{
			var (pixels, width, height, stride) = PrepareOcrFrame(frame);
			if (width < 64 || height < 48)
			{
				return GuardLockKind.None;
			}
			OcrResult result = await recognitionHost.RecognizeText(pixels, width, height, stride, BuildPrompt(promptPreset), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			return ClassifyMenuLayout(result.Lines, width, height);
		}
		catch (OperationCanceledException)
		{
			return GuardLockKind.None;
		}
		catch
		{
			return GuardLockKind.None;
		}
	}

	/// <summary>
	/// A blank preset falls back to a fixed default prompt. Otherwise the preset is returned with a
	/// fixed prefix prepended unless it already starts with that prefix, compared
	/// case-insensitively.
	/// </summary>
	private static string BuildPrompt(string promptPreset)
	{
		if (!string.IsNullOrWhiteSpace(promptPreset))
		{
			if (!promptPreset.StartsWith(HashHelper.LookupString(314, 6973, 7, -902892051), StringComparison.OrdinalIgnoreCase))
			{
				return HashHelper.LookupString(314, 6973, 7, -902892051) + promptPreset;
			}
			return promptPreset;
		}
		return HashHelper.LookupString(3983, 100809, 12, -1085911113);
	}

	/// <summary>
	/// Returns the source buffer unchanged when it is large enough, narrower than 2200 pixels and
	/// tightly packed. Otherwise a narrow frame is repacked row by row to a tight stride, and a
	/// wide one is halved by taking every second pixel of every second row with alpha forced to
	/// 255. For example, 2560x1440 becomes 1280x720 with stride 5120. Outputs never drop below
	/// 64x48, and rows or pixels beyond the source buffer are left zero.
	/// </summary>
	private static (byte[] Pixels, int Width, int Height, int Stride) PrepareOcrFrame(FrameSnapshot frame)
	{
		int width = frame.Width;
		int height = frame.Height;
		int stride = ((frame.Stride > 0) ? frame.Stride : (width * 4));
		byte[] bgraPixels = frame.BgraPixels;
		if (bgraPixels.Length >= stride * height && width < 2200 && stride == width * 4)
		{
			return (bgraPixels, width, height, stride);
		}
		int scale = ((width < 2200) ? 1 : 2);
		int outWidth = Math.Max(64, width / scale);
		int outHeight = Math.Max(48, height / scale);
		int outStride = outWidth * 4;
		byte[] pixels = new byte[outStride * outHeight];
		if (scale == 1)
		{
			for (int i = 0; i < outHeight; i++)
			{
				int sourceOffset = i * stride;
				if (sourceOffset + outStride <= bgraPixels.Length)
				{
					Buffer.BlockCopy(bgraPixels, sourceOffset, pixels, i * outStride, outStride);
				}
			}
			return (pixels, outWidth, outHeight, outStride);
		}
		for (int row = 0; row < outHeight; row++)
		{
			// Reading row * 2 and column * 8 bytes picks every second source row and pixel, since
			// each pixel is 4 bytes.
			int sourceRow = (row * 2) * stride;
			int targetRow = row * outStride;
			for (int column = 0; column < outWidth; column++)
			{
				int source = sourceRow + column * 8;
				int target = targetRow + column * 4;
				if (source + 3 >= bgraPixels.Length)
				{
					break;
				}
				pixels[target] = bgraPixels[source];
				pixels[target + 1] = bgraPixels[source + 1];
				pixels[target + 2] = bgraPixels[source + 2];
				pixels[target + 3] = 255;
			}
		}
		return (pixels, outWidth, outHeight, outStride);
	}

	/// <summary>
	/// Warps the detected quad to a 240-pixel-wide image whose height follows the quad's aspect
	/// ratio clamped to 320..520. An aspect of 2.0 gives 480, and 1.0 gives 240, which is raised to
	/// 320. The warp is read by OCR and confirmed by at least two lines that contain letters.
	/// </summary>
	private static async Task<bool> ConfirmOcrMenuAsync(FrameSnapshot frame, DetectionResult detection, IOcrEngine recognitionHost, string promptPreset, CancellationToken cancellationToken)
	{
		try
		{
			int warpWidth = 240;
			int warpHeight = Math.Clamp((int)Math.Round(warpWidth * detection.AspectRatio), 320, 520);
			byte[] warped = Array.Empty<byte>();
			if (!SubtitleRegionDetector.WarpFrameToBuffer(frame.BgraPixels, frame.Width, frame.Height, frame.Stride, detection.ScreenQuad, warpWidth, warpHeight, ref warped, out Homography _))
			{
				return false;
			}
			OcrResult result = await recognitionHost.RecognizeText(warped, warpWidth, warpHeight, warpWidth * 4, BuildPrompt(promptPreset), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			return CountLongTextLines(result.Lines) >= 2;
		}
		catch (OperationCanceledException)
		{
			return false;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// A line counts when its trimmed text has at least two characters and at least two letters
	/// anywhere, so "A1" does not count but "Go" does.
	/// </summary>
	public static int CountLongTextLines(IReadOnlyList<OcrLine> lines)
	{
		if (lines == null || lines.Count == 0)
		{
			return 0;
		}
		int count = 0;
		for (int i = 0; i < lines.Count; i++)
		{
			string text = lines[i].Text?.Trim() ?? string.Empty;
			if (text.Length >= 2)
			{
				int letters = 0;
				for (int j = 0; j < text.Length; j++)
				{
					if (char.IsLetter(text[j]))
					{
						letters++;
					}
				}
				if (letters >= 2)
				{
					count++;
				}
			}
		}
		return count;
	}

	/// <summary>
	/// A detection is suppressed only while a negative streak exists and its cooldown has not
	/// expired, and only if its centre lies within 0.08 of the last rejected quad on both axes.
	/// </summary>
	private bool IsRecentNegativeQuad(NormalizedQuad screenQuad, DateTimeOffset now)
	{
		if (_negativeQuadStreak == 0 || now >= _negativeQuadUntil)
		{
			return false;
		}
		return HaveSimilarCenters(screenQuad, _lastNegativeQuad, 0.08);
	}

	/// <summary>
	/// A rejection near the previous one extends the streak, up to 4, with the static cooldown. A
	/// rejection elsewhere restarts the streak at 1 with the first-rejection cooldown. Either way
	/// the new quad becomes the reference.
	/// </summary>
	private void RegisterNegativeQuad(NormalizedQuad screenQuad, DateTimeOffset now)
	{
		if (_negativeQuadStreak > 0 && HaveSimilarCenters(screenQuad, _lastNegativeQuad, 0.08))
		{
			_negativeQuadStreak = Math.Min(_negativeQuadStreak + 1, 4);
			_negativeQuadUntil = now + PhoneStaticNegativeCooldown;
		}
		else
		{
			_negativeQuadStreak = 1;
			_negativeQuadUntil = now + PhoneFirstNegativeCooldown;
		}
		_lastNegativeQuad = screenQuad;
	}

	/// <summary>
	/// Compares the mean of the four corners in normalised coordinates. For example, centres at x
	/// 0.50 and 0.56 are within a 0.08 tolerance if their y values are also within 0.08.
	/// </summary>
	private static bool HaveSimilarCenters(NormalizedQuad left, NormalizedQuad right, double tolerance)
	{
		double leftX = (left.X0 + left.X1 + left.X2 + left.X3) * 0.25;
		double leftY = (left.Y0 + left.Y1 + left.Y2 + left.Y3) * 0.25;
		double rightX = (right.X0 + right.X1 + right.X2 + right.X3) * 0.25;
		double rightY = (right.Y0 + right.Y1 + right.Y2 + right.Y3) * 0.25;
		if (Math.Abs(leftX - rightX) <= tolerance)
		{
			return Math.Abs(leftY - rightY) <= tolerance;
		}
		return false;
	}

	/// <summary>
	/// Exact match against a fixed set of labels, or containment of either of two fixed substrings,
	/// compared ordinally.
	/// </summary>
	private static bool IsStatLabel(string line)
	{
		bool matched = line != null && (
			line == HashHelper.LookupString(4053, 101051, 8, -2082156237) ||
			line == HashHelper.LookupString(4050, 101027, 8, -2062669453) ||
			line == HashHelper.LookupString(4051, 101035, 8, -1514726155) ||
			line == HashHelper.LookupString(4052, 101043, 8, -344652473) ||
			line == HashHelper.LookupString(4054, 101059, 7, -23175383) ||
			line == HashHelper.LookupString(3942, 100504, 7, -2083580287) ||
			line == HashHelper.LookupString(4056, 101076, 14, -642587035) ||
			line == HashHelper.LookupString(4057, 101090, 14, -579747875) ||
			line == HashHelper.LookupString(4058, 101104, 17, -490542035) ||
			line == HashHelper.LookupString(4059, 101121, 17, -78189817) ||
			line == HashHelper.LookupString(4061, 101144, 13, -1574005015) ||
			line == HashHelper.LookupString(4062, 101157, 13, -2099591081) ||
			line == HashHelper.LookupString(4063, 101170, 13, -814021545) ||
			line == HashHelper.LookupString(3736, 96652, 5, -2108770671) ||
			line == HashHelper.LookupString(4055, 101066, 10, -1243206785) ||
			line == HashHelper.LookupString(4060, 101138, 6, -405866425) ||
			line == HashHelper.LookupString(4064, 101183, 16, -926057019) ||
			line == HashHelper.LookupString(4065, 101199, 15, -1517659123) ||
			line == HashHelper.LookupString(4066, 101214, 12, -1380167431));
		return matched
			|| line.Contains(HashHelper.LookupString(4067, 101226, 11, -920334179), StringComparison.Ordinal)
			|| line.Contains(HashHelper.LookupString(4068, 101237, 6, -756154255), StringComparison.Ordinal);
	}

	public static bool HasMenuLayout(IReadOnlyList<OcrLine> lines, int width, int height)
	{
		GuardLockKind guardLockKind = ClassifyMenuLayout(lines, width, height);
		return guardLockKind != GuardLockKind.None;
	}

	/// <summary>
	/// Needs at least two OCR lines. The counter/stat menu test runs first and yields TextAnchored;
	/// the document or phone test yields PixelDiff.
	/// </summary>
	private static GuardLockKind ClassifyMenuLayout(IReadOnlyList<OcrLine> lines, int width, int height)
	{
		if (width <= 0 || height <= 0)
		{
			return GuardLockKind.None;
		}
		if (lines == null || lines.Count < 2)
		{
			return GuardLockKind.None;
		}
		if (HasCounterMenuLayout(lines, width, height))
		{
			return GuardLockKind.TextAnchored;
		}
		if (HasDocumentOrPhoneLayout(lines, width, height))
		{
			return GuardLockKind.PixelDiff;
		}
		return GuardLockKind.None;
	}

	/// <summary>
	/// Counts short and long lines and collects menu vocabulary, ignoring lines whose top lies in
	/// the bottom-centre band. Short, numeric-looking lines are kept aside as counters by their
	/// horizontal pixel centre. Vocabulary alone decides when there are enough short lines. Failing
	/// that, a stat label with at least three counters aligned within 7% of the width qualifies; at
	/// 1920 pixels wide that is 134.4 pixels.
	/// </summary>
	private static bool HasCounterMenuLayout(IReadOnlyList<OcrLine> lines, int width, int height)
	{
		HashSet<string> menuWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		List<double> counterCenters = new List<double>(8);
		int shortLines = 0;
		int longLines = 0;
		for (int i = 0; i < lines.Count; i++)
		{
			OcrLine ocrLine = lines[i];
			string text = ocrLine.Text?.Trim() ?? string.Empty;
			if (text.Length == 0)
			{
				continue;
			}
			PixelRect bounds = ocrLine.Bounds;
			double top = (double)bounds.Y / height;
			double centerX = (bounds.X + bounds.Width * 0.5) / width;
			// Lines starting in the lower quarter near the horizontal centre are skipped entirely,
			// so bottom-centre text never contributes to the menu vote.
			if (top >= 0.76 && centerX >= 0.16 && centerX <= 0.84)
			{
				continue;
			}
			if (text.Length < 2)
			{
				continue;
			}
			string key = ScreenTextTranslator.NormalizeKey(text);
			if (IsCounterValue(text))
			{
				counterCenters.Add(bounds.X + bounds.Width * 0.5);
				continue;
			}
			int wordCount = CountWords(text);
			if (text.Length >= 70 && wordCount >= 12)
			{
				longLines++;
			}
			else if (text.Length <= 44 && wordCount <= 5)
			{
				shortLines++;
			}
			CollectMenuVocabulary(ocrLine, text, key, menuWords);
		}
		int menuWordCount = menuWords.Count;
		// More than one paragraph-length line (70+ characters and 12+ words) rules out a menu
		// however much vocabulary matched.
		if (menuWordCount < 1 || longLines > 1)
		{
			return false;
		}
		if (menuWordCount >= 3 && shortLines >= 2 && longLines <= 2)
		{
			return true;
		}
		if (menuWordCount >= 2 && shortLines >= 3 && longLines <= shortLines)
		{
			return true;
		}
		if (counterCenters.Count < 3)
		{
			return false;
		}
		foreach (string word in menuWords)
		{
			if (IsStatLabel(word) && LargestCluster(counterCenters, width * 0.07) >= 3)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Scores document or phone screens from prompt words in the bottom corners and bottom edge,
	/// short corner labels, footer page counters, and body lines between 8% and 84% of the height.
	/// Those body lines are counted as centred sentences, as left or right column lines, and as
	/// paragraph lines above 78%. A footer counter alone decides the result: at least four
	/// paragraph lines are then required.
	/// </summary>
	private static bool HasDocumentOrPhoneLayout(IReadOnlyList<OcrLine> lines, int width, int height)
	{
		HashSet<string> bookActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		HashSet<string> inspectActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		HashSet<string> documentActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		HashSet<string> phoneFooterActions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		int rightCornerLines = 0;
		int leftCornerLines = 0;
		int centeredSentenceLines = 0;
		int leftColumnLines = 0;
		int rightColumnLines = 0;
		int paragraphLines = 0;
		int paragraphWords = 0;
		bool hasFooterCounter = false;
		for (int i = 0; i < lines.Count; i++)
		{
			OcrLine ocrLine = lines[i];
			string text = ocrLine.Text?.Trim() ?? string.Empty;
			PixelRect bounds = ocrLine.Bounds;
			double top = (double)bounds.Y / height;
			if (text.Length < 2)
			{
				continue;
			}
			double left = (double)bounds.X / width;
			double right = (double)(bounds.X + bounds.Width) / width;
			string key = ScreenTextTranslator.NormalizeKey(text);
			// Normalised position zones: corners start at 72% of the height within the outer 32%
			// of the width, and the bottom edge starts at 89%.
			bool bottomRight = top >= 0.72 && left >= 0.68;
			bool bottomLeft = top >= 0.72 && right <= 0.32;
			bool bottomEdge = top >= 0.89;
			if (bottomRight | bottomLeft | bottomEdge)
			{
				CollectPromptMatches(ocrLine, text, key, bookActions, inspectActions, documentActions, phoneFooterActions);
			}
			if (LooksLikeFooterCounter(text, key, top))
			{
				hasFooterCounter = true;
			}
			if (bottomRight && text.Length <= 24)
			{
				rightCornerLines++;
			}
			else if (bottomLeft && text.Length <= 24)
			{
				leftCornerLines++;
			}
			double centerX = (bounds.X + bounds.Width * 0.5) / width;
			if (top < 0.08 || top > 0.84)
			{
				continue;
			}
			int wordCount = CountWords(text);
			if (wordCount >= 3 && centerX >= 0.14 && centerX <= 0.86)
			{
				centeredSentenceLines++;
			}
			if (wordCount < 4)
			{
				continue;
			}
			if (centerX >= 0.14 && centerX <= 0.48)
			{
				leftColumnLines++;
			}
			else if (centerX >= 0.52 && centerX <= 0.86)
			{
				rightColumnLines++;
			}
			if (top <= 0.78)
			{
				paragraphLines++;
				paragraphWords += wordCount;
			}
		}
		int cornerLines = Math.Max(rightCornerLines, leftCornerLines);
		if (hasFooterCounter)
		{
			return paragraphLines >= 4;
		}
		if (paragraphLines >= 10 && paragraphWords >= 65)
		{
			return true;
		}
		if (leftColumnLines >= 4 && rightColumnLines >= 4)
		{
			return true;
		}
		// Phone footer rule: one fixed prompt plus either of two others must all have been seen as
		// footer prompt matches.
		if (phoneFooterActions.Contains(HashHelper.LookupString(3934, 100465, 6, -1073759979))
			&& (phoneFooterActions.Contains(HashHelper.LookupString(3937, 100483, 4, -1126736139)) || phoneFooterActions.Contains(HashHelper.LookupString(3941, 100499, 5, -25294405))))
		{
			return true;
		}
		if (phoneFooterActions.Count >= 2
			&& (documentActions.Contains(HashHelper.LookupString(3939, 100491, 4, -1293014247)) || documentActions.Contains(HashHelper.LookupString(4069, 101243, 5, -2135033441)) || cornerLines >= 2))
		{
			return true;
		}
		if (bookActions.Count >= 2)
		{
			return true;
		}
		// A single book prompt needs support from any document or inspect prompt, or from two
		// short corner labels on the same side.
		if (bookActions.Count == 1 && (documentActions.Count >= 1 || inspectActions.Count >= 1 || cornerLines >= 2))
		{
			return true;
		}
		if (documentActions.Contains(HashHelper.LookupString(3953, 100601, 4, -497797015)) && inspectActions.Count >= 1 && centeredSentenceLines >= 2)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Tries the normalised whole line and its 2–5 token line with the last, the first, or both end
	/// tokens removed. Then it splits the OCR words into groups wherever the horizontal gap reaches
	/// max(14, 1.15 × line height), and tries each group of 1–4 words plus its trimmed forms. For a
	/// 30-pixel-high line the split gap is 34 pixels. Lines over 96 characters skip the grouping.
	/// </summary>
	private static void CollectPromptMatches(OcrLine line, string normalised, string prefix, HashSet<string> bookActions, HashSet<string> inspectActions, HashSet<string> documentActions, HashSet<string> phoneFooterActions)
	{
		AddPromptMatch(prefix, bookActions, inspectActions, documentActions, phoneFooterActions);
		string[] tokens = normalised.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (tokens.Length >= 2 && tokens.Length <= 5)
		{
			AddPromptMatch(ScreenTextTranslator.NormalizeKey(string.Join(' ', tokens[..^1])), bookActions, inspectActions, documentActions, phoneFooterActions);
			AddPromptMatch(ScreenTextTranslator.NormalizeKey(string.Join(' ', tokens[1..])), bookActions, inspectActions, documentActions, phoneFooterActions);
			if (tokens.Length >= 3)
			{
				AddPromptMatch(ScreenTextTranslator.NormalizeKey(string.Join(' ', tokens[1..^1])), bookActions, inspectActions, documentActions, phoneFooterActions);
			}
		}
		IReadOnlyList<OcrWord> words = line.Words;
		if (words == null || words.Count < 2 || normalised.Length > 96)
		{
			return;
		}
		int gapThreshold = Math.Max(14, (int)(line.Bounds.Height * 1.15));
		int start = 0;
		for (int j = 1; j <= words.Count; j++)
		{
			if (j != words.Count && words[j].Bounds.X - (words[j - 1].Bounds.X + words[j - 1].Bounds.Width) < gapThreshold)
			{
				continue;
			}
			int count = j - start;
			if (count >= 1 && count <= 4)
			{
				string text = string.Join(' ', from w in words.Skip(start).Take(count)
					select w.Text);
				AddPromptMatch(ScreenTextTranslator.NormalizeKey(text), bookActions, inspectActions, documentActions, phoneFooterActions);
				if (count >= 2)
				{
					string[] groupTokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
					if (groupTokens.Length >= 2)
					{
						AddPromptMatch(ScreenTextTranslator.NormalizeKey(string.Join(' ', groupTokens[1..])), bookActions, inspectActions, documentActions, phoneFooterActions);
						AddPromptMatch(ScreenTextTranslator.NormalizeKey(string.Join(' ', groupTokens[..^1])), bookActions, inspectActions, documentActions, phoneFooterActions);
					}
				}
			}
			start = j;
		}
	}

	/// <summary>
	/// Values shorter than three characters are ignored. An inspect prompt is recorded only as
	/// inspect. A document prompt may also be recorded as a book prompt, and a book prompt is never
	/// also recorded as a phone prompt.
	/// </summary>
	private static void AddPromptMatch(string value, HashSet<string> bookActions, HashSet<string> inspectActions, HashSet<string> documentActions, HashSet<string> phoneFooterActions)
	{
		if (string.IsNullOrWhiteSpace(value) || value.Length < 3)
		{
			return;
		}
		if (GeneralInspectPrompts.Contains(value))
		{
			inspectActions.Add(value);
			return;
		}
		if (SupportingDocumentPrompts.Contains(value))
		{
			documentActions.Add(value);
		}
		if (BookExclusivePrompts.Contains(value))
		{
			bookActions.Add(value);
			return;
		}
		if (PhoneFooterCorePrompts.Contains(value))
		{
			phoneFooterActions.Add(value);
		}
	}

	/// <summary>
	/// Mirrors CollectPromptMatches for menu vocabulary, with word groups of 1–3 and a line limit
	/// of 80 characters. Only when no grouping is possible is there a fallback: a line of 2–6
	/// tokens with no lowercase letters is tested token by token.
	/// </summary>
	private static void CollectMenuVocabulary(OcrLine line, string normalised, string prefix, HashSet<string> menuWords)
	{
		if (TryMatchMenuVocabulary(prefix, out string match))
		{
			menuWords.Add(match);
		}
		string[] tokens = normalised.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (tokens.Length >= 2 && tokens.Length <= 5)
		{
			if (TryMatchMenuVocabulary(ScreenTextTranslator.NormalizeKey(string.Join(' ', tokens[1..])), out match))
			{
				menuWords.Add(match);
			}
			if (TryMatchMenuVocabulary(ScreenTextTranslator.NormalizeKey(string.Join(' ', tokens[..^1])), out match))
			{
				menuWords.Add(match);
			}
		}
		IReadOnlyList<OcrWord> words = line.Words;
		if (words != null && words.Count >= 2 && normalised.Length <= 80)
		{
			int gapThreshold = Math.Max(14, (int)(line.Bounds.Height * 1.15));
			int start = 0;
			for (int j = 1; j <= words.Count; j++)
			{
				if (j != words.Count && words[j].Bounds.X - (words[j - 1].Bounds.X + words[j - 1].Bounds.Width) < gapThreshold)
				{
					continue;
				}
				int count = j - start;
				if (count >= 1 && count <= 3
					&& TryMatchMenuVocabulary(ScreenTextTranslator.NormalizeKey(string.Join(' ', words.Skip(start).Take(count).Select(w => w.Text))), out match))
				{
					menuWords.Add(match);
				}
				start = j;
			}
			return;
		}
		int tokenCount = tokens.Length;
		if (tokenCount >= 2 && tokenCount <= 6 && !normalised.Any(char.IsLower))
		{
			for (int i = 0; i < tokens.Length; i++)
			{
				if (TryMatchMenuVocabulary(ScreenTextTranslator.NormalizeKey(tokens[i]), out match))
				{
					menuWords.Add(match);
				}
			}
		}
	}

	/// <summary>
	/// Reports the matched key itself; values under three characters never match.
	/// </summary>
	private static bool TryMatchMenuVocabulary(string value, out string match)
	{
		match = string.Empty;
		if (string.IsNullOrWhiteSpace(value) || value.Length < 3)
		{
			return false;
		}
		if (StrongGameMenuVocabulary.Contains(value))
		{
			match = value;
			return true;
		}
		return false;
	}

	/// <summary>
	/// A footer counter is any of: a line starting with one of three fixed prefixes; a bracketed
	/// run of digits such as "[12]"; or, from 72% of the height down, a text of at most 7
	/// characters of the form digits/digits, such as "3/10".
	/// </summary>
	private static bool LooksLikeFooterCounter(string text, string key, double top)
	{
		if (text.StartsWith(HashHelper.LookupString(3957, 100632, 8, -1805516883), StringComparison.OrdinalIgnoreCase)
			|| key.StartsWith(HashHelper.LookupString(4071, 101253, 5, -1779495685), StringComparison.Ordinal)
			|| key.StartsWith(HashHelper.LookupString(4072, 101258, 8, -1955667093), StringComparison.Ordinal))
		{
			return true;
		}
		if (text.StartsWith('[') && text.EndsWith(']') && text.Length >= 3 && text.Skip(1).Take(text.Length - 2).All(char.IsDigit))
		{
			return true;
		}
		if (top >= 0.72 && text.Length <= 7)
		{
			int slash = text.IndexOf('/');
			if (slash > 0 && slash < text.Length - 1
				&& text.Substring(0, slash).Trim().All(char.IsDigit)
				&& text.Substring(slash + 1, text.Length - (slash + 1)).Trim().All(char.IsDigit))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Counts runs of non-whitespace characters.
	/// </summary>
	private static int CountWords(string text)
	{
		int count = 0;
		bool inWord = false;
		for (int i = 0; i < text.Length; i++)
		{
			if (char.IsWhiteSpace(text[i]))
			{
				inWord = false;
			}
			else if (!inWord)
			{
				inWord = true;
				count++;
			}
		}
		return count;
	}

	/// <summary>
	/// Quadratic scan in which each centre counts itself, so a non-empty list yields at least 1.
	/// Centres 100, 150 and 180 with a tolerance of 60 give a cluster of 3 around 150.
	/// </summary>
	private static int LargestCluster(List<double> centers, double tolerance)
	{
		int largest = 0;
		for (int i = 0; i < centers.Count; i++)
		{
			int count = 0;
			double center = centers[i];
			for (int j = 0; j < centers.Count; j++)
			{
				if (Math.Abs(centers[j] - center) <= tolerance)
				{
					count++;
				}
			}
			if (count > largest)
			{
				largest = count;
			}
		}
		return largest;
	}

	/// <summary>
	/// Raw length must be 1–8. A fixed set of words is accepted case-insensitively. Otherwise only
	/// digits and the symbols % + - . / are allowed, with one to four digits: "+15%" passes, while
	/// "12345" and "--" fail.
	/// </summary>
	private static bool IsCounterValue(string value)
	{
		int length = value.Length;
		if (length < 1 || length > 8)
		{
			return false;
		}
		string text = value.Trim();
		if (text.Equals(HashHelper.LookupString(16, 899, 2, -1489873517), StringComparison.OrdinalIgnoreCase)
			|| text.Equals(HashHelper.LookupString(1610, 48695, 6, -1123639437), StringComparison.OrdinalIgnoreCase)
			|| text.Equals(HashHelper.LookupString(1611, 48701, 3, -876608997), StringComparison.OrdinalIgnoreCase)
			|| text.Equals(HashHelper.LookupString(1321, 39043, 4, -1300220797), StringComparison.OrdinalIgnoreCase)
			|| text.Equals(HashHelper.LookupString(4070, 101248, 5, -392304197), StringComparison.OrdinalIgnoreCase)
			|| text.Equals(HashHelper.LookupString(3692, 95038, 3, -146340949), StringComparison.OrdinalIgnoreCase)
			|| text.Equals(HashHelper.LookupString(3145, 80327, 4, -411548055), StringComparison.OrdinalIgnoreCase)
			|| text.Equals(HashHelper.LookupString(1265, 38624, 7, -430157085), StringComparison.OrdinalIgnoreCase))
		{
			return true;
		}
		int digits = 0;
		for (int i = 0; i < text.Length; i++)
		{
			char c = text[i];
			if (char.IsDigit(c))
			{
				digits++;
				continue;
			}
			switch (c)
			{
			case '%':
			case '+':
			case '-':
			case '.':
			case '/':
				continue;
			}
			return false;
		}
		if (digits < 1)
		{
			return false;
		}
		return digits <= 4;
	}

	/// <summary>
	/// Core sampling step. It rejects undersized buffers and skips repeat sequence ids while
	/// unlocked, then recomputes the cell grid. When locked, it runs the unlock test before moving
	/// the baseline, so motion is measured against the previous sample. When unlocked, it seeds the
	/// baseline on first use, or takes a motion sample once MinTemporalMotionGap has passed.
	/// Finally it drops negative-scene memory when the view has changed.
	/// </summary>
	private MenuGuardTransition AnalyzePixels(byte[] bgraPixels, int width, int height, int stride, ulong sequenceId, DateTimeOffset now)
	{
		int rowStride = ((stride > 0) ? stride : (width * 4));
		if (bgraPixels.Length < height * rowStride)
		{
			return MenuGuardTransition.None;
		}
		// A repeated frame only refreshes the sample time, which keeps the throttles in the
		// callers from re-requesting it immediately.
		if (_hasBaseline && sequenceId != 0uL && sequenceId == _lastSequenceId && !_isLocked)
		{
			_lastSampleTime = now;
			return MenuGuardTransition.None;
		}
		SceneStabilityTracker.ComputeLumaGradients(bgraPixels, width, height, rowStride, _cellLuma, _cellGradient, _cellEdges);
		_lastSampleTime = now;
		int topActivity = CountTopActivity();
		int footerActivity = CountFooterActivity();
		_topActivity = topActivity;
		_footerActivity = footerActivity;
		if (_isLocked)
		{
			bool unlock = ShouldUnlock(bgraPixels, width, height, rowStride);
			StoreBaseline(sequenceId, now);
			_hasBaseline = true;
			if (unlock)
			{
				ResetLock();
				return MenuGuardTransition.Close;
			}
			return MenuGuardTransition.None;
		}
		bool sameFrame = sequenceId != 0uL && sequenceId == _lastSequenceId;
		if (_hasBaseline && !sameFrame && now - _lastBaselineTime >= MinTemporalMotionGap)
		{
			UpdateMenuCandidate(topActivity);
			_hasMotionSample = true;
			StoreBaseline(sequenceId, now);
		}
		else if (!_hasBaseline)
		{
			// On the first sample every cell is assumed stable, and the candidate flag uses raw
			// activity because there is nothing to compare against yet.
			Array.Fill(_stableCells, true);
			_menuCandidate = topActivity >= 4 || footerActivity >= 2;
			_hasMotionSample = false;
			StoreBaseline(sequenceId, now);
			_hasBaseline = true;
		}
		if (_negativeSceneActive && !MatchesNegativeScene())
		{
			_negativeSceneActive = false;
			_negativeSceneUntil = DateTimeOffset.MinValue;
		}
		return MenuGuardTransition.None;
	}

	/// <summary>
	/// Unlike ResetState, this keeps the baseline, negative memory and cell snapshots, so the next
	/// motion sample can rebuild the candidate flag without reseeding.
	/// </summary>
	private void ResetLock()
	{
		_isLocked = false;
		_lockKind = GuardLockKind.None;
		_lockedActiveTopCount = 0;
		_lockedEdgeActivity = 0;
		_detectorMisses = 0;
		_watchdogFailures = 0;
		_hasMotionSample = false;
		_menuCandidate = false;
	}

	private bool ShouldUnlock(byte[] bgraPixels, int width, int height, int stride)
	{
		if (_lockKind == GuardLockKind.DetectorMode)
		{
			return ShouldUnlockDetector(bgraPixels, width, height, stride);
		}
		if (_lockKind == GuardLockKind.PixelDiff)
		{
			return ShouldUnlockPixelDiff();
		}
		return ShouldUnlockTextAnchored();
	}

	/// <summary>
	/// Unlocks after two consecutive frames without a detection; any detection resets the count.
	/// </summary>
	private bool ShouldUnlockDetector(byte[] bgraPixels, int width, int height, int stride)
	{
		DetectionResult detection = _detector.Detect(bgraPixels, width, height, stride);
		if (detection.Detected)
		{
			_detectorMisses = 0;
			return false;
		}
		_detectorMisses++;
		return _detectorMisses >= 2;
	}

	/// <summary>
	/// Applies only when the lock snapshot had at least two active top cells and some footer cells
	/// were flagged. A footer cell changes when luma moves by 10, gradient by 4, or its edges
	/// vanish. Unlock follows when half the flagged cells change, or on strong top-cell motion
	/// combined with enough change. For example, 10 of 20 changed cells gives 1000 ≥ 1000.
	/// Otherwise it falls back to the top-cell test.
	/// </summary>
	private bool ShouldUnlockPixelDiff()
	{
		CountMotionCells(out var motionRows, out var localRows, out var savedFieldRows);
		if (_lockedActiveTopCount >= 2)
		{
			int flaggedCells = 0;
			int changedCells = 0;
			for (int i = 96; i < 144; i++)
			{
				if (!_lockedFooterCells[i])
				{
					continue;
				}
				flaggedCells++;
				bool valueChanged = MathF.Abs(_cellLuma[i] - _lockedLuma[i]) >= 10f || MathF.Abs(_cellGradient[i] - _lockedGradient[i]) >= 4f;
				bool edgesLost = _lockedFooterEdges[i] >= 2 && _cellEdges[i] == 0;
				if (valueChanged || edgesLost)
				{
					changedCells++;
				}
			}
			if (flaggedCells > 0)
			{
				if (changedCells * 100 >= flaggedCells * 50)
				{
					return true;
				}
				if (motionRows > 0 && localRows * 100 >= motionRows * 50 && savedFieldRows * 100 >= motionRows * 25)
				{
					return true;
				}
				if (motionRows > 0 && localRows * 100 >= motionRows * 72 && changedCells * 100 >= flaggedCells * 35)
				{
					return true;
				}
				return false;
			}
		}
		return ShouldUnlockTextAnchored();
	}

	/// <summary>
	/// The snapshot branch needs _lockedEdgeActivity of at least 3, which LockGuard only computes
	/// for PixelDiff locks, so TextAnchored locks go straight to the ratio test. That test unlocks
	/// when at least 42% of moved cells also differ from the lock snapshot. With 10 moved and 5
	/// differing, 500 ≥ 420 unlocks.
	/// </summary>
	private bool ShouldUnlockTextAnchored()
	{
		CountMotionCells(out var motionRows, out var localRows, out var savedFieldRows);
		// A sample in which no tracked top cell moved since the previous sample keeps the lock.
		if (motionRows == 0)
		{
			return false;
		}
		if (_lockedEdgeActivity >= 3)
		{
			int snapshotCells = 0;
			int changedCells = 0;
			for (int i = 0; i < 96; i++)
			{
				if (!_lockedTopCells[i])
				{
					continue;
				}
				snapshotCells++;
				if (MathF.Abs(_cellLuma[i] - _lockedLuma[i]) >= 12f || MathF.Abs(_cellGradient[i] - _lockedGradient[i]) >= 4.5f || (_lockedTopEdges[i] >= 2 && _cellEdges[i] == 0))
				{
					changedCells++;
				}
			}
			if (snapshotCells >= 3 && changedCells * 100 >= snapshotCells * 55)
			{
				return true;
			}
		}
		return localRows * 100 >= motionRows * 42 || (localRows * 100 >= motionRows * 32 && savedFieldRows * 100 >= motionRows * 22);
	}

	/// <summary>
	/// Considers tracked top cells only. A cell counts as moved when luma shifts by 4 or gradient
	/// by 3 since the previous sample, and as local when it also differs from the lock snapshot by
	/// 12 luma or 7 gradient.
	/// </summary>
	private void CountMotionCells(out int motionRows, out int localRows, out int savedFieldRows)
	{
		motionRows = 0;
		localRows = 0;
		savedFieldRows = 0;
		for (int i = 0; i < 96; i++)
		{
			if (!_trackedCells[i] || !_hasBaseline)
			{
				continue;
			}
			if (MathF.Abs(_cellLuma[i] - _previousLuma[i]) < 4f && MathF.Abs(_cellGradient[i] - _previousGradient[i]) < 3f)
			{
				continue;
			}
			motionRows++;
			if (MathF.Abs(_cellLuma[i] - _lockedLuma[i]) >= 12f || MathF.Abs(_cellGradient[i] - _lockedGradient[i]) >= 7f)
			{
				localRows++;
			}
			savedFieldRows++;
		}
	}

	/// <summary>
	/// Active top cell: at least two edges or a gradient of 6, over rows 0–5 (96 cells).
	/// </summary>
	private int CountTopActivity()
	{
		int count = 0;
		for (int i = 0; i < 96; i++)
		{
			if (_cellEdges[i] >= 2 || _cellGradient[i] >= 6f)
			{
				count++;
			}
		}
		return count;
	}

	/// <summary>
	/// Footer rows 6–8, outer columns 0–4 and 11–15 only, so at most 30 cells; the gradient
	/// threshold is 5 here.
	/// </summary>
	private int CountFooterActivity()
	{
		int count = 0;
		for (int i = 6; i < 9; i++)
		{
			int rowStart = i * 16;
			for (int j = 0; j < 16; j++)
			{
				if ((j <= 4 || j >= 11) && (_cellEdges[rowStart + j] >= 2 || _cellGradient[rowStart + j] >= 5f))
				{
					count++;
				}
			}
		}
		return count;
	}

	/// <summary>
	/// Marks each cell stable when luma moved at most 3 and gradient at most 2.2 since the previous
	/// sample. It then tallies stable and active cells per region: 96 top cells, 36 on the left, 32
	/// in the header, and 15 in each footer corner. A footer candidate needs 11 of 15 stable corner
	/// cells with 2 active, plus 36 stable top cells. A top candidate uses the three rules below.
	/// </summary>
	private void UpdateMenuCandidate(int topActivity)
	{
		int stableTop = 0;
		int stableLeft = 0;
		int activeLeft = 0;
		int stableHeader = 0;
		int activeHeader = 0;
		int stableFooterRight = 0;
		int activeFooterRight = 0;
		int stableFooterLeft = 0;
		int activeFooterLeft = 0;
		for (int i = 0; i < 9; i++)
		{
			int rowStart = i * 16;
			for (int j = 0; j < 16; j++)
			{
				int index = rowStart + j;
				bool stable = MathF.Abs(_cellLuma[index] - _previousLuma[index]) <= 3f && MathF.Abs(_cellGradient[index] - _previousGradient[index]) <= 2.2f;
				_stableCells[index] = stable;
				if (!stable)
				{
					continue;
				}
				if (i < 6)
				{
					stableTop++;
					bool active = _cellEdges[index] >= 2 || _cellGradient[index] >= 6f;
					if (j < 6)
					{
						stableLeft++;
						if (active)
						{
							activeLeft++;
						}
					}
					if (i < 2)
					{
						stableHeader++;
						if (active)
						{
							activeHeader++;
						}
					}
				}
				else if (j >= 11)
				{
					stableFooterRight++;
					if (_cellEdges[index] >= 2 || _cellGradient[index] >= 5f)
					{
						activeFooterRight++;
					}
				}
				else if (j <= 4)
				{
					stableFooterLeft++;
					if (_cellEdges[index] >= 2 || _cellGradient[index] >= 5f)
					{
						activeFooterLeft++;
					}
				}
			}
		}
		bool footerMenu = ((stableFooterRight >= 11 && activeFooterRight >= 2) || (stableFooterLeft >= 11 && activeFooterLeft >= 2)) && stableTop >= 36;
		bool topMenu;
		// topActivity counts active top cells whether or not they are stable, so a still layout
		// with 68 stable cells plus any 4 active cells qualifies.
		if ((stableTop >= 68 && topActivity >= 4) || (stableLeft >= 28 && activeLeft >= 4))
		{
			topMenu = true;
		}
		else if (stableHeader >= 26 && activeHeader >= 4)
		{
			topMenu = stableTop >= 44;
		}
		else
		{
			topMenu = false;
		}
		_menuCandidate = topMenu | footerMenu;
	}

	/// <summary>
	/// Copies the current cell statistics as the lock snapshot. With lowVisibilityCandidate false,
	/// every cell is tracked; otherwise only cells stable in the last motion sample are. Fewer than
	/// 16 stable top cells makes all top cells tracked. Edge activity counts stable footer cells in
	/// columns 0–2 and 13–15, and only for PixelDiff locks.
	/// </summary>
	private void LockGuard(GuardLockKind lockKind, bool lowVisibilityCandidate, DateTimeOffset now)
	{
		int stableTopCells = 0;
		int activeTopCells = 0;
		int edgeActivity = 0;
		Array.Clear(_lockedTopCells);
		Array.Clear(_lockedTopEdges);
		Array.Clear(_lockedFooterCells);
		Array.Clear(_lockedFooterEdges);
		for (int i = 0; i < 144; i++)
		{
			bool stable = !lowVisibilityCandidate || _stableCells[i];
			_trackedCells[i] = stable;
			_lockedTopCells[i] = true;
			_lockedLuma[i] = _cellLuma[i];
			_lockedTopEdges[i] = _cellEdges[i];
			_lockedGradient[i] = _cellGradient[i];
			// Stable top cells continue here; every other cell, including unstable top cells, also
			// goes into the footer snapshot.
			if (i < 96 & stable)
			{
				stableTopCells++;
				if (_cellEdges[i] >= 2 || _cellGradient[i] >= 6f)
				{
					activeTopCells++;
				}
				continue;
			}
			_lockedFooterCells[i] = true;
			_lockedFooterEdges[i] = _cellEdges[i];
			if (lockKind == GuardLockKind.PixelDiff && i >= 96 && stable)
			{
				int column = i % 16;
				if ((column <= 2 || column >= 13) && (_cellEdges[i] >= 2 || _cellGradient[i] >= 4.5f))
				{
					edgeActivity++;
				}
			}
		}
		if (stableTopCells < 16)
		{
			for (int j = 0; j < 96; j++)
			{
				_trackedCells[j] = true;
			}
		}
		_lockKind = lockKind;
		_lockedActiveTopCount = activeTopCells;
		_lockedEdgeActivity = edgeActivity;
		_detectorMisses = 0;
		_watchdogFailures = 0;
		_lastWatchdogCheck = now;
		// Setting a lock clears the negative scene, so it cannot suppress the next confirmation
		// after an unlock.
		_negativeSceneActive = false;
		_negativeSceneUntil = DateTimeOffset.MinValue;
		_isLocked = true;
	}

	/// <summary>
	/// Saves top-row luma so IsInNegativeSceneCooldown can tell whether the rejected view is still
	/// on screen.
	/// </summary>
	private void MarkNegativeScene(DateTimeOffset now)
	{
		Array.Copy(_cellLuma, _negativeSceneLuma, 144);
		_negativeSceneActive = true;
		_negativeSceneUntil = now + NegativeSceneCooldown;
	}

	private bool IsInNegativeSceneCooldown(DateTimeOffset now)
	{
		if (_negativeSceneActive && now < _negativeSceneUntil)
		{
			return MatchesNegativeScene();
		}
		return false;
	}

	/// <summary>
	/// Requires at least 81 of the 96 top cells (84%, since 8064 = 84 × 96) to be within 4.5 luma
	/// of the rejected snapshot.
	/// </summary>
	private bool MatchesNegativeScene()
	{
		int matchingCells = 0;
		for (int i = 0; i < 96; i++)
		{
			if (MathF.Abs(_cellLuma[i] - _negativeSceneLuma[i]) <= 4.5f)
			{
				matchingCells++;
			}
		}
		return matchingCells * 100 >= 8064;
	}

	/// <summary>
	/// Current statistics become the reference for the next motion and stability comparison, and
	/// the sequence id lets AnalyzePixels skip the same frame.
	/// </summary>
	private void StoreBaseline(ulong sequenceId, DateTimeOffset now)
	{
		Array.Copy(_cellLuma, _previousLuma, 144);
		Array.Copy(_cellGradient, _previousGradient, 144);
		_lastSequenceId = sequenceId;
		_lastBaselineTime = now;
	}
}
