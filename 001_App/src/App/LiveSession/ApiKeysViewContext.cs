using System;
using System.Net.Http;
using System.Windows.Threading;
using App.Composition;
using DictionaryCatalog;
using PronounGuides;
using App;
using PS5Translator.Core.Translation;
using PS5Translator.Windows.Modules.ApiKeysAndRouting;
using PS5Translator.Windows.Services;
using PS5Translator.Windows.Views;

namespace App.LiveSession;

/// <summary>
/// Dependencies for the API key and routing views. Every member is settable; the
/// binder fills them, and one it leaves unset is null at its first use.
/// </summary>
public sealed class ApiKeysViewContext {
    public Dispatcher UiDispatcher { get; set; }

    public HttpClient Http { get; set; }

    public JsonFileStore SettingsStore { get; set; }

    public PersistedUiSettings Preferences { get; set; }

    public TranslationMemoryStore TranslationMemory { get; set; }

    public PronounResolver PronounResolver { get; set; }

    public Func<GameSessionTracker> GetGameIdentifier { get; set; }

    /// <summary>
    /// This is a delegate rather than a string, so the key is fetched on each call instead of being
    /// copied once.
    /// </summary>
    public Func<string> GetApiKey { get; set; }

    public Func<string, GameGlossary> LoadGameGlossary { get; set; }

    public Func<bool> IsWindowLoaded { get; set; }

    public Func<bool> IsLoadingUiSettings { get; set; }

    public Action SaveUiSettings { get; set; }

    public Action<string> SetRoutingHost { get; set; }

    public Action<string, ApiKeysStatusTone> ShowStatus { get; set; }

    /// <summary>The key pool the stored keys are routed into (the live session leases from it).</summary>
    public RetryAwareKeyRotator KeyPool { get; set; }
}
