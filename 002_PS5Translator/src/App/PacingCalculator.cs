/*
 * Stateless pacing rules for speech output. They decide when pending input counts as long or
 * stale, how much padding to add between utterances, which window size and sample rate to pick,
 * whether an engine supports a quality tier, and how fast to speak and show subtitles. The
 * speaking and subtitle rates follow the same pipeline: clamp the base speed, raise it by a burst
 * percentage when recent passive utterances are present, multiply by a text-length factor, then
 * clamp to a final range. The two differ only in their constants, in the voice factor and in the
 * final bounds.
 */
using PS5Translator.Core.Modules.Tts;
using PS5Translator.Core.Tts;

namespace App;

public static class PacingCalculator
{
    public static bool IsLongInput(int flushUtterances)
    {
        return flushUtterances > 6;
    }

    /// <summary>
    /// Both staleness checks use a strict threshold of more than 12 seconds. This one needs at
    /// least two pending items, measured from the last enqueue. IsStaleForAny needs one pending
    /// line, measured from the last flush.
    /// </summary>
    public static bool IsStaleForMultiple(
        DateTimeOffset lastEnqueueAtUtc,
        DateTimeOffset nowUtc,
        int pendingCount)
    {
        if (pendingCount > 1 && (nowUtc - lastEnqueueAtUtc).TotalSeconds > 12.0)
        {
            return true;
        }

        return false;
    }

    public static bool IsStaleForAny(
        DateTimeOffset lastFlushAtUtc,
        DateTimeOffset nowUtc,
        int pendingLines)
    {
        if (pendingLines > 0 && (nowUtc - lastFlushAtUtc).TotalSeconds > 12.0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Padding is one unit per gap between utterances, plus the platform chunk count. When there
    /// are no chunks, one extra unit is added only when succeeded TTS calls outnumber completed
    /// segments and at least one segment has completed. For example, 3 utterances, 0 chunks, 5
    /// succeeded and 4 completed gives 2 + 1 = 3.
    /// </summary>
    public static int ComputePaddingSamples(
        int utteranceCount,
        int platformChunkCount,
        long ttsSucceeded = 0L,
        long segmentsCompleted = 0L)
    {
        int gaps = Math.Max(0, utteranceCount - 1);
        int chunkPadding;
        if (platformChunkCount <= 0)
        {
            if (ttsSucceeded <= segmentsCompleted || segmentsCompleted <= 0)
            {
                chunkPadding = 0;
            }
            else
            {
                chunkPadding = 1;
            }
        }
        else
        {
            chunkPadding = platformChunkCount;
        }

        return gaps + chunkPadding;
    }

    public static int PickWindowSize(int utteranceCount)
    {
        if (utteranceCount <= 0)
        {
            return 6;
        }

        return 4;
    }

    /// <summary>
    /// Only the pairing of the Cloud engine with the High tier is rejected. Every other combination
    /// is accepted.
    /// </summary>
    public static bool SupportsQualityTier(TtsEngineKind engineKind, VieNeuQualityTier qualityTier)
    {
        if (engineKind == TtsEngineKind.Cloud && qualityTier == VieNeuQualityTier.High)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The base speed is 88% of autoSpeed, kept within 0.68 to 1.55. Pace indexes 1 and 2 raise it
    /// by 14% or 22%, any index above 2 by 6%, and an index of 0 or below returns the base
    /// unchanged.
    /// </summary>
    public static double ComputeTierSpeed(
        int paceIndex,
        double autoSpeed,
        double maxSpeed = 1.4)
    {
        double baseSpeed = Math.Clamp(autoSpeed * 0.88, 0.68, 1.55);
        double tierSpeed;
        switch (paceIndex)
        {
            case 2:
                tierSpeed = baseSpeed * 1.22;
                break;
            case 1:
                tierSpeed = baseSpeed * 1.14;
                break;
            default:
                tierSpeed = baseSpeed * 1.06;
                if (paceIndex <= 0)
                {
                    return baseSpeed;
                }

                break;
        }

        // The ceiling is maxSpeed bounded to at least max(1.22, base) and at most 1.65, so a tier
        // never drops below base. For example, with autoSpeed 1.0 the base is 0.88, pace 2 gives
        // 1.0736, the ceiling is 1.4 and the result is 1.0736.
        double upperBound = Math.Clamp(maxSpeed, Math.Max(1.22, baseSpeed), 1.65);
        return Math.Clamp(tierSpeed, baseSpeed, upperBound);
    }

    public static double ComputeSpeakingRate(
        string replySourceText,
        double speed,
        bool reaction,
        bool passiveBurstMode,
        int queueDepth,
        bool adaptiveBurstSpeed,
        int recentPassiveUtteranceCount,
        string? voiceIdOrPreset = null,
        double hardMax = 1.68)
    {
        double voiceFactor = VoiceNameFormatter.GetTurboSpeedFactor(voiceIdOrPreset);
        double rate = Math.Clamp(speed, 0.75, 1.8) * voiceFactor;
        // Passive bursts apply only to non-reaction speech. In burst mode the percentage is the
        // larger of queueDepth and 14, 22 or 28 (for 1, 2 or 3+ recent utterances), capped at 50%.
        // For example, 2 recent utterances with queueDepth 10 give 22%, which multiplies the rate
        // by 1.22.
        if (!reaction && recentPassiveUtteranceCount > 0)
        {
            int burstPercent = ((recentPassiveUtteranceCount >= 3) ? 28 : ((recentPassiveUtteranceCount >= 2) ? 22 : 14));
            int percent = (passiveBurstMode ? Math.Max(queueDepth, burstPercent) : queueDepth);
            if (percent > 0)
            {
                rate *= 1.0 + (double)Math.Clamp(percent, 0, 50) / 100.0;
            }
        }

        // Longer source text speaks faster. At 130 characters the factor is 1.2, so the 1.22 rate
        // from the burst step becomes 1.464, below the default cap of 1.68.
        if (adaptiveBurstSpeed && !string.IsNullOrWhiteSpace(replySourceText))
        {
            int length = replySourceText.Length;
            double lengthFactor;
            if (length >= 70)
            {
                if (length >= 180)
                {
                    lengthFactor = 1.28;
                }
                else if (length >= 120)
                {
                    lengthFactor = 1.2;
                }
                else
                {
                    lengthFactor = 1.12;
                }
            }
            else if (length >= 45)
            {
                lengthFactor = 1.06;
            }
            else
            {
                lengthFactor = 1.0;
            }

            rate *= lengthFactor;
        }

        // The caller's hardMax is itself limited to 1.25–1.8 before it caps the rate. The lower
        // bound of 0.68 sits below the 0.75 input floor, so it matters only for a voice factor
        // below 1.
        double maxRate = Math.Clamp(hardMax, 1.25, 1.8);
        return Math.Clamp(rate, 0.68, maxRate);
    }

    /// <summary>
    /// 24000 Hz is chosen only when both flags are true. Any other combination keeps 48000 Hz.
    /// </summary>
    public static int PickSampleRate(bool deepStillGeneratingSpeculativeStack, bool riseSepLine = true)
    {
        if (!(deepStillGeneratingSpeculativeStack && riseSepLine))
        {
            return 48000;
        }

        return 24000;
    }

    /// <summary>
    /// This mirrors ComputeSpeakingRate with larger burst steps (18/26/30) and a 1.3 top length
    /// factor. It applies no voice factor, and its final range of 0.75–2.05 lets subtitles run
    /// faster than speech.
    /// </summary>
    public static double ComputeSubtitleRate(
        string replySourceText,
        double speed,
        bool reaction,
        bool passiveBurstMode,
        int queueDepth,
        bool adaptiveBurstSpeed,
        int recentPassiveUtteranceCount)
    {
        double rate = Math.Clamp(speed, 0.75, 1.8);
        if (!reaction && recentPassiveUtteranceCount > 0)
        {
            int burstPercent = ((recentPassiveUtteranceCount >= 3) ? 30 : ((recentPassiveUtteranceCount >= 2) ? 26 : 18));
            int percent = (passiveBurstMode ? Math.Max(queueDepth, burstPercent) : queueDepth);
            if (percent > 0)
            {
                rate *= 1.0 + (double)Math.Clamp(percent, 0, 50) / 100.0;
            }
        }

        if (adaptiveBurstSpeed)
        {
            int length = replySourceText.Length;
            double lengthFactor;
            if (length >= 70)
            {
                if (length >= 180)
                {
                    lengthFactor = 1.3;
                }
                else if (length >= 120)
                {
                    lengthFactor = 1.2;
                }
                else
                {
                    lengthFactor = 1.12;
                }
            }
            else if (length >= 45)
            {
                lengthFactor = 1.06;
            }
            else
            {
                lengthFactor = 1.0;
            }

            rate *= lengthFactor;
        }

        return Math.Clamp(rate, 0.75, 2.05);
    }
}
