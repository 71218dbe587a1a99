/*
 * Serves one server-sent-events connection on an already accepted TCP stream for as long as it
 * stays open. It reads device details from the query string, records the device and writes the
 * response header. It then registers a session, raises connect notifications and queues a first
 * batch of events. After that it copies queued event text from the session's Outbound channel to
 * the socket until cancellation or a failure, while a background task sends keep-alives through
 * the same semaphore. Its finally block removes the session, completes its channel, runs the close
 * callback again and closes the client.
 */
using PS5Translator.Core.LanServer;
using Support;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DictionaryCatalog;

public sealed partial class ClientHub : IAsyncDisposable
{
    /// <summary>
    /// Does not return until the outbound loop ends or throws. Every exit, including failures while
    /// sending initial events, goes through the teardown in the finally block.
    /// </summary>
    private async Task ServeSseClientAsync(TcpClient client, NetworkStream stream, string query, string remoteIp, string requestId, CancellationToken cancellationToken)
    {
        var parameters = ParseQueryString(query);
        // True only when the key is present and its value matches the first literal exactly or the
        // second literal ignoring case. A missing key leaves it false.
        bool wantsAudio = parameters.TryGetValue(HashHelper.LookupString(3736, 96652, 5, -2108770671), out string audioValue)
            && (audioValue == HashHelper.LookupString(2772, 72495, 1, -394405651)
                || audioValue.Equals(HashHelper.LookupString(445, 8920, 4, -127585109), StringComparison.OrdinalIgnoreCase));
        parameters.TryGetValue(HashHelper.LookupString(5247, 120140, 2, -576784739), out string osValue);
        parameters.TryGetValue(HashHelper.LookupString(1322, 39047, 2, -544525099), out string version);
        parameters.TryGetValue(HashHelper.LookupString(381, 8028, 3, -375739771), out string macValue);

        int? hdmiPort = null;
        // The port is accepted only as an invariant-culture integer from 1 to 8 inclusive. For
        // example "3" gives 3, while "9", "0" or "abc" leave hdmiPort null.
        if (parameters.TryGetValue(HashHelper.LookupString(3555, 91584, 4, -672459451), out string hdmiValue)
            && int.TryParse(hdmiValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedPort)
            && parsedPort >= 1 && parsedPort <= 8)
        {
            hdmiPort = parsedPort;
        }

        int? buildNumber = null;
        // The build number must parse and be greater than zero, so "0" or "-5" leave buildNumber
        // null.
        if (parameters.TryGetValue(HashHelper.LookupString(5303, 120772, 2, -581504473), out string buildValue)
            && int.TryParse(buildValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedBuild)
            && parsedBuild > 0)
        {
            buildNumber = parsedBuild;
        }

        // A blank or whitespace value falls back to a fixed literal, so the version checks and the
        // flag test below never receive a blank os.
        string os = (!string.IsNullOrWhiteSpace(osValue)) ? osValue : HashHelper.LookupString(3638, 94187, 8, -485568829);
        bool isOutdated = VersionHelper.IsVersionOutdated(os, version, buildNumber, null);
        // This flag is computed only when the client is not outdated, so isOutdated and the clamp
        // flag are never both true.
        bool requiresTizenLegacySafeClamp = !isOutdated && VersionHelper.IsBelowMinimum(os, version, buildNumber);
        // The value is trimmed and upper-cased, so " aa:bb " becomes "AA:BB". A blank value gives
        // null.
        string macAddress = (!string.IsNullOrWhiteSpace(macValue)) ? macValue.Trim().ToUpperInvariant() : null;
        ConnectedTvDeviceInfo lastSeenTvDevice = new ConnectedTvDeviceInfo(
            remoteIp,
            os,
            version ?? string.Empty,
            DateTimeOffset.UtcNow,
            wantsAudio,
            isOutdated,
            HashHelper.LookupString(5232, 119998, 5, -811922803),
            buildNumber,
            macAddress,
            hdmiPort);
        // LastSeenTvDevice is replaced only when the query contains at least one of these two
        // keys, even with an empty value. A request with neither key keeps the earlier device.
        if (parameters.ContainsKey(HashHelper.LookupString(1322, 39047, 2, -544525099)) || parameters.ContainsKey(HashHelper.LookupString(5247, 120140, 2, -576784739)))
        {
            LastSeenTvDevice = lastSeenTvDevice;
        }

        // requestId sits between two literals. The header is written and flushed before the
        // session is registered, so no queued event can reach the socket ahead of it.
        string header = string.Concat(HashHelper.LookupString(5304, 120774, 143, -462677819), requestId, HashHelper.LookupString(5305, 120917, 17, -1724776173));
        await stream.WriteAsync(Encoding.UTF8.GetBytes(header), cancellationToken);
        await stream.FlushAsync(cancellationToken);

        SseClientSession session = new SseClientSession
        {
            WantsAudio = wantsAudio,
            RemoteIp = remoteIp,
            Os = os,
            Version = (version ?? string.Empty),
            BuildCode = buildNumber,
            IsOutdated = isOutdated,
            RequiresTizenLegacySafeClamp = requiresTizenLegacySafeClamp,
            MacAddress = lastSeenTvDevice.MacAddress,
            HdmiPort = lastSeenTvDevice.HdmiPort
        };
        // The session is stored under its Id before InvokeCloseCallback runs. The finally block
        // removes it and calls the callback again, so the callback runs after both the add and the
        // removal.
        sessions[session.Id] = session;
        InvokeCloseCallback();
        if (VersionHelper.ParseBoolFlag(os))
        {
            // Each handler call is wrapped in an empty catch, so an exception thrown by a
            // subscriber cannot stop connection setup.
            try
            {
                tvClientConnectedHandler?.Invoke(lastSeenTvDevice);
            }
            catch
            {
            }
        }
        // Only one branch of this chain runs. The outdated handler wins, then the clamp
        // diagnostic, then the connected diagnostic, which fires only when the os flag is set.
        if (isOutdated)
        {
            try
            {
                outdatedTvConnectedHandler?.Invoke(lastSeenTvDevice);
            }
            catch
            {
            }
        }
        else if (requiresTizenLegacySafeClamp)
        {
            string clampMessage = $"{HashHelper.LookupString(5306, 120934, 32, -1628136829)}{remoteIp}{HashHelper.LookupString(1232, 38343, 4, -92660109)}{VersionHelper.FormatVersionTag(version)}{HashHelper.LookupString(5307, 120966, 95, -409233879)}{HashHelper.LookupString(5308, 121061, 5, -847251999)}{HashHelper.LookupString(5309, 121066, 42, -1648601711)}";
            try
            {
                OnTvDiagnostic?.Invoke(clampMessage);
            }
            catch
            {
            }
        }
        else if (VersionHelper.ParseBoolFlag(os))
        {
            // A second outdated check with a non-null last argument decides whether an extra
            // literal is added to the message. Otherwise updateNote stays empty.
            string updateNote = VersionHelper.IsVersionOutdated(os, version, buildNumber, HashHelper.LookupString(5308, 121061, 5, -847251999))
                ? HashHelper.LookupString(5310, 121108, 34, -1298770389)
                : string.Empty;
            string connectedMessage = $"{HashHelper.LookupString(5311, 121142, 17, -834244075)}{lastSeenTvDevice.FriendlyOsName}{HashHelper.LookupString(407, 8259, 2, -1491579713)}{remoteIp}{HashHelper.LookupString(1232, 38343, 4, -92660109)}{VersionHelper.FormatVersionTag(version)}{HashHelper.LookupString(700, 21359, 1, -1195987909)}{updateNote}{HashHelper.LookupString(329, 7222, 1, -1745418583)}";
            try
            {
                OnTvDiagnostic?.Invoke(connectedMessage);
            }
            catch
            {
            }
        }

        using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            try
            {
                // cachedTvKey is read before the lock is taken, so it is not captured in the same
                // snapshot as the four fields below.
                string tvSnapshot = cachedTvKey;
                SseStateDto state;
                SseSubtitleDto subtitleCue;
                SseSubtitleDto[] pendingCues;
                string activeSource;
                // The four fields are copied under syncLock so they form one consistent snapshot.
                // pendingSubtitles is copied to an array so the later loop does not enumerate a
                // collection that other code may change.
                lock (syncLock)
                {
                    state = currentState;
                    subtitleCue = currentSubtitle;
                    pendingCues = pendingSubtitles.ToArray();
                    activeSource = activeSubtitleSource;
                }
                // An outdated client gets the state with Running forced to false, then an event
                // with version details, then a subtitle cue whose text is a literal followed by
                // versionLabel. These events are only queued here and reach the socket through the
                // loop below.
                if (isOutdated)
                {
                    SseStateDto sseStateDto = state with
                    {
                        Running = false
                    };
                    session.Outbound.Writer.TryWrite(FormatSseEvent(HashHelper.LookupString(1081, 34168, 5, -1503329567), JsonSerializer.Serialize(sseStateDto, jsonOptions)));
                    string versionLabel = VersionHelper.BuildVersionLabel(version, HashHelper.LookupString(5232, 119998, 5, -811922803));
                    string data = JsonSerializer.Serialize(new Dictionary<string, object>
                    {
                        [HashHelper.LookupString(5312, 121159, 14, -1484490349)] = (version ?? string.Empty),
                        [HashHelper.LookupString(5313, 121173, 15, -1482617279)] = HashHelper.LookupString(5232, 119998, 5, -811922803),
                        [HashHelper.LookupString(5247, 120140, 2, -576784739)] = os,
                        [HashHelper.LookupString(1658, 49251, 7, -567038273)] = versionLabel
                    }, jsonOptions);
                    session.Outbound.Writer.TryWrite(FormatSseEvent(HashHelper.LookupString(5314, 121188, 19, -1271696177), data));
                    string updateText = HashHelper.LookupString(5315, 121207, 14, -314596587) + versionLabel;
                    SseSubtitleDto sseSubtitleDto = new SseSubtitleDto(string.Empty, updateText, updateText, true, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), false, (SubtitleNormBoxDto)null);
                    session.Outbound.Writer.TryWrite(FormatSseEvent(HashHelper.LookupString(4803, 110301, 8, -1987483423), JsonSerializer.Serialize(sseSubtitleDto, jsonOptions)));
                }
                else
                {
                    // A client that is not outdated gets the snapshot state, clamped by
                    // ClampForLegacyTizen when the session needs it.
                    SseStateDto sseStateDto2 = (session.RequiresTizenLegacySafeClamp ? ClampForLegacyTizen(state) : state);
                    session.Outbound.Writer.TryWrite(FormatSseEvent(HashHelper.LookupString(1081, 34168, 5, -1503329567), JsonSerializer.Serialize(sseStateDto2, jsonOptions)));
                    // The cached TV snapshot is sent only when the state is not in TV mode and a
                    // cached value exists.
                    if (!state.IsTvMode && tvSnapshot != null)
                    {
                        session.Outbound.Writer.TryWrite(FormatSseEvent(HashHelper.LookupString(5175, 119300, 5, -1029472703), tvSnapshot));
                    }
                    if (activeSource != null)
                    {
                        session.Outbound.Writer.TryWrite(FormatSseEvent(HashHelper.LookupString(5235, 120020, 14, -983773461), activeSource));
                    }
                    // Cues are replayed only when broadcasting is not suppressed and the current
                    // cue exists and is not Gone. If the os flag is false and cues are pending,
                    // all of them are queued in order; otherwise only the current cue is queued.
                    if (!SuppressSubtitleBroadcast && subtitleCue is not null && !subtitleCue.Gone)
                    {
                        if (!VersionHelper.ParseBoolFlag(os) && pendingCues.Length != 0)
                        {
                            foreach (SseSubtitleDto pendingCue in pendingCues)
                            {
                                session.Outbound.Writer.TryWrite(FormatSseEvent(HashHelper.LookupString(4803, 110301, 8, -1987483423), JsonSerializer.Serialize(pendingCue, jsonOptions)));
                            }
                        }
                        else
                        {
                            session.Outbound.Writer.TryWrite(FormatSseEvent(HashHelper.LookupString(4803, 110301, 8, -1987483423), JsonSerializer.Serialize(subtitleCue, jsonOptions)));
                        }
                    }
                }
                // The single permit lets only one writer use the stream at a time, either the
                // keep-alive task or the event loop, so their bytes never interleave.
                SemaphoreSlim writeGate = new SemaphoreSlim(1, 1);
                // The keep-alive writes SseKeepAliveBytes every 25 seconds. Exceptions from cancellation or a
                // closed socket end it silently.
                Task pingTask = Task.Run(async delegate
                {
                    try
                    {
                        while (true)
                        {
                            // The ping task takes the gate before its first delay, so the first
                            // keep-alive goes out straight away and the 25-second wait comes after
                            // each write.
                            await writeGate.WaitAsync(cts.Token).ConfigureAwait(continueOnCapturedContext: false);
                            try
                            {
                                await stream.WriteAsync(SseKeepAliveBytes, cts.Token);
                                await stream.FlushAsync(cts.Token).ConfigureAwait(continueOnCapturedContext: false);
                            }
                            finally
                            {
                                writeGate.Release();
                            }
                            await Task.Delay(25000, cts.Token).ConfigureAwait(continueOnCapturedContext: false);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    catch (IOException)
                    {
                    }
                }, cts.Token);
                // ReadAllAsync ends when the channel's writer is completed, or throws when cts is
                // cancelled. Any exception here, such as an IOException from a closed socket, is
                // swallowed by the empty catch, and the finally block then runs.
                await foreach (string item in session.Outbound.Reader.ReadAllAsync(cts.Token))
                {
                    // Each queued string is encoded as UTF-8 and flushed on its own, so every
                    // event is pushed to the client as soon as it is read from the channel.
                    byte[] bytes = Encoding.UTF8.GetBytes(item);
                    await writeGate.WaitAsync(cts.Token);
                    try
                    {
                        await stream.WriteAsync(bytes, cts.Token);
                        await stream.FlushAsync(cts.Token);
                    }
                    finally
                    {
                        writeGate.Release();
                    }
                }
                await pingTask;
            }
            catch
            {
            }
        }
        finally
        {
            // Cancelling the linked source first stops the keep-alive task and any pending gate
            // waits. The session is then removed and its writer completed, so later TryWrite calls
            // from other code return false instead of filling an unread channel.
            cts.Cancel();
            sessions.TryRemove(session.Id, out _);
            session.Outbound.Writer.TryComplete();
            InvokeCloseCallback();
            try
            {
                // Close is wrapped in an empty catch, so an exception thrown while closing the
                // client does not escape the finally block.
                client.Close();
            }
            catch
            {
            }
        }
    }
}
