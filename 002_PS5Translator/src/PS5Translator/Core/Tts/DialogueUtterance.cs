namespace PS5Translator.Core.Tts;

/// <summary>One line of dialogue.</summary>
public sealed record DialogueUtterance(string Speaker, string SpeechText);
