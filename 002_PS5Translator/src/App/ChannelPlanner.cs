/*
 * Turns source and target audio formats into a ChannelPlan, and also holds two small helpers: one
 * limits a channel count to mono or stereo, and one builds an endpoint label string.
 */
using PS5Translator.Core.Tts;

namespace App;

public static class ChannelPlanner
{
    public static ChannelPlan PlanChannels(
        int sourceSampleRate,
        int sourceChannels,
        int targetSampleRate,
        int targetChannels)
    {
        // Channel counts of zero or below are treated as one, so every branch below sees at least
        // mono.
        int source = Math.Max(1, sourceChannels);
        int target = Math.Max(1, targetChannels);
        // Resampling is planned only when both rates are known (positive) and differ. The rate
        // kept is the target rate in that case, otherwise the source rate, with a negative value
        // floored to 0. For example, 22050 Hz to 48000 Hz gives needsResample true and rate 48000.
        bool needsResample = sourceSampleRate > 0 && targetSampleRate > 0 && sourceSampleRate != targetSampleRate;
        int rate = (needsResample ? targetSampleRate : Math.Max(sourceSampleRate, 0));
        if (source == target)
        {
            return new ChannelPlan(needsResample, rate, source, target, TtsChannelConversionMode.Mono, (target >= 2) ? 1 : 0);
        }

        if (source == 1 && target == 2)
        {
            return new ChannelPlan(needsResample, rate, source, target, TtsChannelConversionMode.Stereo, 0);
        }

        if (source == 2 && target == 1)
        {
            return new ChannelPlan(needsResample, rate, source, target, TtsChannelConversionMode.LeftOnly, 0);
        }

        // Any other channel pair falls through to RightOnly. For example, 6 source channels and 2
        // target channels gives input channel 1, while a mono source gives 0.
        int rightInputChannel = ((source >= 2) ? 1 : 0);
        return new ChannelPlan(needsResample, rate, source, target, TtsChannelConversionMode.RightOnly, rightInputChannel);
    }

    public static int ClampChannelCount(int requestedChannels)
    {
        return Math.Clamp(requestedChannels, 1, 2);
    }

    public static string FormatEndpointLabel(string endpointId, int groupSize, int stellarNodeWorkers)
    {
        if (string.IsNullOrWhiteSpace(endpointId) || groupSize <= 0)
        {
            return string.Empty;
        }

        // For example, (" ep1 ", 4, 2) yields "ep1:s4:w2", and a worker count of 0 omits the ":w"
        // part.
        string label = $"{endpointId.Trim()}:s{groupSize}";
        if (stellarNodeWorkers > 0)
        {
            label += $":w{stellarNodeWorkers}";
        }

        return label;
    }
}
