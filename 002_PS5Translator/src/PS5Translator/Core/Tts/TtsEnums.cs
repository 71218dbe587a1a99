/*
 * TTS enums for channel conversion, engine kind, voice gender and quality badge; the zero defaults
 * are Mono, Local, Unknown and None.
 */
namespace PS5Translator.Core.Tts;

public enum TtsChannelConversionMode
{
    Mono = 0,
    Stereo = 1,
    LeftOnly = 2,
    RightOnly = 3,
}

public enum TtsEngineKind
{
    Local = 0,
    Cloud = 1,
    Turbo = 2,
    Piper = 3,
    Coqui = 4,
    Custom = 5,
}

public enum VoiceGender
{
    Unknown = 0,
    Female = 1,
    Male = 2,
}

public enum VoiceQualityBadge
{
    None = 0,
    Basic = 1,
    Good = 2,
    Great = 3,
    Premium = 4,
}
