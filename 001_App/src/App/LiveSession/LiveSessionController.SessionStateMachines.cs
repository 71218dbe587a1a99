/*
 * Drives the asynchronous start, stop and teardown steps of a live translation session as
 * IAsyncStateMachine structs that work on the owning LiveSessionController's shared fields. Each
 * MoveNext reads State: a negative value means a fresh entry, a non-negative value names the await
 * it resumes after, and -2 marks completion just before the builder's result or exception is set.
 * The start machines build the capture, client or subtitle pipeline, wire its events to the
 * owner's dispatch methods, await its StartAsync, and then update the status indicators and
 * publish SessionStatusEvent and SessionModeChanged on the bus. The stop path awaits the owner's
 * StopAsync before resetting the UI. The dispose machine detaches each component by nulling the
 * owner's field first, then disposes it with a bounded wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Shapes;
using App.Composition;
using App.Media;
using DictionaryCatalog;
using Messaging;
using PronounGuides;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.LanServer;
using RemotePlay.Sessions;
using PS5Translator.Core.LiveAudio;
using PS5Translator.Core.Pipeline;
using PS5Translator.Core.Translation;
using PS5Translator.Windows.Modules.LiveSessionAndCapture;
using PS5Translator.Windows.Services;

namespace App.LiveSession;

public sealed partial class LiveSessionController
{
	private partial struct AudioSessionStartMachine : IAsyncStateMachine
	{
		/// <summary>
		/// Resolves a model name and an API key, builds the loopback recorder, audio player and
		/// GeminiLiveClient, awaits the client's StartAsync, then marks the session live. State 0
		/// resumes after that await; any other value runs from the top.
		/// </summary>
		void IAsyncStateMachine.MoveNext()
		{
			int z = State;
			LiveSessionController e = Owner;
			(bool, string) result;
			try
			{
				TaskAwaiter startAwaiter;
				if (z != 0)
				{
					string text = e.controls.ModelBox?.Text ?? string.Empty;
					// A blank or whitespace-only model box falls back to a looked-up default name;
					// otherwise the trimmed text is used, and that one name goes both to the lease
					// request and to the options.
					string text2 = (string.IsNullOrWhiteSpace(text) ? EmbeddedResourceStore.Lookup(2363, 70709, 33, -152408457) : text.Trim());
					KeyLease lease;
					// The leased key is used only when TryAcquireLease succeeds and returns a non-null
					// lease; otherwise the default key is used.
					string text3 = ((e.services.KeyPool.TryAcquireLease(EmbeddedResourceStore.Lookup(226, 7491, 6, -1738251919), new[] { text2 }, out lease, DateTimeOffset.UtcNow) && lease != null) ? lease.ApiKey : e.services.GetDefaultApiKey());
					// When neither the lease nor the default yields a key, the start aborts here,
					// before any recorder, player or client is created.
					if (string.IsNullOrWhiteSpace(text3))
					{
						throw new InvalidOperationException(EmbeddedResourceStore.Lookup(2364, 70742, 61, -1707829979));
					}
					// The recorder and player are stored on the owner before the client is built,
					// so the dispose machine can reach them through those fields.
					e.activeCapture = new LoopbackRecorder();
					e.activeCapture.OnDiagnostic += e.DispatchMessage;
					e.audioPlayer = new GameAudioPlayer();
					e.audioPlayer.OnDiagnostic += e.DispatchNotice;
					GeminiLiveAudioOptions geminiLiveAudioOptions = new GeminiLiveAudioOptions
					{
						Model = text2,
						EnableAudioPlayback = (e.controls.LiveAudioSpeakCheck?.IsChecked ?? false)
					};
					// Kept in the struct so the status text after the await can read
					// EnableAudioPlayback; it is cleared on both exit paths.
					audioOptions = geminiLiveAudioOptions;
					e.services.PrepareSession();
					e.services.GameIdentifierProvider()?.ApplyKnownGame(null, e.services.GetSourceLabel());
					// The resolved game id is held in the apiKey field and is later passed to the
					// client and to both published events; it is separate from the key in text3.
					apiKey = e.ResolveGameId();
					e.liveAudio = new GeminiLiveClient(e.activeCapture, text3, geminiLiveAudioOptions, e.services.LanServerProvider(), e.services.TranslationMemory, apiKey, e.audioPlayer);
					e.liveAudio.OnSubtitleReady += e.ShowSubtitleOnUi;
					e.liveAudio.OnTranslationLogged += e.DispatchLogEntry;
					e.liveAudio.OnStatusMessage += e.DispatchStatusUpdate;
					// If StartAsync has not finished, State becomes 0 and the awaiter is parked in
					// the field so the builder resumes this method in the else branch.
					startAwaiter = e.liveAudio.StartAsync(default(CancellationToken)).GetAwaiter();
					if (!startAwaiter.IsCompleted)
					{
						State = 0;
						awaiter = startAwaiter;
						Builder.AwaitUnsafeOnCompleted(ref startAwaiter, ref this);
						return;
					}
				}
				else
				{
					startAwaiter = awaiter;
					awaiter = default(TaskAwaiter);
					State = -1;
				}
				// GetResult rethrows any StartAsync failure into the catch, which faults the
				// returned task without touching the status indicators.
				startAwaiter.GetResult();
				e.SetPlaceholderVisual(true);
				e.controls.StatusDot?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291));
				if (e.controls.StatusText != null)
				{
					e.controls.StatusText.Text = audioOptions.EnableAudioPlayback ? EmbeddedResourceStore.Lookup(2366, 70828, 29, -1277180133) : EmbeddedResourceStore.Lookup(2365, 70803, 25, -1866737271);
				}
				e.services.RefreshUi();
				e.bus.Publish(new SessionStatusEvent(true, Index, apiKey));
				// The third argument is true only for Index 1, 3 or 4; for example, Index 2 yields
				// false.
				e.bus.Publish(new SessionModeChanged(true, !PronounLabelResolver.IsGenericGame(apiKey), Index == 1 || Index == 3 || Index == 4));
				result = (true, null);
			}
			catch (Exception exception)
			{
				State = -2;
				audioOptions = null;
				apiKey = null;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			audioOptions = null;
			apiKey = null;
			Builder.SetResult(result);
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine z)
		{
			Builder.SetStateMachine(z);
		}
	}

	[StructLayout(LayoutKind.Auto)]
	private partial struct SessionAwaitMachine : IAsyncStateMachine
	{
		/// <summary>
		/// Negative before the first run, non-negative while suspended at an await, -2 once
		/// finished.
		/// </summary>
		public int State;

		public AsyncTaskMethodBuilder<(bool Started, string Error)> Builder;

		public LiveSessionController Owner;

		public int Mode;

		public CancellationToken Token;

		/// <summary>
		/// Fields that must survive a suspension are kept on the struct rather than as locals.
		/// </summary>
		private ComboSelectionContext pendingSetup;

		private IFrameSource pendingResult;

		private TaskAwaiter awaiter;

		private TaskAwaiter<IFrameSource> resultAwaiter;

		private string gameId;

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine z)
		{
			Builder.SetStateMachine(z);
		}
	}

	[StructLayout(LayoutKind.Auto)]
	private struct SubtitlePipelineStartMachine : IAsyncStateMachine
	{
		public int State;

		public AsyncTaskMethodBuilder<(bool Started, string Error)> Builder;

		public LiveSessionController Owner;

		public int Mode;

		/// <summary>
		/// Holds the resolved id across the pipeline's StartAsync so the events afterwards use the
		/// same value; cleared on both exit paths.
		/// </summary>
		private string gameId;

		private TaskAwaiter awaiter;

		/// <summary>
		/// Carries the pending LoadSourceAsync across a suspension at state 1.
		/// </summary>
		private TaskAwaiter<IFrameSource> resultAwaiter;

		/// <summary>
		/// Stops the previous session and loads a new frame source unless the selected device
		/// already matches, then builds and starts a SubtitlePipeline. States 0, 1 and 2 resume
		/// after StopAsync, LoadSourceAsync and the pipeline's StartAsync respectively.
		/// </summary>
		void IAsyncStateMachine.MoveNext()
		{
			int z = State;
			LiveSessionController e = Owner;
			(bool, string) result;
			try
			{
				TaskAwaiter stepAwaiter = default(TaskAwaiter);
				if (z != 2)
				{
					// Stays false on a resume from state 0 or 1, which is correct because those
					// suspensions happen only when the source was not reused.
					bool reuseSource = false;
					TaskAwaiter<IFrameSource> sourceAwaiter = default(TaskAwaiter<IFrameSource>);
					if (z == 1)
					{
						sourceAwaiter = resultAwaiter;
						resultAwaiter = default(TaskAwaiter<IFrameSource>);
						State = -1;
					}
					else
					{
						if (z == 0)
						{
							stepAwaiter = awaiter;
							awaiter = default(TaskAwaiter);
							State = -1;
						}
						else
						{
							// The requested mode is recorded first; the dispose machine later
							// resets it to -1.
							e.keepAwakeSetting = Mode;
							// When the selected device matches, the existing activeFrameSource is
							// reused: no StopAsync and no new source load.
							reuseSource = e.MatchesSelectedDevice(Mode);
							if (!reuseSource)
							{
								stepAwaiter = e.StopAsync().GetAwaiter();
								if (!stepAwaiter.IsCompleted)
								{
									State = 0;
									awaiter = stepAwaiter;
									Builder.AwaitUnsafeOnCompleted(ref stepAwaiter, ref this);
									return;
								}
							}
						}
						// Reached on fresh entry and on resume from state 0, so GetResult surfaces
						// any StopAsync failure before a new source is loaded.
						if (!reuseSource)
						{
							stepAwaiter.GetResult();
							sourceAwaiter = e.LoadSourceAsync(Mode, CancellationToken.None).GetAwaiter();
							if (!sourceAwaiter.IsCompleted)
							{
								State = 1;
								resultAwaiter = sourceAwaiter;
								Builder.AwaitUnsafeOnCompleted(ref sourceAwaiter, ref this);
								return;
							}
						}
					}
					if (!reuseSource)
					{
						e.activeFrameSource = sourceAwaiter.GetResult();
						// Only a RemotePlaySession that is not a headless TV companion feeds the frame
						// sink.
						if (e.activeFrameSource is RemotePlaySession frameSource && !frameSource.IsHeadlessTvCompanion)
						{
							e.roiAndMenu.AttachStreamSession(frameSource);
						}
					}
					e.services.PrepareSession();
					// Only mode 0 looks at the window list; with no selection or a zero handle,
					// the source label is used for game detection instead.
					CapturableWindowInfo window = (Mode == 0) ? e.controls.WindowListCombo?.SelectedItem as CapturableWindowInfo : null;
					if (window != null && window.Handle != IntPtr.Zero)
					{
						e.services.GameIdentifierProvider()?.ApplyKnownGame(window.ProcessName, window.Title);
					}
					else
					{
						e.services.GameIdentifierProvider()?.ApplyKnownGame(null, e.services.GetSourceLabel());
					}
					e.services.SaveUiSettings();
					e.services.RefreshDeviceInfo();
					// Resolved only after the game identifier has been applied, and the same value
					// feeds the glossary, the pipeline options, MarkGameActive and the events.
					gameId = e.ResolveGameId();
					GameGlossary glossary = e.services.LoadGlossary(gameId);
					// Capture-card modes take the ROI from the game profile; other modes use the
					// desktop overlay's current ROI.
					LivePipelineOptions options = new LivePipelineOptions
					{
						GameId = gameId,
						SubtitleRoi = SubtitleHelpers.IsTargetModeWide(Mode) ? e.services.GetTvLayoutForGame(gameId).GetEffectiveRoi() : e.desktopOverlay.SubtitleRoi,
						EnableRollingSubtitleMode = (e.controls.RollingSubCheck?.IsChecked ?? false),
						Filters = e.BuildFilterOptions(),
						Glossary = glossary,
						KnownSpeakers = (IReadOnlyCollection<string>)e.services.PronounResolver.GetCharacterNames(gameId)
					};
					e.services.MarkGameActive(gameId);
					e.ClearOverlayHold(true);
					// The pipeline takes whichever frame source is active, reused or just loaded,
					// so activeFrameSource must already be set here.
					e.pipeline = new SubtitlePipeline(e.activeFrameSource, e.services.OcrEngine, e.services.LanServerProvider(), options, e.services.GetTranslationService());
					e.pipeline.OnSubtitleReady += e.DispatchSubtitleOverlay;
					e.pipeline.OnSubtitleBoxDetected += e.DispatchNormBox;
					e.pipeline.OnTranslationLogged += e.SpeakTranslatedLine;
					e.pipeline.OnStatusMessage += e.DispatchLiveStatus;
					e.pipeline.OnEffectivePacingModeChanged += e.DispatchPacingMode;
					e.pipeline.OnDiagnosticLogged += e.AppendMessage;
					e.CloseOtherWindows(Mode);
					e.services.ClearLog();
					stepAwaiter = e.pipeline.StartAsync(default(CancellationToken)).GetAwaiter();
					if (!stepAwaiter.IsCompleted)
					{
						State = 2;
						awaiter = stepAwaiter;
						Builder.AwaitUnsafeOnCompleted(ref stepAwaiter, ref this);
						return;
					}
				}
				else
				{
					stepAwaiter = awaiter;
					awaiter = default(TaskAwaiter);
					State = -1;
				}
				// If StartAsync throws, e.pipeline and e.activeFrameSource stay assigned; only gameId
				// is cleared below.
				stepAwaiter.GetResult();
				e.SyncSourceFromState();
				e.ApplyAwakeLevel();
				e.desktopOverlay.RefreshIfRunning();
				e.SetPlaceholderVisual(true);
				e.controls.StatusDot?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291));
				if (e.controls.StatusText != null)
				{
					e.controls.StatusText.Text = EmbeddedResourceStore.Lookup(2369, 70961, 26, -1361159549);
				}
				e.services.RefreshUi();
				// The status line joins looked-up text fragments with the source name and the OCR
				// engine's display label.
				e.SetStatus($"{EmbeddedResourceStore.Lookup(2299, 67592, 33, -2071256653)}{e.activeFrameSource.SourceName}{EmbeddedResourceStore.Lookup(31, 859, 5, -1713792143)}{SubtitleHelpers.GetDisplayLabel(e.services.OcrEngine.Name)}{EmbeddedResourceStore.Lookup(590, 18179, 2, -331990979)}", LiveSessionStatusTone.Success);
				e.bus.Publish(new SessionStatusEvent(true, Mode, gameId));
				EventBus bus = e.bus;
				bool visibility = !PronounLabelResolver.IsGenericGame(gameId);
				// Hiding applies only to modes 1, 3 and 4; mode 0 or 2 yields false.
				bool hideover = Mode == 1 || Mode == 3 || Mode == 4;
				bus.Publish(new SessionModeChanged(true, visibility, hideover));
				result = (true, null);
			}
			catch (Exception exception)
			{
				State = -2;
				gameId = null;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			gameId = null;
			Builder.SetResult(result);
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine z)
		{
			Builder.SetStateMachine(z);
		}
	}

	[StructLayout(LayoutKind.Auto)]
	private struct PipelineDisposeMachine : IAsyncStateMachine
	{
		public int State;

		public AsyncTaskMethodBuilder Builder;

		public LiveSessionController Owner;

		/// <summary>
		/// One awaiter field serves all four waits because only one can be pending at a time.
		/// </summary>
		private TaskAwaiter<Task> taskAwaiter;

		/// <summary>
		/// Tears down the pipeline, the live audio client, the audio capture, the audio player and
		/// the frame source, in that order. Each wait is Task.WhenAny of the disposal and a delay,
		/// so a slow disposal stops being awaited once the delay ends. States 0 to 3 resume after
		/// the four waits, and each resume sets z to -1 so the later steps take their fresh-entry
		/// branch.
		/// </summary>
		void IAsyncStateMachine.MoveNext()
		{
			int z = State;
			LiveSessionController e = Owner;
			try
			{
				TaskAwaiter<Task> awaiter;
				ValueTask valueTask;
				SubtitlePipeline cur = null;
				// Only a fresh entry runs the stopping hooks and clears the pipeline field; on a
				// resume cur stays null and this block is skipped.
				if (z < 0)
				{
					e.services.OnSessionStopping();
					e.roiAndMenu.HideAllOverlays(null);
					e.services.SubtitleSpeaker.ResetSynthesis();
					cur = e.pipeline;
					e.pipeline = null;
				}
				// Entered when resuming at state 0, or on fresh entry when there is a pipeline; a
				// null pipeline skips straight to the audio client.
				if (z == 0 || (z < 0 && cur != null))
				{
					try
					{
						if (z != 0)
						{
							valueTask = cur.DisposeAsync();
							// The pipeline gets up to 1500 ms. Awaiting WhenAny does not rethrow
							// the disposal's own error, and anything thrown while starting the
							// disposal is swallowed by the empty catch, so the later steps still
							// run.
							awaiter = Task.WhenAny(valueTask.AsTask(), Task.Delay(1500)).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								State = 0;
								taskAwaiter = awaiter;
								Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = taskAwaiter;
							taskAwaiter = default(TaskAwaiter<Task>);
							// Setting z to -1 lets the following z < 0 checks take and clear the
							// remaining fields just as on a fresh run.
							z = (State = -1);
						}
						awaiter.GetResult();
					}
					catch
					{
					}
				}
				GeminiLiveClient curr = null;
				if (z < 0)
				{
					curr = e.liveAudio;
					e.liveAudio = null;
				}
				if (z == 1 || (z < 0 && curr != null))
				{
					try
					{
						if (z != 1)
						{
							valueTask = curr.DisposeAsync();
							// The live audio client is allowed up to 2000 ms.
							awaiter = Task.WhenAny(valueTask.AsTask(), Task.Delay(2000)).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								State = 1;
								taskAwaiter = awaiter;
								Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = taskAwaiter;
							taskAwaiter = default(TaskAwaiter<Task>);
							z = (State = -1);
						}
						awaiter.GetResult();
					}
					catch
					{
					}
				}
				IAudioSource ctxt = null;
				if (z < 0)
				{
					ctxt = e.activeCapture;
					e.activeCapture = null;
				}
				if (z == 2 || (z < 0 && ctxt != null))
				{
					try
					{
						if (z != 2)
						{
							valueTask = ((IAsyncDisposable)ctxt).DisposeAsync();
							awaiter = Task.WhenAny(valueTask.AsTask(), Task.Delay(1500)).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								State = 2;
								taskAwaiter = awaiter;
								Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = taskAwaiter;
							taskAwaiter = default(TaskAwaiter<Task>);
							z = (State = -1);
						}
						awaiter.GetResult();
					}
					catch
					{
					}
				}
				IFrameSource hlsl = null;
				// Default wait, used unchanged when there is no frame source.
				int timeout = 1500;
				if (z < 0)
				{
					// The audio player is disposed synchronously with no wait, between the capture
					// and the frame source.
					GameAudioPlayer player = e.audioPlayer;
					e.audioPlayer = null;
					if (player != null)
					{
						try
						{
							((IDisposable)player).Dispose();
						}
						catch
						{
						}
					}
					hlsl = e.activeFrameSource;
					e.activeFrameSource = null;
					// The keep-awake mode and capture process name are reset before
					// ApplyAwakeLevel so that call sees the idle values.
					e.keepAwakeSetting = -1;
					e.captureProcessName = string.Empty;
					e.ApplyAwakeLevel();
					if (hlsl != null)
					{
						// A RemotePlaySession gets 4000 ms to dispose; any other source, or none, keeps
						// the 1500 ms default.
						timeout = (hlsl is RemotePlaySession) ? 4000 : 1500;
					}
				}
				if (z == 3 || (z < 0 && hlsl != null))
				{
					try
					{
						if (z != 3)
						{
							valueTask = ((IAsyncDisposable)hlsl).DisposeAsync();
							awaiter = Task.WhenAny(valueTask.AsTask(), Task.Delay(timeout)).GetAwaiter();
							if (!awaiter.IsCompleted)
							{
								State = 3;
								taskAwaiter = awaiter;
								Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
								return;
							}
						}
						else
						{
							awaiter = taskAwaiter;
							taskAwaiter = default(TaskAwaiter<Task>);
							z = (State = -1);
						}
						awaiter.GetResult();
					}
					catch
					{
					}
				}
				// Reached whether each disposal finished, timed out or threw, so the device info
				// always reflects the idle state.
				e.services.RefreshDeviceInfo();
				e.ScheduleRefreshIfNeeded();
			}
			catch (Exception exception)
			{
				State = -2;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			Builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine z)
		{
			Builder.SetStateMachine(z);
		}
	}

	[StructLayout(LayoutKind.Auto)]
	private struct StatusRefreshMachine : IAsyncStateMachine
	{
		public int State;

		public AsyncTaskMethodBuilder Builder;

		public LiveSessionController Owner;

		private TaskAwaiter awaiter;

		/// <summary>
		/// Takes operationGate, then awaits FinishAsync with a caption chosen by HasActiveCapture
		/// if ShouldSkipPlayback returns true, and releases the gate in the finally. State 0
		/// resumes after WaitAsync and state 1 after FinishAsync.
		/// </summary>
		void IAsyncStateMachine.MoveNext()
		{
			TaskAwaiter stepAwaiter = default(TaskAwaiter);
			int z = State;
			LiveSessionController e = Owner;
			try
			{
				if (z != 1)
				{
					if (z != 0)
					{
						stepAwaiter = e.operationGate.WaitAsync().GetAwaiter();
						if (!stepAwaiter.IsCompleted)
						{
							z = (State = 0);
							awaiter = stepAwaiter;
							Builder.AwaitUnsafeOnCompleted(ref stepAwaiter, ref this);
							return;
						}
					}
					else
					{
						stepAwaiter = awaiter;
						awaiter = default(TaskAwaiter);
						z = (State = -1);
					}
					// A WaitAsync failure is rethrown here, outside the inner try, so the finally
					// never releases a gate that was not taken.
					stepAwaiter.GetResult();
				}
				try
				{
					// Starts true so that a resume from state 1, reached only when
					// ShouldSkipPlayback returned true, still calls GetResult on the FinishAsync
					// awaiter.
					bool finish = true;
					if (z != 1)
					{
						finish = e.ShouldSkipPlayback();
						if (finish)
						{
							string captionText = (e.HasActiveCapture() ? EmbeddedResourceStore.Lookup(2371, 71064, 89, -1976485327) : EmbeddedResourceStore.Lookup(2370, 70987, 77, -365658357));
							stepAwaiter = e.FinishAsync(captionText).GetAwaiter();
							if (!stepAwaiter.IsCompleted)
							{
								z = (State = 1);
								awaiter = stepAwaiter;
								Builder.AwaitUnsafeOnCompleted(ref stepAwaiter, ref this);
								return;
							}
						}
					}
					else
					{
						stepAwaiter = awaiter;
						awaiter = default(TaskAwaiter);
						z = (State = -1);
					}
					if (finish)
					{
						stepAwaiter.GetResult();
					}
				}
				finally
				{
					// The z < 0 guard keeps the gate held while suspended at state 1; it is
					// released once, when the body completes or throws after the gate was taken.
					if (z < 0)
					{
						e.operationGate.Release();
					}
				}
			}
			catch (Exception exception)
			{
				State = -2;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			Builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine z)
		{
			Builder.SetStateMachine(z);
		}
	}

	[StructLayout(LayoutKind.Auto)]
	private struct SessionStopMachine : IAsyncStateMachine
	{
		public int State;

		public AsyncTaskMethodBuilder Builder;

		public LiveSessionController Owner;

		/// <summary>
		/// Message shown once the stop completes; null selects a looked-up default.
		/// </summary>
		public string statusText;

		private TaskAwaiter awaiter;

		/// <summary>
		/// Shows a looked-up stopping message, hides overlays and awaits StopAsync, then resets the
		/// indicators and publishes the stopped-session events. State 0 resumes after StopAsync.
		/// </summary>
		void IAsyncStateMachine.MoveNext()
		{
			int z = State;
			LiveSessionController e = Owner;
			try
			{
				TaskAwaiter stepAwaiter;
				if (z != 0)
				{
					e.SetStatus(EmbeddedResourceStore.Lookup(2372, 71153, 30, -216739485), LiveSessionStatusTone.Info);
					e.roiAndMenu.HideAllOverlays(null);
					// StopAsync completes before any indicator or overlay is reset.
					stepAwaiter = e.StopAsync().GetAwaiter();
					if (!stepAwaiter.IsCompleted)
					{
						State = 0;
						awaiter = stepAwaiter;
						Builder.AwaitUnsafeOnCompleted(ref stepAwaiter, ref this);
						return;
					}
				}
				else
				{
					stepAwaiter = awaiter;
					awaiter = default(TaskAwaiter);
					State = -1;
				}
				stepAwaiter.GetResult();
				// Entitlements are refreshed only when CanRefreshLease returns true.
				if (LicenseUnlockClient.CanRefreshLease())
				{
					e.services.RefreshEntitlements();
				}
				e.desktopOverlay.ActiveSubtitleOverlay?.ClearSubtitle();
				e.controls.StatusDot?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(267, 8647, 15, -1681169539));
				if (e.controls.StatusText != null)
				{
					e.controls.StatusText.Text = EmbeddedResourceStore.Lookup(2346, 69894, 11, -911673193);
				}
				e.SetPlaceholderVisual(false);
				e.ClearOverlayHold(true);
				e.desktopOverlay.UpdateIndicators(false);
				e.services.RefreshUi();
				e.SetStatus(statusText ?? EmbeddedResourceStore.Lookup(2373, 71183, 27, -251756627), LiveSessionStatusTone.Neutral);
				// ResolveGameId is called again for each event instead of being reused from the
				// start machines.
				e.bus.Publish(new SessionStatusEvent(false, e.controls.PlayModeCombo?.SelectedIndex ?? 0, e.ResolveGameId()));
				EventBus bus = e.bus;
				bool isLive = !PronounLabelResolver.IsGenericGame(e.ResolveGameId());
				// Without a PlayModeCombo the index defaults to 0, which does not hide; only 1, 3
				// or 4 do.
				int num = e.controls.PlayModeCombo?.SelectedIndex ?? 0;
				bool hide = num == 1 || num == 3 || num == 4;
				bus.Publish(new SessionModeChanged(false, isLive, hide));
			}
			catch (Exception exception)
			{
				State = -2;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			Builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine z)
		{
			Builder.SetStateMachine(z);
		}
	}
}
