using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using App.LiveSession;
using Messaging;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.Modules.ScreenAr;
using PS5Translator.Core.Pipeline;
using PS5Translator.Windows.Views;
using ScreenTranslation;

namespace App.Composition
{
    /// <summary>
    /// The screen-text (screen AR) controller. While a mode other than Idle is on, it feeds frames of
    /// the active source to the core's SurfaceTracker and shows the translated surfaces the tracker
    /// publishes in a ScreenArOverlayWindow laid over the picture (and on the LAN/TV page). The
    /// menu-translate button or hotkey runs one on-demand pass instead of the plain menu translation
    /// while a mode is on. Every window read goes through the hub's callbacks on the UI thread.
    /// </summary>
    public sealed class PipelineController : IDisposable
    {
        private readonly EventHub hub;
        private readonly SurfaceTracker tracker;
        private readonly IDisposable sessionSubscription;
        private readonly IDisposable gameSubscription;
        private readonly object loopLock = new object();
        private CancellationTokenSource loopCancellation;
        private CancellationTokenSource onDemandCancellation;
        private ScreenArOverlayWindow overlay;
        private ScreenSnapshot lastSnapshot;
        private int onDemandBusy;
        private bool inFullscreenTransition;
        private volatile bool disposed;

        public PipelineController(EventBus eventBus, EventHub hub)
        {
            this.hub = hub;
            // A full-screen menu on screen hides the subtitles until it closes.
            tracker = new SurfaceTracker(hub.OcrEngine, hub.GetTranslationService, hub.ResolveGameId, hub.LoadGlossary, () => hub.GetActiveSubtitleBox(), menuActive => hub.SetSubtitlesEnabled(!menuActive));
            tracker.OnSurfacesUpdated += OnSurfacesUpdated;
            tracker.OnSurfaceCleared += OnSurfaceCleared;
            tracker.OnLogEntry += OnLogEntry;
            sessionSubscription = eventBus.Publish<SessionStatusEvent>(OnSessionStatus);
            gameSubscription = eventBus.Publish<GameSelectedEvent>(OnGameSelected);
        }

        public ScreenArOperationMode CurrentMode => tracker.OperationMode;

        /// <summary>
        /// Switches the screen-text mode. announce shows the mode in the player and the status line;
        /// source names who asked (written to the log).
        /// </summary>
        public void SetMode(ScreenArOperationMode mode, bool announce, string source)
        {
            if (disposed)
            {
                return;
            }
            ScreenArOperationMode previous = tracker.OperationMode;
            CancelOnDemand();
            tracker.SetOperationMode(mode);
            string description = ScreenArModeParser.DescribeMode(mode);
            Log(source + ": " + description);
            PostToUi(delegate
            {
                hub.ApplyScreenArMode(mode);
                if (mode == ScreenArOperationMode.Idle)
                {
                    lastSnapshot = null;
                    overlay?.FadeOutAndHide();
                    hub.SetMenuTranslateState(false, false);
                    Observe(hub.GetActiveLanServer()?.RemoveSurface(null));
                }
                else
                {
                    PrepareOverlay();
                }
                if (announce && previous != mode)
                {
                    hub.ShowTransientNotice(description, false);
                    hub.ShowMessage(description);
                }
            });
            if (mode == ScreenArOperationMode.Idle)
            {
                StopLoop();
            }
            else
            {
                StartLoop();
            }
        }

        /// <summary>
        /// Called before a menu translation starts. While a mode is on, the press runs one on-demand
        /// pass over the current frame (or, when such a result is showing, dismisses it) and
        /// returns true; in Idle, or while the plain menu translation is busy, it returns false.
        /// </summary>
        public bool TryInterceptMenuTranslate()
        {
            if (disposed || tracker.OperationMode == ScreenArOperationMode.Idle || hub.IsMenuTranslateBusy())
            {
                return false;
            }
            if (Interlocked.CompareExchange(ref onDemandBusy, 1, 0) != 0)
            {
                return true;
            }
            if (tracker.IsManualOnDemandActive)
            {
                tracker.Reset();
                hub.SetMenuTranslateState(false, false);
                Volatile.Write(ref onDemandBusy, 0);
                return true;
            }
            IFrameSource source = hub.GetActiveFrameSource();
            PrepareOverlay();
            Observe(RunOnDemandAsync(source));
            return true;
        }

        /// <summary>Moves the overlay onto the picture's current place on screen.</summary>
        public void RefreshVideoBounds()
        {
            PostToUi(delegate
            {
                if (overlay != null && !disposed)
                {
                    overlay.SetHostPhysicalBounds(ReadHostBounds());
                }
            });
        }

        /// <summary>
        /// The player switches between windowed and fullscreen: the overlay is hidden at once and
        /// drawn again at the new place once the layout has settled.
        /// </summary>
        public void HandleFullscreenTransition()
        {
            if (inFullscreenTransition || disposed)
            {
                return;
            }
            inFullscreenTransition = true;
            try
            {
                overlay?.HideImmediate();
                hub.RefreshDesktopOverlay();
            }
            finally
            {
                inFullscreenTransition = false;
            }
            Dispatcher dispatcher = hub.UiDispatcher;
            if (dispatcher != null && !dispatcher.HasShutdownStarted)
            {
                dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(RedrawAfterTransition));
            }
        }

        /// <summary>Turns screen text off and closes its overlay (the main window is closing).</summary>
        public void Stop()
        {
            CancelOnDemand();
            StopLoop();
            tracker.SetOperationMode(ScreenArOperationMode.Idle);
            lastSnapshot = null;
            PostToUi(delegate
            {
                ScreenArOverlayWindow window = overlay;
                overlay = null;
                if (window != null)
                {
                    window.HideImmediate();
                    window.Close();
                }
            });
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            Stop();
            disposed = true;
            sessionSubscription?.Dispose();
            gameSubscription?.Dispose();
            tracker.OnSurfacesUpdated -= OnSurfacesUpdated;
            tracker.OnSurfaceCleared -= OnSurfaceCleared;
            tracker.OnLogEntry -= OnLogEntry;
            tracker.Dispose();
        }

        private async Task RunOnDemandAsync(IFrameSource source)
        {
            CancellationTokenSource cancellation = new CancellationTokenSource();
            Interlocked.Exchange(ref onDemandCancellation, cancellation)?.Cancel();
            PostToUi(() => hub.SetMenuTranslateState(true, false));
            bool found = false;
            try
            {
                FrameSnapshot frame = source != null && source.IsRunning ? await source.CaptureFrameAsync(0, cancellation.Token).ConfigureAwait(false) : null;
                if (frame == null)
                {
                    PostToUi(() => hub.ShowTransientNotice("No picture to translate yet.", true));
                    return;
                }
                found = await tracker.TryRetainCachedOverlayAsync(frame, cancellation.Token).ConfigureAwait(false);
                if (found)
                {
                    // The loop keeps the locked surface in place while the picture moves.
                    StartLoop();
                }
                else
                {
                    PostToUi(() => hub.ShowTransientNotice("No text found on screen.", false));
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log(ex.Message);
                PostToUi(() => hub.ShowTransientNotice(ex.Message, true));
            }
            finally
            {
                Interlocked.CompareExchange(ref onDemandCancellation, null, cancellation);
                cancellation.Dispose();
                Volatile.Write(ref onDemandBusy, 0);
                PostToUi(() => hub.SetMenuTranslateState(false, found));
            }
        }

        private void CancelOnDemand()
        {
            try
            {
                Interlocked.Exchange(ref onDemandCancellation, null)?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void StartLoop()
        {
            lock (loopLock)
            {
                if (loopCancellation != null || disposed)
                {
                    return;
                }
                CancellationTokenSource cancellation = new CancellationTokenSource();
                loopCancellation = cancellation;
                Task.Run(() => RunFrameLoopAsync(cancellation));
            }
        }

        private void StopLoop()
        {
            CancellationTokenSource cancellation;
            lock (loopLock)
            {
                cancellation = loopCancellation;
                loopCancellation = null;
            }
            cancellation?.Cancel();
        }

        /// <summary>
        /// Polls the active source for frames newer than the last one at the tracker's recommended
        /// interval and hands them to the tracker. Ends when cancelled or when the tracker no longer
        /// processes frames; a source switch restarts the frame numbering.
        /// </summary>
        private async Task RunFrameLoopAsync(CancellationTokenSource cancellation)
        {
            CancellationToken token = cancellation.Token;
            IFrameSource lastSource = null;
            ulong lastFrameId = 0;
            try
            {
                while (!token.IsCancellationRequested && !disposed && tracker.IsActiveForProcessing && hub.UiDispatcher?.HasShutdownStarted != true)
                {
                    try
                    {
                        (IFrameSource source, bool paused) = await OnUiAsync(() => (hub.GetActiveFrameSource(), hub.IsPaused())).ConfigureAwait(false);
                        if (!ReferenceEquals(source, lastSource))
                        {
                            lastSource = source;
                            lastFrameId = 0;
                        }
                        if (!paused && source != null && source.IsRunning)
                        {
                            FrameSnapshot frame = await source.CaptureFrameAsync(lastFrameId, token).ConfigureAwait(false);
                            if (frame != null)
                            {
                                lastFrameId = frame.SequenceId;
                                await tracker.ProcessFrameAsync(frame, token).ConfigureAwait(false);
                            }
                        }
                        await Task.Delay(tracker.RecommendedPollIntervalMs, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception ex)
                    {
                        Log(ex.Message);
                        await Task.Delay(500, token).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                lock (loopLock)
                {
                    if (loopCancellation == cancellation)
                    {
                        loopCancellation = null;
                    }
                }
                cancellation.Dispose();
            }
        }

        private void OnSurfacesUpdated(ScreenSnapshot snapshot)
        {
            lastSnapshot = snapshot;
            PostToUi(delegate
            {
                if (disposed || !tracker.IsActiveForProcessing)
                {
                    return;
                }
                ScreenArOverlayWindow window = PrepareOverlay();
                window.RenderUpdate(snapshot);
                Observe(hub.GetActiveLanServer()?.BroadcastSurfaceSnapshot(snapshot));
            });
        }

        private void OnSurfaceCleared(string surfaceId)
        {
            lastSnapshot = null;
            PostToUi(delegate
            {
                overlay?.FadeOutAndHide();
                if (Volatile.Read(ref onDemandBusy) == 0)
                {
                    hub.SetMenuTranslateState(false, false);
                }
                Observe(hub.GetActiveLanServer()?.RemoveSurface(surfaceId));
            });
        }

        /// <summary>
        /// Summaries go to the diagnostic log; translated lines go to the translation log like the
        /// subtitle pipeline's.
        /// </summary>
        private void OnLogEntry(TranslationRecord record)
        {
            PostToUi(delegate
            {
                if (record.IsSystemSummary)
                {
                    Log(record.SummaryMessage);
                    return;
                }
                hub.AppendLogEntry(new TranslationLogEntry(DateTimeOffset.Now, record.SourceEn ?? string.Empty, record.TranslatedVi ?? string.Empty, record.SourceTier ?? string.Empty, record.ProviderLabel ?? string.Empty, string.Empty, record.LatencyMs, Speaker: record.SenderHint));
            });
        }

        /// <summary>The capture or live session stopped: what is shown belongs to a picture that is gone.</summary>
        private void OnSessionStatus(SessionStatusEvent message)
        {
            if (!message.IsRunning && !disposed)
            {
                tracker.Reset();
            }
        }

        /// <summary>Another game was chosen: the tracker's per-game text caches are dropped.</summary>
        private void OnGameSelected(GameSelectedEvent message)
        {
            if (message.GameChanged && !disposed)
            {
                tracker.ClearCaches();
            }
        }

        /// <summary>UI thread only. Creates the overlay on first use and places it over the picture.</summary>
        private ScreenArOverlayWindow PrepareOverlay()
        {
            if (overlay == null)
            {
                ScreenArOverlayWindow window = new ScreenArOverlayWindow();
                window.Closed += delegate
                {
                    if (overlay == window)
                    {
                        overlay = null;
                    }
                };
                overlay = window;
            }
            int playMode = hub.GetPlayMode();
            IntPtr handle = hub.GetCaptureHandle();
            // A picture taken from the screen (a game window, the player or a monitor) must not
            // contain the overlay itself; a stream or capture card picture may be recorded with it.
            overlay.SetExcludeFromCapture(handle != IntPtr.Zero || playMode == 0 || playMode == 2);
            overlay.SetHostPhysicalBounds(ReadHostBounds());
            return overlay;
        }

        /// <summary>
        /// UI thread only. Play mode 0 captures a game window, so the overlay covers that window;
        /// otherwise it covers the player's video stage, else the desktop overlay area.
        /// </summary>
        private PixelRect? ReadHostBounds()
        {
            IntPtr handle = hub.GetCaptureHandle();
            if (hub.GetPlayMode() == 0 && handle != IntPtr.Zero && WindowCaptureSource.TryGetWindowBounds(handle, out PixelRect windowBounds))
            {
                return windowBounds;
            }
            return hub.GetVideoStageBounds() ?? hub.GetCaptureRegion();
        }

        private void RedrawAfterTransition()
        {
            if (disposed || overlay == null)
            {
                return;
            }
            overlay.SetHostPhysicalBounds(ReadHostBounds());
            ScreenSnapshot snapshot = lastSnapshot;
            if (snapshot != null && tracker.IsActiveForProcessing)
            {
                overlay.RenderUpdate(snapshot);
            }
        }

        private void Log(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }
            string line = string.IsNullOrEmpty(hub.Label) ? message : hub.Label + " " + message;
            PostToUi(() => hub.LogMessage(line));
        }

        private async void Observe(Task task)
        {
            if (task == null)
            {
                return;
            }
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log(ex.Message);
            }
        }

        private Task<T> OnUiAsync<T>(Func<T> read)
        {
            Dispatcher dispatcher = hub.UiDispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                return Task.FromResult(read());
            }
            if (dispatcher.HasShutdownStarted)
            {
                return Task.FromCanceled<T>(new CancellationToken(true));
            }
            return dispatcher.InvokeAsync(read).Task;
        }

        private void PostToUi(Action action)
        {
            Dispatcher dispatcher = hub.UiDispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
                return;
            }
            if (!dispatcher.HasShutdownStarted)
            {
                dispatcher.BeginInvoke(action);
            }
        }
    }
}
