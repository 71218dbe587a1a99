/*
 * Keeps a JSON-backed list of settings presets in step with the studio view's preset combo box,
 * and drives links, footer texts, theme switching and animated theme-pack backdrops. Presets are
 * loaded from the callbacks' path and seeded with one default entry when the list is empty. They
 * are shown through RefreshPresetList and written back after every change. Theme changes run
 * ToggleThemeMode or ApplyThemeById, then RefreshThemeVisuals, then ApplyActiveTheme, which
 * renders pack images only when the pack id changes and then calls UpdateBackdropAnimation.
 * BuildParticles must run before the storyboard is built, because the particle animations read
 * their motion values from each particle's Tag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using PS5Translator.Core.Themes;
using PS5Translator.Windows.Modules.StudioAndPresets;
using PS5Translator.Windows.Services;
using ScreenTranslation;
using Path = System.Windows.Shapes.Path;

namespace App.Composition;

/// <summary>
/// Owns no UI of its own: it reads and writes the view's named elements and checks each for null
/// before use, and it reaches settings, status and dialogs only through the callbacks delegates.
/// </summary>
public sealed class StudioController
{
    /// <summary>
    /// Receives a StylePreset when a preset is applied and a ThemeInfo just before each theme
    /// change.
    /// </summary>
    private readonly global::Messaging.EventBus eventBus;

    private readonly MainViewCallbacks callbacks;

    private readonly MainView view;

    /// <summary>
    /// Invoked from RefreshThemeVisuals, after SyncThemeSelection and before ApplyActiveTheme.
    /// </summary>
    private readonly System.Action onThemeRefreshed;

    /// <summary>
    /// True only while RefreshPresetList rebinds the combo box. ApplyPresetAsync returns at once
    /// while it is set, so rebinding or reselecting does not apply a preset again.
    /// </summary>
    private bool isRefreshingPresets;

    /// <summary>
    /// Makes LoadFooterTexts run once per instance. It is set before the reads, so a failed read is
    /// not tried again.
    /// </summary>
    private bool footerTextsLoaded;

    /// <summary>
    /// The storyboard currently built for the backdrop. It is started on view.StoryboardHost as
    /// controllable, so Stop can later be called with that same host.
    /// </summary>
    private Storyboard backdropStoryboard;

    /// <summary>
    /// In-memory copy of the preset file. TryLoadPresetStore replaces the whole object only when
    /// the file parses with at least one preset.
    /// </summary>
    private SettingsPresetStoreFile presetStore = new SettingsPresetStoreFile();

    /// <summary>
    /// Id of the pack whose storyboard is running. It is reset to the same default value used for
    /// "no pack", and that value means nothing is animating.
    /// </summary>
    private string animatedPackId = EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039);

    /// <summary>
    /// Id of the pack last drawn by RenderThemePack. It starts at the no-pack value, so a null
    /// ActivePack at startup renders nothing and leaves the images untouched.
    /// </summary>
    private string renderedPackId = EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039);

    /// <summary>
    /// Preset name plus its joined colors from the last particle build. An equal signature makes
    /// BuildParticles return without rebuilding.
    /// </summary>
    private string particleSignature = string.Empty;

    /// <summary>
    /// Matches property names case-insensitively on read, writes indented, and uses relaxed
    /// escaping so that non-ASCII preset names stay literal in the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Only stores its dependencies; no file or view work happens until InitializePresets or
    /// another method is called.
    /// </summary>
    public StudioController(global::Messaging.EventBus eventBus, MainViewCallbacks callbacks, MainView view, System.Action onThemeRefreshed)
    {
        this.eventBus = eventBus;
        this.callbacks = callbacks;
        this.view = view;
        this.onThemeRefreshed = onThemeRefreshed;
    }

    /// <summary>
    /// Runs in order: load from disk, seed a default if the list is empty, then bind and select the
    /// active id. The selected preset's settings are pushed out only when applyActive is set and
    /// the file was loaded. A freshly seeded default is not pushed, because its settings were just
    /// read through LoadSettings.
    /// </summary>
    public void InitializePresets(bool applyActive = false)
    {
        bool loaded = TryLoadPresetStore();
        EnsureDefaultPreset();
        RefreshPresetList(presetStore.ActivePresetId);
        if (applyActive && loaded)
        {
            // The selection here is whatever RefreshPresetList picked: the entry matching
            // ActivePresetId, or the first entry.
            SettingsPresetEntry selectedItem = view.LanguageComboBox?.SelectedItem as SettingsPresetEntry;
            if (selectedItem?.Settings != null)
            {
                callbacks.SaveSettings.Invoke(selectedItem.Settings);
                callbacks.SaveCurrentUiSettings.Invoke();
            }
        }
    }

    /// <summary>
    /// Returns true only when the file exists, parses to a non-null store and holds at least one
    /// preset. A missing file, an empty list or any read or parse error returns false and keeps the
    /// current store. A null Presets list throws inside the try and also ends as false.
    /// </summary>
    private bool TryLoadPresetStore()
    {
        try
        {
            if (File.Exists(callbacks.SettingsPresetsPath))
            {
                SettingsPresetStoreFile settingsPresetStoreFile = JsonSerializer.Deserialize<SettingsPresetStoreFile>(File.ReadAllText(callbacks.SettingsPresetsPath, Encoding.UTF8), JsonOptions);
                if (settingsPresetStoreFile != null && settingsPresetStoreFile.Presets.Count > 0)
                {
                    presetStore = settingsPresetStoreFile;
                    return true;
                }
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Does nothing when any preset exists. Otherwise it adds one entry with the fixed default id,
    /// the current UTC time and the current settings, makes it active and saves. Afterwards
    /// Presets.Count is at least one, and DeleteSelectedPreset keeps it that way.
    /// </summary>
    private void EnsureDefaultPreset()
    {
        if (presetStore.Presets.Count > 0)
        {
            return;
        }
        SettingsPresetEntry settingsPresetEntry = new SettingsPresetEntry
        {
            Id = EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039),
            Name = EmbeddedResourceStore.Lookup(1875, 53968, 23, -1310356665),
            UpdatedUtc = DateTimeOffset.UtcNow.ToString(EmbeddedResourceStore.Lookup(990, 30303, 1, -898133371)),
            Settings = callbacks.LoadSettings.Invoke()
        };
        presetStore.Presets.Add(settingsPresetEntry);
        presetStore.ActivePresetId = settingsPresetEntry.Id;
        SavePresetStore();
    }

    /// <summary>
    /// Serializes the whole store and hands it to WriteFileAtomically. Any error is dropped without
    /// a status message, so the in-memory store can be ahead of the file until the next successful
    /// save.
    /// </summary>
    private void SavePresetStore()
    {
        try
        {
            string contents = JsonSerializer.Serialize(presetStore, JsonOptions);
            StorageHelpers.WriteFileAtomically(callbacks.SettingsPresetsPath, contents);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns without touching the flag when the combo box is missing. The try/finally clears
    /// isRefreshingPresets even if binding throws.
    /// </summary>
    private void RefreshPresetList(string presetId)
    {
        if (!(view.LanguageComboBox is ComboBox comboBox))
        {
            return;
        }
        isRefreshingPresets = true;
        try
        {
            // ItemsSource is set to null first because the same list instance is assigned again,
            // and the combo box re-reads the items only when the source actually changes.
            comboBox.ItemsSource = null;
            comboBox.ItemsSource = presetStore.Presets;
            // Matches the id ignoring case and falls back to the first entry. For example, an
            // unknown id with three presets selects the first one, and an empty list selects null.
            SettingsPresetEntry settingsPresetEntry = presetStore.Presets.FirstOrDefault(x => string.Equals(x.Id, presetId, StringComparison.OrdinalIgnoreCase))
                ?? presetStore.Presets.FirstOrDefault();
            comboBox.SelectedItem = settingsPresetEntry;
            if (settingsPresetEntry != null)
            {
                // Writing the chosen id back keeps ActivePresetId equal to what the combo box
                // shows. If the requested id was not found, the store now points at the fallback.
                presetStore.ActivePresetId = settingsPresetEntry.Id;
            }
            if (view.DeletePresetMenuItem != null)
            {
                // Delete is allowed only while more than one preset exists, so the last preset can
                // never be removed from the menu.
                view.DeletePresetMenuItem.IsEnabled = presetStore.Presets.Count > 1;
            }
        }
        finally
        {
            isRefreshingPresets = false;
        }
    }

    /// <summary>
    /// Re-evaluates the delete item, then opens the more-menu above its button. Nothing opens when
    /// the button or its context menu is missing.
    /// </summary>
    public void UpdateContextMenuState()
    {
        if (view.DeletePresetMenuItem != null)
        {
            view.DeletePresetMenuItem.IsEnabled = presetStore.Presets.Count > 1;
        }
        if (view.PresetMoreMenuButton?.ContextMenu == null)
        {
            return;
        }
        view.PresetMoreMenuButton.ContextMenu.Placement = PlacementMode.Top;
        view.PresetMoreMenuButton.ContextMenu.PlacementTarget = view.PresetMoreMenuButton;
        view.PresetMoreMenuButton.ContextMenu.IsOpen = true;
    }

    /// <summary>
    /// Returns early during a rebind or when the selection has no settings. Otherwise it records
    /// the dictionary path, then saves the preset's settings, runs the runtime refresh, saves the
    /// UI state and the store, and compares paths.
    /// </summary>
    public async Task ApplyPresetAsync()
    {
        if (isRefreshingPresets)
        {
            return;
        }
        if (!(view.LanguageComboBox?.SelectedItem is SettingsPresetEntry settingsPresetEntry) || settingsPresetEntry.Settings == null)
        {
            return;
        }
        // Read before SaveSettings so the path in effect before the preset can be compared with
        // the one after it.
        string previousPath = callbacks.SelectedDictionaryPathProvider.Invoke();
        presetStore.ActivePresetId = settingsPresetEntry.Id;
        callbacks.SaveSettings.Invoke(settingsPresetEntry.Settings);
        callbacks.ApplyFullPresetRuntimeRefresh.Invoke();
        callbacks.SaveCurrentUiSettings.Invoke();
        SavePresetStore();
        string currentPath = callbacks.SelectedDictionaryPathProvider.Invoke();
        // Null is treated as empty and case is ignored. For example, a previous null and a current
        // empty string count as equal and skip the reload.
        if (!string.Equals(previousPath ?? string.Empty, currentPath ?? string.Empty, StringComparison.OrdinalIgnoreCase))
        {
            // The catalog is reloaded only when the preset changed the dictionary path, and that
            // reload is awaited before any status is shown.
            await callbacks.RefreshDictionaryCatalogAndLoadAsync.Invoke(currentPath, false);
        }
        // The success status and the event are published only when IsWindowLoaded returns true.
        // Otherwise the method ends silently after applying and saving.
        if (!callbacks.IsWindowLoaded.Invoke())
        {
            return;
        }
        callbacks.ShowStudioStatus.Invoke(EmbeddedResourceStore.Lookup(1944, 56259, 24, -1798187191) + settingsPresetEntry.Name + EmbeddedResourceStore.Lookup(1879, 54045, 2, -1380614645), StudioModuleStatusTone.Success);
        // Carries the preset's id and name; subscribers receive it after the status text has been
        // shown.
        eventBus.Publish<StylePreset>(new StylePreset(settingsPresetEntry.Id, settingsPresetEntry.Name));
    }

    /// <summary>
    /// Acts only when both the panel and the name box exist. It proposes a name, shows the panel,
    /// focuses the box and selects all the text, so typing replaces the proposal.
    /// </summary>
    public void BeginNewPreset()
    {
        if (view.LanguagePanel != null && view.SearchTextBox != null)
        {
            string text = callbacks.GameIdProvider.Invoke();
            // The proposed name comes from the game id unless that id is blank or equals the
            // fixed default id. Otherwise it is a fixed prefix plus Count + 1, so three
            // presets give 4. Names are not checked for uniqueness.
            string text2 = ((!string.IsNullOrWhiteSpace(text) && !string.Equals(text, EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039), StringComparison.OrdinalIgnoreCase))
                ? global::DictionaryCatalog.DictionaryCatalogLoader.ResolveTitle(text, null, null) + EmbeddedResourceStore.Lookup(1876, 53991, 23, -921361059)
                : $"{EmbeddedResourceStore.Lookup(1877, 54014, 7, -879773727)}{presetStore.Presets.Count + 1}");
            view.SearchTextBox.Text = text2;
            view.LanguagePanel.Visibility = Visibility.Visible;
            view.SearchTextBox.Focus();
            view.SearchTextBox.SelectAll();
        }
    }

    public void HideNewPresetBox()
    {
        if (view.LanguagePanel != null)
        {
            view.LanguagePanel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Return commits and Escape cancels. Both mark the key handled so it goes no further; any
    /// other key passes through untouched.
    /// </summary>
    public void HandleNameBoxKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Return)
        {
            e.Handled = true;
            CommitNewPreset();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            HideNewPresetBox();
        }
    }

    /// <summary>
    /// A blank or whitespace-only name shows a warning and leaves the panel open. Otherwise the
    /// current settings are saved as a new active entry, stored, selected and reported.
    /// </summary>
    public void CommitNewPreset()
    {
        string name = view.SearchTextBox?.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            callbacks.ShowStudioStatus.Invoke(EmbeddedResourceStore.Lookup(1880, 54047, 48, -535830437), StudioModuleStatusTone.Warning);
            return;
        }
        SettingsPresetEntry settingsPresetEntry = new SettingsPresetEntry
        {
            Id = Guid.NewGuid().ToString(EmbeddedResourceStore.Lookup(671, 20955, 1, -2136242853)).Substring(0, 10),
            Name = name,
            UpdatedUtc = DateTimeOffset.UtcNow.ToString(EmbeddedResourceStore.Lookup(990, 30303, 1, -898133371)),
            Settings = callbacks.LoadSettings.Invoke()
        };
        presetStore.Presets.Add(settingsPresetEntry);
        presetStore.ActivePresetId = settingsPresetEntry.Id;
        SavePresetStore();
        callbacks.SaveCurrentUiSettings.Invoke();
        // The rebind runs under isRefreshingPresets, so selecting the new entry does not trigger
        // ApplyPresetAsync.
        RefreshPresetList(settingsPresetEntry.Id);
        if (view.LanguagePanel != null)
        {
            view.LanguagePanel.Visibility = Visibility.Collapsed;
        }
        callbacks.ShowStudioStatus.Invoke(EmbeddedResourceStore.Lookup(1878, 54021, 24, -2043993509) + settingsPresetEntry.Name + EmbeddedResourceStore.Lookup(1879, 54045, 2, -1380614645), StudioModuleStatusTone.Success);
    }

    /// <summary>
    /// Replaces the selected entry's settings with the current ones and restamps its time.
    /// ActivePresetId is not changed here, and nothing happens when no entry is selected.
    /// </summary>
    public void OverwriteSelectedPreset()
    {
        SettingsPresetEntry selectedItem = view.LanguageComboBox?.SelectedItem as SettingsPresetEntry;
        if (selectedItem != null)
        {
            selectedItem.Settings = callbacks.LoadSettings.Invoke();
            selectedItem.UpdatedUtc = DateTimeOffset.UtcNow.ToString(EmbeddedResourceStore.Lookup(990, 30303, 1, -898133371));
            SavePresetStore();
            callbacks.SaveCurrentUiSettings.Invoke();
            callbacks.ShowStudioStatus.Invoke(EmbeddedResourceStore.Lookup(1881, 54095, 56, -2058857249) + selectedItem.Name + EmbeddedResourceStore.Lookup(1879, 54045, 2, -1380614645), StudioModuleStatusTone.Success);
        }
    }

    /// <summary>
    /// Refuses with a warning when only one preset is left, and asks for confirmation before
    /// removing anything. After removal the first remaining entry becomes active. For example,
    /// deleting the second of three presets selects the first.
    /// </summary>
    public void DeleteSelectedPreset()
    {
        SettingsPresetEntry selectedItem = view.LanguageComboBox?.SelectedItem as SettingsPresetEntry;
        if (selectedItem == null)
        {
            return;
        }
        if (presetStore.Presets.Count <= 1)
        {
            callbacks.ShowStudioStatus.Invoke(EmbeddedResourceStore.Lookup(1887, 54278, 38, -1481503199), StudioModuleStatusTone.Warning);
            return;
        }
        if (!callbacks.ConfirmDangerousAction.Invoke(EmbeddedResourceStore.Lookup(1882, 54151, 24, -1362808171), EmbeddedResourceStore.Lookup(1883, 54175, 8, -582064327) + selectedItem.Name + EmbeddedResourceStore.Lookup(1884, 54183, 66, -2137596025), EmbeddedResourceStore.Lookup(1885, 54249, 11, -1881124511), EmbeddedResourceStore.Lookup(84, 2273, 5, -66000675), null))
        {
            return;
        }
        presetStore.Presets.Remove(selectedItem);
        // Index 0 always exists here, because the count was above one before the removal.
        SettingsPresetEntry settingsPresetEntry = presetStore.Presets[0];
        presetStore.ActivePresetId = settingsPresetEntry.Id;
        SavePresetStore();
        RefreshPresetList(settingsPresetEntry.Id);
        callbacks.ShowStudioStatus.Invoke(EmbeddedResourceStore.Lookup(1886, 54260, 18, -513782783) + selectedItem.Name + EmbeddedResourceStore.Lookup(1879, 54045, 2, -1380614645), StudioModuleStatusTone.Info);
    }

    /// <summary>
    /// Fills three labels from the app version and the OS architecture. For example,
    /// Architecture.X64 becomes "x64". Each label is set only if it exists.
    /// </summary>
    public void UpdateSystemInfoLabels()
    {
        string text = AppUpdater.GetVersionString();
        string text2 = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
        if (view.ProgressText != null)
        {
            view.ProgressText.Text = $"{EmbeddedResourceStore.Lookup(1888, 54316, 13, -813321505)}{text}{EmbeddedResourceStore.Lookup(1889, 54329, 13, -927967361)}{text2}{EmbeddedResourceStore.Lookup(1890, 54342, 9, -1252740703)}";
        }
        if (view.VersionRun != null)
        {
            view.VersionRun.Text = EmbeddedResourceStore.Lookup(1891, 54351, 2, -379606309) + text;
        }
        if (view.VersionText != null)
        {
            view.VersionText.Text = EmbeddedResourceStore.Lookup(25, 797, 11, -1585601233) + text + EmbeddedResourceStore.Lookup(1892, 54353, 29, -861478135);
        }
    }

    /// <summary>
    /// IsChecked of null, the indeterminate state, is treated the same as unchecked.
    /// </summary>
    public void ApplyOptionalSettings()
    {
        callbacks.SaveCurrentUiSettings.Invoke();
        if (view.AutoCheckUpdatesCheck?.IsChecked == true)
        {
            // SaveCurrentUiSettings always runs first; TriggerBackgroundAutoUpdate is called only
            // when the box is checked.
            callbacks.TriggerBackgroundAutoUpdate.Invoke();
        }
    }

    /// <summary>
    /// The fixed address is used only when the callback returns null; an empty string is passed to
    /// LaunchUrl as it is.
    /// </summary>
    public void OpenHelpLink()
    {
        LaunchUrl(callbacks.GetLatestReleaseUrl.Invoke() ?? EmbeddedResourceStore.Lookup(11, 360, 57, -1590264851));
    }

    /// <summary>
    /// This and the next three launchers each pass one fixed stored string to LaunchUrl, so any
    /// failure to open it shows up as an error status.
    /// </summary>
    public void OpenDocsLink()
    {
        LaunchUrl(EmbeddedResourceStore.Lookup(1893, 54382, 21, -1131443391));
    }

    public void OpenSupportLink()
    {
        LaunchUrl(EmbeddedResourceStore.Lookup(1894, 54403, 29, -1947909027));
    }

    public void OpenReleaseNotesLink()
    {
        LaunchUrl(EmbeddedResourceStore.Lookup(1895, 54432, 28, -1670921121));
    }

    public void OpenLicenseLink()
    {
        LaunchUrl(EmbeddedResourceStore.Lookup(1896, 54460, 48, -736427367));
    }

    /// <summary>
    /// Copies one fixed stored text to the clipboard through Clipboard2 and reports success or a
    /// warning, based only on the bool that SetText returns.
    /// </summary>
    public void CheckToolAvailability()
    {
        if (Clipboard2.SetText(EmbeddedResourceStore.Lookup(1897, 54508, 21, -650848639)))
        {
            callbacks.ShowStudioStatus.Invoke(EmbeddedResourceStore.Lookup(1898, 54529, 43, -956762033), StudioModuleStatusTone.Success);
        }
        else
        {
            callbacks.ShowStudioStatus.Invoke(EmbeddedResourceStore.Lookup(1899, 54572, 75, -1398791677), StudioModuleStatusTone.Warning);
        }
    }

    /// <summary>
    /// Maps the sender's string Tag through GlossaryResolver.MapSpeakerRole and launches the
    /// result. A non-string Tag, a missing sender or a blank result launches nothing.
    /// </summary>
    public void OpenLinkFromTag(object sender)
    {
        string text = GlossaryResolver.MapSpeakerRole((sender as FrameworkElement)?.Tag as string);
        if (!string.IsNullOrWhiteSpace(text))
        {
            LaunchUrl(text);
        }
    }

    /// <summary>
    /// Like OpenLinkFromTag, but it reads CommandParameter before Tag through GetLinkText and
    /// resolves the text with ParseLanguageTag.
    /// </summary>
    public void OpenLinkFromSender(object sender)
    {
        string text = GlossaryResolver.ParseLanguageTag(GetLinkText(sender));
        if (!string.IsNullOrWhiteSpace(text))
        {
            LaunchUrl(text);
        }
    }

    /// <summary>
    /// Opens nothing: it copies the resolved text to the clipboard. The status label comes from
    /// GetLinkLabel on the raw text, while the copied value is the resolved one.
    /// </summary>
    public void OpenLink(object sender)
    {
        string text = GetLinkText(sender);
        string text2 = GlossaryResolver.ParseLanguageTag(text);
        if (string.IsNullOrWhiteSpace(text2))
        {
            return;
        }
        string text3 = GlossaryResolver.GetLinkLabel(text);
        if (Clipboard2.SetText(text2))
        {
            callbacks.ShowStudioStatus.Invoke(EmbeddedResourceStore.Lookup(1900, 54647, 15, -1655446817) + text3 + EmbeddedResourceStore.Lookup(565, 17778, 2, -1619680093) + text2, StudioModuleStatusTone.Success);
        }
        else
        {
            callbacks.ShowStudioStatus.Invoke(EmbeddedResourceStore.Lookup(1899, 54572, 75, -1398791677), StudioModuleStatusTone.Warning);
        }
    }

    /// <summary>
    /// A string CommandParameter on a ButtonBase wins. A missing or non-string parameter falls back
    /// to the element's Tag, and the result is null when neither is a string.
    /// </summary>
    private static string GetLinkText(object sender)
    {
        return ((sender as ButtonBase)?.CommandParameter as string) ?? (sender as FrameworkElement)?.Tag as string;
    }

    /// <summary>
    /// UseShellExecute lets the operating system open the string with its registered handler
    /// instead of running it as a program path. Failures such as no handler are shown as an error
    /// status that includes the exception message.
    /// </summary>
    public void LaunchUrl(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch (System.Exception ex)
        {
            callbacks.ShowStudioStatus.Invoke(EmbeddedResourceStore.Lookup(1901, 54662, 34, -332894831) + ex.Message, StudioModuleStatusTone.Error);
        }
    }

    /// <summary>
    /// Each box gets, in order, an embedded resource, a file beside the executable, or a fixed
    /// fallback. The fallback is used only when both sources give null.
    /// </summary>
    public void LoadFooterTexts()
    {
        if (footerTextsLoaded)
        {
            return;
        }
        footerTextsLoaded = true;
        if (view.ApiKeyTextBox != null)
        {
            view.ApiKeyTextBox.Text = ReadEmbeddedOrLocalText(EmbeddedResourceStore.Lookup(1902, 54696, 13, -108423399), EmbeddedResourceStore.Lookup(1903, 54709, 7, -307971131)) ?? EmbeddedResourceStore.Lookup(1904, 54716, 50, -228947451);
        }
        if (view.ProxyTextBox != null)
        {
            view.ProxyTextBox.Text = ReadEmbeddedOrLocalText(EmbeddedResourceStore.Lookup(1905, 54766, 29, -278843315), EmbeddedResourceStore.Lookup(1906, 54795, 23, -2087352639)) ?? EmbeddedResourceStore.Lookup(1907, 54818, 116, -1101501791);
        }
    }

    /// <summary>
    /// The embedded resource is tried first, and any error there falls through to the file. A
    /// resource that exists but is empty returns an empty string rather than null, so the caller's
    /// fallback is not used. Text from both sources is trimmed.
    /// </summary>
    private static string ReadEmbeddedOrLocalText(string resourceName, string fileName)
    {
        try
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
            if (stream != null)
            {
                using StreamReader streamReader = new StreamReader(stream, Encoding.UTF8);
                return streamReader.ReadToEnd().Trim();
            }
        }
        catch
        {
        }
        // AppContext.BaseDirectory is the application's base folder, not the current working
        // directory.
        string path = System.IO.Path.Combine(AppContext.BaseDirectory, fileName);
        if (File.Exists(path))
        {
            try
            {
                return File.ReadAllText(path, Encoding.UTF8).Trim();
            }
            catch
            {
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// Sets the theme to the mode read from ThemeManager.IsLight before any change, then refreshes
    /// visuals and saves. The status text is chosen from that same mode.
    /// </summary>
    public void ToggleThemeMode()
    {
        // Custom themes cannot be toggled. RefreshThemeVisuals also disables ToggleThemeButton for
        // them.
        if (ThemeManager.IsCustomTheme)
        {
            return;
        }
        AppThemeMode mode = (ThemeManager.IsLight ? AppThemeMode.Light : AppThemeMode.Dark);
        callbacks.ShowStudioStatus.Invoke(mode == AppThemeMode.Dark ? EmbeddedResourceStore.Lookup(1909, 54982, 48, -1293111475) : EmbeddedResourceStore.Lookup(1908, 54934, 48, -1167237109), StudioModuleStatusTone.Info);
        // The ThemeInfo is built before SetTheme, so it carries the visual theme id and surface
        // that were in effect before the change.
        eventBus.Publish<ThemeInfo>(new ThemeInfo(ThemeManager.CurrentVisualThemeId, ThemeManager.UsesLightSurface));
        ThemeManager.SetTheme(mode);
        RefreshThemeVisuals();
        callbacks.SaveCurrentUiSettings.Invoke();
    }

    /// <summary>
    /// Follows the same order as ToggleThemeMode, but the message is chosen after the switch. It
    /// prefers the new theme's ActivateMessage and otherwise picks light or dark text.
    /// </summary>
    public void ApplyThemeById(string themeId)
    {
        eventBus.Publish<ThemeInfo>(new ThemeInfo(ThemeManager.CurrentVisualThemeId, ThemeManager.UsesLightSurface));
        ThemeManager.SetVisualTheme(themeId);
        RefreshThemeVisuals();
        callbacks.SaveCurrentUiSettings.Invoke();
        string message = ThemeManager.ActiveSummary?.ActivateMessage ?? (ThemeManager.IsLight ? EmbeddedResourceStore.Lookup(1911, 55118, 88, -1897021167) : EmbeddedResourceStore.Lookup(1910, 55030, 88, -131849497));
        callbacks.ShowStudioStatus.Invoke(message, StudioModuleStatusTone.Info);
    }

    /// <summary>
    /// Maps the flag to either Error or Success; Info and Warning cannot be produced through this
    /// method.
    /// </summary>
    public void ShowStatus(string message, bool isError)
    {
        callbacks.ShowStudioStatus.Invoke(message, isError ? StudioModuleStatusTone.Error : StudioModuleStatusTone.Success);
    }

    /// <summary>
    /// Disables the toggle for custom themes. It then sets the arrow geometry, tooltip and title,
    /// and runs the theme chain. Without the toggle button nothing at all is updated.
    /// </summary>
    public void RefreshThemeVisuals()
    {
        if (view.ToggleThemeButton == null)
        {
            return;
        }
        bool isCustom = ThemeManager.IsCustomTheme;
        bool isLight = ThemeManager.IsLight;
        view.ToggleThemeButton.IsEnabled = !isCustom;
        // If either element is missing, SyncThemeSelection, onThemeRefreshed, ApplyActiveTheme and
        // RefreshLiveLogsTheme are skipped as well.
        if (view.ArrowPath == null || view.TitleText == null)
        {
            return;
        }
        if (isCustom)
        {
            // The arrow shape is replaced only when the host lookup returns a Geometry, so a
            // missing resource keeps the previous shape.
            if (callbacks.HostResourceLookup.Invoke(EmbeddedResourceStore.Lookup(1920, 55528, 8, -1912440887)) is Geometry customData)
            {
                view.ArrowPath.Data = customData;
            }
            view.ToggleThemeButton.ToolTip = EmbeddedResourceStore.Lookup(1916, 55231, 66, -252146969) + ThemeManager.ActiveVisualThemeDisplayName + EmbeddedResourceStore.Lookup(1917, 55297, 77, -762094051);
            view.TitleText.Text = EmbeddedResourceStore.Lookup(1921, 55536, 5, -1494879601);
        }
        else
        {
            view.TitleText.Text = (isLight ? EmbeddedResourceStore.Lookup(1913, 55211, 5, -515490575) : EmbeddedResourceStore.Lookup(1912, 55206, 5, -1266368019));
            if (callbacks.HostResourceLookup.Invoke(isLight ? EmbeddedResourceStore.Lookup(1915, 55224, 7, -1178699629) : EmbeddedResourceStore.Lookup(1914, 55216, 8, -1394249785)) is Geometry data)
            {
                view.ArrowPath.Data = data;
            }
            view.ToggleThemeButton.ToolTip = (isLight ? EmbeddedResourceStore.Lookup(1919, 55451, 77, -1773857719) : EmbeddedResourceStore.Lookup(1918, 55374, 77, -893382995));
        }
        // Runs after the labels are set, so the selection sync and the callback see the final
        // button state.
        callbacks.SyncThemeSelection.Invoke();
        onThemeRefreshed.Invoke();
        ApplyActiveTheme();
        callbacks.RefreshLiveLogsTheme.Invoke();
    }

    /// <summary>
    /// Needs the icon, content grid and cover elements. It redraws pack images only when the pack
    /// id differs from renderedPackId, ignoring case, but it updates the animation on every call.
    /// </summary>
    public void ApplyActiveTheme()
    {
        if (view.IconImage == null || view.ContentGrid == null || view.CoverImage == null)
        {
            return;
        }
        LoadedThemePack activePack = ThemeManager.ActivePack;
        // A null pack maps to the same default id that renderedPackId starts with, so switching
        // from no pack to no pack redraws nothing.
        string text = activePack?.Summary.Id ?? EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039);
        if (!string.Equals(renderedPackId, text, StringComparison.OrdinalIgnoreCase))
        {
            renderedPackId = text;
            RenderThemePack(activePack);
        }
        UpdateBackdropAnimation();
    }

    /// <summary>
    /// Clears the cover image first. When the backdrop bitmap is missing or fails to decode, only
    /// ContentGrid is collapsed, and the watermark, sidebar and vignette images are left as they
    /// were.
    /// </summary>
    private void RenderThemePack(LoadedThemePack pack)
    {
        view.CoverImage.Source = null;
        BitmapImage bitmapImage = ((pack != null) ? ThemeManager.LoadBitmapFromBytes(pack.TryGetAssetBytes(pack.BackdropAsset), null) : null);
        if (bitmapImage != null)
        {
            view.CoverImage.Source = bitmapImage;
            RenderWatermark(pack);
            RenderSidebar(pack);
            // Six image slots, each keyed by its own stored key. Each slot is shown or hidden
            // independently, depending on whether the pack defines it.
            ApplyVignette(view.ShadowImage, pack, EmbeddedResourceStore.Lookup(1922, 55541, 9, -1379727697));
            ApplyVignette(view.StatusIconImage, pack, EmbeddedResourceStore.Lookup(1923, 55550, 6, -1558400543));
            ApplyVignette(view.PlaceholderImage, pack, EmbeddedResourceStore.Lookup(1924, 55556, 8, -1631665275));
            ApplyVignette(view.PreviewImage, pack, EmbeddedResourceStore.Lookup(1925, 55564, 7, -885829357));
            ApplyVignette(view.CopyIconImage, pack, EmbeddedResourceStore.Lookup(1926, 55571, 6, -1731301167));
            ApplyVignette(view.ThumbnailImage, pack, EmbeddedResourceStore.Lookup(1927, 55577, 10, -2085797093));
            view.ContentGrid.Visibility = Visibility.Visible;
        }
        else
        {
            view.ContentGrid.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Hides the watermark when the pack has no watermark spec or its asset does not decode.
    /// Otherwise it applies the size, right and bottom margin, and opacity from the spec.
    /// </summary>
    private void RenderWatermark(LoadedThemePack pack)
    {
        if (view.IconImage == null)
        {
            return;
        }
        ThemeWatermarkSpec themeWatermarkSpec = pack?.Watermark;
        BitmapImage bitmapImage = ((themeWatermarkSpec != null) ? ThemeManager.LoadBitmapFromBytes(pack.TryGetAssetBytes(themeWatermarkSpec.Asset), null) : null);
        if (bitmapImage == null || themeWatermarkSpec == null)
        {
            view.IconImage.Source = null;
            view.IconImage.Visibility = Visibility.Collapsed;
            return;
        }
        view.IconImage.Source = bitmapImage;
        // The glow is replaced only when GlowColor parses. An unparsable color leaves any earlier
        // Effect on the image.
        if (ThemeManager.TryParseColor(themeWatermarkSpec.GlowColor, out var color))
        {
            DropShadowEffect dropShadowEffect = new DropShadowEffect
            {
                Color = color,
                BlurRadius = 16.0,
                ShadowDepth = 0.0,
                Opacity = themeWatermarkSpec.GlowOpacity
            };
            // Freezing makes the effect immutable, which lets WPF share it without tracking
            // changes.
            dropShadowEffect.Freeze();
            view.IconImage.Effect = dropShadowEffect;
        }
        view.IconImage.Width = themeWatermarkSpec.Width;
        view.IconImage.Margin = new Thickness(0.0, 0.0, themeWatermarkSpec.Right, themeWatermarkSpec.Bottom);
        view.IconImage.Opacity = themeWatermarkSpec.Opacity;
        view.IconImage.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Shows the sidebar image when its asset decodes. Without one it collapses PreviewGrid and
    /// returns before the particle step, leaving the overlay's visibility and children unchanged.
    /// </summary>
    private void RenderSidebar(LoadedThemePack pack)
    {
        if (view.PreviewGrid == null || view.BannerImage == null)
        {
            return;
        }
        BitmapImage bitmapImage = ((pack != null) ? ThemeManager.LoadBitmapFromBytes(pack.TryGetAssetBytes(pack.SidebarAsset), null) : null);
        if (bitmapImage != null)
        {
            view.BannerImage.Source = bitmapImage;
            view.PreviewGrid.Visibility = Visibility.Visible;
        }
        else
        {
            view.BannerImage.Source = null;
            view.PreviewGrid.Visibility = Visibility.Collapsed;
            return;
        }
        // RenderThemePack also makes ContentGrid visible after this call returns. Particles and
        // the overlay are updated on every render, so switching packs replaces them.
        if (view.ContentGrid == null)
        {
            return;
        }
        // RenderThemePack also makes ContentGrid visible after this call returns.
        view.ContentGrid.Visibility = Visibility.Visible;
        if (view.OverlayCanvas == null)
        {
            return;
        }
        // Particles are built only when the pack names a preset; otherwise the overlay is hidden
        // but its old children stay on the canvas.
        if (pack != null && !string.IsNullOrWhiteSpace(pack.ParticlePreset))
        {
            BuildParticles(pack.ParticlePreset, pack.ParticleColors);
            view.OverlayCanvas.Visibility = Visibility.Visible;
        }
        else
        {
            view.OverlayCanvas.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Shows the image only when the pack defines the slot, the entry is non-null and its asset
    /// decodes; height and opacity come from the entry. In every other case the image is cleared
    /// and collapsed.
    /// </summary>
    private static void ApplyVignette(Image image, LoadedThemePack pack, string slotKey)
    {
        if (image == null)
        {
            return;
        }
        if (pack != null && pack.Vignettes.TryGetValue(slotKey, out var vignette) && vignette != null)
        {
            BitmapImage bitmapImage = ThemeManager.LoadBitmapFromBytes(pack.TryGetAssetBytes(vignette.Asset), null);
            if (bitmapImage != null)
            {
                image.Source = bitmapImage;
                image.Height = vignette.Height;
                image.Opacity = vignette.Opacity;
                image.Visibility = Visibility.Visible;
                return;
            }
        }
        image.Source = null;
        image.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Builds twelve falling shapes on the overlay canvas. Unchanged preset and colors skip the
    /// rebuild, so the existing Paths and their animations stay in place.
    /// </summary>
    private void BuildParticles(string preset, IReadOnlyList<string> colors)
    {
        if (view.OverlayCanvas == null)
        {
            return;
        }
        string[] array = new string[6]
        {
            EmbeddedResourceStore.Lookup(1928, 55587, 7, -1015864089),
            EmbeddedResourceStore.Lookup(1929, 55594, 7, -1382551983),
            EmbeddedResourceStore.Lookup(1930, 55601, 7, -1662668961),
            EmbeddedResourceStore.Lookup(1931, 55608, 7, -596260701),
            EmbeddedResourceStore.Lookup(1932, 55615, 7, -1193719969),
            EmbeddedResourceStore.Lookup(1933, 55622, 7, -1475339155)
        };
        // An empty color list falls back to the six stored default colors.
        if (colors.Count <= 0)
        {
            colors = array;
        }
        // The signature is the preset, a stored separator, then the colors joined by commas.
        // Changing either the preset or any color forces a rebuild.
        string signature = preset + EmbeddedResourceStore.Lookup(115, 3238, 1, -1352535483) + string.Join(',', colors);
        if (string.Equals(particleSignature, signature, StringComparison.Ordinal))
        {
            return;
        }
        particleSignature = signature;
        // All old particles are removed before the new ones are added, so a rebuild never leaves
        // duplicates.
        view.OverlayCanvas.Children.Clear();
        Geometry starGeometry = Geometry.Parse(EmbeddedResourceStore.Lookup(1934, 55629, 40, -2056782185));
        Geometry plainGeometry = Geometry.Parse(EmbeddedResourceStore.Lookup(1935, 55669, 40, -264437639));
        // Frozen geometries can be shared by all twelve Paths, instead of each Path needing its
        // own copy.
        starGeometry.Freeze();
        plainGeometry.Freeze();
        (double X, double Drift, double Size, double Opacity, int ColorIndex, double Duration, double Delay, double Spin, bool IsStar)[] particles =
        {
            (280.0, 110.0, 15.0, 0.72, 0, 13.5, 0.0, 210.0, true),
            (460.0, -85.0, 13.0, 0.65, 1, 15.0, 2.2, -180.0, false),
            (690.0, 130.0, 16.0, 0.78, 2, 12.8, 4.1, 260.0, true),
            (920.0, -100.0, 14.0, 0.68, 0, 14.4, 1.3, -220.0, false),
            (1140.0, -90.0, 17.0, 0.8, 3, 11.9, 5.8, 195.0, true),
            (350.0, 95.0, 12.0, 0.58, 4, 16.2, 6.4, -150.0, false),
            (580.0, 125.0, 15.0, 0.7, 0, 13.2, 8.1, 240.0, true),
            (810.0, -75.0, 14.0, 0.64, 5, 14.8, 3.5, -200.0, false),
            (1030.0, 85.0, 16.0, 0.74, 2, 12.5, 7.2, 185.0, true),
            (1210.0, -120.0, 13.0, 0.66, 0, 13.9, 9.5, -230.0, false),
            (250.0, 75.0, 14.0, 0.6, 1, 15.6, 10.6, 170.0, true),
            (1100.0, -65.0, 12.0, 0.62, 4, 16.8, 11.8, -160.0, false)
        };
        for (int i = 0; i < particles.Length; i++)
        {
            var particle = particles[i];
            // The color index wraps around the list. With two colors, index 5 gives 5 % 2 = 1. A
            // color that fails to parse falls back to the first default color.
            if (!ThemeManager.TryParseColor(colors[particle.ColorIndex % colors.Count], out var color))
            {
                color = (Color)ColorConverter.ConvertFromString(EmbeddedResourceStore.Lookup(1928, 55587, 7, -1015864089));
            }
            SolidColorBrush fill = new SolidColorBrush(color);
            fill.Freeze();
            TransformGroup transformGroup = new TransformGroup();
            transformGroup.Children.Add(new RotateTransform(0.0));
            // The shape starts 32 units above the top, which matches the start value of the fall
            // animation.
            transformGroup.Children.Add(new TranslateTransform(particle.X, -32.0));
            Path path = new Path
            {
                Data = (particle.IsStar ? starGeometry : plainGeometry),
                Fill = fill,
                Width = particle.Size,
                Height = particle.Size * 0.72,
                Stretch = Stretch.Uniform,
                Opacity = particle.Opacity,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = transformGroup,
                CacheMode = new BitmapCache(),
                Tag = (particle.X, particle.Drift, particle.Duration, particle.Delay, particle.Spin)
            };
            view.OverlayCanvas.Children.Add(path);
        }
    }

    /// <summary>
    /// Animation is wanted when the pack uses any of four moving features. It runs only while
    /// ContentGrid is visible and IsReady is true. The storyboard is rebuilt only when the pack id
    /// changes or no storyboard exists yet.
    /// </summary>
    public void UpdateBackdropAnimation()
    {
        if (view.ContentGrid == null)
        {
            return;
        }
        LoadedThemePack activePack = ThemeManager.ActivePack;
        string text = activePack?.Summary.Id ?? EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039);
        bool animated = activePack != null && (activePack.BackdropKenBurns || activePack.SidebarDrift || (activePack.Watermark?.Breathe ?? false) || !string.IsNullOrWhiteSpace(activePack.ParticlePreset));
        bool shouldRun = animated && view.ContentGrid.Visibility == Visibility.Visible && callbacks.IsReady.Invoke();
        if (!shouldRun)
        {
            // Stops the storyboard only if one is running, then resets the id to the no-pack value
            // so a later call rebuilds it.
            if (backdropStoryboard != null && animatedPackId != EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039))
            {
                backdropStoryboard.Stop(view.StoryboardHost);
                animatedPackId = EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039);
            }
            return;
        }
        // The same pack with a storyboard already built keeps the running animation, so repeated
        // theme refreshes do not restart it.
        if (string.Equals(animatedPackId, text, StringComparison.OrdinalIgnoreCase) && backdropStoryboard != null)
        {
            return;
        }
        if (backdropStoryboard != null && animatedPackId != EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039))
        {
            backdropStoryboard.Stop(view.StoryboardHost);
        }
        backdropStoryboard = BuildBackdropStoryboard(activePack);
        // The storyboard is started as controllable, so the Stop calls above, made with the same
        // host, can end it.
        backdropStoryboard.Begin(view.StoryboardHost, true);
        animatedPackId = text;
    }

    /// <summary>
    /// The storyboard repeats forever, and one SineEase is shared by all the eased animations.
    /// Backdrop and watermark animations are added first, then sidebar and particle animations.
    /// </summary>
    private Storyboard BuildBackdropStoryboard(LoadedThemePack pack)
    {
        Storyboard storyboard = new Storyboard
        {
            RepeatBehavior = RepeatBehavior.Forever
        };
        SineEase easing = new SineEase
        {
            EasingMode = EasingMode.EaseInOut
        };
        AddBackdropAnimations(storyboard, pack, easing);
        AddSidebarAndParticleAnimations(storyboard, pack, easing);
        return storyboard;
    }

    /// <summary>
    /// Each animation is added only when its target currently shows content. A cover without a
    /// Source gets no zoom or pan, even if the pack asks for it.
    /// </summary>
    private void AddBackdropAnimations(Storyboard storyboard, LoadedThemePack pack, IEasingFunction easing)
    {
        if (pack.BackdropKenBurns && view.CoverImage?.Source != null)
        {
            // Zooms from 1.03 to 1.075 over 28 seconds and back, giving a 56-second round trip at
            // 24 frames per second. The X and Y scales share timing, so the image keeps its
            // aspect.
            DoubleAnimation scaleX = new DoubleAnimation(1.03, 1.075, TimeSpan.FromSeconds(28.0))
            {
                AutoReverse = true,
                EasingFunction = easing
            };
            Timeline.SetDesiredFrameRate(scaleX, 24);
            Storyboard.SetTarget(scaleX, view.CoverImage);
            Storyboard.SetTargetProperty(scaleX, new PropertyPath(EmbeddedResourceStore.Lookup(1936, 55709, 80, -590265725)));
            DoubleAnimation scaleY = new DoubleAnimation(1.03, 1.075, TimeSpan.FromSeconds(28.0))
            {
                AutoReverse = true,
                EasingFunction = easing
            };
            Timeline.SetDesiredFrameRate(scaleY, 24);
            Storyboard.SetTarget(scaleY, view.CoverImage);
            Storyboard.SetTargetProperty(scaleY, new PropertyPath(EmbeddedResourceStore.Lookup(1940, 55997, 80, -1000766889)));
            storyboard.Children.Add(scaleX);
            storyboard.Children.Add(scaleY);
            // The pans use 34 and 26 seconds, unlike the 28-second zoom, so zoom and both pans
            // drift out of phase with each other.
            DoubleAnimation panX = new DoubleAnimation(6.0, -10.0, TimeSpan.FromSeconds(34.0))
            {
                AutoReverse = true,
                EasingFunction = easing
            };
            Timeline.SetDesiredFrameRate(panX, 24);
            Storyboard.SetTarget(panX, view.CoverImage);
            Storyboard.SetTargetProperty(panX, new PropertyPath(EmbeddedResourceStore.Lookup(1937, 55789, 79, -140502897)));
            DoubleAnimation panY = new DoubleAnimation(4.0, -7.0, TimeSpan.FromSeconds(26.0))
            {
                AutoReverse = true,
                EasingFunction = easing
            };
            Timeline.SetDesiredFrameRate(panY, 24);
            Storyboard.SetTarget(panY, view.CoverImage);
            Storyboard.SetTargetProperty(panY, new PropertyPath(EmbeddedResourceStore.Lookup(1939, 55918, 79, -1884506145)));
            storyboard.Children.Add(panX);
            storyboard.Children.Add(panY);
        }
        if (pack.Watermark?.Breathe ?? false)
        {
            Image image = view.IconImage;
            // Breathing is added only when RenderWatermark left the icon visible; while it runs,
            // the animated opacity overrides the spec's opacity.
            if (image != null && image.Visibility == Visibility.Visible)
            {
                // Opacity swings between 0.76 and 0.94 over 6.5 seconds each way, capped at 15
                // frames per second, with a 3.5-unit rise on the same timing.
                DoubleAnimation glow = new DoubleAnimation(0.76, 0.94, TimeSpan.FromSeconds(6.5))
                {
                    AutoReverse = true,
                    EasingFunction = easing
                };
                Timeline.SetDesiredFrameRate(glow, 15);
                Storyboard.SetTarget(glow, view.IconImage);
                Storyboard.SetTargetProperty(glow, new PropertyPath(UIElement.OpacityProperty));
                DoubleAnimation bob = new DoubleAnimation(0.0, -3.5, TimeSpan.FromSeconds(6.5))
                {
                    AutoReverse = true,
                    EasingFunction = easing
                };
                Timeline.SetDesiredFrameRate(bob, 15);
                Storyboard.SetTarget(bob, view.IconImage);
                Storyboard.SetTargetProperty(bob, new PropertyPath(EmbeddedResourceStore.Lookup(1938, 55868, 50, -1390977199)));
                storyboard.Children.Add(glow);
                storyboard.Children.Add(bob);
            }
        }
    }

    private void AddSidebarAndParticleAnimations(Storyboard storyboard, LoadedThemePack pack, IEasingFunction easing)
    {
        if (pack.SidebarDrift && view.BannerImage?.Source != null)
        {
            // Scales the sidebar from 1.015 to 1.045 over 24 seconds and back, at 18 frames per
            // second.
            DoubleAnimation driftX = new DoubleAnimation(1.015, 1.045, TimeSpan.FromSeconds(24.0))
            {
                AutoReverse = true,
                EasingFunction = easing
            };
            Timeline.SetDesiredFrameRate(driftX, 18);
            Storyboard.SetTarget(driftX, view.BannerImage);
            Storyboard.SetTargetProperty(driftX, new PropertyPath(EmbeddedResourceStore.Lookup(1941, 56077, 51, -2134257889)));
            DoubleAnimation driftY = new DoubleAnimation(1.015, 1.045, TimeSpan.FromSeconds(24.0))
            {
                AutoReverse = true,
                EasingFunction = easing
            };
            Timeline.SetDesiredFrameRate(driftY, 18);
            Storyboard.SetTarget(driftY, view.BannerImage);
            Storyboard.SetTargetProperty(driftY, new PropertyPath(EmbeddedResourceStore.Lookup(1942, 56128, 51, -1095827627)));
            storyboard.Children.Add(driftX);
            storyboard.Children.Add(driftY);
        }
        if (string.IsNullOrWhiteSpace(pack.ParticlePreset) || view.OverlayCanvas == null)
        {
            return;
        }
        // Walks the canvas children that BuildParticles created, so particles rebuilt after the
        // storyboard was made get no animation until the storyboard is rebuilt.
        foreach (UIElement child in view.OverlayCanvas.Children)
        {
            if (child is Path path && path.Tag is ValueTuple<double, double, double, double, double> motion)
            {
                // Each shape falls from -32 to 960 over its own duration, after its own delay, and
                // repeats. For example, the first row falls for 13.5 seconds starting at 0.
                DoubleAnimation fall = new DoubleAnimation(-32.0, 960.0, TimeSpan.FromSeconds(motion.Item3))
                {
                    BeginTime = TimeSpan.FromSeconds(motion.Item4),
                    RepeatBehavior = RepeatBehavior.Forever
                };
                Timeline.SetDesiredFrameRate(fall, 24);
                Storyboard.SetTarget(fall, path);
                // Uses the same stored property path as the cover's vertical pan.
                Storyboard.SetTargetProperty(fall, new PropertyPath(EmbeddedResourceStore.Lookup(1939, 55918, 79, -1884506145)));
                // The sideways drift runs from X to X plus drift without reversing. For example,
                // the first row goes from 280 to 390, then jumps back when the fall restarts.
                DoubleAnimation drift = new DoubleAnimation(motion.Item1, motion.Item1 + motion.Item2, TimeSpan.FromSeconds(motion.Item3))
                {
                    BeginTime = TimeSpan.FromSeconds(motion.Item4),
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = easing
                };
                Timeline.SetDesiredFrameRate(drift, 24);
                Storyboard.SetTarget(drift, path);
                Storyboard.SetTargetProperty(drift, new PropertyPath(EmbeddedResourceStore.Lookup(1937, 55789, 79, -140502897)));
                storyboard.Children.Add(fall);
                storyboard.Children.Add(drift);
                // The spin lasts 0.85 of the fall time, 11.475 seconds for a 13.5-second fall, so
                // its angle at the top changes from one pass to the next.
                DoubleAnimation spin = new DoubleAnimation(0.0, motion.Item5, TimeSpan.FromSeconds(motion.Item3 * 0.85))
                {
                    BeginTime = TimeSpan.FromSeconds(motion.Item4),
                    RepeatBehavior = RepeatBehavior.Forever
                };
                Timeline.SetDesiredFrameRate(spin, 24);
                Storyboard.SetTarget(spin, path);
                Storyboard.SetTargetProperty(spin, new PropertyPath(EmbeddedResourceStore.Lookup(1943, 56179, 80, -1579803679)));
                storyboard.Children.Add(spin);
            }
        }
    }
}
