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

    public JsonFileStore Session { get; set; }

    public PersistedUiSettings Preferences { get; set; }

    public TranslationMemoryStore ReadOnlyItems { get; set; }

    public PronounResolver Storage { get; set; }

    public Func<GameSessionTracker> GetProfile { get; set; }

    /// <summary>
    /// This is a delegate rather than a string, so the key is fetched on each call instead of being
    /// copied once.
    /// </summary>
    public Func<string> GetApiKey { get; set; }

    public Func<string, GameGlossary> LoadGameGlossary { get; set; }

    public Func<bool> HasApiKey { get; set; }

    public Func<bool> IsRoutingEnabled { get; set; }

    public Action RefreshApiKeys { get; set; }

    public Action<string> SetRoutingHost { get; set; }

    public Action<string, ApiKeysStatusTone> ShowStatus { get; set; }

    /// <summary>The key pool the stored keys are routed into (the live session leases from it).</summary>
    public RetryAwareKeyRotator RoutingConfig { get; set; }
}
