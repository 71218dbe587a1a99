namespace App.Providers;

/// <summary>
/// Provider ids used by the chat-completion factories, the key ledger and the provider
/// preference setting. Ids are compared case-insensitively.
/// </summary>
public static class TranslationProviderNames
{
    public const string Groq = "groq";
    public const string OpenAI = "openai";
    public const string CustomOpenAiCompatible = "custom";
    public const string LocalOpenAiCompatible = "ollama";
}
