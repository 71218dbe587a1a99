/*
 * Holds three in-memory key lists, one per provider id, that back the page's list controls and are
 * stored as separator-joined text in the settings store. Keys come in through typed input, Enter,
 * a multi-key paste or an action button. SaveKeyAsync removes duplicates, validates the new keys
 * concurrently through ApiKeyTools, and only then appends and persists the valid ones.
 * PublishKeyCountAsync writes the list, renumbers the labels and raises ApiKeyCountChanged.
 * InitializeAsync loads keys and control values, starts routing and captures the baseline snapshot
 * that UpdateDirtyIndicator compares against until ApplyAllSettingsAsync captures a new one. Until
 * then, _isLoading and a null baseline keep the refresh and dirty checks inert.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using App.Composition;
using Messaging;
using PS5Translator.Core.Translation;
using PS5Translator.Windows.Modules.ApiKeysAndRouting;

namespace App.LiveSession;

/// <summary>
/// API 金鑰頁面：維護三組供應商的金鑰清單（新增、貼上、驗證、刪除與儲存），
/// 以及模型、區域、路由、代理與策略設定的載入、套用與未儲存變更提示。
/// </summary>
public sealed partial class ApiKeysPage
{
    /// <summary>
    /// Provider ids are resolved once at type load. The Get* selectors compare them with ordinal
    /// ==, and any id that matches neither the primary nor the tertiary id, null included, falls
    /// through to the Gemini list and controls.
    /// </summary>
    private static readonly string PrimaryProviderId = EmbeddedResourceStore.Lookup(225, 7487, 4, -475697351);
    private static readonly string GeminiProviderId = EmbeddedResourceStore.Lookup(226, 7491, 6, -1738251919);
    private static readonly string TertiaryProviderId = EmbeddedResourceStore.Lookup(2780, 88458, 8, -1513656837);
    /// <summary>
    /// Joins keys when a list is written to the settings store and when valid or rejected keys are
    /// turned back into a single text.
    /// </summary>
    private static readonly string KeySeparator = EmbeddedResourceStore.Lookup(60, 1999, 1, -684900851);
    private static readonly string CountSuffix = EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297);
    /// <summary>
    /// Returned when the sidecar combo has no usable tag, and used as the target when
    /// SelectProviderItem gets a blank id.
    /// </summary>
    private static readonly string DefaultSidecarProvider = EmbeddedResourceStore.Lookup(204, 6510, 4, -909497593);

    /// <summary>
    /// Setting names read by LoadSettingsAsync and written by ApplyAllSettingsAsync. The three
    /// key-list entries are what each list is rebuilt from at startup.
    /// </summary>
    private static readonly string GeminiKeysSetting = EmbeddedResourceStore.Lookup(2801, 88807, 14, -444470737);
    private static readonly string PrimaryKeysSetting = EmbeddedResourceStore.Lookup(2802, 88821, 12, -1616626309);
    private static readonly string TertiaryKeysSetting = EmbeddedResourceStore.Lookup(2803, 88833, 16, -685064449);
    private static readonly string ModelSetting = EmbeddedResourceStore.Lookup(2804, 88849, 16, -1900537073);
    private static readonly string RegionSetting = EmbeddedResourceStore.Lookup(2805, 88865, 20, -1025222815);
    private static readonly string RouteSetting = EmbeddedResourceStore.Lookup(2806, 88885, 14, -623525271);
    private static readonly string TertiaryOptionSetting = EmbeddedResourceStore.Lookup(2807, 88899, 18, -409024783);
    private static readonly string ProxyUrlSetting = EmbeddedResourceStore.Lookup(2808, 88917, 13, -923649601);
    private static readonly string ProxyPortSetting = EmbeddedResourceStore.Lookup(2809, 88930, 15, -393992395);
    private static readonly string StrategySetting = EmbeddedResourceStore.Lookup(2810, 88945, 19, -845989327);

    /// <summary>
    /// These are resource keys, not brushes. SetResourceReference binds them as dynamic references,
    /// so a brush replaced in resources later is picked up without running the status code again.
    /// </summary>
    private static readonly string SuccessBrushKey = EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291);
    private static readonly string WarningBrushKey = EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057);
    private static readonly string ErrorBrushKey = EmbeddedResourceStore.Lookup(38, 1115, 11, -1509443303);
    private static readonly string NeutralBrushKey = EmbeddedResourceStore.Lookup(70, 2028, 16, -1491788199);
    private static readonly string EmptyListBrushKey = EmbeddedResourceStore.Lookup(14, 482, 11, -1430735729);
    private static readonly string MultiKeyBrushKey = EmbeddedResourceStore.Lookup(267, 8647, 15, -1681169539);

    /// <summary>
    /// Collaborators are injected once. Members of _controls may each be null, and the code below
    /// checks each control before it uses it.
    /// </summary>
    private readonly EventBus _eventBus;
    private readonly ApiKeyTools _keyTools;
    private readonly ApiKeysViewContext _context;
    private readonly ProviderSettingsControls _controls;

    /// <summary>
    /// One list per provider, bound as ItemsSource in the constructor, so Add, Remove and Clear
    /// show at once. Each item carries its own 1-based Index, which UpdateListStatus rewrites.
    /// </summary>
    private readonly ObservableCollection<ApiKeyItemVm> _geminiKeys = new();
    private readonly ObservableCollection<ApiKeyItemVm> _primaryKeys = new();
    private readonly ObservableCollection<ApiKeyItemVm> _tertiaryKeys = new();
    /// <summary>
    /// Holds the provider ids whose validation is running. This set compares case-insensitively,
    /// while provider lookups elsewhere use ordinal ==.
    /// </summary>
    private readonly HashSet<string> _aiPreferencesValidationInFlight = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set on the UI thread by RefreshCachedPrimaryKey after each load, provider change, publish
    /// and apply. It is volatile so that a reader on another thread sees the latest reference.
    /// </summary>
    private volatile string _cachedPrimaryGeminiKey;
    /// <summary>
    /// Starts true, so provider-change and refresh handlers that fire before or during
    /// InitializeAsync return early.
    /// </summary>
    private bool _isLoading = true;
    private bool _isAiSettingsDirty;
    /// <summary>
    /// Holds the control values at the last load or apply. It stays null until LoadSettingsAsync
    /// finishes, and a null baseline keeps UpdateDirtyIndicator reporting clean.
    /// </summary>
    private ApiKeysSnapshot _baseline;

    public ApiKeysPage(
        EventBus eventBus,
        ApiKeyTools keyTools,
        ApiKeysViewContext context,
        ProviderSettingsControls controls)
    {
        _eventBus = eventBus;
        _keyTools = keyTools;
        _context = context;
        _controls = controls;

        // Binding is skipped for any list control that is absent. The collections still hold and
        // persist their keys.
        if (_controls.SecondaryKeyListItems != null)
            _controls.SecondaryKeyListItems.ItemsSource = _geminiKeys;
        if (_controls.KeyListItems != null)
            _controls.KeyListItems.ItemsSource = _primaryKeys;
        if (_controls.TertiaryKeyListItems != null)
            _controls.TertiaryKeyListItems.ItemsSource = _tertiaryKeys;
        // A stored key list change is routed into the key pool at once, so a new key is used
        // without a restart.
        _eventBus.Publish<ApiKeyCountChanged>(_ => LaunchRouting());
    }

    /// <summary>
    /// Reads the cached field rather than the collection, so it can be read without touching the
    /// ObservableCollection.
    /// </summary>
    public string CachedPrimaryGeminiKey => _cachedPrimaryGeminiKey;

    public bool IsAiSettingsDirty => _isAiSettingsDirty;

    /// <summary>
    /// Only the primary and Gemini lists count here; tertiary keys alone leave this false.
    /// </summary>
    public bool HasAnyCloudApiKey => _primaryKeys.Count > 0 || _geminiKeys.Count > 0;

    /// <summary>
    /// 回傳清單第一個 Gemini 金鑰原始值。
    /// </summary>
    public string FirstGeminiRawKey => _geminiKeys.FirstOrDefault()?.RawKey;

    /// <summary>
    /// Returns the live collection, so a caller that adds or removes items changes what the page
    /// shows and what is persisted next.
    /// </summary>
    public ObservableCollection<ApiKeyItemVm> GetKeysForProvider(string providerId)
    {
        if (providerId == PrimaryProviderId)
            return _primaryKeys;
        if (providerId == TertiaryProviderId)
            return _tertiaryKeys;
        return _geminiKeys;
    }

    public int CountKeys(string providerId)
        => GetKeysForProvider(providerId).Count;

    /// <summary>
    /// SelectedIndex is read on the calling thread and captured, so the background task never
    /// touches the combo; a missing combo routes with index 0. The task is not awaited, so callers
    /// return before routing runs and never see its outcome.
    /// </summary>
    public void LaunchRouting()
    {
        var selectedIndex = _controls.ProviderRoutingCombo?.SelectedIndex ?? 0;
        _ = Task.Run(() => _keyTools.StartRoutingAsync(_context.Http, _context.KeyPool, selectedIndex));
    }

    public void HandleProviderChanged()
    {
        // Provider changes are ignored while this page or the UI settings are loading, or before
        // the window is loaded.
        if (_context.IsLoadingUiSettings() || _isLoading || !_context.IsWindowLoaded())
            return;

        // Order matters here: UI settings are saved first, then the cached key is refreshed,
        // routing restarts with the new index, and the dirty flag is recomputed against the
        // baseline.
        _context.SaveUiSettings();

        // This is the Content of the selected ComboBoxItem. It is null when nothing is selected or
        // the item is not a ComboBoxItem, and string.Concat then treats the null as empty in the
        // status text.
        var selectedProvider =
            (_controls.ProviderRoutingCombo?.SelectedItem as ComboBoxItem)?.Content?.ToString();

        RefreshCachedPrimaryKey();
        LaunchRouting();
        UpdateDirtyIndicator();

        _context.ShowStatus(
            string.Concat(EmbeddedResourceStore.Lookup(2781, 88466, 37, -559270795), selectedProvider),
            ApiKeysStatusTone.Info);
    }

    // ==========================================================================
    // 載入與儲存狀態
    // ==========================================================================

    public async Task InitializeAsync()
    {
        // The flag is set again in case the method is rerun. The finally clears it even if a store
        // read throws, so later handlers are not blocked for good.
        _isLoading = true;
        try
        {
            await LoadSettingsAsync();
        }
        finally
        {
            _isLoading = false;
        }
    }

    private async Task LoadSettingsAsync()
    {
        // Key lists load first and fully replace whatever the collections hold.
        var geminiText = await _context.SettingsStore.GetAsync(GeminiKeysSetting, CancellationToken.None);
        ReplaceKeys(GeminiProviderId, ApiKeyTools.SplitKeys(geminiText));

        var primaryText = await _context.SettingsStore.GetAsync(PrimaryKeysSetting, CancellationToken.None);
        ReplaceKeys(PrimaryProviderId, ApiKeyTools.SplitKeys(primaryText));

        var tertiaryText = await _context.SettingsStore.GetAsync(TertiaryKeysSetting, CancellationToken.None);
        ReplaceKeys(TertiaryProviderId, ApiKeyTools.SplitKeys(tertiaryText));

        // Each text setting is applied only when it is not blank. An absent or blank stored value
        // leaves the control's current text in place.
        var model = await _context.SettingsStore.GetAsync(ModelSetting, CancellationToken.None);
        if (!string.IsNullOrWhiteSpace(model) && _controls.ModelComboBox != null)
            _controls.ModelComboBox.Text = model;

        var region = await _context.SettingsStore.GetAsync(RegionSetting, CancellationToken.None);
        if (!string.IsNullOrWhiteSpace(region) && _controls.RegionComboBox != null)
            _controls.RegionComboBox.Text = region;

        var route = await _context.SettingsStore.GetAsync(RouteSetting, CancellationToken.None);
        if (ApiKeyTools.IsValidRoute(route) && _controls.RouteComboBox != null)
            _controls.RouteComboBox.Text = route;

        var tertiaryOption = await _context.SettingsStore.GetAsync(TertiaryOptionSetting, CancellationToken.None);
        if (!string.IsNullOrWhiteSpace(tertiaryOption) && _controls.TertiaryComboBox != null)
            _controls.TertiaryComboBox.Text = tertiaryOption;

        var proxyUrl = await _context.SettingsStore.GetAsync(ProxyUrlSetting, CancellationToken.None);
        if (!string.IsNullOrWhiteSpace(proxyUrl) && _controls.ProxyUrlBox != null)
            _controls.ProxyUrlBox.Text = proxyUrl;

        var proxyPort = await _context.SettingsStore.GetAsync(ProxyPortSetting, CancellationToken.None);
        if (!string.IsNullOrWhiteSpace(proxyPort) && _controls.ProxyPortBox != null)
            _controls.ProxyPortBox.Text = proxyPort;

        // The stored strategy is an index. It applies only if it parses and lies in
        // 0..Items.Count-1. With three items, "2" selects the third item, while "3", "-1" or "x"
        // leave the current selection unchanged.
        var strategyText = await _context.SettingsStore.GetAsync(StrategySetting, CancellationToken.None);
        if (_controls.ProviderRoutingCombo != null && int.TryParse(strategyText, out var strategyIndex) && strategyIndex >= 0)
        {
            if (strategyIndex < _controls.ProviderRoutingCombo.Items.Count)
                _controls.ProviderRoutingCombo.SelectedIndex = strategyIndex;
        }

        // Runs after every control is set, so routing uses the loaded strategy index.
        RefreshCachedPrimaryKey();
        LaunchRouting();
        UpdateCountLabels();
        // The baseline is captured last, from the controls as just loaded, so loaded values never
        // count as unsaved changes.
        _baseline = CaptureSnapshot();
        _isAiSettingsDirty = false;

        if (_controls.FooterHintText != null)
            _controls.FooterHintText.Visibility = Visibility.Collapsed;
    }

    private ApiKeysSnapshot CaptureSnapshot()
    {
        // A missing text control gives an empty string and a missing routing combo gives 0. Every
        // text is trimmed, so " abc " and "abc" produce equal captured values.
        return new ApiKeysSnapshot(
            _controls.ProviderRoutingCombo?.SelectedIndex ?? 0,
            (_controls.ModelComboBox?.Text ?? string.Empty).Trim(),
            (_controls.RegionComboBox?.Text ?? string.Empty).Trim(),
            (_controls.RouteComboBox?.Text ?? string.Empty).Trim(),
            (_controls.TertiaryComboBox?.Text ?? string.Empty).Trim(),
            (_controls.ProxyUrlBox?.Text ?? string.Empty).Trim(),
            (_controls.ProxyPortBox?.Text ?? string.Empty).Trim());
    }

    public void UpdateDirtyIndicator()
    {
        var isDirty = _baseline != null && !CaptureSnapshot().IsSameAs(_baseline);
        _isAiSettingsDirty = isDirty;
        if (_controls.FooterHintText != null)
            _controls.FooterHintText.Visibility = isDirty ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Does nothing while loading or before the window is loaded, when the lists and the baseline
    /// are not ready.
    /// </summary>
    public void RefreshIfReady()
    {
        if (_isLoading || !_context.IsWindowLoaded())
            return;

        UpdateDirtyIndicator();
        UpdateCountLabels();
    }

    public void UpdateCountLabels()
    {
        // Each call also renumbers its list through UpdateListStatus.
        UpdateListStatus(_primaryKeys, _controls.KeyListBorder, _controls.StatusIndicator, _controls.StatusText);
        UpdateListStatus(_geminiKeys, _controls.SecondaryKeyListBorder, _controls.SecondaryStatusIndicator, _controls.SecondaryStatusText);
        UpdateListStatus(_tertiaryKeys, _controls.TertiaryKeyListBorder, _controls.TertiaryStatusIndicator, _controls.TertiaryStatusText);

        // The primary radio shows the primary count, the fallback radio the Gemini count and the
        // disabled radio the tertiary count, each followed by CountSuffix.
        if (_controls.RoutePrimaryRadio != null)
            _controls.RoutePrimaryRadio.Content =
                $"{EmbeddedResourceStore.Lookup(2783, 88518, 6, -824716929)}{_primaryKeys.Count}{CountSuffix}";

        if (_controls.RouteFallbackRadio != null)
            _controls.RouteFallbackRadio.Content =
                $"{EmbeddedResourceStore.Lookup(2782, 88503, 15, -345012359)}{_geminiKeys.Count}{CountSuffix}";

        if (_controls.RouteDisabledRadio != null)
            _controls.RouteDisabledRadio.Content =
                $"{EmbeddedResourceStore.Lookup(2784, 88524, 10, -468833693)}{_tertiaryKeys.Count}{CountSuffix}";
    }

    private static void UpdateListStatus(
        ObservableCollection<ApiKeyItemVm> items,
        Border listBorder,
        Ellipse indicator,
        TextBlock statusText)
    {
        // If any of the three controls is missing, the list is not renumbered either, because this
        // return comes before the loop.
        if (listBorder == null || indicator == null || statusText == null)
            return;

        // Renumbering keeps Index contiguous after removals. Deleting item 2 of 3 leaves Index
        // values 1 and 2.
        for (var i = 0; i < items.Count; i++)
            items[i].Index = i + 1;

        listBorder.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // There are three states: an empty list collapses the border and uses the empty brush, one
        // key uses the success brush, and two or more put the count in front of the text and use
        // the multi-key brush.
        if (items.Count == 0)
        {
            statusText.Text = EmbeddedResourceStore.Lookup(2787, 88572, 15, -1343212171);
            indicator.SetResourceReference(Shape.FillProperty, EmptyListBrushKey);
            return;
        }

        if (items.Count == 1)
        {
            statusText.Text = EmbeddedResourceStore.Lookup(2785, 88534, 7, -1694586635);
            indicator.SetResourceReference(Shape.FillProperty, SuccessBrushKey);
            return;
        }

        statusText.Text = $"{items.Count}{EmbeddedResourceStore.Lookup(2786, 88541, 31, -834519785)}";
        indicator.SetResourceReference(Shape.FillProperty, MultiKeyBrushKey);
    }

    private TextBox GetKeyInputBox(string providerId)
    {
        if (providerId == PrimaryProviderId)
            return _controls.KeyInputBox;
        if (providerId == TertiaryProviderId)
            return _controls.TertiaryKeyInputBox;
        return _controls.SecondaryKeyInputBox;
    }

    private Button GetAddButton(string providerId)
    {
        if (providerId == PrimaryProviderId)
            return _controls.AddKeyButton;
        if (providerId == TertiaryProviderId)
            return _controls.TertiaryAddKeyButton;
        return _controls.SecondaryAddKeyButton;
    }

    private TextBlock GetStatusText(string providerId)
    {
        if (providerId == PrimaryProviderId)
            return _controls.KeyCountText;
        if (providerId == TertiaryProviderId)
            return _controls.TertiaryLabelText;
        // The Gemini status line is FooterText.
        return _controls.FooterText;
    }

    private void SetProviderStatus(string providerId, string message, ApiKeysStatusTone tone)
    {
        var statusText = GetStatusText(providerId);
        if (statusText == null)
            return;

        // A null or blank message clears and hides the line; DeleteKeyCoreAsync passes null to do
        // this.
        if (string.IsNullOrWhiteSpace(message))
        {
            statusText.Text = string.Empty;
            statusText.Visibility = Visibility.Collapsed;
            return;
        }

        statusText.Text = message;
        statusText.Visibility = Visibility.Visible;

        // Info, and any other unlisted tone, falls to the neutral brush.
        var brushKey = tone switch
        {
            ApiKeysStatusTone.Success => SuccessBrushKey,
            ApiKeysStatusTone.Warning => WarningBrushKey,
            ApiKeysStatusTone.Error => ErrorBrushKey,
            _ => NeutralBrushKey
        };
        statusText.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
    }

    /// <summary>
    /// Clears first, so the given keys fully replace the list. Blanks are dropped, values trimmed
    /// and duplicates removed case-sensitively, keeping the first. For example, ["a", " a", "",
    /// "b"] yields a as 1 and b as 2.
    /// </summary>
    private void ReplaceKeys(string providerId, IEnumerable<string> keys)
    {
        var items = GetKeysForProvider(providerId);
        items.Clear();
        var index = 1;
        foreach (var key in keys
                     .Where(k => !string.IsNullOrWhiteSpace(k))
                     .Select(k => k.Trim())
                     .Distinct(StringComparer.Ordinal))
        {
            items.Add(new ApiKeyItemVm(providerId, key, index++));
        }
    }

    /// <summary>
    /// Only appends in memory; callers persist with PublishKeyCountAsync. Unlike ReplaceKeys, it
    /// does no trimming or blank filtering of its own and relies on SplitKeys output.
    /// </summary>
    public int AddKeys(string providerId, string text)
    {
        var keys = ApiKeyTools.SplitKeys(text);
        if (keys.Length == 0)
            return 0;

        var items = GetKeysForProvider(providerId);
        // The set is seeded with the current raw keys, and Add returning false also skips repeats
        // within the same input. With a and b stored, input that splits into b, c, c adds only c,
        // as Index 3, and returns 1.
        var existing = new HashSet<string>(items.Select(x => x.RawKey), StringComparer.Ordinal);
        var added = 0;
        foreach (var key in keys)
        {
            if (existing.Add(key))
            {
                items.Add(new ApiKeyItemVm(providerId, key, items.Count + 1));
                added++;
            }
        }

        return added;
    }

    /// <summary>
    /// Writes the whole list under ApiKeyTools.GetStorageKey for the provider. The write is awaited
    /// before the cache, labels and the ApiKeyCountChanged event, which carries the new count.
    /// </summary>
    public async Task PublishKeyCountAsync(string providerId)
    {
        var items = GetKeysForProvider(providerId);
        var joined = string.Join(KeySeparator, items.Select(x => x.RawKey));
        await _context.SettingsStore.SetAsync(ApiKeyTools.GetStorageKey(providerId), joined, CancellationToken.None);
        RefreshCachedPrimaryKey();
        UpdateCountLabels();
        _eventBus.Publish(new ApiKeyCountChanged(providerId, items.Count));
    }

    // ==========================================================================
    // 金鑰新增與驗證
    // ==========================================================================

    public async Task<bool> SaveKeyAsync(string providerId, string text, bool clearInput)
    {
        // Duplicates inside the input are removed first. Input that yields no keys returns true
        // with no status change.
        var keys = ApiKeyTools.SplitKeys(text).Distinct(StringComparer.Ordinal).ToArray();
        if (keys.Length == 0)
            return true;

        // Only one validation runs per provider at a time; a second call during one returns false
        // at once and changes nothing. The id is added before the duplicate check, so every return
        // path below must remove it again.
        if (!_aiPreferencesValidationInFlight.Add(providerId))
            return false;

        var displayName = ApiKeyTools.GetProviderDisplayName(providerId);
        var items = GetKeysForProvider(providerId);
        var existing = new HashSet<string>(items.Select(x => x.RawKey), StringComparer.Ordinal);
        var newKeys = keys.Where(k => !existing.Contains(k)).ToArray();
        var input = GetKeyInputBox(providerId);

        // Every key is already present. No validation runs, the in-flight mark is removed here
        // because this return is outside the try, and the result is true with a warning.
        if (newKeys.Length == 0)
        {
            _aiPreferencesValidationInFlight.Remove(providerId);
            var duplicateMessage = string.Concat(
                EmbeddedResourceStore.Lookup(2814, 89053, 10, -1845621781),
                displayName,
                EmbeddedResourceStore.Lookup(2815, 89063, 32, -1753399573));
            SetProviderStatus(providerId, duplicateMessage, ApiKeysStatusTone.Warning);
            _context.ShowStatus(duplicateMessage, ApiKeysStatusTone.Warning);
            if (clearInput && input != null)
                input.Clear();
            return true;
        }

        // Input and add button stay disabled during validation and are re-enabled in the finally,
        // whatever the outcome and even on an exception.
        var addButton = GetAddButton(providerId);
        if (input != null)
            input.IsEnabled = false;
        if (addButton != null)
            addButton.IsEnabled = false;

        var progressMessage =
            $"{EmbeddedResourceStore.Lookup(294, 10083, 17, -457772787)}{newKeys.Length}{EmbeddedResourceStore.Lookup(2799, 88785, 11, -1835945691)}{displayName}{EmbeddedResourceStore.Lookup(191, 6314, 3, -1985006851)}";
        SetProviderStatus(providerId, progressMessage, ApiKeysStatusTone.Info);
        _context.ShowStatus(progressMessage, ApiKeysStatusTone.Info);

        try
        {
            return await ValidateKeysAsync(providerId, displayName, newKeys, input, items, clearInput);
        }
        finally
        {
            if (input != null)
                input.IsEnabled = true;
            if (addButton != null)
                addButton.IsEnabled = true;
            _aiPreferencesValidationInFlight.Remove(providerId);
        }
    }

    private async Task<bool> ValidateKeysAsync(
        string providerId,
        string displayName,
        string[] keys,
        TextBox input,
        ObservableCollection<ApiKeyItemVm> items,
        bool clearInput)
    {
        // All keys are validated concurrently and awaited together. Task.WhenAll keeps the input
        // order, pairing each key with its own result.
        var results = await Task.WhenAll(keys.Select(async key => (key, await ValidateKeyAsync(providerId, key))));

        var validKeys = results.Where(r => r.Item2.IsValid).Select(r => r.Item1).ToArray();
        var invalidResults = results.Where(r => !r.Item2.IsValid).ToArray();

        // keys is never empty here, so with no valid key invalidResults holds at least one entry
        // for [0]. Only the first error message is shown, with the failure count added when more
        // than one key failed.
        if (validKeys.Length == 0)
        {
            var firstError = invalidResults[0].Item2.Message;
            var errorMessage = invalidResults.Length != 1
                ? $"{EmbeddedResourceStore.Lookup(2791, 88648, 21, -1547616139)}{invalidResults.Length}{EmbeddedResourceStore.Lookup(2792, 88669, 14, -1013917181)}{firstError}"
                : string.Concat(EmbeddedResourceStore.Lookup(2793, 88683, 4, -299090827), firstError);
            SetProviderStatus(providerId, errorMessage, ApiKeysStatusTone.Error);
            _context.ShowStatus(errorMessage, ApiKeysStatusTone.Error);
            return false;
        }

        // Valid keys are added and persisted before any message is built, so a partial result
        // still keeps them.
        var added = AddKeys(providerId, string.Join(KeySeparator, validKeys));
        await PublishKeyCountAsync(providerId);

        var total = items.Count;
        // The total part of the message appears only when the list holds two or more keys.
        var totalText = total <= 1
            ? string.Empty
            : $"{EmbeddedResourceStore.Lookup(2794, 88687, 9, -1757163281)}{total}{EmbeddedResourceStore.Lookup(2795, 88696, 33, -1155356067)}";

        // Partial success: with clearInput, the box is refilled with just the rejected keys and
        // false is returned, although keys were added. With 3 new keys and 1 rejected, 2 are
        // added, the box holds the rejected key, and the result is false.
        if (invalidResults.Length != 0)
        {
            if (clearInput && input != null)
                input.Text = string.Join(KeySeparator, invalidResults.Select(r => r.Item1));

            var warningMessage =
                $"{EmbeddedResourceStore.Lookup(2796, 88729, 28, -1780143861)}{added}{EmbeddedResourceStore.Lookup(2797, 88757, 7, -1608543519)}{displayName}{totalText}{EmbeddedResourceStore.Lookup(2798, 88764, 21, -720500631)}{invalidResults.Length}{EmbeddedResourceStore.Lookup(2792, 88669, 14, -1013917181)}{invalidResults[0].Item2.Message}";
            SetProviderStatus(providerId, warningMessage, ApiKeysStatusTone.Warning);
            _context.ShowStatus(warningMessage, ApiKeysStatusTone.Warning);
            return false;
        }

        // Full success clears the input only when asked.
        if (clearInput && input != null)
            input.Clear();

        var successMessage =
            $"{EmbeddedResourceStore.Lookup(2796, 88729, 28, -1780143861)}{added}{EmbeddedResourceStore.Lookup(2799, 88785, 11, -1835945691)}{displayName}{EmbeddedResourceStore.Lookup(2800, 88796, 11, -1576340947)}{totalText}{EmbeddedResourceStore.Lookup(266, 8646, 1, -1987535527)}";
        SetProviderStatus(providerId, successMessage, ApiKeysStatusTone.Success);
        _context.ShowStatus(successMessage, ApiKeysStatusTone.Success);
        return true;
    }

    public async Task SubmitKeyAsync(string providerId)
    {
        // Blank or absent input is ignored without any status.
        var text = GetKeyInputBox(providerId)?.Text ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
            return;

        await SaveKeyAsync(providerId, text, true);
    }

    public async Task OnActionClickAsync(object sender)
    {
        // The clicked element's Tag carries the provider id.
        if (sender is FrameworkElement element && element.Tag is string providerId)
            await SubmitKeyAsync(providerId);
    }

    public async Task OnKeyDownAsync(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        if (sender is TextBox box && box.Tag is string providerId)
        {
            // Handled is set before the await, so the Enter key stops here before the handler
            // yields.
            e.Handled = true;
            await SubmitKeyAsync(providerId);
        }
    }

    public async Task OnPasteAsync(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox box)
            return;

        var providerId = box.Tag as string;
        if (providerId == null)
            return;

        // Only Unicode text data is considered.
        if (!e.DataObject.GetDataPresent(DataFormats.UnicodeText))
            return;

        var text = e.DataObject.GetData(DataFormats.UnicodeText) as string;
        if (string.IsNullOrWhiteSpace(text))
            return;

        // Pastes that split into zero or one key fall through to the normal paste into the box.
        if (ApiKeyTools.SplitKeys(text).Length <= 1)
            return;

        // CancelCommand runs before the first await, while the paste is still being handled, so
        // the text is not inserted. The keys are saved straight from the pasted data instead.
        e.CancelCommand();
        await SaveKeyAsync(providerId, text, true);
    }

    public void UpdatePlaceholder(object sender)
    {
        if (sender is not TextBox box)
            return;

        var providerId = box.Tag as string;
        TextBlock hint;
        // An absent or unknown tag uses the Gemini hint.
        if (providerId == PrimaryProviderId)
            hint = _controls.KeyHintText;
        else if (providerId == TertiaryProviderId)
            hint = _controls.TertiaryKeyHintText;
        else
            hint = _controls.SecondaryKeyHintText;

        if (hint != null)
            hint.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    // ==========================================================================
    // 金鑰刪除
    // ==========================================================================

    public async Task OnRemoveClickAsync(object sender)
    {
        // Removal through the list button also clears the provider's inline status line, which
        // DeleteKeyAsync leaves as it is.
        if (sender is FrameworkElement element && element.Tag is ApiKeyItemVm item)
            await DeleteKeyCoreAsync(item, true);
    }

    public async Task<int> DeleteKeyAsync(ApiKeyItemVm item)
    {
        return await DeleteKeyCoreAsync(item, false);
    }

    private async Task<int> DeleteKeyCoreAsync(ApiKeyItemVm item, bool clearInlineStatus)
    {
        var items = GetKeysForProvider(item.ProviderId);
        // Remove returns false if the item is not in its provider's list. Nothing is then
        // persisted or reported, and the current count is returned.
        if (items.Remove(item))
        {
            await PublishKeyCountAsync(item.ProviderId);
            if (clearInlineStatus)
                SetProviderStatus(item.ProviderId, null, ApiKeysStatusTone.Info);

            // item.Index still holds the removed item's old position, because the renumbering in
            // PublishKeyCountAsync touches only items still in the list.
            _context.ShowStatus(
                $"{EmbeddedResourceStore.Lookup(2811, 88964, 17, -496907393)}{item.Index}{EmbeddedResourceStore.Lookup(2812, 88981, 7, -1491116679)}{ApiKeyTools.GetProviderDisplayName(item.ProviderId)}{EmbeddedResourceStore.Lookup(2063, 59011, 7, -1719835943)}{items.Count}{EmbeddedResourceStore.Lookup(2790, 88640, 8, -1127488951)}",
                ApiKeysStatusTone.Info);
        }

        return items.Count;
    }

    /// <summary>
    /// Adds without validation. Persistence and the event happen only when at least one key was
    /// new, yet the success status is shown even when none was added.
    /// </summary>
    public async Task<(int Added, int Total)> AddAndCountKeysAsync(string providerId, string text)
    {
        var added = AddKeys(providerId, text);
        if (added > 0)
            await PublishKeyCountAsync(providerId);

        var total = GetKeysForProvider(providerId).Count;
        _context.ShowStatus(
            $"{EmbeddedResourceStore.Lookup(2788, 88587, 20, -985989871)}{ApiKeyTools.GetProviderDisplayName(providerId)}{EmbeddedResourceStore.Lookup(2789, 88607, 33, -549646891)}{total}{EmbeddedResourceStore.Lookup(2790, 88640, 8, -1127488951)}",
            ApiKeysStatusTone.Success);
        return (added, total);
    }

    // ==========================================================================
    // 套用設定
    // ==========================================================================

    public async Task SaveAllKeysAsync()
    {
        // Saves pending typed input for each provider in turn, one at a time. SaveKeyAsync results
        // are ignored, so rejected keys stay in the box and the apply continues.
        foreach (var providerId in new[] { GeminiProviderId, PrimaryProviderId, TertiaryProviderId })
        {
            var input = GetKeyInputBox(providerId);
            if (input == null)
                continue;

            if (!string.IsNullOrWhiteSpace(input.Text))
                await SaveKeyAsync(providerId, input.Text, true);
        }
    }

    public async Task ApplyAllSettingsAsync()
    {
        // Runs first, so keys validated from pending input are already in the lists written below.
        await SaveAllKeysAsync();

        // Lists are written under the fixed setting names that LoadSettingsAsync reads. Text
        // fields are written untrimmed and even when blank, and a blank stored value is skipped on
        // load, leaving the control's text as it was.
        await _context.SettingsStore.SetAsync(GeminiKeysSetting, string.Join(KeySeparator, _geminiKeys.Select(x => x.RawKey)), CancellationToken.None);
        await _context.SettingsStore.SetAsync(PrimaryKeysSetting, string.Join(KeySeparator, _primaryKeys.Select(x => x.RawKey)), CancellationToken.None);
        await _context.SettingsStore.SetAsync(TertiaryKeysSetting, string.Join(KeySeparator, _tertiaryKeys.Select(x => x.RawKey)), CancellationToken.None);
        await _context.SettingsStore.SetAsync(ModelSetting, _controls.ModelComboBox?.Text ?? string.Empty, CancellationToken.None);
        await _context.SettingsStore.SetAsync(RegionSetting, _controls.RegionComboBox?.Text ?? string.Empty, CancellationToken.None);
        await _context.SettingsStore.SetAsync(RouteSetting, _controls.RouteComboBox?.Text ?? string.Empty, CancellationToken.None);
        await _context.SettingsStore.SetAsync(TertiaryOptionSetting, _controls.TertiaryComboBox?.Text ?? string.Empty, CancellationToken.None);
        await _context.SettingsStore.SetAsync(ProxyUrlSetting, _controls.ProxyUrlBox?.Text ?? string.Empty, CancellationToken.None);
        await _context.SettingsStore.SetAsync(ProxyPortSetting, _controls.ProxyPortBox?.Text ?? string.Empty, CancellationToken.None);

        // Stored as an index string, which LoadSettingsAsync parses and range-checks.
        var strategyIndex = _controls.ProviderRoutingCombo?.SelectedIndex ?? 0;
        await _context.SettingsStore.SetAsync(StrategySetting, strategyIndex.ToString(), CancellationToken.None);

        RefreshCachedPrimaryKey();
        UpdateCountLabels();
        // A fresh baseline makes the current control values the clean state.
        _baseline = CaptureSnapshot();
        _isAiSettingsDirty = false;

        if (_controls.FooterHintText != null)
            _controls.FooterHintText.Visibility = Visibility.Collapsed;
    }

    public async Task ReloadAndReportAsync()
    {
        await ApplyAllSettingsAsync();
        _context.ShowStatus(EmbeddedResourceStore.Lookup(2813, 88988, 65, -1510266715), ApiKeysStatusTone.Success);
    }

    public void ApplyToggleSettings()
    {
        // Master switch: true when the pronoun checkbox is missing, checked or indeterminate,
        // since only IsChecked == false disables.
        var enabled = _controls.PronounCheck == null || _controls.PronounCheck.IsChecked != false;

        if (_controls.OptionsPanel != null)
        {
            _controls.OptionsPanel.IsEnabled = enabled;
            // A disabled panel is also dimmed to 0.48 opacity.
            _controls.OptionsPanel.Opacity = enabled ? 1d : 0.48;
        }

        // The panel state above is always applied, but the pronoun resolver flags are written only
        // when all three checkboxes exist.
        if (_controls.PronounRewriteCheck == null || _controls.ProfanitySoftenCheck == null || _controls.PronounAiLearnCheck == null)
            return;

        // retry comes from the AI-learning checkbox, with null counting as unchecked. AI learning,
        // pre-warm and the sidecar combo need both it and the master switch. Rewrite and softening
        // follow their own boxes regardless of the master switch.
        var retry = _controls.PronounAiLearnCheck.IsChecked.GetValueOrDefault();
        _context.PronounResolver.Enabled = enabled;
        _context.PronounResolver.EnableAiLearning = enabled && retry;
        _context.PronounResolver.EnableGameCastPreWarm = enabled && retry;
        _context.PronounResolver.EnablePronounRewrite = _controls.PronounRewriteCheck.IsChecked.GetValueOrDefault();
        _context.PronounResolver.EnableProfanitySoftening = _controls.ProfanitySoftenCheck.IsChecked.GetValueOrDefault();
        _context.PronounResolver.SidecarProviderPreference = GetSidecarProviderPreference();

        if (_controls.PronounSidecarProviderCombo != null)
            _controls.PronounSidecarProviderCombo.IsEnabled = enabled && retry;
    }

    public string GetSidecarProviderPreference()
    {
        // A non-blank Tag on the selected item is returned trimmed and lower-cased; anything else
        // gives DefaultSidecarProvider.
        if (_controls.PronounSidecarProviderCombo?.SelectedItem is ComboBoxItem item)
        {
            var tag = item.Tag as string;
            if (!string.IsNullOrWhiteSpace(tag))
                return tag.Trim().ToLowerInvariant();
        }

        return DefaultSidecarProvider;
    }

    public void SelectProviderItem(string providerId)
    {
        if (_controls.PronounSidecarProviderCombo == null)
            return;

        // The id is normalized the same way GetSidecarProviderPreference normalizes tags, and a
        // blank id means the default provider.
        var target = string.IsNullOrWhiteSpace(providerId)
            ? DefaultSidecarProvider
            : providerId.Trim().ToLowerInvariant();

        for (var i = 0; i < _controls.PronounSidecarProviderCombo.Items.Count; i++)
        {
            // Tags are compared case-insensitively, and the first match wins.
            if (_controls.PronounSidecarProviderCombo.Items[i] is ComboBoxItem item
                && item.Tag is string tag
                && tag.Equals(target, StringComparison.OrdinalIgnoreCase))
            {
                _controls.PronounSidecarProviderCombo.SelectedIndex = i;
                return;
            }
        }

        // With no match the first item is selected, which need not be the default provider's item.
        _controls.PronounSidecarProviderCombo.SelectedIndex = 0;
    }

    public void SyncToggleSettings()
    {
        // Skipped while UI settings are loading or before the window is loaded, so toggles set
        // during a restore do not trigger a save.
        if (_context.IsLoadingUiSettings() || !_context.IsWindowLoaded())
            return;

        ApplyToggleSettings();
        _context.SaveUiSettings();
    }

    /// <summary>Checks one key of a provider before it is added to the list.</summary>
    internal Task<ApiKeyValidationResult> ValidateKeyAsync(string providerId, string key)
        => _keyTools.ValidateKeyAsync(providerId, key);

    /// <summary>Caches the first Gemini key for readers off the UI thread.</summary>
    private void RefreshCachedPrimaryKey()
        => _cachedPrimaryGeminiKey = FirstGeminiRawKey;

    public void OpenKeysFolder()
    {
        // The folder sits under the user's local application data, built from two looked-up
        // segments.
        var folder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            EmbeddedResourceStore.Lookup(124, 3521, 13, -1200436743),
            EmbeddedResourceStore.Lookup(196, 6394, 8, -18387701));
        // CreateDirectory does nothing when the folder exists, so the shell is handed an existing
        // path.
        System.IO.Directory.CreateDirectory(folder);
        // Opened through the shell with UseShellExecute, passing the folder as the argument to the
        // looked-up program.
        Process.Start(new ProcessStartInfo(EmbeddedResourceStore.Lookup(2305, 67789, 12, -290705495), folder)
        {
            UseShellExecute = true
        });
    }
}
