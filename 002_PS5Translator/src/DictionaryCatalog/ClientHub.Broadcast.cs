/*
 * Fans subtitle, overlay-style, AR surface snapshot, state, audio and log updates out to connected
 * clients, usually both as named SSE events through BroadcastSseEvent and as serialized JSON
 * through SendEventAsync. Subtitle methods share state guarded by syncLock: the current subtitle,
 * the last three pending subtitles and raw lines, and a cached serialized message, which
 * SetSubtitleActive and the clear paths reset. The snapshot methods track the ids of rendered
 * surfaces in seenClientKeys, and activeSubtitleSource holds the snapshot JSON while any of those
 * ids remain. State updates reach sessions only when their JSON changes, and audio clips and log
 * entries are kept in bounded queues next to the events announcing them.
 */
using System.Text.Json;
using PS5Translator.Core.Abstractions;
using PS5Translator.Core.LanServer;
using ScreenTranslation;

namespace DictionaryCatalog;

public sealed partial class ClientHub
{
    /// <summary>
    /// Turning the flag off only records it. Turning it on wipes all cached subtitle state, then
    /// sends an empty "subtitle" event, a "subtitle.clear" event and a "suppress" clear message. If
    /// the flag was already on and nothing was cached, nothing is sent, so a repeated enable
    /// produces no extra clears.
    /// </summary>
    public Task SetSubtitleActive(bool on, CancellationToken ct = default)
    {
        var prevVal = Interlocked.Exchange(ref subtitleActiveFlag, on ? 1 : 0);
        if (!on) return Task.CompletedTask;

        bool hadPriorState;
        lock (syncLock)
        {
            // Evaluated before the wipe below, under the same lock. A current subtitle already
            // marked Gone does not count as prior state.
            hadPriorState = cachedSseKey is not null || currentSubtitle is { Gone: false } || pendingSubtitles.Count > 0 || pendingLines.Count > 0;
            cachedSseKey = null;
            currentSubtitle = null;
            pendingSubtitles.Clear();
            pendingLines.Clear();
        }
        // A switch from off to on always broadcasts, even when nothing was cached; only an
        // on-to-on call with empty state returns early.
        if (prevVal != 0 && !hadPriorState) return Task.CompletedTask;

        var msg = new SseSubtitleDto(string.Empty, string.Empty, string.Empty, false,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), true, null);
        BroadcastSseEvent("subtitle", JsonSerializer.Serialize(msg, jsonOptions), false);
        BroadcastSseEvent("subtitle.clear", "{}", false);
        var clearMessage = new SubtitleBroadcastMessage("subtitle.clear", 0ul, null, null, null, "suppress",
            Array.Empty<SubtitleOverlayBoxDto>(), null, false);
        return SendEventAsync(JsonSerializer.Serialize(clearMessage, jsonOptions), ct);
    }

    /// <summary>
    /// When SuppressSubtitleBroadcast is set, "subtitle" messages not sourced from the AI are
    /// dropped entirely, before caching; clears and AI messages still pass.
    /// </summary>
    public Task BroadcastSubtitle(SubtitleBroadcastMessage message, CancellationToken ct = default)
    {
        if (SuppressSubtitleBroadcast && message.Type.Equals("subtitle", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(message.Source, SubtitleBroadcastMessages.SourceAi, StringComparison.OrdinalIgnoreCase))
        {
            return Task.CompletedTask;
        }

        var wire = JsonSerializer.Serialize(message, jsonOptions);
        cachedSseKey = wire;

        // A clear keeps the last subtitle but flags it Gone, and empties both pending lists.
        if (message.Type.Equals("subtitle.clear", StringComparison.OrdinalIgnoreCase))
        {
            lock (syncLock)
            {
                if (currentSubtitle is not null)
                    currentSubtitle = currentSubtitle with { Gone = true };
                pendingSubtitles.Clear();
                pendingLines.Clear();
            }
            BroadcastSseEvent("subtitle.clear", "{}", false);
        }
        else if (message.Type.Equals("subtitle", StringComparison.OrdinalIgnoreCase)
                 && !string.Equals(message.Source, SubtitleBroadcastMessages.SourceAi, StringComparison.OrdinalIgnoreCase)
                 && !message.Skipped)
        {
            // A speaker is prefixed only when both speaker and text are non-blank: speaker "A"
            // with text "Hello" gives "A: Hello"; a speaker with blank text gives the text, or ""
            // when it is null.
            var composedVi = !string.IsNullOrWhiteSpace(message.Speaker) && !string.IsNullOrWhiteSpace(message.Vi)
                ? message.Speaker + ": " + message.Vi : message.Vi ?? "";
            var dto = new SseSubtitleDto(
                message.En ?? "",
                composedVi,
                SseSubtitleDto.BuildMarkedText(composedVi, message.Source),
                message.Seq == 1,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                false,
                message.Box);
            lock (syncLock)
            {
                currentSubtitle = dto;
                // Growing versions of one line replace each other instead of stacking: with last
                // "Xin" and new "Xin chào" the last entry is overwritten, while an unrelated line
                // is appended.
                if (pendingSubtitles.Count > 0)
                {
                    var last = pendingSubtitles[^1];
                    if (string.Equals(last.Translated, composedVi, StringComparison.Ordinal) || composedVi.StartsWith(last.Translated, StringComparison.Ordinal) || last.Translated.StartsWith(composedVi, StringComparison.Ordinal))
                        pendingSubtitles[^1] = dto;
                    else
                        pendingSubtitles.Add(dto);
                }
                else
                {
                    pendingSubtitles.Add(dto);
                }
                // Only the three newest deduplicated subtitles are kept.
                while (pendingSubtitles.Count > 3)
                    pendingSubtitles.RemoveAt(0);

                // Raw wire lines are appended without deduplication and likewise capped at three.
                pendingLines.Add(wire);
                while (pendingLines.Count > 3)
                    pendingLines.RemoveAt(0);
            }

            BroadcastSseEvent("subtitle", JsonSerializer.Serialize(dto, jsonOptions), false);
        }

        // Every message that passed the suppression check goes to SendEventAsync, including
        // AI-sourced and skipped ones, which produce no SSE "subtitle" event.
        return SendEventAsync(wire, ct);
    }

    /// <summary>
    /// The serialized style is cached in cachedTvKey and sent both as a "subtitle.style" SSE event
    /// and through SendEventAsync.
    /// </summary>
    public Task BroadcastOverlayStyle(SubtitleOverlayStyleDto style, CancellationToken ct = default)
    {
        var wire = JsonSerializer.Serialize(style, jsonOptions);
        cachedTvKey = wire;
        BroadcastSseEvent("subtitle.style", wire, false);
        return SendEventAsync(wire, ct);
    }

    /// <summary>
    /// The tracked surface ids are replaced wholesale by those in this snapshot; when no surface
    /// had renderable blocks the active source is cleared, but the bundle is still broadcast.
    /// </summary>
    public Task BroadcastSurfaceSnapshot(ScreenSnapshot snapshot, CancellationToken ct = default)
    {
        var wire = BuildSurfaceSnapshotJson(snapshot, out var surfaceCount, out var surfaceIds);
        lock (syncLock)
        {
            seenClientKeys.Clear();
            if (surfaceCount > 0)
            {
                activeSubtitleSource = wire;
                for (var i = 0; i < surfaceIds.Count; i++)
                    seenClientKeys.Add(surfaceIds[i]);
            }
            else
            {
                activeSubtitleSource = null;
            }
        }
        BroadcastSseEvent("ar:bundle", wire, false);
        return SendEventAsync(wire, ct);
    }

    /// <summary>
    /// Blocks without renderable text are dropped, and a surface left with no blocks is dropped
    /// too, so surfaceCount and surfaceIds cover only surfaces actually written into the JSON.
    /// Geometry is rounded to five decimals and canonical sizes to two.
    /// </summary>
    internal static string BuildSurfaceSnapshotJson(ScreenSnapshot snapshot, out int surfaceCount, out List<string> surfaceIds)
    {
        var rows = new List<object>(snapshot.Surfaces.Count);
        surfaceIds = new List<string>(snapshot.Surfaces.Count);
        for (var i = 0; i < snapshot.Surfaces.Count; i++)
        {
            var s = snapshot.Surfaces[i];
            var blocks = new List<object>(s.Blocks.Count);
            for (var j = 0; j < s.Blocks.Count; j++)
            {
                var b = s.Blocks[j];
                if (!b.HasRenderableText()) continue;

                var tl = b.Backdrop.TopLeft;
                var tr = b.Backdrop.TopRight;
                var br = b.Backdrop.BottomRight;
                var bl = b.Backdrop.BottomLeft;
                var fg = b.Backdrop.Foreground;
                // Each side colour is the average of its top and bottom corners, halved by a right
                // shift that rounds down: channel values 200 and 101 give 150.
                var leftR = (byte)((tl.R + bl.R) >> 1);
                var leftG = (byte)((tl.G + bl.G) >> 1);
                var leftB = (byte)((tl.B + bl.B) >> 1);
                var rightR = (byte)((tr.R + br.R) >> 1);
                var rightG = (byte)((tr.G + br.G) >> 1);
                var rightB = (byte)((tr.B + br.B) >> 1);
                blocks.Add(new
                {
                    x = Math.Round(b.Bounds.X, 5),
                    y = Math.Round(b.Bounds.Y, 5),
                    w = Math.Round(b.Bounds.Width, 5),
                    h = Math.Round(b.Bounds.Height, 5),
                    ex = Math.Round(b.EraseBounds.X, 5),
                    ey = Math.Round(b.EraseBounds.Y, 5),
                    ew = Math.Round(b.EraseBounds.Width, 5),
                    eh = Math.Round(b.EraseBounds.Height, 5),
                    en = b.SourceEn,
                    vi = b.TranslatedVi,
                    k = (int)b.BlockKind,
                    al = (int)b.TextAlign,
                    fh = Math.Round(b.FontHeightNorm, 5),
                    ml = b.MaxLines,
                    bold = b.IsBold,
                    emoji = b.TrailingEmoji,
                    fg = $"rgb({fg.R},{fg.G},{fg.B})",
                    tl = $"rgb({tl.R},{tl.G},{tl.B})",
                    tr = $"rgb({tr.R},{tr.G},{tr.B})",
                    br = $"rgb({br.R},{br.G},{br.B})",
                    bl = $"rgb({bl.R},{bl.G},{bl.B})",
                    left = $"rgb({leftR},{leftG},{leftB})",
                    right = $"rgb({rightR},{rightG},{rightB})",
                });
            }

            if (blocks.Count == 0) continue;

            surfaceIds.Add(s.SurfaceId);
            // Each surface row carries its plane quad flattened to eight numbers in corner order
            // X0, Y0 through X3, Y3.
            rows.Add(new
            {
                id = s.SurfaceId,
                k = (int)s.Kind,
                epoch = s.EpochId,
                cw = Math.Round(s.CanonicalWidth, 2),
                ch = Math.Round(s.CanonicalHeight, 2),
                planeQuad = new[] {
                    Math.Round((double)s.PlaneQuad.X0, 5), Math.Round((double)s.PlaneQuad.Y0, 5),
                    Math.Round((double)s.PlaneQuad.X1, 5), Math.Round((double)s.PlaneQuad.Y1, 5),
                    Math.Round((double)s.PlaneQuad.X2, 5), Math.Round((double)s.PlaneQuad.Y2, 5),
                    Math.Round((double)s.PlaneQuad.X3, 5), Math.Round((double)s.PlaneQuad.Y3, 5),
                },
                swayDx = Math.Round(s.SwayOffsetXNorm, 5), swayDy = Math.Round(s.SwayOffsetYNorm, 5),
                senderHint = s.SenderHint,
                isFullScreenMenu = s.IsFullScreenMenu,
                isOfflineDocument = s.IsOfflineDocument,
                blocks,
            });
        }

        surfaceCount = rows.Count;
        return JsonSerializer.Serialize(new
        {
            type = "ar:bundle",
            epochId = snapshot.EpochId,
            hasFullScreenMenu = snapshot.HasFullScreenMenu,
            surfaces = rows,
        }, jsonOptions);
    }

    /// <summary>
    /// A null or empty id forgets every surface. A known id is removed, and the active source is
    /// cleared only when the last tracked surface goes. The "present_missing" event is sent in
    /// every case, with "" as the id when none was given.
    /// </summary>
    public Task RemoveSurface(string? surfaceId = null, CancellationToken ct = default)
    {
        lock (syncLock)
        {
            if (string.IsNullOrEmpty(surfaceId))
            {
                activeSubtitleSource = null;
                seenClientKeys.Clear();
            }
            else if (seenClientKeys.Remove(surfaceId) && seenClientKeys.Count == 0)
            {
                activeSubtitleSource = null;
            }
        }
        var wire = JsonSerializer.Serialize(new { type = "subtitle.present_missing", subSurfaceId = surfaceId ?? "" }, jsonOptions);
        BroadcastSseEvent("subtitle.present_missing", wire, false);
        return SendEventAsync(wire, ct);
    }

    /// <summary>
    /// currentState is always replaced, but sessions are written to only when the serialized state
    /// differs from the previous one, which is kept in activeSubtitleText.
    /// </summary>
    public Task BroadcastState(SseStateDto state, CancellationToken ct = default)
    {
        var wire = JsonSerializer.Serialize(state, jsonOptions);
        bool stateSame;
        lock (syncLock)
        {
            currentState = state;
            stateSame = string.Equals(activeSubtitleText, wire, StringComparison.Ordinal);
            activeSubtitleText = wire;
        }

        if (!stateSame)
            SendStateToSessions(state, wire);

        return Task.CompletedTask;
    }

    /// <summary>
    /// A state with no TV section, or with ScrollLines at most 1 and ShowPrev off, is returned as
    /// is. Otherwise a copy is made with ScrollLines forced to 1 and ShowPrev off, so ScrollLines 3
    /// becomes 1.
    /// </summary>
    internal static SseStateDto ClampForLegacyTizen(SseStateDto original)
    {
        var tv = original.Tv;
        if (tv is null || (tv.ScrollLines <= 1 && !tv.ShowPrev)) return original;
        return original with
        {
            Tv = tv with { ScrollLines = 1, ShowPrev = false },
        };
    }

    /// <summary>
    /// The normal frame is formatted once; the clamped frame is built at most once, on the first
    /// session that needs it, and reused. Outdated sessions are skipped, and a frame that TryWrite
    /// cannot queue is dropped for that session.
    /// </summary>
    private void SendStateToSessions(SseStateDto state, string wire)
    {
        if (sessions.IsEmpty) return;
        var frame = FormatSseEvent("state", wire);
        string? safeLegacyFrame = null;
        foreach (var s in sessions.Values)
        {
            if (s.IsOutdated) continue;

            if (s.RequiresTizenLegacySafeClamp)
            {
                safeLegacyFrame ??= FormatSseEvent("state", JsonSerializer.Serialize(ClampForLegacyTizen(state), jsonOptions));
                s.Outbound.Writer.TryWrite(safeLegacyFrame);
            }
            else
            {
                s.Outbound.Writer.TryWrite(frame);
            }
        }
    }

    /// <summary>
    /// Unlike a "subtitle.clear" passed to BroadcastSubtitle, this leaves the pending lists intact
    /// and sends only the SSE event, with nothing through SendEventAsync.
    /// </summary>
    public Task ClearSubtitle(CancellationToken ct = default)
    {
        lock (syncLock)
        {
            if (currentSubtitle is not null)
                currentSubtitle = currentSubtitle with { Gone = true };
        }
        BroadcastSseEvent("subtitle.clear", "{}", false);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Clip ids come from an atomic counter. Clips are kept in insertion order, and adding a 49th
    /// evicts the oldest so at most 48 stay. A blank channel falls back to "__single__".
    /// </summary>
    public Task<long> EnqueueAudioClip(byte[] data, string contentType, string text, bool interrupt, string channel = "__single__", CancellationToken ct = default)
    {
        var id = Interlocked.Increment(ref audioIdCounter);
        lock (syncLock)
        {
            audioClips[id] = new StoredAudioClip(id, data, contentType);
            audioClipOrder.Enqueue(id);
            while (audioClipOrder.Count > 48)
            {
                var oldId = audioClipOrder.Dequeue();
                audioClips.Remove(oldId);
            }
        }
        var channelName = string.IsNullOrWhiteSpace(channel) ? "__single__" : channel;
        var dto = new SseAudioEventDto(id, contentType, interrupt, text, channelName);
        BroadcastSseEvent("audio", JsonSerializer.Serialize(dto, jsonOptions), true);
        return Task.FromResult(id);
    }

    /// <summary>
    /// Sends an id-0 "control" audio event only when at least one audio client is counted.
    /// </summary>
    public void StopAudio()
    {
        if (AudioClientCount <= 0) return;
        var dto = new SseAudioEventDto(0L, "control", true, string.Empty, "__single__");
        BroadcastSseEvent("audio", JsonSerializer.Serialize(dto, jsonOptions), true);
    }

    /// <summary>
    /// Skips blank text and the no-client case. The text is passed as the final constructor
    /// argument, the slot EnqueueAudioClip fills with the channel name, while the text argument
    /// stays empty.
    /// </summary>
    public void SendSpeechText(string text)
    {
        if (AudioClientCount <= 0 || string.IsNullOrWhiteSpace(text)) return;
        var dto = new SseAudioEventDto(0L, "control", true, string.Empty, text);
        BroadcastSseEvent("audio", JsonSerializer.Serialize(dto, jsonOptions), true);
    }

    /// <summary>
    /// The sequence number comes from an atomic increment of lastRetryTicks, and the timestamp
    /// defaults to the current Unix time in milliseconds. Only the newest 300 entries are kept.
    /// </summary>
    public SseLogEntryDto AppendLogEntry(string source, string text, bool isError = false, long? timestamp = null)
    {
        var seq = Interlocked.Increment(ref lastRetryTicks);
        var ts = timestamp ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var entry = new SseLogEntryDto(seq, ts, source, text, isError);
        lock (syncLock)
        {
            logEntries.Enqueue(entry);
            while (logEntries.Count > 300)
                logEntries.Dequeue();
        }
        BroadcastSseEvent("log", JsonSerializer.Serialize(entry, jsonOptions), false);
        return entry;
    }

    /// <summary>
    /// Empties the stored entries and tells clients to clear theirs.
    /// </summary>
    public void ClearLog()
    {
        lock (syncLock)
        {
            logEntries.Clear();
        }
        BroadcastSseEvent("log.clear", "{}", false);
    }
}
