/*
 * Async state machines that carry out the live session controller's catalog and capture work. Each
 * one is resumed by its builder after an await until it sets a result or an exception. Adding
 * entries resolves or reads a catalog entry for the first key and applies it, then loads the
 * remaining keys and writes totals to the hint label and the log box. Loading dictionary files
 * records the candidate folders that exist, loads the catalog on the thread pool, then picks an
 * entry and applies it. Updating the entry count reloads the catalog and counts entries. The
 * visibility and capture-card machines hold the operation gate and the isStopping flag across
 * awaits, and release them only when not suspended.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using App.Composition;
using PS5Translator.Core.Dictionary;
using PS5Translator.Core.LiveAudio;
using PS5Translator.Core.Security;
using DictionaryCatalog;
using PS5Translator.Windows.Modules.LiveSessionAndCapture;
using PS5Translator.Windows.Services;

namespace App.LiveSession;

public sealed partial class LiveSessionController
{
	private partial struct AddEntryStateMachine : IAsyncStateMachine
	{
		/// <summary>
		/// Runs the step loop until the apply await suspends or the work ends. ComputeBucket turns
		/// the current step value into a case number, and its third argument equals the number of
		/// cases. A result with no case throws InvalidOperationException, which the outer catch
		/// turns into a faulted task.
		/// </summary>
		void IAsyncStateMachine.MoveNext()
		{
			// These locals exist for one MoveNext call only. Whatever is needed after the await,
			// such as currentEntry and the pending awaiter, is kept in fields instead.
			DictionaryPathFilter pathFilter = default(DictionaryPathFilter);
			int loadedCount = default(int);
			int insertIndex = default(int);
			TaskAwaiter applyAwaiter = default(TaskAwaiter);
			int index = default(int);
			string path = default(string);
			int fileEntryCount = default(int);
			// Case 1 treats any state other than 0 as a first run, and 0 as a resume after the
			// apply await.
			int state = State;
			LiveSessionController owner = Owner;
			try
			{
				DefaultInterpolatedStringHandler message;
				int step = -1763824640;
				bool finished = false;
				while (!finished)
				{
					switch (EmbeddedResourceStore.ComputeBucket(step, 1830519011, 24))
					{
					default:
						throw new InvalidOperationException();
					case 0:
						owner.catalogEntries.Insert(insertIndex, currentEntry);
						step = -664188981;
						continue;
					case 1:
						// Only a first run builds the path filter from the first key. A resume at
						// state 0 skips straight to taking the stored awaiter back.
						if (state != 0)
						{
							pathFilter = new DictionaryPathFilter();
							// The first key names the entry to select and apply. Later keys are
							// only loaded, starting at index 1.
							pathFilter.FilePath = EntryKeys[0];
							step = 79904256;
							continue;
						}
						step = 736360374;
						continue;
					case 2:
						// The hint label is rewritten only when the extra keys contributed at
						// least one entry and the label exists. Otherwise the step goes straight
						// on, leaving the label as it was.
						if (loadedCount > 0 && owner.controls.HistoryHintLabel != null)
						{
							step = 593753736;
							continue;
						}
						step = -1137808970;
						continue;
					case 3:
						state = State = -1;
						step = -378854111;
						continue;
					case 4:
						// The entry is bound to the selection before the apply task starts. The
						// awaiter is checked after the switch to decide whether to suspend.
						owner.BindCatalogSelection(currentEntry);
						applyAwaiter = owner.ApplyCatalogEntryAsync(currentEntry, true).GetAwaiter();
						step = 232084429;
						continue;
					case 5:
					{
						// An entry already in the catalog with a matching file path is reused.
						// Only when none matches is the entry read from disk.
						DictionaryCatalogEntry dictionaryCatalogEntry = Enumerable.FirstOrDefault(owner.catalogEntries, pathFilter.MatchesFilePath);
						if (dictionaryCatalogEntry == null)
						{
							dictionaryCatalogEntry = DictionaryCatalogLoader.ReadEntry(pathFilter.FilePath, null);
						}
						currentEntry = dictionaryCatalogEntry;
						step = -878225016;
						continue;
					}
					case 6:
						// On resume the awaiter moves from the field back into the local, and the
						// field is cleared so the machine no longer holds it.
						applyAwaiter = awaiter;
						awaiter = default(TaskAwaiter);
						step = 581312574;
						continue;
					case 7:
						// GetResult rethrows any failure of the apply into the outer catch.
						// loadedCount starts at zero here because only the later keys are counted.
						applyAwaiter.GetResult();
						loadedCount = 0;
						index = 1;
						step = 1215119096;
						continue;
					case 8:
						index++;
						step = 1106912020;
						continue;
					case 9:
					{
						TextBlock label = owner.controls.HistoryHintLabel;
						// The capacity hints are 34 literal characters and 5 holes. The holes are
						// the entry name, the game id, the total entry count, the unique key count
						// and the database count. Both counts use a format string from the
						// resource store.
						message = new DefaultInterpolatedStringHandler(34, 5);
						message.AppendFormatted(currentEntry.DisplayName);
						message.AppendLiteral(EmbeddedResourceStore.Lookup(79, 2219, 2, -1620639653));
						message.AppendFormatted(owner.ResolveGameId());
						message.AppendLiteral(EmbeddedResourceStore.Lookup(2262, 66812, 6, -1748804767));
						message.AppendFormatted(owner.services.LocalDictionary.EntryCount, EmbeddedResourceStore.Lookup(1501, 41185, 2, -25150301));
						message.AppendLiteral(EmbeddedResourceStore.Lookup(2263, 66818, 7, -244856033));
						message.AppendFormatted(owner.services.LocalDictionary.UniqueKeyCount, EmbeddedResourceStore.Lookup(1501, 41185, 2, -25150301));
						message.AppendLiteral(EmbeddedResourceStore.Lookup(2354, 70429, 8, -1961170967));
						message.AppendFormatted(owner.services.LocalDictionary.SqliteDictionaryCount);
						message.AppendLiteral(EmbeddedResourceStore.Lookup(2355, 70437, 22, -592344641));
						// ToStringAndClear builds the final text and returns the handler's buffer,
						// so the handler is not used again until it is rebuilt.
						label.Text = message.ToStringAndClear();
						step = -1137808970;
						continue;
					}
					case 10:
						// A key that is a dictionary database is opened and its entry count is
						// added. Any other key is loaded as a text dictionary into memory, and the
						// count it returns is added.
						if (DictionaryCatalogLoader.HasCatalogExtension(path))
						{
							fileEntryCount = owner.services.LocalDictionary.OpenSqlite(path, null).EntryCount;
							step = -2143981122;
							continue;
						}
						step = 1814565917;
						continue;
					case 11:
						loadedCount += owner.services.LocalDictionary.MemoryMatchCount(path);
						step = -1346884197;
						continue;
					case 12:
						return;
					case 13:
						// The index sits one before the last element. With 5 entries the new one
						// goes to index 4, ahead of the old last entry. With an empty list Max
						// turns -1 into 0.
						insertIndex = Math.Max(0, owner.catalogEntries.Count - 1);
						step = -214840897;
						continue;
					case 14:
						path = EntryKeys[index];
						step = 432261405;
						continue;
					case 15:
						// The awaiter is copied into the field before registering, because the
						// resumed MoveNext reads it from there. The builder calls back into this
						// struct when the apply finishes.
						awaiter = applyAwaiter;
						Builder.AwaitUnsafeOnCompleted(ref applyAwaiter, ref this);
						step = -1596847074;
						continue;
					case 16:
						finished = true;
						continue;
					case 17:
						// The log box text is written only if the box exists. It holds the total
						// entry count, the number of keys (the first key included) and the game
						// id.
						if (owner.controls.LogSearchBox != null)
						{
							TextBox searchBox = owner.controls.LogSearchBox;
							message = new DefaultInterpolatedStringHandler(47, 3);
							message.AppendLiteral(EmbeddedResourceStore.Lookup(2356, 70459, 24, -548262469));
							message.AppendFormatted(owner.services.LocalDictionary.EntryCount, EmbeddedResourceStore.Lookup(1501, 41185, 2, -25150301));
							message.AppendLiteral(EmbeddedResourceStore.Lookup(2357, 70483, 16, -561601033));
							message.AppendFormatted(EntryKeys.Count);
							message.AppendLiteral(EmbeddedResourceStore.Lookup(2358, 70499, 18, -768555625));
							message.AppendFormatted(owner.ResolveGameId());
							message.AppendLiteral(EmbeddedResourceStore.Lookup(590, 18179, 2, -331990979));
							searchBox.Text = message.ToStringAndClear();
							step = -1541763915;
						}
						else
						{
							step = -1541763915;
						}
						continue;
					case 18:
						loadedCount += fileEntryCount;
						step = 1070468713;
						continue;
					case 19:
						step = -1346884197;
						continue;
					case 20:
						// The loop ends when index reaches the key count. With a single key the
						// body never runs, and loadedCount stays 0.
						if (index >= EntryKeys.Count)
						{
							step = -740567829;
							continue;
						}
						step = 2116436655;
						continue;
					case 21:
						// Insertion is skipped when the list already contains the entry, so an
						// entry found through the path filter is not added a second time.
						if (!owner.catalogEntries.Contains(currentEntry))
						{
							step = -587979797;
							continue;
						}
						step = -664188981;
						continue;
					case 22:
						step = 1106912020;
						continue;
					case 23:
						break;
					}
					// Case 23 leaves the switch to reach this check. An unfinished apply sets
					// state 0 and goes to the suspend step, and a finished one continues without
					// suspending.
					if (!applyAwaiter.IsCompleted)
					{
						state = State = 0;
						step = 688147547;
					}
					else
					{
						step = -378854111;
					}
				}
			}
			catch (Exception exception)
			{
				// On any exception the machine ends in state -2, drops its reference to
				// currentEntry and faults the task instead of throwing to the caller.
				State = -2;
				currentEntry = null;
				Builder.SetException(exception);
				return;
			}
			// The normal end also clears currentEntry before the result is set.
			State = -2;
			currentEntry = null;
			Builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Waits for the operation gate, runs FinishAsync while holding it, then waits 260 ms. If the
	/// wait was not cancelled and the game player is visible, it either stops capture or starts
	/// capture for the requested index, depending on whether capture was active at the start.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct PollGameVisibilityStateMachine : IAsyncStateMachine
	{
		/// <summary>
		/// -1 means running and -2 means done. The values 0 to 4 mark the suspension points: gate
		/// wait, FinishAsync, delay, stop and start.
		/// </summary>
		public int State;

		public AsyncTaskMethodBuilder Builder;

		public LiveSessionController Owner;

		/// <summary>
		/// On the first run this is copied into selectionState.Index. It is the index restored to
		/// the combo before a stop, and the index passed to TryStartCaptureAsync.
		/// </summary>
		public int SelectedIndex;

		public CancellationToken CancellationToken;

		/// <summary>
		/// Holds the owner and the index so its ApplySelectedIndex can be handed to RunSuppressed
		/// as a callback. It is set to null when the machine ends.
		/// </summary>
		private ListSelectionContext selectionState;

		/// <summary>
		/// Read once, before the gate wait. Changes to the capture state during the waits do not
		/// change which branch runs later.
		/// </summary>
		private bool hasSelection;

		private TaskAwaiter awaiter;

		/// <summary>
		/// Stores the tuple awaiter of either StopAndReportAsync or TryStartCaptureAsync while the
		/// machine is suspended at state 3 or 4.
		/// </summary>
		private TaskAwaiter<(bool Success, string Error)> resultAwaiter;

		void IAsyncStateMachine.MoveNext()
		{
			TaskAwaiter waitAwaiter = default(TaskAwaiter);
			int state = State;
			LiveSessionController owner = Owner;
			try
			{
				bool stopped = false;
				// Resumes at states 2 to 4 skip the gate and FinishAsync part. A resume at state 1
				// re-enters the inner try, so the finally still releases the gate.
				if (state != 2 && state != 3 && state != 4)
				{
					if (state != 1)
					{
						if (state != 0)
						{
							selectionState = new ListSelectionContext();
							selectionState.Owner = Owner;
							selectionState.Index = SelectedIndex;
							hasSelection = owner.HasActiveCapture();
							// The gate is taken before FinishAsync. A suspended wait resumes at
							// state 0, and GetResult below completes the acquisition.
							waitAwaiter = owner.operationGate.WaitAsync().GetAwaiter();
							if (!waitAwaiter.IsCompleted)
							{
								state = State = 0;
								awaiter = waitAwaiter;
								Builder.AwaitUnsafeOnCompleted(ref waitAwaiter, ref this);
								return;
							}
						}
						else
						{
							waitAwaiter = awaiter;
							awaiter = default(TaskAwaiter);
							state = State = -1;
						}
						waitAwaiter.GetResult();
					}
					try
					{
						if (state != 1)
						{
							waitAwaiter = owner.FinishAsync(EmbeddedResourceStore.Lookup(2359, 70517, 59, -653917097)).GetAwaiter();
							if (!waitAwaiter.IsCompleted)
							{
								state = State = 1;
								awaiter = waitAwaiter;
								Builder.AwaitUnsafeOnCompleted(ref waitAwaiter, ref this);
								return;
							}
						}
						else
						{
							waitAwaiter = awaiter;
							awaiter = default(TaskAwaiter);
							state = State = -1;
						}
						waitAwaiter.GetResult();
					}
					finally
					{
						// The finally also runs when MoveNext returns to suspend at state 1.
						// Testing state < 0 keeps the gate held until FinishAsync completes or
						// throws.
						if (state < 0)
						{
							owner.operationGate.Release();
						}
					}
				}
				// Resumes at states 3 or 4 have already passed the delay, so this block is
				// skipped.
				if (state != 3 && state != 4)
				{
					try
					{
						int step = 1896572156;
						bool delayed = false;
						while (!delayed)
						{
							switch (EmbeddedResourceStore.ComputeBucket(step, -1895924953, 7))
							{
							default:
								throw new InvalidOperationException();
							case 0:
								waitAwaiter.GetResult();
								delayed = true;
								continue;
							case 1:
								if (!waitAwaiter.IsCompleted)
								{
									state = State = 2;
									step = -1910452002;
									continue;
								}
								step = 465808902;
								continue;
							case 2:
								awaiter = waitAwaiter;
								Builder.AwaitUnsafeOnCompleted(ref waitAwaiter, ref this);
								step = -182782023;
								continue;
							case 3:
								waitAwaiter = awaiter;
								awaiter = default(TaskAwaiter);
								step = 1970064219;
								continue;
							case 4:
								state = State = -1;
								step = 465808902;
								continue;
							case 5:
								return;
							case 6:
								break;
							}
							if (state != 2)
							{
								// A 260 ms delay tied to the token. A cancellation before or
								// during the wait raises OperationCanceledException, which is
								// caught below.
								waitAwaiter = Task.Delay(260, CancellationToken).GetAwaiter();
								step = 703303873;
							}
							else
							{
								step = -1091796934;
							}
						}
					}
					catch (OperationCanceledException)
					{
						// A cancelled delay ends the machine with a normal result, not a faulted
						// task.
						stopped = true;
					}
					// Even after a full delay, a cancel request or a hidden game player stops the
					// machine before any capture change is made.
					if (!stopped && (CancellationToken.IsCancellationRequested || !owner.roiAndMenu.IsGamePlayerVisible))
					{
						stopped = true;
					}
				}
				if (!stopped)
				{
					// A resume at state 3 goes back to the stop branch and a resume at state 4 to
					// the start branch. On a first pass, an active capture chooses stop and no
					// capture chooses start.
					if (state == 3 || (state != 4 && hasSelection))
					{
						TaskAwaiter<(bool Success, string Error)> stopAwaiter;
						if (state != 3)
						{
							// The language combo is put back to the requested index through the
							// desktop overlay only when its index differs from it. A null combo
							// skips this step.
							if (owner.controls.PlayModeCombo != null && owner.controls.PlayModeCombo.SelectedIndex != selectionState.Index)
							{
								owner.desktopOverlay.RunSuppressed(selectionState.ApplySelectedIndex);
							}
							stopAwaiter = owner.StopAndReportAsync().GetAwaiter();
							if (!stopAwaiter.IsCompleted)
							{
								state = State = 3;
								resultAwaiter = stopAwaiter;
								Builder.AwaitUnsafeOnCompleted(ref stopAwaiter, ref this);
								return;
							}
						}
						else
						{
							stopAwaiter = resultAwaiter;
							resultAwaiter = default(TaskAwaiter<(bool Success, string Error)>);
							state = State = -1;
						}
						stopAwaiter.GetResult();
					}
					else
					{
						TaskAwaiter<(bool Success, string Error)> startAwaiter;
						if (state != 4)
						{
							// Overlays are reset before capture starts with the stored index and
							// the same token.
							owner.roiAndMenu.ResetOverlays();
							startAwaiter = owner.TryStartCaptureAsync(selectionState.Index, CancellationToken).GetAwaiter();
							if (!startAwaiter.IsCompleted)
							{
								state = State = 4;
								resultAwaiter = startAwaiter;
								Builder.AwaitUnsafeOnCompleted(ref startAwaiter, ref this);
								return;
							}
						}
						else
						{
							startAwaiter = resultAwaiter;
							resultAwaiter = default(TaskAwaiter<(bool Success, string Error)>);
							state = State = -1;
						}
						startAwaiter.GetResult();
					}
				}
			}
			catch (Exception exception)
			{
				// Failures end the machine in state -2, drop selectionState and fault the task.
				State = -2;
				selectionState = null;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			selectionState = null;
			Builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Refreshes roiAndMenu's audio inputs, fetches the capture-card devices and repopulates the list, guarded by
	/// isStopping against overlapping runs.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct RefreshCaptureCardStateMachine : IAsyncStateMachine
	{
		/// <summary>
		/// -1 means running, 1 means awaiting the audio input refresh, 0 means awaiting the device
		/// list, and -2 means done.
		/// </summary>
		public int State;

		public AsyncTaskMethodBuilder Builder;

		public LiveSessionController Owner;

		/// <summary>
		/// When true, a run goes ahead even while isStopping is set, and failures are reported
		/// through SetStatus. The flag is also passed to PopulateCaptureCards.
		/// </summary>
		public bool ShowErrors;

		/// <summary>
		/// Kept in a field because it must survive the device-list await before it reaches
		/// PopulateCaptureCards.
		/// </summary>
		private string deviceId;

		private TaskAwaiter<IReadOnlyList<CaptureCardDeviceInfo>> deviceAwaiter;

		private TaskAwaiter awaiter;

		void IAsyncStateMachine.MoveNext()
		{
			TaskAwaiter<IReadOnlyList<CaptureCardDeviceInfo>> listAwaiter = default(TaskAwaiter<IReadOnlyList<CaptureCardDeviceInfo>>);
			TaskAwaiter stopAwaiter = default(TaskAwaiter);
			int state = State;
			LiveSessionController owner = Owner;
			try
			{
				bool skip = false;
				// The entry checks run only on a first call. Resumes at states 0 or 1 belong to a
				// run that already set the flag.
				if (state != 0 && state != 1)
				{
					if (owner.controls.EngineCombo == null)
					{
						// Without the combo the machine does nothing and completes normally.
						skip = true;
					}
					else if (owner.isStopping && !ShowErrors)
					{
						// If the flag is already set, a quiet refresh is dropped, but one that
						// shows errors still runs.
						skip = true;
					}
					else
					{
						// The flag is set here and cleared in the finally below once the work is
						// no longer suspended.
						owner.isStopping = true;
					}
				}
				if (!skip)
				{
					try
					{
						try
						{
							IReadOnlyList<CaptureCardDeviceInfo> devices;
							int step = -1552161383;
							bool finished = false;
							while (!finished)
							{
								switch (EmbeddedResourceStore.ComputeBucket(step, -387765877, 17))
								{
								default:
									throw new InvalidOperationException();
								case 0:
									awaiter = stopAwaiter;
									Builder.AwaitUnsafeOnCompleted(ref stopAwaiter, ref this);
									step = -855110640;
									continue;
								case 1:
								{
									// Null when nothing is selected or the selected item is not a
									// CaptureCardDeviceInfo.
									string selectedId = (owner.controls.EngineCombo.SelectedItem as CaptureCardDeviceInfo)?.DeviceId;
									deviceId = selectedId;
									step = -1378361956;
									continue;
								}
								case 2:
									if (!stopAwaiter.IsCompleted)
									{
										state = State = 1;
										step = 1618714495;
										continue;
									}
									step = 1077299378;
									continue;
								case 3:
									listAwaiter = CaptureCardSource.EnumerateDevicesAsync().GetAwaiter();
									if (!listAwaiter.IsCompleted)
									{
										step = 1596342276;
										continue;
									}
									step = 1500556857;
									continue;
								case 4:
									stopAwaiter.GetResult();
									// After the audio refresh completes, the stored id is reset
									// before the current selection is read again.
									deviceId = null;
									step = -776329775;
									continue;
								case 5:
									return;
								case 6:
									state = State = 0;
									step = -1173414450;
									continue;
								case 7:
									return;
								case 8:
									listAwaiter = deviceAwaiter;
									deviceAwaiter = default(TaskAwaiter<IReadOnlyList<CaptureCardDeviceInfo>>);
									step = -338107641;
									continue;
								case 9:
									state = State = -1;
									step = 1077299378;
									continue;
								case 10:
									devices = listAwaiter.GetResult();
									owner.PopulateCaptureCards(devices, deviceId, ShowErrors);
									step = 1437670810;
									continue;
								case 11:
									finished = true;
									continue;
								case 12:
									// A resume at state 0 or 1 is sent to its own step, and any
									// other state goes to the first-run step.
									switch (state)
									{
									case 0:
										step = 241026963;
										continue;
									case 1:
										step = -851191479;
										continue;
									}
									step = 483581184;
									continue;
								case 13:
									deviceAwaiter = listAwaiter;
									Builder.AwaitUnsafeOnCompleted(ref listAwaiter, ref this);
									step = -1981113320;
									continue;
								case 14:
									state = State = -1;
									step = 1500556857;
									continue;
								case 15:
									// The audio input refresh is awaited under state 1, and the
									// device list under state 0.
									stopAwaiter = owner.roiAndMenu.RefreshAudioInputsAsync().GetAwaiter();
									step = -240014987;
									continue;
								case 16:
									stopAwaiter = awaiter;
									awaiter = default(TaskAwaiter);
									step = -542456717;
									continue;
								}
							}
						}
						catch (Exception ex)
						{
							// Errors are caught here, so they never fault the task. They are shown
							// only when ShowErrors is set, as a resource-store prefix followed by
							// the exception message, with the Error tone.
							if (ShowErrors)
							{
								owner.SetStatus(EmbeddedResourceStore.Lookup(2360, 70576, 29, -1501600155) + ex.Message, LiveSessionStatusTone.Error);
							}
						}
					}
					finally
					{
						// Skipped while suspended, so the flag stays set across both awaits.
						if (state < 0)
						{
							owner.isStopping = false;
						}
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
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Adds every existing candidate folder to the dictionary folders and saves them, then loads
	/// the catalog on the thread pool. It picks an entry, falls back to the saved selection in some
	/// cases, binds it and applies it.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct LoadDictionaryFilesStateMachine : IAsyncStateMachine
	{
		public int State;

		public AsyncTaskMethodBuilder Builder;

		public LiveSessionController Owner;

		/// <summary>
		/// Passed to SelectCatalogEntry. When it is blank and settings exist, the saved selection
		/// may replace the chosen entry.
		/// </summary>
		public string Directory;

		/// <summary>
		/// Negated to form the second argument of ApplyCatalogEntryAsync.
		/// </summary>
		public bool ReplaceExisting;

		private TaskAwaiter<IReadOnlyList<DictionaryCatalogEntry>> entriesAwaiter;

		private TaskAwaiter awaiter;

		void IAsyncStateMachine.MoveNext()
		{
			DictionaryLoader loader = default(DictionaryLoader);
			DictionaryCatalogEntry selected = default(DictionaryCatalogEntry);
			string[] paths = default(string[]);
			int index = default(int);
			string path = default(string);
			TaskAwaiter<IReadOnlyList<DictionaryCatalogEntry>> loadAwaiter = default(TaskAwaiter<IReadOnlyList<DictionaryCatalogEntry>>);
			SettingsStore settings = default(SettingsStore);
			(string, string, string) savedSelection = default((string, string, string));
			DictionaryCatalogEntry dictionaryCatalogEntry = default(DictionaryCatalogEntry);
			TaskAwaiter applyAwaiter = default(TaskAwaiter);
			int state = State;
			LiveSessionController owner = Owner;
			try
			{
				IReadOnlyList<DictionaryCatalogEntry> entries;
				int step = 60875217;
				bool finished = false;
				while (!finished)
				{
					switch (EmbeddedResourceStore.ComputeBucket(step, -1363971247, 28))
					{
					default:
						throw new InvalidOperationException();
					case 0:
						// Only folders that exist on disk are added.
						owner.services.DictionaryFolders.Add(path);
						step = 1067752702;
						continue;
					case 1:
						return;
					case 2:
						loadAwaiter = entriesAwaiter;
						entriesAwaiter = default(TaskAwaiter<IReadOnlyList<DictionaryCatalogEntry>>);
						step = 217919495;
						continue;
					case 3:
						// The saved selection is consulted only when no directory was given.
						// Otherwise the flow goes straight on to bind and apply.
						if (string.IsNullOrWhiteSpace(Directory))
						{
							settings = owner.services.SettingsProvider();
							step = -446343270;
							continue;
						}
						step = -740523537;
						continue;
					case 4:
						// LoadCatalog runs on the thread pool, using the candidate paths set on
						// the loader. The await resumes at state 0.
						loadAwaiter = Task.Run(loader.LoadCatalog).GetAwaiter();
						step = -448386458;
						continue;
					case 5:
						awaiter = applyAwaiter;
						Builder.AwaitUnsafeOnCompleted(ref applyAwaiter, ref this);
						step = 1842504881;
						continue;
					case 6:
						applyAwaiter.GetResult();
						finished = true;
						continue;
					case 7:
						// Looks up the first saved value in the controller's catalog list.
						dictionaryCatalogEntry = owner.services.FindDictionaryEntry(savedSelection.Item1, owner.catalogEntries);
						step = -135133426;
						continue;
					case 8:
						index++;
						step = -1056048128;
						continue;
					case 9:
					{
						SettingsStore store = owner.services.SettingsProvider();
						if (store != null)
						{
							// The folder list is saved only when the settings provider returns a
							// store.
							store.SaveDictionaryFolders(owner.services.DictionaryFolders.GetAll());
						}
						step = -721421817;
						continue;
					}
					case 10:
						applyAwaiter = awaiter;
						awaiter = default(TaskAwaiter);
						step = 927185881;
						continue;
					case 11:
						state = State = -1;
						step = -1234145443;
						continue;
					case 12:
						return;
					case 13:
						if (settings != null)
						{
							savedSelection = settings.ReadSelection(EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039));
							step = -2015600271;
						}
						else
						{
							step = -740523537;
						}
						continue;
					case 14:
						state = State = -1;
						step = 2011477315;
						continue;
					case 15:
						entriesAwaiter = loadAwaiter;
						Builder.AwaitUnsafeOnCompleted(ref loadAwaiter, ref this);
						step = 1738796420;
						continue;
					case 16:
						loader = new DictionaryLoader();
						loader.FilePaths = LiveSessionController.GetCandidateConfigPaths();
						step = 241576372;
						continue;
					case 17:
						paths = loader.FilePaths;
						index = 0;
						step = -429279070;
						continue;
					case 18:
						if (!applyAwaiter.IsCompleted)
						{
							state = State = 1;
							step = -62051226;
							continue;
						}
						step = -1234145443;
						continue;
					case 19:
						if (dictionaryCatalogEntry != null)
						{
							// A found entry replaces the selection. When nothing is found, the
							// entry from SelectCatalogEntry is kept.
							selected = dictionaryCatalogEntry;
							step = -740523537;
						}
						else
						{
							step = -740523537;
						}
						continue;
					case 20:
						path = paths[index];
						if (System.IO.Directory.Exists(path))
						{
							step = 1093977480;
							continue;
						}
						step = 1067752702;
						continue;
					case 21:
						switch (state)
						{
						case 0:
							step = 271707532;
							continue;
						case 1:
							step = -263359173;
							continue;
						}
						step = -1734896608;
						continue;
					case 22:
						step = -1056048128;
						continue;
					case 23:
						if (!loadAwaiter.IsCompleted)
						{
							state = State = 0;
							step = 1758970590;
							continue;
						}
						step = 2011477315;
						continue;
					case 24:
						// Once every path has been checked, the folders are saved and the catalog
						// load begins.
						if (index >= paths.Length)
						{
							step = 1279807649;
							continue;
						}
						step = -1036347168;
						continue;
					case 25:
						// The saved-selection path is taken only when existing entries are kept
						// and the selected entry's Kind is the enum default. In every other case
						// the flow goes straight to bind and apply.
						if (!ReplaceExisting && selected.Kind == default(DictionaryFileKind))
						{
							step = -2141294275;
						}
						else
						{
							step = -740523537;
						}
						continue;
					case 26:
						owner.BindCatalogSelection(selected);
						// The apply is awaited under state 1. ReplaceExisting true passes false,
						// and false passes true.
						applyAwaiter = owner.ApplyCatalogEntryAsync(selected, !ReplaceExisting).GetAwaiter();
						step = 716555821;
						continue;
					case 27:
						break;
					}
					// Case 27 reaches this point. GetResult rethrows any load failure into the
					// outer catch, and SelectCatalogEntry then chooses from the loaded entries
					// using Directory.
					entries = loadAwaiter.GetResult();
					selected = owner.SelectCatalogEntry(entries, Directory);
					step = -2050182019;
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
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}

	/// <summary>
	/// Reloads the catalog from the controller's dictionary path, counts the catalog entries that
	/// pass HasKind, and writes that count with the game id into the log box when the box exists.
	/// </summary>
	[StructLayout(LayoutKind.Auto)]
	private struct UpdateEntryCountStateMachine : IAsyncStateMachine
	{
		public int State;

		public AsyncTaskMethodBuilder Builder;

		public LiveSessionController Owner;

		private TaskAwaiter awaiter;

		void IAsyncStateMachine.MoveNext()
		{
			int count = default(int);
			TaskAwaiter loadAwaiter = default(TaskAwaiter);
			int state = State;
			LiveSessionController owner = Owner;
			try
			{
				DefaultInterpolatedStringHandler message;
				int step = -1273190661;
				bool finished = false;
				while (!finished)
				{
					switch (EmbeddedResourceStore.ComputeBucket(step, 321073635, 9))
					{
					default:
						throw new InvalidOperationException();
					case 0:
						loadAwaiter = awaiter;
						awaiter = default(TaskAwaiter);
						step = -1601449493;
						continue;
					case 1:
						state = State = -1;
						step = 1707051731;
						continue;
					case 2:
						return;
					case 3:
						if (!loadAwaiter.IsCompleted)
						{
							state = State = 0;
							step = 842768169;
						}
						else
						{
							step = 1707051731;
						}
						continue;
					case 4:
						if (owner.controls.LogSearchBox != null)
						{
							TextBox searchBox = owner.controls.LogSearchBox;
							// The capacity hints are 80 literal characters and 2 holes: the count
							// and the game id.
							message = new DefaultInterpolatedStringHandler(80, 2);
							message.AppendLiteral(EmbeddedResourceStore.Lookup(2361, 70605, 48, -1776531921));
							message.AppendFormatted(count);
							message.AppendLiteral(EmbeddedResourceStore.Lookup(2362, 70653, 56, -347298677));
							message.AppendFormatted(owner.ResolveGameId());
							message.AppendLiteral(EmbeddedResourceStore.Lookup(266, 8646, 1, -1987535527));
							searchBox.Text = message.ToStringAndClear();
							step = 501068049;
						}
						else
						{
							step = 501068049;
						}
						continue;
					case 5:
						finished = true;
						continue;
					case 6:
						loadAwaiter.GetResult();
						// The predicate delegate is created on first use and cached, so later runs
						// reuse the same instance.
						count = Enumerable.Count(owner.catalogEntries, PredicateCache.KindPredicate ?? (PredicateCache.KindPredicate = new Func<DictionaryCatalogEntry, bool>(PredicateCache.Instance.HasKind)));
						step = 1822609998;
						continue;
					case 7:
						awaiter = loadAwaiter;
						Builder.AwaitUnsafeOnCompleted(ref loadAwaiter, ref this);
						step = -1179944226;
						continue;
					case 8:
						break;
					}
					// A first run starts LoadCatalogAsync with false as its second argument. A
					// resume at state 0 goes to the step that takes the stored awaiter back.
					if (state != 0)
					{
						loadAwaiter = owner.LoadCatalogAsync(owner.dictionaryPath, false).GetAwaiter();
						step = 97188429;
					}
					else
					{
						step = 2131393273;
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
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}

	[StructLayout(LayoutKind.Auto)]
	private partial struct AudioSessionStartMachine : IAsyncStateMachine
	{
		/// <summary>
		/// Follows the same convention: -1 while running, a non-negative value while suspended, -2
		/// when done.
		/// </summary>
		public int State;

		/// <summary>
		/// The task result reports a success flag together with an error text.
		/// </summary>
		public AsyncTaskMethodBuilder<(bool Success, string Error)> Builder;

		public LiveSessionController Owner;

		/// <summary>
		/// The index this start request works with, supplied by the caller.
		/// </summary>
		public int Index;

		private GeminiLiveAudioOptions audioOptions;

		private string apiKey;

		private TaskAwaiter awaiter;
	}
}
