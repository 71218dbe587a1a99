using System;
using System.Net.Http;
using System.Windows.Threading;
using App.Localization;
using App.Services;
using PS5Translator.Core.Translation;
using PS5Translator.Windows.Modules.ApiKeysAndRouting;
using PS5Translator.Windows.Views;

namespace App.LiveSession;

/// <summary>
/// Dependencies for the API key and routing views. All members are required and init-only, so each
/// must be supplied up front and none can be swapped later.
/// </summary>
public sealed class ApiKeysViewContext {
    public required Dispatcher UiDispatcher { get; init; }

    public required HttpClient Http { get; init; }

    public required DialogOwner Session { get; init; }

    public required PreferenceStore Preferences { get; init; }

    public required SingleItemList ReadOnlyItems { get; init; }

    public required Localizer Storage { get; init; }

    public required Func<ProfileService> GetProfile { get; init; }

    /// <summary>
    /// This is a delegate rather than a string, so the key is fetched on each call instead of being
    /// copied once.
    /// </summary>
    public required Func<string> GetApiKey { get; init; }

    public required Func<string, GameGlossary> LoadGameGlossary { get; init; }

    public required Func<bool> HasApiKey { get; init; }

    public required Func<bool> IsRoutingEnabled { get; init; }

    public required Action RefreshApiKeys { get; init; }

    public required Action<string> SetRoutingHost { get; init; }

    public required Action<string, ApiKeysStatusTone> ShowStatus { get; init; }
}
