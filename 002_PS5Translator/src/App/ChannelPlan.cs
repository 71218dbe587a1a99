/*
 * Immutable result of ChannelPlanner.PlanChannels, carrying the resample decision, the sample rate
 * to produce, the source and target channel counts, the channel conversion mode and which input
 * channel feeds the right output. Every field is set once in the constructor and exposed
 * read-only.
 */
using PS5Translator.Core.Tts;

namespace App;

public readonly struct ChannelPlan
{
    private readonly bool needsResample;
    private readonly int targetSampleRate;
    private readonly int sourceChannels;
    private readonly int targetChannels;
    private readonly TtsChannelConversionMode conversionMode;
    private readonly int rightInputChannel;

    public ChannelPlan(
        bool needsResample,
        int targetSampleRate,
        int sourceChannels,
        int targetChannels,
        TtsChannelConversionMode conversionMode,
        int rightInputChannel)
    {
        this.needsResample = needsResample;
        this.targetSampleRate = targetSampleRate;
        this.sourceChannels = sourceChannels;
        this.targetChannels = targetChannels;
        this.conversionMode = conversionMode;
        this.rightInputChannel = rightInputChannel;
    }

    public bool NeedsResample => needsResample;
    public int TargetSampleRate => targetSampleRate;
    public int SourceChannels => sourceChannels;
    public int TargetChannels => targetChannels;
    public TtsChannelConversionMode ConversionMode => conversionMode;
    /// <summary>
    /// RightInputChannel is an index into the source channels. The planner sets it to 1 only when
    /// the source has at least two channels, and to 0 otherwise.
    /// </summary>
    public int RightInputChannel => rightInputChannel;
}
