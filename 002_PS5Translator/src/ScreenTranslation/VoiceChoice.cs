/*
 * Immutable pairing of a voice id with an enabled flag, set once by the constructor and read
 * through getter-only properties.
 */
namespace ScreenTranslation;

public sealed class VoiceChoice
{
    private readonly string _voiceId;

    private readonly bool _isEnabled;

    public string VoiceId => _voiceId;

    public bool IsEnabled => _isEnabled;

    public VoiceChoice(string voiceId, bool isEnabled)
    {
        _voiceId = voiceId;
        _isEnabled = isEnabled;
    }
}
