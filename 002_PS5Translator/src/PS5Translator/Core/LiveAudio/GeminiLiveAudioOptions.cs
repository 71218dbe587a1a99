/*
 * Holds mutable settings for a Gemini Live audio session: the model, source and target language,
 * target language code, voice, playback switch, two RMS thresholds, an echo-suppression tail in
 * milliseconds and a subtitle auto-clear delay. Each property simply reads or writes its backing
 * field, with no checks, so callers may store any value, including null.
 */
namespace PS5Translator.Core.LiveAudio;

public sealed class GeminiLiveAudioOptions
{
    public string Model
    {
        get { return _model; }
        set { _model = value; }
    }

    public bool EnableAudioPlayback
    {
        get { return _enableAudioPlayback; }
        set { _enableAudioPlayback = value; }
    }

    public string SourceLanguage
    {
        get { return _sourceLanguage; }
        set { _sourceLanguage = value; }
    }

    public double SilenceGateRms
    {
        get { return _silenceGateRms; }
        set { _silenceGateRms = value; }
    }

    public string TargetLanguage
    {
        get { return _targetLanguage; }
        set { _targetLanguage = value; }
    }

    public string TargetLanguageCode
    {
        get { return _targetLanguageCode; }
        set { _targetLanguageCode = value; }
    }

    public System.TimeSpan SubtitleAutoClearDelay
    {
        get { return _subtitleAutoClearDelay; }
        set { _subtitleAutoClearDelay = value; }
    }

    public double OutputSpeechRmsThreshold
    {
        get { return _outputSpeechRmsThreshold; }
        set { _outputSpeechRmsThreshold = value; }
    }

    public int EchoSuppressTailMs
    {
        get { return _echoSuppressTailMs; }
        set { _echoSuppressTailMs = value; }
    }

    public string VoiceName
    {
        get { return _voiceName; }
        set { _voiceName = value; }
    }

    /// <summary>
    /// WebSocket address of the Gemini Live service; null or blank means the built-in address.
    /// </summary>
    public string? Endpoint
    {
        get { return _endpoint; }
        set { _endpoint = value; }
    }

    /// <summary>
    /// Null by default, so the built-in address applies unless one is set.
    /// </summary>
    private string? _endpoint;

    /// <summary>
    /// The default texts of this and the next four fields come from a lookup table.
    /// </summary>
    private string _model = global::Support.HashHelper.LookupString(5083, 117131, 33, -248380551);

    private string _sourceLanguage = global::Support.HashHelper.LookupString(1597, 48454, 7, -845428703);

    private string _targetLanguage = global::Support.HashHelper.LookupString(3323, 83198, 10, -101924767);

    private string _targetLanguageCode = global::Support.HashHelper.LookupString(1230, 38335, 2, -652728559);

    private string _voiceName = global::Support.HashHelper.LookupString(1208, 38033, 6, -313884327);

    /// <summary>
    /// Audio playback is on by default.
    /// </summary>
    private bool _enableAudioPlayback = true;

    /// <summary>
    /// The default silence gate is an RMS of 0.003, below the 0.01 default for output speech.
    /// </summary>
    private double _silenceGateRms = 0.003;

    private double _outputSpeechRmsThreshold = 0.01;

    /// <summary>
    /// The echo-suppression tail defaults to 280 milliseconds.
    /// </summary>
    private int _echoSuppressTailMs = 280;

    /// <summary>
    /// Subtitles clear after five seconds by default.
    /// </summary>
    private System.TimeSpan _subtitleAutoClearDelay = System.TimeSpan.FromSeconds(5.0);
}
