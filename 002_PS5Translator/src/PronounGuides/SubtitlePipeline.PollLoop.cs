/*
 * Drives the subtitle pipeline's background loop. StartAsync resets session and menu-guard state,
 * starts the frame source if needed, and launches the loop on a worker task under a linked
 * cancellation source. Each poll either captures and processes a new frame or, when none arrives,
 * runs the menu guard, replays a buffered frame, expires pacing and publishes events the
 * stabilizers report as stable. While the guard stays locked, DrainAsync wipes buffered and
 * visible state and announces a clear, and ProcessSubtitleAsync fans a finished translation out to
 * handlers, logs and LAN clients.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using App;
using DictionaryCatalog;
using Support;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.Modules.ScreenAr;
using PS5Translator.Core.Pipeline;
using PS5Translator.Core.Text;
using PS5Translator.Core.Translation;

namespace PronounGuides
{
  public sealed partial class SubtitlePipeline : IAsyncDisposable
  {
    /// <summary>
    /// Menu-lock cleanup, run on every poll while the menu stays locked: it drops visible state,
    /// the buffered frame and pending text, resets the dedupers, duplicate filter and typewriter
    /// stabilizer, then announces a clear.
    /// </summary>
    private async Task DrainAsync(CancellationToken token)
    {
      this.subtitleVisible = false;
      this.stableSince = new DateTimeOffset?();
      if (this.HasInFlightSlots())
        this.CancelInFlightSlots();
      // Clearing lastFrame atomically means the later Interlocked.Exchange on the pending-frame
      // path finds null and replays nothing captured before the lock.
      Interlocked.Exchange(ref this.lastFrame, null);
      this.glossaryCache.Clear();
      this.pendingTexts.Clear();
      this.shortDeduper.Reset();
      this.longDeduper.Reset();
      this.typewriterStabilizer.Reset();
      this.duplicateFilter.Reset();
      this.activeBox = null;
      this.boxVisible = true;
      // The clear carries the stabilizer's current sequence id and reaches the local handler
      // before the LAN check, so local listeners are notified even when no hub is running.
      SubtitleBroadcastMessage clearMessage = SubtitleBroadcastMessage.Clear(this.stabilizer.CurrentSequenceId);
      this.subtitleReadyHandler?.Invoke(clearMessage);
      ClientHub hub = this.lanServer;
      if (hub == null || !hub.IsRunning)
        return;
      // Every broadcast exception, cancellation included, is swallowed here, so a failed clear
      // never reaches the poll loop's failure counter.
      try
      {
        await hub.BroadcastSubtitle(clearMessage, token);
      }
      catch
      {
      }
    }

    /// <summary>
    /// Splits the translated text into speaker and line, using the source text too, builds a
    /// message for the event's sequence id and box, marks the subtitle visible and clears the
    /// stable timestamp. It then notifies the ready handler, the translation log and the hub log,
    /// and broadcasts last.
    /// </summary>
    private async Task ProcessSubtitleAsync(StableSubtitleEvent sourceEvent, TranslationResult translation, bool isInterim, PacingMeasurement timing, CancellationToken token)
    {
      (string speaker, string line) = SubtitlePipeline.SplitSpeakerLine(translation.TranslatedText, sourceEvent.Text);
      // Speakers are registered only in split-header mode and only when a non-blank speaker was
      // found.
      if (this.IsSplitHeaderTextActive && !string.IsNullOrWhiteSpace(speaker))
        this.RegisterSpeaker(speaker);
      SubtitleBroadcastMessage message = SubtitleBroadcastMessage.Subtitle(sourceEvent.SequenceId, speaker, sourceEvent.Text, line, translation.SourceTier, null, sourceEvent.Box, isInterim);
      this.subtitleVisible = true;
      this.stableSince = new DateTimeOffset?();
      this.boxVisible = false;
      // The log text joins speaker, a looked-up string and line when a speaker exists, otherwise
      // it is just the line; the broadcast message keeps speaker and line separate.
      string displayText = !string.IsNullOrWhiteSpace(speaker) ? string.Concat(speaker, HashHelper.LookupString(553, 13129, 2, -2058544921), line) : line;
      this.subtitleReadyHandler?.Invoke(message);
      this.translationLogged?.Invoke(new TranslationLogEntry(DateTimeOffset.Now, sourceEvent.Text, displayText, translation.SourceTier, translation.ProviderName, translation.ModelName, translation.LatencyMs, isInterim, translation.KeySlotLabel, speaker, timing.OcrLatencyMs, timing.BruteForceLatencyMs, timing.BruteForceStep));
      ClientHub hub = this.lanServer;
      // The hub log is appended even when the hub is not running; only the broadcast needs
      // IsRunning, and unlike DrainAsync its exceptions propagate to the caller.
      if (hub != null)
        hub.AppendLogEntry(sourceEvent.Text, displayText, isInterim, new long?());
      if (hub != null && hub.IsRunning)
        await hub.BroadcastSubtitle(message, token);
    }

    /// <summary>
    /// Runs until cancelled: one unit of work, then a PollIntervalMs delay. Cancellation from the
    /// work or the delay ends the loop; any other exception is counted and the loop continues.
    /// </summary>
    private async Task PollLoopAsync(CancellationToken token)
    {
      while (!token.IsCancellationRequested)
      {
        try
        {
          if (this.paused)
          {
            // While paused nothing is captured and any buffered frame is dropped, so resuming
            // cannot replay a stale one.
            Interlocked.Exchange(ref this.lastFrame, null);
          }
          else
          {
            // A non-null frame advances lastSequence and is processed; null falls through to the
            // idle work below.
            FrameSnapshot frame = await this.frameSource.CaptureFrameAsync(this.lastSequence, this.Options.SubtitleRoi, token);
            if (frame != null)
            {
              this.lastSequence = frame.SequenceId;
              await this.ProcessFrameAsync(frame, token);
            }
            else
            {
              DateTimeOffset now = DateTimeOffset.UtcNow;
              // The count is swapped to zero atomically, so any number of releases signalled since
              // the last idle poll cause one detector reset and one resource release.
              if (Interlocked.Exchange(ref this.guardReleasedCount, 0) != 0)
              {
                this.menuDetector.ResetState();
                this.ReleaseResources();
              }
              bool menuLocked = false;
              // Guard checks run only while the detector already reports a lock; the OCR-based
              // live check runs only if the first check left it locked, and either may report
              // Close and release resources.
              if (this.Options.EnableRealtimeMenuGuard && this.menuDetector.IsMenuLocked)
              {
                MenuGuardTransition transition = await this.menuDetector.EvaluateFrameAsync(this.frameSource, now, token);
                if (transition == MenuGuardTransition.Close)
                  this.ReleaseResources();
                if (this.menuDetector.IsMenuLocked)
                {
                  transition = await this.menuDetector.EvaluateLiveFrameAsync(null, this.frameSource, this.ocrEngine, this.Options.OcrLanguageTag, now, token);
                  if (transition == MenuGuardTransition.Close)
                    this.ReleaseResources();
                }
                menuLocked = this.menuDetector.IsMenuLocked;
                if (menuLocked)
                  await this.DrainAsync(token);
              }
              if (!menuLocked)
              {
                // A buffered frame is replayed only in split-header or typewriter mode and only
                // once now has reached lastBoxAt; for example, with lastBoxAt 200 ms ahead it
                // stays buffered until a later poll. Taking it by Exchange keeps it from being
                // processed twice.
                FrameSnapshot pendingFrame = !this.IsSplitHeaderTextActive && !this.IsTypewriterRpgActive || !(now >= this.lastBoxAt) ? null : Interlocked.Exchange(ref this.lastFrame, null);
                if (pendingFrame != null)
                {
                  await this.ProcessFrameAsync(pendingFrame, token);
                }
                else
                {
                  // With nothing to replay, pacing expiry runs only while a stable timestamp is
                  // set.
                  if (this.stableSince.HasValue)
                    await this.ExpirePacingAsync(now, token);
                }
                if (!this.IsTypewriterRpgActive)
                {
                  StableSubtitleEvent stableEvent;
                  if ((stableEvent = this.stabilizer.EmitIfStable(now)) is not null)
                  {
                    PacingMeasurement timing = new PacingMeasurement(this.holdSeconds, 0.0, 0);
                    // holdSeconds is zeroed right after being copied into the measurement, so held
                    // time is attributed to one published event only.
                    this.holdSeconds = 0.0;
                    await this.PublishEventAsync(stableEvent, now, timing, token, null);
                  }
                }
              }
            }
            // Typewriter flushing runs after both the capture and idle paths, but only when no
            // snapshot is awaited, no stable timestamp is pending and the guard is off or
            // unlocked; the clock is read again because the awaits above take time.
            if (this.IsTypewriterRpgActive && !this.awaitingSnapshot && !this.stableSince.HasValue && (!this.Options.EnableRealtimeMenuGuard || !this.menuDetector.IsMenuLocked))
            {
              DateTimeOffset utcNow = DateTimeOffset.UtcNow;
              StableSubtitleEvent pacedEvent;
              if ((pacedEvent = this.typewriterStabilizer.TryFlush(utcNow)) is not null)
              {
                PacingMeasurement timing = new PacingMeasurement(this.holdSeconds, 0.0, 0);
                this.holdSeconds = 0.0;
                await this.PublishEventAsync(pacedEvent, utcNow, timing, token, null);
              }
            }
          }
          // A nonzero count means earlier iterations failed; clearing it after a successful
          // iteration and replacing any posted error status marks recovery.
          if (this.boxRevision > 0)
          {
            this.boxRevision = 0;
            if (this.pipelineStarted)
            {
              this.pipelineStarted = false;
              Action<string> statusHandler = this.onStatus;
              if (statusHandler != null)
                statusHandler(string.Concat(HashHelper.LookupString(3336, 83900, 33, -90898817), this.frameSource.SourceName, HashHelper.LookupString(2520, 67623, 5, -1036929197), this.ocrEngine.Name, HashHelper.LookupString(421, 8455, 2, -1482183951)));
            }
          }
        }
        catch (OperationCanceledException)
        {
          break;
        }
        catch (Exception ex)
        {
          // boxRevision counts consecutive failed iterations. Diagnostics go out for failures one
          // to three, then at most once per five seconds since the last report, kept in
          // sessionStartedAt; for example, failure 4 arriving 2 s after failure 3's report is
          // silent.
          int failures = ++this.boxRevision;
          DateTimeOffset utcNow = DateTimeOffset.UtcNow;
          if (failures <= 3 || utcNow - this.sessionStartedAt >= TimeSpan.FromSeconds(5.0))
          {
            this.sessionStartedAt = utcNow;
            Action<string> diagnostics = this.diagnosticHandler;
            if (diagnostics != null)
              diagnostics(SubtitlePipeline.FormatErrorMessage(string.Concat(HashHelper.LookupString(3337, 83933, 22, -1422656545), failures.ToString(), HashHelper.LookupString(700, 21359, 1, -1195987909)), ex));
          }
          // From the third failure on, each failure posts an error status with secrets redacted
          // and sets pipelineStarted, which the success path uses to post a recovery status once.
          if (failures >= 3)
          {
            this.pipelineStarted = true;
            this.onStatus?.Invoke(HashHelper.LookupString(3338, 83955, 21, -673414071) + SecretRedactor.RedactSecrets(ex.Message));
          }
        }
        try
        {
          // The delay also follows failures, so a persistent error repeats at the poll interval
          // rather than in a tight loop.
          await Task.Delay(this.Options.PollIntervalMs, token);
        }
        catch (OperationCanceledException)
        {
          break;
        }
      }
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
      // Returns immediately when already running; otherwise the resets below keep pacing, guard
      // and failure state from an earlier run out of the new one.
      if (this.IsRunning)
        return;
      this.lastPacingMode = SubtitlePacingMode.Adaptive;
      this.menuDetector.ResetState();
      this.ResetSessionState();
      this.boxRevision = 0;
      this.paused = false;
      this.guardActive = false;
      Interlocked.Exchange(ref this.guardReleasedCount, 0);
      // paused was just cleared, so translation is always reported as active here.
      LicenseUnlockClient.SetTranslationActive((object) this, !this.paused);
      this.pipelineStarted = false;
      if (!this.frameSource.IsRunning)
      {
        Action<string> statusHandler = this.onStatus;
        if (statusHandler != null)
          statusHandler(string.Concat(HashHelper.LookupString(3339, 83976, 18, -1525234559), this.frameSource.SourceName, HashHelper.LookupString(3340, 83994, 3, -922270835), this.ocrEngine.Name, HashHelper.LookupString(700, 21359, 1, -1195987909)));
        // The frame source is started, after a status message, only if it is not already running,
        // and this is awaited before the loop task exists.
        await this.frameSource.StartAsync(cancellationToken);
      }
      SubtitlePipeline.ProcessClosure closure = new SubtitlePipeline.ProcessClosure();
      closure.owner = this;
      // The loop's token is linked to the caller's, so cancelling either the caller's token or the
      // stored runCts stops the loop.
      closure.cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
      this.runTask = Task.Run(new Func<Task>(closure.StartProcessing), closure.cancellation.Token);
      // runCts is published with Volatile.Write after runTask is set, so other threads reading it
      // see the current source.
      Volatile.Write<CancellationTokenSource>(ref this.runCts, closure.cancellation);
      // Pacing mode is refreshed last, after the loop task exists; the mode it reports is
      // discarded.
      this.TryUpdatePacingMode(out SubtitlePacingMode _);
    }
  }
}
