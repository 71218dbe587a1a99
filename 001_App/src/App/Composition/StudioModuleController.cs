/*
 * Runs a per-game studio page that edits, for one chosen game, a table of pronoun pairs, a list of
 * speakers, a glossary and a style prompt with presets. It also pushes saved results into the
 * running translation pipeline. RefreshForGame picks the game and loads its guide snapshot and
 * studio config. The three Load*Rows methods then copy that data once into baseline lists, and the
 * Apply*Filter methods copy the matching rows into observable collections bound to the list
 * controls. BuildSaveData turns the baselines back into a guide document and a config, which
 * SaveStudio, the debounced guide save and export write out. Two dispatcher timers debounce
 * saving: style text saves 450 ms after the last keystroke and pair-row edits save 400 ms after
 * the last edit. When the saved game is the current game, ApplyActiveGame reloads its options into
 * the pipeline.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using DictionaryCatalog;
using PronounGuides;
using PS5Translator.Core.Pronouns;
using PS5Translator.Core.Translation;
using PS5Translator.Core.Tts;
using PS5Translator.Windows.Modules.StudioAndPresets;
using ScreenTranslation;

namespace App.Composition;

/// <summary>游戏专属 / 预设页：称呼对照表 + 说话人 + 术语表 + 风格提示词。</summary>
public sealed partial class StudioModuleController
{
    /// <summary>
    /// Used only to publish a GlossarySummary after each SaveStudio.
    /// </summary>
    private readonly global::Messaging.EventBus _eventBus;
    /// <summary>
    /// Supplies glossary lookup, the list of game ids, source names, status texts, preset matching
    /// for style text and the tone code conversions used below.
    /// </summary>
    private readonly GlossaryResolver _moduleUpdate;
    private readonly MainViewCallbacks _host;
    private readonly MainView _ui;
    /// <summary>
    /// True while TargetComboBox is being refilled, so that ApplySelectedGameRule ignores the
    /// selection changes the refill raises.
    /// </summary>
    private bool _gameRulePickerPopulating;
    /// <summary>
    /// True while code itself writes to the style box or the preset combo, so that OnStyleEdited
    /// and OnPresetChanged do not treat those writes as user input.
    /// </summary>
    private bool _suppressStyleEvents;
    /// <summary>
    /// Cached config of the current game, passed to ResolveGlossary; LoadGlossary, ApplyActiveGame
    /// and SaveStyle replace it.
    /// </summary>
    private PerGameStudioConfig _studioConfig = new();
    /// <summary>
    /// Normalized id of the game open in the editor. It starts at the same looked-up id that
    /// UpdatePairHeader and ResetGameGuide compare against to pick a special display name.
    /// </summary>
    private string _editingGameId = EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039);
    /// <summary>
    /// Guide snapshot for _editingGameId; rows are built from it, and counts come from it while a
    /// table has not been built yet.
    /// </summary>
    private GameGuide? _guide;
    /// <summary>
    /// Config read from disk for _editingGameId; glossary rows are built from it and its glossary
    /// count is shown until that table is built.
    /// </summary>
    private PerGameStudioConfig? _editingConfig;
    /// <summary>
    /// Each table-mode flag turns true once its baseline list has been built for the current
    /// editing game. From then on the baseline is the source of truth, and RefreshForGame turns all
    /// three flags off again.
    /// </summary>
    private bool _pairsTableMode;
    private bool _charsTableMode;
    private bool _glossaryTableMode;
    /// <summary>
    /// Each baseline list holds every row, including rows hidden by the filter, while the matching
    /// filtered collection holds only the visible subset and is bound to a list control.
    /// </summary>
    private readonly List<EditablePronounPairRowVm> _pairBaseline = [];
    private readonly ObservableCollection<EditablePronounPairRowVm> _pairFiltered = [];
    private readonly List<SpeakerChipItemVm> _charBaseline = [];
    private readonly ObservableCollection<SpeakerChipItemVm> _charFiltered = [];
    private readonly List<EditableGlossaryTermRowVm> _glossaryBaseline = [];
    private readonly ObservableCollection<EditableGlossaryTermRowVm> _glossaryFiltered = [];
    /// <summary>
    /// Created on the first style edit and restarted on each later one, so that only the last edit
    /// in a burst triggers a save.
    /// </summary>
    private DispatcherTimer? _styleSaveDebounceTimer;
    /// <summary>
    /// Set by a style edit and cleared by SaveStyle; FlushPendingStyle writes only while it is set.
    /// </summary>
    private bool _styleDirty;
    /// <summary>
    /// Game that the pending style text belongs to, so a flush writes to that game even if the
    /// current game has changed since the edit.
    /// </summary>
    private string _styleGameId = EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039);
    /// <summary>
    /// Created on the first pair-row edit; together with _guideDirty it debounces saving the guide.
    /// </summary>
    private DispatcherTimer? _guideSaveDebounceTimer;
    private bool _guideDirty;

    public StudioModuleController(
        global::Messaging.EventBus eventBus,
        GlossaryResolver moduleUpdate,
        MainViewCallbacks host,
        MainView ui)
    {
        _eventBus = eventBus;
        _moduleUpdate = moduleUpdate;
        _host = host;
        _ui = ui;
        // The handler for this static event only queues work on the dispatcher, so the event may
        // be raised from any thread.
        EntitlementManager.EntitlementStateChanged += OnEntitlementStateChanged;
    }

    public GameGlossary ResolveGlossary(string gameId)
        => _moduleUpdate.GetGlossary(_host.PerGameStudioFolder, gameId, _host.GameIdProvider(), _studioConfig);

    public GameGlossary LoadGlossary(string gameId)
    {
        // Replaces the cached config with the one on disk for gameId, even when gameId is not the
        // current game.
        _studioConfig = GameDataFiles.LoadStudioConfig(_host.PerGameStudioFolder, gameId);
        return _studioConfig.ToGameGlossary();
    }

    /// <summary>
    /// Does nothing until the window is loaded. Re-reads the current game's config and pushes the
    /// game id, glossary and known speakers into the running pipeline, then refreshes the pipeline
    /// so later work uses the new options.
    /// </summary>
    public void ApplyActiveGame()
    {
        if (!_host.IsWindowLoaded())
            return;

        var gameId = _host.GameIdProvider();
        _studioConfig = GameDataFiles.LoadStudioConfig(_host.PerGameStudioFolder, gameId);
        var pipeline = _host.ActivePipelineProvider();
        if (pipeline != null)
        {
            // The game id, glossary and known speakers are all read fresh for the current game
            // each time.
            pipeline.Options.GameId = gameId;
            pipeline.Options.Glossary = _studioConfig.ToGameGlossary();
            pipeline.Options.KnownSpeakers = _host.PronounResolver.GetCharacterNames(gameId);
        }

        // Runs whether or not a pipeline exists.
        _host.RefreshPipeline();
        // The style box is reloaded only when the second mode is showing, because otherwise it is
        // not visible.
        if (_ui.SecondRadioButton?.IsChecked == true)
            LoadGame(gameId);
        // This reselects the current game in the picker and reloads the editor for it through
        // RefreshForGame, which first flushes any pending guide save.
        RebuildGameRules(true);
    }

    public void RefreshPairThemes()
    {
        // Only baseline rows are walked; the filtered collection holds the same row objects, so
        // they are covered too.
        foreach (var row in _pairBaseline)
            row.RefreshTheme();
    }

    /// <summary>
    /// Known speakers are refreshed whenever the id matches the current game, even before the
    /// window is loaded. The guide is merged only for the game currently being edited.
    /// </summary>
    public void SwitchGame(string gameId)
    {
        // The id is normalized first, so both comparisons below see the same form as
        // _editingGameId.
        var gid = GameDataFiles.NormalizeGameId(gameId);
        var pipeline = _host.ActivePipelineProvider();
        if (pipeline != null && string.Equals(_host.GameIdProvider(), gid, StringComparison.OrdinalIgnoreCase))
            pipeline.Options.KnownSpeakers = _host.PronounResolver.GetCharacterNames(gid);

        if (!_host.IsWindowLoaded())
            return;
        // A guide change for a game other than the one open in the editor leaves the editor
        // untouched.
        if (!string.Equals(_editingGameId, gid, StringComparison.OrdinalIgnoreCase))
            return;

        _guide = _host.PronounResolver.GetGuideSnapshot(gid);
        // Merging adds new entries without throwing away rows the user has already edited in the
        // tables.
        MergeGuide(_guide);
        RefreshSummary();
        UpdatePairHeader();
    }

    private void MergeGuide(GameGuide guide)
    {
        // A table that has not been built needs no merge, because LoadPairRows or LoadSpeakerRows
        // will later build it from the new _guide.
        if (_pairsTableMode)
        {
            var added = false;
            foreach (var pair in guide.Pairs)
            {
                // Matching trims the row names but not the guide names and ignores case. For
                // example, a row " Alice"/"bob" blocks a guide pair "alice"/"Bob". Rows that
                // already exist are never updated from the guide.
                if (_pairBaseline.Any(r =>
                        string.Equals(r.Speaker.Trim(), pair.Speaker, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(r.Listener.Trim(), pair.Listener, StringComparison.OrdinalIgnoreCase)))
                    continue;

                var row = new EditablePronounPairRowVm
                {
                    Speaker = pair.Speaker,
                    Listener = pair.Listener,
                    Self = pair.Self ?? string.Empty,
                    Other = pair.Other ?? string.Empty,
                    SelfPlural = pair.SelfPlural ?? string.Empty,
                    ToneIndex = GlossaryResolver.ParseKindCode(pair.Tone),
                    SourceKind = pair.Source,
                };
                // Merged rows get the same baseline and save hook as the rows LoadPairRows builds.
                row.FreezeBaseline();
                // The hook is attached after the initial values are set, so building the row
                // cannot schedule a save.
                row.OnUserEdited = ScheduleGuideSave;
                _pairBaseline.Add(row);
                added = true;
            }

            // The filtered view is rebuilt only when at least one row was added.
            if (added)
                ApplyPairFilter();
        }

        if (_charsTableMode)
        {
            var added = false;
            foreach (var character in guide.Characters)
            {
                // Characters are matched by trimmed name, ignoring case; a character that is
                // already listed keeps its edited values.
                if (_charBaseline.Any(c => string.Equals(c.Name.Trim(), character.Name, StringComparison.OrdinalIgnoreCase)))
                    continue;

                _charBaseline.Add(new SpeakerChipItemVm
                {
                    Name = character.Name,
                    Gender = character.Gender,
                    Age = character.Age,
                    DefaultTone = character.DefaultTone,
                    Role = character.Role,
                    VoiceId = character.VoiceId,
                    IsVoiceDisabled = _host.IsTtsVoiceDisabled,
                    Aliases = new List<string>(character.Aliases),
                    SourceKind = character.Source,
                });
                added = true;
            }

            if (added)
                ApplySpeakerFilter();
        }
    }

    public void SelectDefaultTabs()
    {
        // Each radio button is checked only if the control exists.
        if (_ui.ModeRadioButton != null)
            _ui.ModeRadioButton.IsChecked = true;
        if (_ui.ThirdRadioButton != null)
            _ui.ThirdRadioButton.IsChecked = true;
    }

    /// <summary>
    /// With preferCurrentGame the current game is selected; otherwise the game already being edited
    /// stays selected. If neither is in the list, the first item is used.
    /// </summary>
    public void RebuildGameRules(bool preferCurrentGame)
    {
        if (_ui.TargetComboBox == null)
            return;

        // Ids come from the current game, the known character names and the dictionary catalogue,
        // merged by the resolver.
        var dictIds = _moduleUpdate.CollectGameIds(
            _host.GameIdProvider(),
            _host.PronounResolver.GetKnownCharacterNames(),
            _host.DictionaryCatalogProvider());
        var items = new List<GameRulesComboItemVm>(dictIds.Count);
        foreach (var id in dictIds)
        {
            var label = _moduleUpdate.ResolveSourceName(id);
            // The third argument marks whether a static guide is loaded for that id.
            items.Add(new GameRulesComboItemVm(id, label, _host.PronounResolver.IsStaticGuideLoaded(id), false));
        }

        // Lowercasing does not affect the match, because the lookup below ignores case.
        var currentId = preferCurrentGame
            ? _host.GameIdProvider().ToLowerInvariant()
            : _editingGameId;

        var selected = items.FirstOrDefault(x => string.Equals(x.GameId, currentId, StringComparison.OrdinalIgnoreCase))
            ?? items[0];

        // The flag stays set until the finally block, so an exception while assigning items still
        // clears it.
        _gameRulePickerPopulating = true;
        try
        {
            // Setting the source to null first makes the combo drop its old items before the new
            // list is bound.
            _ui.TargetComboBox.ItemsSource = null;
            _ui.TargetComboBox.ItemsSource = items;
            _ui.TargetComboBox.SelectedItem = selected;
        }
        finally
        {
            _gameRulePickerPopulating = false;
        }

        // RefreshForGame is called directly here, because the selection-change handler was muted
        // during the refill.
        var gid = selected.GameId;
        var showPairs = _ui.ThirdRadioButton?.IsChecked == true;
        RefreshForGame(gid, showPairs);
    }

    public void ApplySelectedGameRule()
    {
        // Selection changes raised by RebuildGameRules or before the window has loaded are
        // ignored.
        if (_gameRulePickerPopulating || !_host.IsWindowLoaded())
            return;
        if (_ui.TargetComboBox?.SelectedItem is not GameRulesComboItemVm item)
            return;

        var gid = item.GameId;
        // The pair editor is shown only when the third radio button is checked; otherwise the
        // placeholder is shown.
        var showPairs = _ui.ThirdRadioButton?.IsChecked == true;
        RefreshForGame(gid, showPairs);
    }

    public void UpdatePanelVisibility()
    {
        // The first and second radio buttons each pick their own panel; when neither is checked,
        // the dictionary panel is shown with its own sub-tabs.
        var first = _ui.FirstRadioButton?.IsChecked == true;
        var second = _ui.SecondRadioButton?.IsChecked == true;
        if (_ui.ActionPanel != null)
            _ui.ActionPanel.Visibility = first ? Visibility.Visible : Visibility.Collapsed;
        if (_ui.OptionsPanel != null)
            _ui.OptionsPanel.Visibility = second ? Visibility.Visible : Visibility.Collapsed;
        if (_ui.DictionaryPanel != null)
            _ui.DictionaryPanel.Visibility = !first && !second ? Visibility.Visible : Visibility.Collapsed;

        if (first)
        {
            // The first mode only triggers the host's lazy load of the remote catalogue; nothing
            // else on this page is refreshed.
            _host.TriggerRemoteCatalogLazyLoad();
            return;
        }

        if (second)
        {
            // The second mode reloads the style of the current game every time it is shown.
            LoadGame(_host.GameIdProvider());
            return;
        }

        if (!_host.IsWindowLoaded())
            return;

        // An empty picker means the game list has never been built, so it is built with the
        // current game selected.
        if (_ui.TargetComboBox?.Items is { Count: 0 })
            RebuildGameRules(true);

        if (_ui.TargetPanel == null)
            return;

        _ui.TargetPanel.Visibility = _ui.ThirdRadioButton?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (_ui.ResultsPanel != null)
            _ui.ResultsPanel.Visibility = _ui.FourthRadioButton?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        if (_ui.FooterPanel != null)
            _ui.FooterPanel.Visibility = _ui.FifthRadioButton?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

        // The pair editor is opened only when its table has not been built yet. When it has, this
        // step is skipped and the speaker and glossary checks run instead.
        if (_ui.ThirdRadioButton?.IsChecked == true && !_pairsTableMode)
        {
            ShowPairEditor();
            return;
        }

        if (_ui.FourthRadioButton?.IsChecked == true)
        {
            // LoadSpeakerRows builds the table only once per game but rebinds and refilters every
            // time.
            LoadSpeakerRows(true);
            return;
        }

        if (_ui.FifthRadioButton?.IsChecked == true)
            LoadGlossaryRows(true);
    }

    public void LoadGame(string gameId)
    {
        // The pending style text is flushed to its own game before _styleGameId moves to the new
        // game.
        FlushPendingStyle();
        var gid = GameDataFiles.NormalizeGameId(gameId);
        _styleGameId = gid;
        var config = GameDataFiles.LoadStudioConfig(_host.PerGameStudioFolder, gid);
        // The preset combo must be filled before UpdatePresetState can select a matching item.
        EnsurePresetItems();
        // A config without style text shows an empty box.
        SetStyleText(config.StyleInstruction ?? string.Empty);
        if (_ui.OptionLabel != null)
        {
            // The default game gets a fixed looked-up label; any other game uses its display name,
            // or else the catalogue title.
            var label = PronounLabelResolver.IsDefaultGame(gid)
                ? EmbeddedResourceStore.Lookup(1792, 51323, 32, -1157216549)
                : PronounLabelResolver.GetDisplayName(gid) ?? DictionaryCatalogLoader.ResolveTitle(gid, null, null);
            _ui.OptionLabel.Text = EmbeddedResourceStore.Lookup(1793, 51355, 15, -1005930889) + label;
        }

        // This syncs the placeholder, the clear button, the preset selection and the hint to the
        // loaded text.
        UpdatePresetState();
    }

    private void SetStyleText(string text)
    {
        // The flag is cleared in finally, so an exception while writing cannot leave style events
        // muted.
        _suppressStyleEvents = true;
        try
        {
            if (_ui.RulesStylePromptBox != null)
            {
                _ui.RulesStylePromptBox.Text = text;
                // Moving the caret to the end places it after the loaded text.
                _ui.RulesStylePromptBox.CaretIndex = text.Length;
            }
        }
        finally
        {
            _suppressStyleEvents = false;
        }
    }

    private void SaveStyle(string gameId, string? text)
    {
        // Stopping the timer and clearing the dirty flag first stops a queued tick from saving the
        // same text a second time.
        _styleSaveDebounceTimer?.Stop();
        _styleDirty = false;
        var gid = GameDataFiles.NormalizeGameId(gameId);
        // The text is trimmed before it is stored, and null is stored as an empty string.
        var style = text?.Trim() ?? string.Empty;
        // The config is read from disk again and only StyleInstruction is changed, so the other
        // saved fields are written back unchanged.
        var config = GameDataFiles.LoadStudioConfig(_host.PerGameStudioFolder, gid);
        config.StyleInstruction = style;
        GameDataFiles.SaveStudioConfig(_host.PerGameStudioFolder, config, gid);
        // The editor's in-memory copy is updated only when the same game is open in the editor.
        if (_editingConfig != null && string.Equals(_editingGameId, gid, StringComparison.OrdinalIgnoreCase))
            _editingConfig.StyleInstruction = style;

        // Only the current game's cached config and the running pipeline's glossary are refreshed.
        if (!string.Equals(gid, _host.GameIdProvider(), StringComparison.OrdinalIgnoreCase))
            return;

        // Only when gid is the current game are the cache and the pipeline's glossary replaced,
        // with the config just written.
        _studioConfig = config;
        var pipeline = _host.ActivePipelineProvider();
        if (pipeline != null)
            pipeline.Options.Glossary = config.ToGameGlossary();
    }

    public void FlushPendingStyle()
    {
        // Nothing is written unless an edit is pending and the style box exists.
        if (!_styleDirty || _ui.RulesStylePromptBox == null)
            return;

        // The text is saved to _styleGameId, the game captured when the edit happened, which may
        // differ from the current game by now.
        SaveStyle(_styleGameId, _ui.RulesStylePromptBox.Text);
    }

    private void ScheduleGuideSave()
    {
        // Called through each pair row's OnUserEdited hook.
        _guideDirty = true;
        if (_guideSaveDebounceTimer == null)
        {
            // The timer is created once and reused; as a DispatcherTimer, its tick runs on the UI
            // thread.
            _guideSaveDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400d) };
            _guideSaveDebounceTimer.Tick += OnGuideSaveTimerTick;
        }

        // Stop followed by Start restarts the 400 ms interval, so a burst of edits leads to one
        // save 400 ms after the last edit.
        _guideSaveDebounceTimer.Stop();
        _guideSaveDebounceTimer.Start();
    }

    private void FlushGuideSave()
    {
        // The timer is stopped even when nothing is pending, so a queued tick cannot flush later.
        _guideSaveDebounceTimer?.Stop();
        if (!_guideDirty)
            return;

        // The flag is cleared before saving. That also stops re-entry: ApplyActiveGame leads to
        // RebuildGameRules, then RefreshForGame, then back here, which returns at once.
        _guideDirty = false;
        // Only the guide part is saved here; the glossary and style config are left as they are on
        // disk. The guide holds both pairs and speakers, so speaker changes are written too.
        var guide = BuildSaveData().Item1;
        _host.PronounResolver.SaveGuide(_editingGameId, guide);
        // The snapshot is taken again after saving, so the summary counts match what was written.
        _guide = _host.PronounResolver.GetGuideSnapshot(_editingGameId);
        RefreshSummary();
        // The pipeline is refreshed only when the edited game is the one currently running.
        if (string.Equals(_editingGameId, _host.GameIdProvider(), StringComparison.OrdinalIgnoreCase))
            ApplyActiveGame();
    }

    public void RefreshForGame(string gameId, bool showPairs)
    {
        // Pending pair edits are written to the old game before _editingGameId changes.
        FlushGuideSave();
        _editingGameId = GameDataFiles.NormalizeGameId(gameId);
        // All three tables are marked unbuilt, so each one is rebuilt from the new guide or config
        // when it is next shown.
        _pairsTableMode = false;
        _charsTableMode = false;
        _glossaryTableMode = false;
        // Glossary rows are written only by SaveStudio, so glossary edits that have not been saved
        // are dropped here.
        _pairBaseline.Clear();
        _pairFiltered.Clear();
        _charBaseline.Clear();
        _charFiltered.Clear();
        _glossaryBaseline.Clear();
        _glossaryFiltered.Clear();
        // This always loads the style of the current game, not the game being edited.
        if (_ui.SecondRadioButton?.IsChecked == true
            || string.Equals(_editingGameId, _host.GameIdProvider(), StringComparison.OrdinalIgnoreCase))
            LoadGame(_host.GameIdProvider());

        // The snapshot and config are read for the game being edited, which may differ from the
        // current game.
        _guide = _host.PronounResolver.GetGuideSnapshot(_editingGameId);
        _editingConfig = GameDataFiles.LoadStudioConfig(_host.PerGameStudioFolder, _editingGameId);
        // While the table modes are off, clearing the filter boxes cannot refilter anything,
        // because the Refresh*Filter methods check those flags.
        if (_ui.PronounPairFilterBox != null)
            _ui.PronounPairFilterBox.Text = string.Empty;
        if (_ui.SpeakerFilterBox != null)
            _ui.SpeakerFilterBox.Text = string.Empty;
        if (_ui.GlossaryFilterBox != null)
            _ui.GlossaryFilterBox.Text = string.Empty;

        // At this point the counts come from the new snapshot and config, because no table has
        // been built yet.
        RefreshSummary();
        UpdatePairHeader();
        // With showPairs the pair table is built and shown; otherwise the placeholder border is
        // shown and the editor panel is hidden.
        if (showPairs)
        {
            ShowPairEditor();
        }
        else
        {
            if (_ui.DetailBorder != null)
                _ui.DetailBorder.Visibility = Visibility.Visible;
            if (_ui.DetailPanel != null)
                _ui.DetailPanel.Visibility = Visibility.Collapsed;
        }

        // The speaker and glossary tables are built only if their tab is the one showing.
        if (_ui.FourthRadioButton?.IsChecked == true)
            LoadSpeakerRows(true);
        if (_ui.FifthRadioButton?.IsChecked == true)
            LoadGlossaryRows(true);
    }

    // ── 风格提示词 / 预设 ──

    private void EnsurePresetItems()
    {
        // The combo is filled only once; a combo that already has items is left alone.
        if (_ui.VoiceComboBox == null || _ui.VoiceComboBox.Items.Count > 0)
            return;

        // Filling the combo sets SelectedIndex, so events are muted to keep OnPresetChanged from
        // running.
        _suppressStyleEvents = true;
        try
        {
            FillPresetItems(_ui.VoiceComboBox);
        }
        finally
        {
            _suppressStyleEvents = false;
        }
    }

    /// <summary>
    /// Index 0 is a placeholder with an empty Tag, meaning no preset. Presets follow from index 1
    /// in PresetCatalog.All order.
    /// </summary>
    private static void FillPresetItems(ComboBox combo)
    {
        combo.Items.Clear();
        // The placeholder label includes the number of presets, set between two looked-up strings.
        combo.Items.Add(new ComboBoxItem
        {
            Content = $"{EmbeddedResourceStore.Lookup(1794, 51370, 49, -1064226337)}{PresetCatalog.All.Count}{EmbeddedResourceStore.Lookup(1795, 51419, 55, -317270451)}",
            Tag = string.Empty,
        });
        foreach (var preset in PresetCatalog.All)
        {
            combo.Items.Add(new ComboBoxItem
            {
                Content = preset.Label,
                Tag = preset.Id,
                ToolTip = preset.Description,
            });
        }

        combo.SelectedIndex = 0;
    }

    private void UpdatePresetState()
    {
        // The resolver sorts the text into empty or not, matched to a preset or custom, and gives
        // a description for the hint.
        var state = _moduleUpdate.CreateTextInfo(_ui.RulesStylePromptBox?.Text);
        if (_ui.PathLabel != null)
            _ui.PathLabel.Visibility = state.HasText ? Visibility.Collapsed : Visibility.Visible;
        if (_ui.ClearStylePromptButton != null)
            _ui.ClearStylePromptButton.IsEnabled = state.HasText;

        // The selection is synced only when the combo has been filled.
        if (_ui.VoiceComboBox?.Items is { Count: > 0 })
        {
            var index = FindPresetIndex(_ui.VoiceComboBox, state.MatchedPresetId);
            _suppressStyleEvents = true;
            try
            {
                // The index is set only when it changes, and with events muted, so syncing never
                // re-applies a preset.
                if (_ui.VoiceComboBox.SelectedIndex != index)
                    _ui.VoiceComboBox.SelectedIndex = index;
            }
            finally
            {
                _suppressStyleEvents = false;
            }
        }

        if (_ui.HintText != null)
        {
            // A resource reference is used for the colour, so the hint follows theme changes.
            // Custom text that matches no preset gets a different brush key.
            _ui.HintText.SetResourceReference(
                TextBlock.ForegroundProperty,
                state.IsCustomUnmatched
                    ? EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057)
                    : EmbeddedResourceStore.Lookup(57, 1933, 12, -1656436049));
            _ui.HintText.Text = state.DescriptionText;
        }
    }

    private static int FindPresetIndex(ComboBox combo, string? matchedId)
    {
        // A blank id means no preset matched, so the placeholder at index 0 is chosen.
        if (string.IsNullOrWhiteSpace(matchedId))
            return 0;

        // The search starts at 1 to skip the placeholder. For example, if the item at index 3 has
        // a Tag equal to matchedId ignoring case, 3 is returned; with no match, 0 is returned.
        for (var i = 1; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ComboBoxItem item
                && item.Tag is string tag
                && string.Equals(tag, matchedId, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return 0;
    }

    /// <summary>
    /// Applies a preset and saves it at once to the current game, with no debounce. The placeholder
    /// item, whose Tag is empty, and presets without prompt text are ignored, so choosing the
    /// placeholder leaves the text alone.
    /// </summary>
    public void OnPresetChanged()
    {
        // Selection changes made by the code itself, or before the window has loaded, are ignored.
        if (_suppressStyleEvents || !_host.IsWindowLoaded())
            return;
        if (_ui.VoiceComboBox == null || _ui.RulesStylePromptBox == null)
            return;
        if (_ui.VoiceComboBox.SelectedItem is not ComboBoxItem item)
            return;
        if (item.Tag is not string presetId || string.IsNullOrWhiteSpace(presetId))
            return;

        var preset = PresetCatalog.FindPreset(presetId);
        if (preset == null || string.IsNullOrWhiteSpace(preset.Prompt))
            return;

        // The box is written with events muted, so OnStyleEdited does not also start a debounced
        // save.
        SetStyleText(preset.Prompt);
        // The preset goes to the current game, not to the game open in the editor.
        var gid = GameDataFiles.NormalizeGameId(_host.GameIdProvider());
        _styleGameId = gid;
        SaveStyle(gid, preset.Prompt);
        // Running this after the save syncs the combo and hint to the new text.
        UpdatePresetState();
        _host.ShowStudioStatus(
            EmbeddedResourceStore.Lookup(1796, 51474, 42, -395912529) + preset.Label + EmbeddedResourceStore.Lookup(1797, 51516, 3, -1112497925),
            StudioModuleStatusTone.Success);
    }

    /// <summary>
    /// Debounces the style save to 450 ms after the last keystroke. The target game is the current
    /// game, captured anew on each edit.
    /// </summary>
    public void OnStyleEdited()
    {
        // Text written by SetStyleText is muted and does not count as an edit.
        if (_suppressStyleEvents || !_host.IsWindowLoaded())
            return;

        // The game is captured anew on every keystroke, so the eventual flush goes to the game
        // that was current at the last edit.
        _styleGameId = GameDataFiles.NormalizeGameId(_host.GameIdProvider());
        _styleDirty = true;
        if (_styleSaveDebounceTimer == null)
        {
            _styleSaveDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450d) };
            _styleSaveDebounceTimer.Tick += OnStyleSaveTimerTick;
        }

        // Each edit restarts the 450 ms interval, so a save happens only after typing pauses.
        _styleSaveDebounceTimer.Stop();
        _styleSaveDebounceTimer.Start();
        // The preset match and hint are updated on every keystroke, even though saving waits for
        // the timer.
        UpdatePresetState();
    }

    public void ResetStyle()
    {
        if (_ui.RulesStylePromptBox == null)
            return;

        // Clearing the box is muted, and the empty style is saved at once with no debounce.
        SetStyleText(string.Empty);
        var gid = GameDataFiles.NormalizeGameId(_host.GameIdProvider());
        _styleGameId = gid;
        SaveStyle(gid, string.Empty);
        UpdatePresetState();
        // Focus returns to the empty box so the user can type a new prompt.
        _ui.RulesStylePromptBox.Focus();
        _host.ShowStudioStatus(EmbeddedResourceStore.Lookup(1798, 51519, 99, -1177653743), StudioModuleStatusTone.Info);
    }

    // ── 概览 / 标题 ──

    private void RefreshSummary()
    {
        if (_ui.StatusText == null || _ui.StatusEllipse == null)
            return;

        // Each count comes from its baseline once the table is built, otherwise from the snapshot
        // or config. For example, a guide with 2 pairs plus one added row shows 3 before anything
        // is saved.
        var pairCount = _pairsTableMode ? _pairBaseline.Count : _guide?.Pairs.Count ?? 0;
        var charCount = _charsTableMode ? _charBaseline.Count : _guide?.Characters.Count ?? 0;
        var glossaryCount = _glossaryTableMode ? _glossaryBaseline.Count : _editingConfig?.Glossary.Count ?? 0;
        // The resolver turns the guide and the three counts into the badge text, the dot colour
        // key and the three tab labels.
        var summary = _moduleUpdate.BuildStatusText(_guide, pairCount, charCount, glossaryCount);
        _ui.StatusText.Text = summary.BadgeSummaryText;
        // The dot colour is set as a resource reference from the key the resolver returns.
        _ui.StatusEllipse.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, summary.DotResourceKey);
        if (_ui.ThirdRadioButton != null)
            _ui.ThirdRadioButton.Content = summary.PairText;
        if (_ui.FourthRadioButton != null)
            _ui.FourthRadioButton.Content = summary.CharacterText;
        if (_ui.FifthRadioButton != null)
            _ui.FifthRadioButton.Content = summary.GlossaryText;
        if (_ui.TargetLabel != null)
            _ui.TargetLabel.Text = $"{pairCount}{EmbeddedResourceStore.Lookup(1800, 51632, 16, -1565033281)}";
        if (_ui.CountText != null)
            _ui.CountText.Text = $"{charCount}{EmbeddedResourceStore.Lookup(1801, 51648, 12, -1047311181)}";
        if (_ui.LogLabel != null)
            _ui.LogLabel.Text = $"{glossaryCount}{EmbeddedResourceStore.Lookup(1799, 51618, 14, -1961090607)}";
    }

    private void UpdatePairHeader()
    {
        // The count uses the same source rule as RefreshSummary.
        var count = _pairsTableMode ? _pairBaseline.Count : _guide?.Pairs.Count ?? 0;
        // The special default id gets a fixed looked-up name; any other id uses its catalogue
        // title.
        var gameName = string.Equals(_editingGameId, EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039), StringComparison.OrdinalIgnoreCase)
            ? EmbeddedResourceStore.Lookup(1802, 51660, 19, -1916333193)
            : DictionaryCatalogLoader.ResolveTitle(_editingGameId, null, null);

        if (_ui.DetailTitle != null)
        {
            // A zero count gets a message without a number; otherwise the count is placed between
            // looked-up strings.
            _ui.DetailTitle.Text = count <= 0
                ? EmbeddedResourceStore.Lookup(1803, 51679, 35, -1415129339) + gameName
                : $"{EmbeddedResourceStore.Lookup(1804, 51714, 4, -447039195)}{count}{EmbeddedResourceStore.Lookup(1805, 51718, 33, -1504774491)}{gameName}";
        }

        if (_ui.DetailSubtitle != null)
        {
            _ui.DetailSubtitle.Text = count <= 0
                ? EmbeddedResourceStore.Lookup(1806, 51751, 31, -1664308783)
                : $"{EmbeddedResourceStore.Lookup(1807, 51782, 34, -1732268291)}{count}{EmbeddedResourceStore.Lookup(81, 2224, 1, -1878029297)}";
        }
    }

    // ── 行数据加载 ──

    private void LoadPairRows(bool bind)
    {
        // The table is built only once per editing game; later calls only rebind and refilter.
        if (!_pairsTableMode)
        {
            _pairBaseline.Clear();
            // A null guide leaves the table empty, but it still counts as built.
            if (_guide != null)
            {
                foreach (var pair in _guide.Pairs)
                {
                    var row = new EditablePronounPairRowVm
                    {
                        Speaker = pair.Speaker,
                        Listener = pair.Listener,
                        Self = pair.Self ?? string.Empty,
                        Other = pair.Other ?? string.Empty,
                        SelfPlural = pair.SelfPlural ?? string.Empty,
                        ToneIndex = GlossaryResolver.ParseKindCode(pair.Tone),
                        SourceKind = pair.Source,
                    };
                    // The baseline is frozen before the save hook is attached, so only later user
                    // edits schedule a guide save.
                    row.FreezeBaseline();
                    row.OnUserEdited = ScheduleGuideSave;
                    _pairBaseline.Add(row);
                }
            }

            _pairsTableMode = true;
        }

        // With bind false the table is built without touching the list control; BuildSaveData and
        // AddDefaultPairs use this.
        if (bind && _ui.ResultsListBox != null)
        {
            // ItemsSource is assigned only when it differs, so the list control is not rebound on
            // every call.
            if (!ReferenceEquals(_ui.ResultsListBox.ItemsSource, _pairFiltered))
                _ui.ResultsListBox.ItemsSource = _pairFiltered;
            ApplyPairFilter();
        }
    }

    private void LoadSpeakerRows(bool bind)
    {
        // Speaker items get no edit hook. Their changes reach disk through SaveStudio or along
        // with the next debounced guide save.
        if (!_charsTableMode)
        {
            _charBaseline.Clear();
            if (_guide != null)
            {
                foreach (var character in _guide.Characters)
                {
                    _charBaseline.Add(new SpeakerChipItemVm
                    {
                        Name = character.Name,
                        Gender = character.Gender,
                        Age = character.Age,
                        DefaultTone = character.DefaultTone,
                        Role = character.Role,
                        VoiceId = character.VoiceId,
                        IsVoiceDisabled = _host.IsTtsVoiceDisabled,
                        Aliases = new List<string>(character.Aliases),
                        SourceKind = character.Source,
                    });
                }
            }

            _charsTableMode = true;
        }

        if (bind && _ui.ItemsHost != null)
        {
            if (!ReferenceEquals(_ui.ItemsHost.ItemsSource, _charFiltered))
                _ui.ItemsHost.ItemsSource = _charFiltered;
            ApplySpeakerFilter();
        }
    }

    public void RefreshSpeakerChips()
    {
        foreach (var chip in _charBaseline)
            chip.RefreshUi();
    }

    private void LoadGlossaryRows(bool bind)
    {
        if (!_glossaryTableMode)
        {
            _glossaryBaseline.Clear();
            // Glossary rows come from the editor's config, not from the guide.
            if (_editingConfig != null)
            {
                foreach (var entry in _editingConfig.Glossary)
                {
                    _glossaryBaseline.Add(new EditableGlossaryTermRowVm
                    {
                        Source = entry.Source,
                        Target = entry.Target,
                        KeepOriginal = entry.KeepOriginal,
                    });
                }
            }

            _glossaryTableMode = true;
        }

        if (bind && _ui.LogListBox != null)
        {
            if (!ReferenceEquals(_ui.LogListBox.ItemsSource, _glossaryFiltered))
                _ui.LogListBox.ItemsSource = _glossaryFiltered;
            ApplyGlossaryFilter();
        }
    }

    public void ShowPairEditor()
    {
        // The pair table is built and bound before the editor panel is made visible.
        LoadPairRows(true);
        if (_ui.DetailBorder != null)
            _ui.DetailBorder.Visibility = Visibility.Collapsed;
        if (_ui.DetailPanel != null)
            _ui.DetailPanel.Visibility = Visibility.Visible;
        // The summary is refreshed because the pair count now comes from the built table.
        RefreshSummary();
    }

    public void UpdateEditorVisibility()
    {
        if (_ui.DetailPanel != null)
            _ui.DetailPanel.Visibility = Visibility.Collapsed;
        if (_ui.DetailBorder != null)
            _ui.DetailBorder.Visibility = Visibility.Visible;
        // Only the header is refreshed; the built table and its rows are kept.
        UpdatePairHeader();
    }

    // ── 筛选 ──

    private void ApplyPairFilter()
    {
        // The search is trimmed, so a filter box holding only spaces counts as empty and shows
        // every row.
        var search = _ui.PronounPairFilterBox?.Text?.Trim() ?? string.Empty;
        if (_ui.DetailHint != null)
            _ui.DetailHint.Visibility = string.IsNullOrEmpty(search) ? Visibility.Visible : Visibility.Collapsed;

        // The filtered collection is rebuilt from scratch in baseline order, so newly added rows
        // at index 0 show first.
        _pairFiltered.Clear();
        foreach (var row in _pairBaseline)
        {
            // Matching is a case-insensitive substring test on speaker, listener, self and other;
            // SelfPlural is not searched. For example, "ali" matches a speaker "Alice".
            if (string.IsNullOrEmpty(search)
                || row.Speaker.Contains(search, StringComparison.OrdinalIgnoreCase)
                || row.Listener.Contains(search, StringComparison.OrdinalIgnoreCase)
                || row.Self.Contains(search, StringComparison.OrdinalIgnoreCase)
                || row.Other.Contains(search, StringComparison.OrdinalIgnoreCase))
                _pairFiltered.Add(row);
        }

        // The label shows the full number of rows, not the number that match.
        if (_ui.TargetLabel != null)
            _ui.TargetLabel.Text = $"{_pairBaseline.Count}{EmbeddedResourceStore.Lookup(1800, 51632, 16, -1565033281)}";
    }

    private void ApplySpeakerFilter()
    {
        var search = _ui.SpeakerFilterBox?.Text?.Trim() ?? string.Empty;
        if (_ui.NoteLabel != null)
            _ui.NoteLabel.Visibility = string.IsNullOrEmpty(search) ? Visibility.Visible : Visibility.Collapsed;

        _charFiltered.Clear();
        // Speakers are shown sorted by name ignoring case; the baseline order itself is not
        // changed.
        foreach (var chip in _charBaseline.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
        {
            // A speaker matches on its name or on any alias.
            if (string.IsNullOrEmpty(search)
                || chip.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                || chip.Aliases.Any(a => a.Contains(search, StringComparison.OrdinalIgnoreCase)))
                _charFiltered.Add(chip);
        }

        if (_ui.CountText != null)
            _ui.CountText.Text = $"{_charBaseline.Count}{EmbeddedResourceStore.Lookup(1801, 51648, 12, -1047311181)}";
    }

    private void ApplyGlossaryFilter()
    {
        var search = _ui.GlossaryFilterBox?.Text?.Trim() ?? string.Empty;
        if (_ui.FooterText != null)
            _ui.FooterText.Visibility = string.IsNullOrEmpty(search) ? Visibility.Visible : Visibility.Collapsed;

        _glossaryFiltered.Clear();
        foreach (var row in _glossaryBaseline)
        {
            // Glossary rows match on source or target text.
            if (string.IsNullOrEmpty(search)
                || row.Source.Contains(search, StringComparison.OrdinalIgnoreCase)
                || row.Target.Contains(search, StringComparison.OrdinalIgnoreCase))
                _glossaryFiltered.Add(row);
        }

        if (_ui.LogLabel != null)
            _ui.LogLabel.Text = $"{_glossaryBaseline.Count}{EmbeddedResourceStore.Lookup(1799, 51618, 14, -1961090607)}";
    }

    public void RefreshPairFilter()
    {
        // Before the table is built the baseline is empty, so filtering then would wrongly show
        // nothing; the flag check prevents that.
        if (_pairsTableMode)
            ApplyPairFilter();
    }

    public void RefreshSpeakerFilter()
    {
        if (_charsTableMode)
            ApplySpeakerFilter();
    }

    public void RefreshGlossaryFilter()
    {
        if (_glossaryTableMode)
            ApplyGlossaryFilter();
    }

    public void UpdateSpeakerHint()
    {
        // The label is visible only while the name input is empty.
        if (_ui.FilterLabel != null && _ui.SpeakerNameInputBox != null)
            _ui.FilterLabel.Visibility = string.IsNullOrEmpty(_ui.SpeakerNameInputBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    public void UpdateGlossaryHint()
    {
        // The label is visible only while the aliases input is empty.
        if (_ui.OutputLabel != null && _ui.SpeakerAliasesInputBox != null)
            _ui.OutputLabel.Visibility = string.IsNullOrEmpty(_ui.SpeakerAliasesInputBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── 称呼对照表 ──

    public void AddPairRow()
    {
        // The table is built and shown first, so the new row is added to rows loaded from the
        // guide rather than to an empty list.
        ShowPairEditor();
        // The new row starts with looked-up default values and tone index 0.
        var row = new EditablePronounPairRowVm
        {
            Speaker = EmbeddedResourceStore.Lookup(1808, 51816, 13, -1411572873),
            Listener = EmbeddedResourceStore.Lookup(1809, 51829, 13, -515462525),
            Self = EmbeddedResourceStore.Lookup(1810, 51842, 4, -2062125803),
            Other = EmbeddedResourceStore.Lookup(1811, 51846, 3, -316825463),
            SelfPlural = EmbeddedResourceStore.Lookup(1812, 51849, 9, -461303235),
            ToneIndex = 0,
            SourceKind = EmbeddedResourceStore.Lookup(1083, 32847, 4, -1531503395),
        };
        // New rows go at the top of the baseline, so they appear first.
        _pairBaseline.Insert(0, row);
        // Only one of the two runs: when a filter is active, its text is cleared; when none is
        // active, the view is refiltered directly.
        if (!string.IsNullOrEmpty(_ui.PronounPairFilterBox?.Text))
            _ui.PronounPairFilterBox.Text = string.Empty;
        else
            ApplyPairFilter();
        RefreshSummary();
    }

    public void AddDefaultPairs()
    {
        ShowPairEditor();
        // The speaker table is built without binding, only so the first two speaker names can be
        // read.
        LoadSpeakerRows(false);
        // When fewer than two speakers exist, looked-up placeholder names fill the gaps.
        var first = _charBaseline.Count >= 1 ? _charBaseline[0].Name : EmbeddedResourceStore.Lookup(1808, 51816, 13, -1411572873);
        var second = _charBaseline.Count >= 2 ? _charBaseline[1].Name : EmbeddedResourceStore.Lookup(1809, 51829, 13, -515462525);
        // The second-to-first pair is inserted first and then pushed down. The final order is
        // first-to-second at index 0 and second-to-first at index 1, with the self and other
        // values swapped between the two rows.
        _pairBaseline.Insert(0, new EditablePronounPairRowVm
        {
            Speaker = second,
            Listener = first,
            Self = EmbeddedResourceStore.Lookup(1813, 51858, 2, -1776425443),
            Other = EmbeddedResourceStore.Lookup(1811, 51846, 3, -316825463),
            SelfPlural = EmbeddedResourceStore.Lookup(1812, 51849, 9, -461303235),
            ToneIndex = 1,
            SourceKind = EmbeddedResourceStore.Lookup(1083, 32847, 4, -1531503395),
        });
        _pairBaseline.Insert(0, new EditablePronounPairRowVm
        {
            Speaker = first,
            Listener = second,
            Self = EmbeddedResourceStore.Lookup(1811, 51846, 3, -316825463),
            Other = EmbeddedResourceStore.Lookup(1813, 51858, 2, -1776425443),
            SelfPlural = EmbeddedResourceStore.Lookup(1812, 51849, 9, -461303235),
            ToneIndex = 1,
            SourceKind = EmbeddedResourceStore.Lookup(1083, 32847, 4, -1531503395),
        });
        if (!string.IsNullOrEmpty(_ui.PronounPairFilterBox?.Text))
            _ui.PronounPairFilterBox.Text = string.Empty;
        else
            ApplyPairFilter();
        RefreshSummary();
    }

    public void RemovePairRow(object sender)
    {
        // The button's Tag carries the row it belongs to; any other sender is ignored.
        if (sender is not Button { Tag: EditablePronounPairRowVm row })
            return;

        // The row is removed from both lists, so the view changes without a refilter.
        _pairBaseline.Remove(row);
        _pairFiltered.Remove(row);
        RefreshSummary();
    }

    public void RemoveDefaultPairs()
    {
        // The table is built and bound first, so rows still in the guide can be removed too.
        LoadPairRows(true);
        // Only rows whose SourceKind equals one looked-up value are removed; the number removed
        // goes into the status text.
        var removed = _pairBaseline.RemoveAll(r =>
            string.Equals(r.SourceKind, EmbeddedResourceStore.Lookup(1874, 53961, 7, -1468022539), StringComparison.OrdinalIgnoreCase));
        ApplyPairFilter();
        RefreshSummary();
        _host.ShowStudioStatus(
            $"{EmbeddedResourceStore.Lookup(1814, 51860, 10, -1536604019)}{removed}{EmbeddedResourceStore.Lookup(1815, 51870, 74, -1796255651)}",
            StudioModuleStatusTone.Info);
    }

    // ── 说话人 ──

    private void AppendVoiceOptions(List<SpeakerVoiceOptionItemVm> options, string groupLabel, IReadOnlyList<TtsVoiceSpec> voices)
    {
        foreach (var voice in voices)
        {
            // A quality symbol, when present, gets a looked-up separator; when absent it adds
            // nothing.
            var quality = string.IsNullOrEmpty(voice.QualitySymbol)
                ? string.Empty
                : voice.QualitySymbol + EmbeddedResourceStore.Lookup(332, 11123, 1, -235296251);
            // Each label joins the group label, the quality part, the display name and, for a
            // voice the user disabled, a looked-up suffix.
            var label = $"{EmbeddedResourceStore.Lookup(595, 18579, 1, -340542787)}{groupLabel}{EmbeddedResourceStore.Lookup(597, 18588, 2, -61415231)}{quality}{voice.DisplayName}{(_host.IsTtsVoiceDisabled(voice.Id) ? EmbeddedResourceStore.Lookup(1823, 52019, 13, -890128525) : string.Empty)}";
            options.Add(new SpeakerVoiceOptionItemVm(voice.Id, label));
        }
    }

    public void RefreshVoiceOptions()
    {
        var name = _ui.SpeakerNameInputBox?.Text?.Trim() ?? string.Empty;
        // Index 1 and index 2 map to two looked-up gender values; every other index, including a
        // missing combo, maps to a third.
        var gender = _ui.SourceComboBox?.SelectedIndex switch
        {
            1 => EmbeddedResourceStore.Lookup(1027, 31453, 4, -77831465),
            2 => EmbeddedResourceStore.Lookup(1028, 31457, 6, -73073931),
            _ => EmbeddedResourceStore.Lookup(1824, 52032, 7, -221982399),
        };
        // A missing selection or a value that is not a string gives null.
        var voiceId = _ui.EncodingComboBox?.SelectedValue as string;
        PreviewVoice(name, gender, voiceId);
    }

    public void PreviewSpeakerVoice(object sender)
    {
        // The speaker comes from the button's Tag, as in the other row buttons.
        if (sender is not Button { Tag: SpeakerChipItemVm chip })
            return;

        PreviewVoice(chip.Name, chip.Gender, chip.VoiceId);
    }

    public void EditSpeaker(object sender)
    {
        if (sender is not Button { Tag: SpeakerChipItemVm chip })
            return;

        if (_ui.SpeakerNameInputBox != null)
            _ui.SpeakerNameInputBox.Text = chip.Name;
        if (_ui.SpeakerAliasesInputBox != null)
            _ui.SpeakerAliasesInputBox.Text = string.Join(EmbeddedResourceStore.Lookup(318, 10632, 2, -1717390859), chip.Aliases);
        if (_ui.SourceComboBox != null)
        {
            // This is the reverse of the gender mapping in SaveSpeaker: a gender that matches
            // neither looked-up value maps to index 0.
            var genderIndex = chip.Gender == EmbeddedResourceStore.Lookup(1027, 31453, 4, -77831465)
                ? 1
                : chip.Gender == EmbeddedResourceStore.Lookup(1028, 31457, 6, -73073931) ? 2 : 0;
            _ui.SourceComboBox.SelectedIndex = genderIndex;
        }

        if (_ui.FormatComboBox != null)
            _ui.FormatComboBox.SelectedIndex = GlossaryResolver.ParseKindCode(chip.DefaultTone);
        if (_ui.EncodingComboBox != null)
        {
            // A voice id not in the list leaves SelectedIndex at -1, so the first item, the
            // automatic choice, is selected instead.
            _ui.EncodingComboBox.SelectedValue = chip.VoiceId ?? string.Empty;
            if (_ui.EncodingComboBox.SelectedIndex < 0)
                _ui.EncodingComboBox.SelectedIndex = 0;
        }
    }

    public void SaveSpeaker()
    {
        // The table is built and bound first, so a save lands among speakers loaded from the
        // guide.
        LoadSpeakerRows(true);
        var name = _ui.SpeakerNameInputBox?.Text?.Trim() ?? string.Empty;
        // A blank name stops the save with a warning and leaves the form as it is.
        if (string.IsNullOrWhiteSpace(name))
        {
            _host.ShowStudioStatus(EmbeddedResourceStore.Lookup(1838, 52715, 48, -273352451), StudioModuleStatusTone.Warning);
            return;
        }

        var gender = _ui.SourceComboBox?.SelectedIndex switch
        {
            1 => EmbeddedResourceStore.Lookup(1027, 31453, 4, -77831465),
            2 => EmbeddedResourceStore.Lookup(1028, 31457, 6, -73073931),
            _ => EmbeddedResourceStore.Lookup(1824, 52032, 7, -221982399),
        };
        // The combo index is converted to a tone code; a missing combo counts as index 0.
        var tone = GlossaryResolver.KindToCode(_ui.FormatComboBox?.SelectedIndex ?? 0);
        var voiceId = _ui.EncodingComboBox?.SelectedValue as string;
        // A blank voice id, the automatic choice, is stored as null.
        if (string.IsNullOrWhiteSpace(voiceId))
            voiceId = null;
        // Aliases are split on commas, trimmed, stripped of empty entries and made unique ignoring
        // case. For example, "Al, al , Bob,," gives ["Al", "Bob"].
        var aliases = (_ui.SpeakerAliasesInputBox?.Text ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(a => a.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // An existing speaker is matched by name ignoring case, so saving "ALICE" updates "Alice"
        // and changes its stored casing.
        var existing = _charBaseline.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            // Age and Role are not in the form, so an updated speaker keeps its old values for
            // them.
            existing.Name = name;
            existing.Gender = gender;
            existing.DefaultTone = tone;
            existing.VoiceId = voiceId;
            existing.Aliases = aliases;
            // Saved speakers are marked with the same looked-up source kind used for rows added by
            // hand.
            existing.SourceKind = EmbeddedResourceStore.Lookup(1083, 32847, 4, -1531503395);
            existing.RefreshUi();
        }
        else
        {
            // A new speaker gets no age or role; BuildSaveData later fills a blank age with a
            // default.
            _charBaseline.Add(new SpeakerChipItemVm
            {
                Name = name,
                Gender = gender,
                DefaultTone = tone,
                VoiceId = voiceId,
                IsVoiceDisabled = _host.IsTtsVoiceDisabled,
                Aliases = aliases,
                SourceKind = EmbeddedResourceStore.Lookup(1083, 32847, 4, -1531503395),
            });
        }

        // The form is cleared after saving; the gender and tone combos keep their values for the
        // next entry.
        if (_ui.SpeakerNameInputBox != null)
            _ui.SpeakerNameInputBox.Text = string.Empty;
        if (_ui.SpeakerAliasesInputBox != null)
            _ui.SpeakerAliasesInputBox.Text = string.Empty;
        if (_ui.EncodingComboBox != null)
            _ui.EncodingComboBox.SelectedIndex = 0;

        // The change stays in memory only; nothing is written to disk here.
        ApplySpeakerFilter();
        RefreshSummary();
        _host.ShowStudioStatus(
            EmbeddedResourceStore.Lookup(1836, 52644, 31, -1601965763) + name + EmbeddedResourceStore.Lookup(1837, 52675, 40, -1499788449),
            StudioModuleStatusTone.Success);
    }

    public void DeleteSpeaker(object sender)
    {
        if (sender is not Button { Tag: SpeakerChipItemVm chip })
            return;

        _charBaseline.Remove(chip);
        _charFiltered.Remove(chip);
        RefreshSummary();
    }

    public void RemoveDefaultSpeakers()
    {
        LoadSpeakerRows(true);
        // This works like RemoveDefaultPairs, matching the same looked-up source kind.
        var removed = _charBaseline.RemoveAll(c =>
            string.Equals(c.SourceKind, EmbeddedResourceStore.Lookup(1874, 53961, 7, -1468022539), StringComparison.OrdinalIgnoreCase));
        ApplySpeakerFilter();
        RefreshSummary();
        _host.ShowStudioStatus(
            $"{EmbeddedResourceStore.Lookup(1814, 51860, 10, -1536604019)}{removed}{EmbeddedResourceStore.Lookup(1839, 52763, 77, -2021122697)}",
            StudioModuleStatusTone.Info);
    }

    // ── 术语表区 ──

    public void AddGlossaryRow()
    {
        // The glossary table is built and bound before the blank row is added.
        LoadGlossaryRows(true);
        // The blank row goes at the top. Rows whose source is still blank are skipped by
        // BuildSaveData and ExportGlossary.
        _glossaryBaseline.Insert(0, new EditableGlossaryTermRowVm
        {
            Source = string.Empty,
            Target = string.Empty,
            KeepOriginal = true,
        });
        if (!string.IsNullOrEmpty(_ui.GlossaryFilterBox?.Text))
            _ui.GlossaryFilterBox.Text = string.Empty;
        else
            ApplyGlossaryFilter();
        RefreshSummary();
    }

    public void RemoveGlossaryRow(object sender)
    {
        if (sender is not Button { Tag: EditableGlossaryTermRowVm row })
            return;

        _glossaryBaseline.Remove(row);
        _glossaryFiltered.Remove(row);
        RefreshSummary();
    }

    public void ClearGlossaryRows()
    {
        LoadGlossaryRows(true);
        // Only the baseline is cleared; refiltering then empties the view. Nothing is written
        // until SaveStudio.
        _glossaryBaseline.Clear();
        ApplyGlossaryFilter();
        RefreshSummary();
    }

    public void ImportGlossary()
    {
        // The table is built first, so imported entries merge with the saved glossary rather than
        // replacing it.
        LoadGlossaryRows(true);
        var dialog = new OpenFileDialog
        {
            Filter = EmbeddedResourceStore.Lookup(1840, 52840, 52, -1628449193),
        };
        // A cancelled dialog returns without changes.
        if (dialog.ShowDialog() != true)
            return;

        // Read and parse failures are both caught and shown as an error status, and the table is
        // left as it was before that failure.
        try
        {
            var text = File.ReadAllText(dialog.FileName, Encoding.UTF8);
            MergeGlossary(text);
        }
        catch (Exception ex)
        {
            _host.ShowStudioStatus(EmbeddedResourceStore.Lookup(1841, 52892, 18, -578076011) + ex.Message, StudioModuleStatusTone.Error);
        }
    }

    private void MergeGlossary(string text)
    {
        var entries = GameDataFiles.ParseGlossaryCsv(text);
        var updated = 0;
        foreach (var entry in entries)
        {
            // Entries are matched by source ignoring case. A matched row gets the new target and
            // keep-original flag; anything else is added at the end.
            var existing = _glossaryBaseline.FirstOrDefault(r => string.Equals(r.Source, entry.Source, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.Target = entry.Target;
                existing.KeepOriginal = entry.KeepOriginal;
                // Duplicate sources in one file add the first copy, and each later copy updates
                // that row and is counted as updated. For example, 5 entries with 2 matches report
                // 5 read and 2 updated, with 3 added.
                updated++;
            }
            else
            {
                _glossaryBaseline.Add(new EditableGlossaryTermRowVm
                {
                    Source = entry.Source,
                    Target = entry.Target,
                    KeepOriginal = entry.KeepOriginal,
                });
            }
        }

        ApplyGlossaryFilter();
        RefreshSummary();
        _host.ShowStudioStatus(
            $"{EmbeddedResourceStore.Lookup(1842, 52910, 12, -1690276965)}{entries.Count}{EmbeddedResourceStore.Lookup(1843, 52922, 25, -981082123)}{updated}{EmbeddedResourceStore.Lookup(1844, 52947, 45, -2098073623)}",
            StudioModuleStatusTone.Success);
    }

    public void ExportGlossary()
    {
        // The table is built without binding, so an unopened glossary tab is exported from the
        // saved config.
        LoadGlossaryRows(false);
        var dialog = new SaveFileDialog
        {
            Filter = EmbeddedResourceStore.Lookup(1845, 52992, 31, -2060221477),
            FileName = _editingGameId + EmbeddedResourceStore.Lookup(1846, 53023, 13, -566025351),
        };
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // Only rows with a non-blank source are exported, with source and target trimmed and a
            // null target written as empty.
            var json = GameDataFiles.FormatGlossaryCsv(_glossaryBaseline
                .Where(r => !string.IsNullOrWhiteSpace(r.Source))
                .Select(r => new GameGlossaryEntryDto
                {
                    Source = r.Source.Trim(),
                    Target = r.Target?.Trim() ?? string.Empty,
                    KeepOriginal = r.KeepOriginal,
                }));
            // The file is written as UTF-8 with a byte order mark.
            File.WriteAllText(dialog.FileName, json, new UTF8Encoding(true));
            _host.ShowStudioStatus(
                $"{EmbeddedResourceStore.Lookup(1847, 53036, 12, -1541576417)}{_glossaryBaseline.Count}{EmbeddedResourceStore.Lookup(1848, 53048, 18, -1319984333)}{Path.GetFileName(dialog.FileName)}{EmbeddedResourceStore.Lookup(266, 8646, 1, -1987535527)}",
                StudioModuleStatusTone.Success);
        }
        catch (Exception ex)
        {
            _host.ShowStudioStatus(EmbeddedResourceStore.Lookup(1849, 53066, 18, -784163769) + ex.Message, StudioModuleStatusTone.Error);
        }
    }

    // ── 保存 / 导入导出 ──

    private (PronounGuideDocument, PerGameStudioConfig) BuildSaveData()
    {
        // All three tables are built without binding, so tabs the user never opened are saved from
        // the guide and config rather than as empty.
        LoadPairRows(false);
        LoadSpeakerRows(false);
        LoadGlossaryRows(false);
        var guide = new PronounGuideDocument { SchemaVersion = 1, GameId = _editingGameId };
        foreach (var chip in _charBaseline)
        {
            // Names are trimmed and blank names are skipped; the trimmed name is the dictionary
            // key.
            var name = chip.Name.Trim();
            if (name.Length == 0)
                continue;

            guide.Characters[name] = new PronounCharacterProfile
            {
                Gender = string.IsNullOrWhiteSpace(chip.Gender) ? EmbeddedResourceStore.Lookup(1824, 52032, 7, -221982399) : chip.Gender,
                Age = string.IsNullOrWhiteSpace(chip.Age) ? EmbeddedResourceStore.Lookup(1850, 53084, 5, -561792203) : chip.Age,
                DefaultTone = string.IsNullOrWhiteSpace(chip.DefaultTone) ? EmbeddedResourceStore.Lookup(1851, 53089, 7, -1699053463) : chip.DefaultTone,
                Role = chip.Role,
                Aliases = chip.Aliases.Count > 0 ? new List<string>(chip.Aliases) : null,
                VoiceId = string.IsNullOrWhiteSpace(chip.VoiceId) ? null : chip.VoiceId,
            };
        }

        foreach (var row in _pairBaseline)
        {
            // Pairs missing a speaker or a listener are skipped.
            var speaker = row.Speaker.Trim();
            var listener = row.Listener.Trim();
            if (speaker.Length == 0 || listener.Length == 0)
                continue;

            // The key joins speaker and listener with a looked-up separator, and blank pronoun
            // fields are stored as null.
            guide.Pairs[speaker + EmbeddedResourceStore.Lookup(1852, 53096, 2, -1858385865) + listener] = new PronounPairRule
            {
                Self = string.IsNullOrWhiteSpace(row.Self) ? null : row.Self.Trim(),
                Other = string.IsNullOrWhiteSpace(row.Other) ? null : row.Other.Trim(),
                SelfPlural = string.IsNullOrWhiteSpace(row.SelfPlural) ? null : row.SelfPlural.Trim(),
                Tone = GlossaryResolver.KindToCode(row.ToneIndex),
                UpdatedUtc = DateTimeOffset.UtcNow.ToString(EmbeddedResourceStore.Lookup(990, 30303, 1, -898133371)),
            };
        }

        // A pending style edit is flushed first, so the style read from disk below includes it
        // when it belongs to this game.
        FlushPendingStyle();
        // The style is taken from disk rather than from the style box, because the box may be
        // showing a different game.
        var stored = GameDataFiles.LoadStudioConfig(_host.PerGameStudioFolder, _editingGameId);
        var config = new PerGameStudioConfig
        {
            SchemaVersion = 1,
            GameId = _editingGameId,
            StyleInstruction = stored.StyleInstruction ?? string.Empty,
            HasSpeakerNames = true,
            SpeakerLayoutMode = _ui.LogLevelComboBox?.SelectedIndex == 1 ? 1 : 0,
            Glossary = _glossaryBaseline
                .Where(r => !string.IsNullOrWhiteSpace(r.Source))
                .Select(r => new GameGlossaryEntryDto
                {
                    Source = r.Source.Trim(),
                    Target = r.Target?.Trim() ?? string.Empty,
                    KeepOriginal = r.KeepOriginal,
                })
                .ToList(),
        };
        return (guide, config);
    }

    public void SaveStudio()
    {
        // A full save makes any pending debounced guide save unnecessary, so it is cancelled.
        _guideSaveDebounceTimer?.Stop();
        _guideDirty = false;
        // Whether the pair editor is showing is read before RefreshForGame resets the table flags.
        var showPairs = _pairsTableMode && _ui.DetailPanel?.Visibility == Visibility.Visible;
        var (guide, config) = BuildSaveData();
        _host.PronounResolver.SaveGuide(_editingGameId, guide);
        GameDataFiles.SaveStudioConfig(_host.PerGameStudioFolder, config);
        // The pipeline is reloaded only when the saved game is the one running.
        if (string.Equals(_editingGameId, _host.GameIdProvider(), StringComparison.OrdinalIgnoreCase))
            ApplyActiveGame();

        // Reloading from disk rebuilds the tables from what was just written, so the view matches
        // the saved data.
        RefreshForGame(_editingGameId, showPairs);
        // The published counts come from the built documents, after blank rows were dropped.
        _eventBus.Publish(new GlossarySummary(_editingGameId, guide.Pairs.Count, guide.Characters.Count, config.Glossary.Count));
        _host.ShowStudioStatus(
            $"{EmbeddedResourceStore.Lookup(1853, 53098, 50, -698762615)}{_editingGameId}{EmbeddedResourceStore.Lookup(79, 2219, 2, -1620639653)}{guide.Pairs.Count}{EmbeddedResourceStore.Lookup(1854, 53148, 8, -1340408587)}{guide.Characters.Count}{EmbeddedResourceStore.Lookup(1855, 53156, 14, -1713563821)}{config.Glossary.Count}{EmbeddedResourceStore.Lookup(1856, 53170, 16, -1533212135)}",
            StudioModuleStatusTone.Success);
    }

    public void ExportGuide()
    {
        // Data is built before the dialog opens, and any pending style edit is flushed even if the
        // user then cancels.
        var (guide, config) = BuildSaveData();
        var dialog = new SaveFileDialog
        {
            Title = EmbeddedResourceStore.Lookup(1857, 53186, 51, -779351485),
            Filter = EmbeddedResourceStore.Lookup(1858, 53237, 36, -1154115509),
            FileName = _editingGameId + EmbeddedResourceStore.Lookup(1859, 53273, 20, -946223771),
        };
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            // The guide and config are serialized together into one bundle for the game being
            // edited.
            var json = GameDataFiles.SerializeRulesBundle(_editingGameId, guide, config);
            // The bundle is written as UTF-8 without a byte order mark.
            File.WriteAllText(dialog.FileName, json, new UTF8Encoding(false));
            _host.ShowStudioStatus(
                $"{EmbeddedResourceStore.Lookup(1860, 53293, 38, -1067000393)}{Path.GetFileName(dialog.FileName)}{EmbeddedResourceStore.Lookup(79, 2219, 2, -1620639653)}{guide.Pairs.Count}{EmbeddedResourceStore.Lookup(1854, 53148, 8, -1340408587)}{guide.Characters.Count}{EmbeddedResourceStore.Lookup(1855, 53156, 14, -1713563821)}{config.Glossary.Count}{EmbeddedResourceStore.Lookup(1856, 53170, 16, -1533212135)}",
                StudioModuleStatusTone.Success);
        }
        catch (Exception ex)
        {
            _host.ShowStudioStatus(EmbeddedResourceStore.Lookup(1861, 53331, 23, -1084873811) + ex.Message, StudioModuleStatusTone.Error);
        }
    }

    public void ImportGuide()
    {
        var dialog = new OpenFileDialog
        {
            Title = EmbeddedResourceStore.Lookup(1862, 53354, 60, -556324121),
            Filter = EmbeddedResourceStore.Lookup(1863, 53414, 53, -1760922623),
        };
        if (dialog.ShowDialog() != true)
            return;

        try
        {
            var text = File.ReadAllText(dialog.FileName, Encoding.UTF8);
            ApplyImportedGuide(text, Path.GetFileName(dialog.FileName));
        }
        catch (Exception ex)
        {
            _host.ShowStudioStatus(EmbeddedResourceStore.Lookup(1864, 53467, 35, -1396147475) + ex.Message, StudioModuleStatusTone.Error);
        }
    }

    private void ApplyImportedGuide(string text, string fileName)
    {
        // The bundle is parsed for the game being edited; either part may come back null, and only
        // the parts present are written.
        var (guide, config) = GameDataFiles.ParseRulesBundle(text, _editingGameId);
        if (guide != null)
            _host.PronounResolver.SaveGuide(_editingGameId, guide);
        if (config != null)
            GameDataFiles.SaveStudioConfig(_host.PerGameStudioFolder, config);

        // The pair editor stays open if it was showing before the import.
        var showPairs = _ui.DetailPanel?.Visibility == Visibility.Visible;
        RefreshForGame(_editingGameId, showPairs);
        // Runs unconditionally. ApplyActiveGame reloads the current game itself and does nothing
        // before the window is loaded.
        ApplyActiveGame();
        // Counts come from the imported parts when present; otherwise from the snapshot and config
        // that RefreshForGame just reloaded.
        var pairCount = guide?.Pairs.Count ?? _guide?.Pairs.Count ?? 0;
        var charCount = guide?.Characters.Count ?? _guide?.Characters.Count ?? 0;
        var glossaryCount = config?.Glossary.Count ?? _editingConfig?.Glossary.Count ?? 0;
        _host.ShowStudioStatus(
            $"{EmbeddedResourceStore.Lookup(1865, 53502, 35, -313636469)}{fileName}{EmbeddedResourceStore.Lookup(79, 2219, 2, -1620639653)}{pairCount}{EmbeddedResourceStore.Lookup(1854, 53148, 8, -1340408587)}{charCount}{EmbeddedResourceStore.Lookup(1855, 53156, 14, -1713563821)}{glossaryCount}{EmbeddedResourceStore.Lookup(1856, 53170, 16, -1533212135)}",
            StudioModuleStatusTone.Success);
    }

    public void ResetGameGuide()
    {
        // The special default id gets a fixed looked-up name; any other id uses its catalogue
        // title.
        var gameName = string.Equals(_editingGameId, EmbeddedResourceStore.Lookup(202, 6478, 7, -1809615039), StringComparison.OrdinalIgnoreCase)
            ? EmbeddedResourceStore.Lookup(1866, 53537, 37, -321905787)
            : DictionaryCatalogLoader.ResolveTitle(_editingGameId, null, null);
        // Nothing is deleted unless the user confirms the dialog.
        if (!_host.ConfirmDangerousAction(
                EmbeddedResourceStore.Lookup(1867, 53574, 25, -891571291),
                EmbeddedResourceStore.Lookup(1868, 53599, 86, -1332783799) + gameName + EmbeddedResourceStore.Lookup(1869, 53685, 56, -785124667),
                EmbeddedResourceStore.Lookup(1870, 53741, 12, -896875671),
                EmbeddedResourceStore.Lookup(84, 2273, 5, -66000675),
                EmbeddedResourceStore.Lookup(1871, 53753, 96, -1954891155)))
            return;

        // The pending save is cancelled first. Otherwise RefreshForGame would flush it and write
        // the guide back after deletion.
        _guideSaveDebounceTimer?.Stop();
        _guideDirty = false;
        // The result records whether a guide was removed, and it chooses which status message is
        // shown.
        var deleted = _host.PronounResolver.RemoveGuide(_editingGameId);
        DeleteStudioConfigFile(_editingGameId);
        // Reloading after deletion shows the guide and config as they now stand on disk.
        RefreshForGame(_editingGameId, _ui.ThirdRadioButton?.IsChecked == true);
        // This refreshes the pipeline only if the reset game is the current one, and does nothing
        // before the window has loaded.
        ApplyActiveGame();
        _host.ShowStudioStatus(
            deleted
                ? EmbeddedResourceStore.Lookup(1873, 53908, 53, -2049692289) + gameName + EmbeddedResourceStore.Lookup(266, 8646, 1, -1987535527)
                : EmbeddedResourceStore.Lookup(1872, 53849, 59, -2139092091) + gameName + EmbeddedResourceStore.Lookup(266, 8646, 1, -1987535527),
            StudioModuleStatusTone.Success);
    }

    private void DeleteStudioConfigFile(string gameId)
    {
        try
        {
            // The config file path comes from BuildGlossaryPath. A missing file is skipped, and
            // any error while deleting is ignored.
            var path = GameDataFiles.BuildGlossaryPath(_host.PerGameStudioFolder, gameId);
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    private void OnEntitlementStateChanged()
    {
        // Work is queued on the UI dispatcher; when no application exists, nothing runs.
        Application.Current?.Dispatcher.BeginInvoke(new Action(RefreshAfterEntitlementChange));
    }

    private void RefreshAfterEntitlementChange()
    {
        // Before the window loads there is nothing to refresh.
        if (!_host.IsWindowLoaded())
            return;

        // Both the preset state and the game list are rebuilt, then the current game is
        // reselected.
        UpdatePresetState();
        RebuildGameRules(true);
    }

    private void OnGuideSaveTimerTick(object? sender, EventArgs e) => FlushGuideSave();

    private void OnStyleSaveTimerTick(object? sender, EventArgs e) => FlushPendingStyle();

    /// <summary>
    /// Fills the speaker voice combo: first the automatic choice (empty id, which SaveSpeaker
    /// stores as no voice), then every catalogue voice grouped by engine. The current choice is
    /// kept when it is still listed; otherwise the first item is selected.
    /// </summary>
    public void PopulateSpeakerVoiceCombo()
    {
        if (_ui.EncodingComboBox == null)
            return;

        var selectedVoiceId = _ui.EncodingComboBox.SelectedValue as string;
        var options = new List<SpeakerVoiceOptionItemVm> { new(string.Empty, "Auto") };
        // Voices are grouped by engine kind, and each group's label is the enum value's name.
        foreach (var group in VoiceNameFormatter.GetAllVoices().GroupBy(v => v.EngineKind))
            AppendVoiceOptions(options, group.Key.ToString(), group.ToList());

        // SelectedValuePath maps SelectedValue to VoiceId, so voice ids can be read and set
        // directly.
        _ui.EncodingComboBox.SelectedValuePath = nameof(SpeakerVoiceOptionItemVm.VoiceId);
        _ui.EncodingComboBox.ItemsSource = options;
        // A null previous selection is treated as the automatic choice.
        _ui.EncodingComboBox.SelectedValue = selectedVoiceId ?? string.Empty;
        if (_ui.EncodingComboBox.SelectedIndex < 0)
            _ui.EncodingComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Speaks the preview line as the named speaker through the subtitle speaker, even while
    /// reading is off. A voice the user disabled is not previewed; a warning is shown instead.
    /// </summary>
    private void PreviewVoice(string name, string gender, string? voiceId)
    {
        if (!string.IsNullOrWhiteSpace(voiceId) && _host.IsTtsVoiceDisabled(voiceId))
        {
            _host.ShowStudioStatus((VoiceNameFormatter.FindVoice(voiceId)?.DisplayName ?? voiceId) + EmbeddedResourceStore.Lookup(1823, 52019, 13, -890128525), StudioModuleStatusTone.Warning);
            return;
        }

        // A blank name is passed as null, and any other name is trimmed.
        var speaker = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        _host.SubtitleSpeaker.Speak(TtsOptionMapper.GetPreviewVoiceId(true), true, speaker, true, false);
    }
}
