/*
 * Defines the row and item view models for the studio and presets editor, bound through
 * INotifyPropertyChanged. Two records back combo boxes and show their label through ToString. The
 * pronoun pair row keeps a frozen baseline: each real edit compares every field against it and
 * switches SourceKind between the baseline kind and the kind the row started with, which drives
 * SourceLabel and a theme-dependent SourceBrush. The speaker chip derives a stable dot colour from
 * its name, and the glossary term row is a plain notifying holder. Every property name passed to
 * PropertyChanged comes from EmbeddedResourceStore.Lookup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using App.Composition;

namespace PS5Translator.Windows.Modules.StudioAndPresets
{
    /// <summary>
    /// One NPC voice-tone combo row: selected value is VoiceId; display text is the label.
    /// </summary>
    public sealed record SpeakerVoiceOptionItemVm(string VoiceId, string Label)
    {
        /// <summary>
        /// Returning the label lets a combo box with no item template show readable text, while the
        /// record still carries VoiceId as its value.
        /// </summary>
        public override string ToString()
        {
            return Label;
        }
    }

    /// <summary>
    /// Game rule guide combo row.
    /// </summary>
    public sealed record GameRulesComboItemVm(string GameId, string DisplayName, bool HasStaticGuide, bool HasUserOverride)
    {
        /// <summary>
        /// Shows DisplayName, while the guide and override flags stay available to bindings and
        /// callers.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }

    /// <summary>
    /// Pronoun rule table row — Speaker / Listener / Self / Other / Self Plural.
    /// </summary>
    public sealed class EditablePronounPairRowVm : INotifyPropertyChanged
    {
        /// <summary>
        /// Each source kind has a dark and a light variant; SourceBrush picks one per read from
        /// ThemeManager.UsesLightSurface.
        /// </summary>
        private static readonly Brush DarkNeutralBrush = new SolidColorBrush(Color.FromRgb(142, 142, 152));
        private static readonly Brush DarkBlueBrush = new SolidColorBrush(Color.FromRgb(56, 189, 248));
        private static readonly Brush DarkGreenBrush = new SolidColorBrush(Color.FromRgb(52, 211, 153));
        private static readonly Brush LightNeutralBrush = new SolidColorBrush(Color.FromRgb(100, 116, 139));
        private static readonly Brush LightBlueBrush = new SolidColorBrush(Color.FromRgb(2, 132, 199));
        private static readonly Brush LightGreenBrush = new SolidColorBrush(Color.FromRgb(21, 128, 61));

        private string _speaker = string.Empty;
        private string _listener = string.Empty;
        private string _self = string.Empty;
        private string _other = string.Empty;
        private string _selfPlural = string.Empty;
        private int _toneIndex;
        /// <summary>
        /// The starting kind is the same Lookup call that HandleFieldMutated assigns when the
        /// fields no longer match the baseline.
        /// </summary>
        private string _sourceKind = EmbeddedResourceStore.Lookup(1083, 32847, 4, -1531503395);

        /// <summary>
        /// Snapshot taken by FreezeBaseline; until _hasBaseline is set, edits only notify and never
        /// touch SourceKind or OnUserEdited.
        /// </summary>
        private string _baselineSpeaker = string.Empty;
        private string _baselineListener = string.Empty;
        private string _baselineSelf = string.Empty;
        private string _baselineOther = string.Empty;
        private string _baselineSelfPlural = string.Empty;
        private int _baselineToneIndex;
        private string _baselineSourceKind = EmbeddedResourceStore.Lookup(1083, 32847, 4, -1531503395);
        private bool _hasBaseline;

        public event PropertyChangedEventHandler PropertyChanged;

        public Action OnUserEdited { get; set; }

        /// <summary>
        /// Call after loading the row's values, so that later user edits are measured against them;
        /// calling it again re-bases the row on its current values, including the current
        /// SourceKind.
        /// </summary>
        public void FreezeBaseline()
        {
            _baselineSpeaker = _speaker;
            _baselineListener = _listener;
            _baselineSelf = _self;
            _baselineOther = _other;
            _baselineSelfPlural = _selfPlural;
            _baselineToneIndex = _toneIndex;
            _baselineSourceKind = _sourceKind;
            _hasBaseline = true;
        }

        /// <summary>
        /// Shared tail of the five text setters and ToneIndex: notifies the changed property, then
        /// recomputes SourceKind against the baseline and reports the edit.
        /// </summary>
        private void HandleFieldMutated(string propName)
        {
            Notify(propName);
            if (!_hasBaseline)
            {
                return;
            }
            // Text fields count as equal after treating null as empty, trimming and ignoring case,
            // but the tone must match exactly; for example, a baseline Self of "you" and a new
            // value of " You " still count as unchanged.
            bool unchanged =
                string.Equals((_speaker ?? string.Empty).Trim(), (_baselineSpeaker ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals((_listener ?? string.Empty).Trim(), (_baselineListener ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals((_self ?? string.Empty).Trim(), (_baselineSelf ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals((_other ?? string.Empty).Trim(), (_baselineOther ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                && string.Equals((_selfPlural ?? string.Empty).Trim(), (_baselineSelfPlural ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
                && _toneIndex == _baselineToneIndex;
            // Reverting every field to its baseline restores the baseline kind, so a row loaded
            // with another kind gets its label and colour back after an edit is undone.
            string kind = unchanged ? _baselineSourceKind : EmbeddedResourceStore.Lookup(1083, 32847, 4, -1531503395);
            // Assigns only on an ordinal difference, because the SourceKind setter always raises
            // three notifications.
            if (!string.Equals(_sourceKind, kind, StringComparison.Ordinal))
            {
                SourceKind = kind;
            }
            // Runs on every change that passes the setter check once a baseline exists, even when
            // the change restores the baseline.
            OnUserEdited?.Invoke();
        }

        public string Speaker
        {
            get { return _speaker; }
            set
            {
                // Ordinal equality only: changing "x" to " x" still reaches HandleFieldMutated,
                // which may then treat the row as unchanged.
                if (_speaker == value)
                {
                    return;
                }
                _speaker = value;
                HandleFieldMutated(EmbeddedResourceStore.Lookup(1951, 56367, 7, -1813578887));
            }
        }

        public string Listener
        {
            get { return _listener; }
            set
            {
                if (_listener == value)
                {
                    return;
                }
                _listener = value;
                HandleFieldMutated(EmbeddedResourceStore.Lookup(1952, 56374, 8, -1253082319));
            }
        }

        public string Self
        {
            get { return _self; }
            set
            {
                if (_self == value)
                {
                    return;
                }
                _self = value;
                HandleFieldMutated(EmbeddedResourceStore.Lookup(1953, 56382, 4, -738763069));
            }
        }

        public string Other
        {
            get { return _other; }
            set
            {
                if (_other == value)
                {
                    return;
                }
                _other = value;
                HandleFieldMutated(EmbeddedResourceStore.Lookup(1954, 56386, 5, -1066610985));
            }
        }

        public string SelfPlural
        {
            get { return _selfPlural; }
            set
            {
                if (_selfPlural == value)
                {
                    return;
                }
                _selfPlural = value;
                HandleFieldMutated(EmbeddedResourceStore.Lookup(1955, 56391, 10, -1107417377));
            }
        }

        public int ToneIndex
        {
            get { return _toneIndex; }
            set
            {
                if (_toneIndex == value)
                {
                    return;
                }
                _toneIndex = value;
                HandleFieldMutated(EmbeddedResourceStore.Lookup(1956, 56401, 9, -726189553));
            }
        }

        /// <summary>
        /// Has no equality check and bypasses HandleFieldMutated, so setting it directly never
        /// calls OnUserEdited and leaves the baseline untouched.
        /// </summary>
        public string SourceKind
        {
            get { return _sourceKind; }
            set
            {
                _sourceKind = value;
                Notify(EmbeddedResourceStore.Lookup(1957, 56410, 10, -1772537373));
                // The third name is also the only one RefreshTheme raises.
                Notify(EmbeddedResourceStore.Lookup(1958, 56420, 11, -354442697));
                Notify(EmbeddedResourceStore.Lookup(1959, 56431, 11, -495973959));
            }
        }

        /// <summary>
        /// Three-way mapping: the first Lookup match, the second Lookup match, and a fallback label
        /// for any other kind, including the starting kind.
        /// </summary>
        public string SourceLabel
        {
            get
            {
                string kind = _sourceKind;
                if (kind == EmbeddedResourceStore.Lookup(1963, 56473, 6, -2101420665))
                {
                    return EmbeddedResourceStore.Lookup(1960, 56442, 8, -27606375);
                }
                if (kind == EmbeddedResourceStore.Lookup(1874, 53961, 7, -1468022539))
                {
                    return EmbeddedResourceStore.Lookup(1961, 56450, 12, -255263163);
                }
                return EmbeddedResourceStore.Lookup(1962, 56462, 11, -568118147);
            }
        }

        /// <summary>
        /// Uses the same kind tests as SourceLabel, and the brush is chosen at read time, so a
        /// theme switch shows only after a PropertyChanged makes bindings read it again.
        /// </summary>
        public Brush SourceBrush
        {
            get
            {
                string kind = _sourceKind;
                if (kind == EmbeddedResourceStore.Lookup(1963, 56473, 6, -2101420665))
                {
                    return ThemeManager.UsesLightSurface ? LightBlueBrush : DarkBlueBrush;
                }
                if (kind == EmbeddedResourceStore.Lookup(1874, 53961, 7, -1468022539))
                {
                    return ThemeManager.UsesLightSurface ? LightGreenBrush : DarkGreenBrush;
                }
                return ThemeManager.UsesLightSurface ? LightNeutralBrush : DarkNeutralBrush;
            }
        }

        /// <summary>
        /// Raises only the notification tied to SourceBrush, making bindings re-read the brush for
        /// the current surface without changing the kind or label.
        /// </summary>
        public void RefreshTheme()
        {
            Notify(EmbeddedResourceStore.Lookup(1959, 56431, 11, -495973959));
        }

        private void Notify(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// One speaker chip for the pronoun rule editor.
    /// </summary>
    public sealed class SpeakerChipItemVm : INotifyPropertyChanged
    {
        /// <summary>
        /// Ten colours indexed by the hash in DotBrush; changing the count or order reassigns
        /// colours for existing names.
        /// </summary>
        private static readonly Color[] DotPalette = new Color[]
        {
            Color.FromRgb(96, 165, 250),
            Color.FromRgb(244, 114, 182),
            Color.FromRgb(52, 211, 153),
            Color.FromRgb(251, 191, 36),
            Color.FromRgb(167, 139, 250),
            Color.FromRgb(248, 113, 113),
            Color.FromRgb(34, 211, 238),
            Color.FromRgb(163, 230, 53),
            Color.FromRgb(251, 146, 60),
            Color.FromRgb(129, 140, 248),
        };

        private string _name = string.Empty;
        private List<string> _aliases = new List<string>();

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name
        {
            get { return _name; }
            set
            {
                // No equality check; raises three notifications, the same three that RefreshUi
                // raises.
                _name = value;
                Notify(EmbeddedResourceStore.Lookup(1964, 56479, 4, -718969631));
                Notify(EmbeddedResourceStore.Lookup(1965, 56483, 12, -855785425));
                Notify(EmbeddedResourceStore.Lookup(1966, 56495, 8, -1926562533));
            }
        }

        /// <summary>
        /// These auto-properties raise no PropertyChanged, so bound views see changes only after
        /// RefreshUi or a Name assignment.
        /// </summary>
        public string Gender { get; set; } = EmbeddedResourceStore.Lookup(1824, 52032, 7, -221982399);

        public string Age { get; set; } = EmbeddedResourceStore.Lookup(1850, 53084, 5, -561792203);

        public string DefaultTone { get; set; } = EmbeddedResourceStore.Lookup(1851, 53089, 7, -1699053463);

        public string Role { get; set; }

        public string VoiceId { get; set; }

        /// <summary>
        /// Left null unless a caller assigns it.
        /// </summary>
        public Func<string, bool> IsVoiceDisabled { get; set; }

        public string SourceKind { get; set; } = EmbeddedResourceStore.Lookup(1083, 32847, 4, -1531503395);

        public List<string> Aliases
        {
            get { return _aliases; }
            set
            {
                // Only replacing the list notifies; adding to or removing from the current list in
                // place raises nothing.
                _aliases = value;
                Notify(EmbeddedResourceStore.Lookup(1967, 56503, 7, -308641951));
                Notify(EmbeddedResourceStore.Lookup(1965, 56483, 12, -855785425));
            }
        }

        public Brush DotBrush
        {
            get
            {
                // Multiply-by-31 hash seeded with 17 over the lowercased name, so case variants
                // share a colour; for example "Ab" gives 17*31+97 = 624, then 624*31+98 = 19442,
                // and 19442 % 10 = 2 selects the third colour, while an empty name keeps 17 and
                // gets index 7.
                int hash = 17;
                string key = Name.ToLowerInvariant();
                for (int i = 0; i < key.Length; i++)
                {
                    hash = hash * 31 + key[i];
                }
                // A new brush is built on every read; freezing makes it unmodifiable and usable
                // from other threads in WPF.
                SolidColorBrush brush = new SolidColorBrush(DotPalette[Math.Abs(hash) % DotPalette.Length]);
                brush.Freeze();
                return brush;
            }
        }

        /// <summary>
        /// Re-raises the Name-related notifications after fields that do not notify themselves have
        /// changed.
        /// </summary>
        public void RefreshUi()
        {
            Notify(EmbeddedResourceStore.Lookup(1964, 56479, 4, -718969631));
            Notify(EmbeddedResourceStore.Lookup(1965, 56483, 12, -855785425));
            Notify(EmbeddedResourceStore.Lookup(1966, 56495, 8, -1926562533));
        }

        private void Notify(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Mutable terminology row inside the glossary rule table.
    /// </summary>
    public sealed class EditableGlossaryTermRowVm : INotifyPropertyChanged
    {
        private string _source = string.Empty;
        private string _target = string.Empty;
        private bool _keepOriginal;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Source
        {
            get { return _source; }
            // Glossary setters always notify, even when the value is unchanged, and this row keeps
            // no baseline or edit callback.
            set
            {
                _source = value;
                Notify(EmbeddedResourceStore.Lookup(1970, 56565, 6, -272661163));
            }
        }

        public string Target
        {
            get { return _target; }
            set
            {
                _target = value;
                Notify(EmbeddedResourceStore.Lookup(1971, 56571, 6, -743524355));
            }
        }

        public bool KeepOriginal
        {
            get { return _keepOriginal; }
            set
            {
                _keepOriginal = value;
                Notify(EmbeddedResourceStore.Lookup(1972, 56577, 12, -1207870147));
            }
        }

        private void Notify(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
