using System;
using System.Collections.Generic;
using PS5Translator.Windows.Services;

namespace App.Composition
{
    /// <summary>
    /// The settings-preset file StudioController reads and writes as JSON at
    /// MainViewCallbacks.SettingsPresetsPath: every saved preset and the id of the one in use.
    /// </summary>
    public sealed class SettingsPresetStoreFile
    {
        /// <summary>Id of the preset in use; matched against the entries' ids without case.</summary>
        public string ActivePresetId { get; set; } = string.Empty;

        public List<SettingsPresetEntry> Presets { get; set; } = new List<SettingsPresetEntry>();
    }

    /// <summary>
    /// One named preset: a snapshot of the UI settings. The preset combo lists these entries, so
    /// ToString gives the name.
    /// </summary>
    public sealed class SettingsPresetEntry
    {
        public string Id { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        /// <summary>Time of the last save, as formatted by the controller.</summary>
        public string UpdatedUtc { get; set; } = string.Empty;

        public PersistedUiSettings? Settings { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
