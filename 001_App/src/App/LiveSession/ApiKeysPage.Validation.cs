using System.Threading.Tasks;
using PS5Translator.Core.Translation;

namespace App.LiveSession;

public sealed partial class ApiKeysPage
{
    /// <summary>Checks one key of a provider before it is added to the list.</summary>
    private Task<ApiKeyValidationResult> ValidateKeyAsync(string providerId, string key)
        => _keyTools.ValidateKeyAsync(providerId, key);

    /// <summary>Caches the first Gemini key for readers off the UI thread.</summary>
    private void RefreshCachedPrimaryKey()
        => _cachedPrimaryGeminiKey = FirstGeminiRawKey;
}
