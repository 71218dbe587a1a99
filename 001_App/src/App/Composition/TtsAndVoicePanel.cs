/*
 * Connects the voice settings view to the speech module. It reads the engine combo, quality-tier
 * radios, sliders and check boxes into a SubtitleTtsOptions on host.SubtitleSpeaker. It rebuilds a
 * grouped voice list with one enable toggle per voice. It drives installing, downloading and
 * deleting the voice runtime, its Turbo data and the dependency installer. Most actions follow one
 * sequence: set tier and engine tag, SaveOptions, refresh the status rows, RebuildVoiceList, then
 * host.HandleEngineReset and host.RefreshSpeakerControls. The suppress flags mute handlers while
 * code sets controls, and installingTurbo, updatingEngine and busy drop repeat calls while an
 * operation runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using App.LiveSession;
using PS5Translator.Core.Modules.Tts;
using PS5Translator.Core.Tts;
using PS5Translator.Windows.Modules.TtsAndVoice;
using PS5Translator.Windows.Services;

namespace App.Composition
{
    public sealed partial class TtsAndVoicePanel
    {
        /// <summary>
        /// Carries the QualityTier, SynthesisDiagnostic, EngineLocation and VoiceChoice messages
        /// this panel publishes.
        /// </summary>
        private readonly global::Messaging.EventBus eventBus;

        private readonly TtsOptionMapper optionMapper;

        /// <summary>
        /// Provides the speaker, both installers, the UI dispatcher, the HTTP client, load-state
        /// checks and the status sink (StatusChanged) used throughout.
        /// </summary>
        private readonly TtsModuleHost host;

        /// <summary>
        /// Any of its controls may be null, so every access below is null-checked or guarded by an
        /// early return.
        /// </summary>
        private readonly VoiceSettingsView view;

        /// <summary>
        /// Raised only while RebuildVoiceList assigns ItemsSource, so toggle events raised as the
        /// new items bind are dropped by OnVoiceToggled instead of editing disabledVoiceIds.
        /// </summary>
        private bool suppressVoiceToggle;

        /// <summary>
        /// Raised only while SetQualityTier writes the radios. OnEngineChanged returns early while
        /// it is set, so a tier applied from code does not save, rebuild and publish a second time.
        /// </summary>
        private bool suppressTierChange;

        /// <summary>
        /// Guard for UpdateEngineAsync, raised only for the span of InstallVoicesAsync. A second
        /// call during that span returns at once.
        /// </summary>
        private bool updatingEngine;

        /// <summary>
        /// Guard for InstallTurboAsync, raised only while DownloadTurboAsync runs.
        /// </summary>
        private bool installingTurbo;

        /// <summary>
        /// Shared by RemoveVoiceDataAsync, RepairInstallAsync and LoadEngineAsync, so only one of
        /// the three runs at a time and a call made meanwhile returns without doing anything.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Together with lastEngineIndex, records the engine and tier the voice list was last built
        /// for. RefreshEngineVisibility compares against this pair to avoid needless rebuilds.
        /// </summary>
        private VieNeuQualityTier lastQualityTier;

        /// <summary>
        /// Ids of voices the user unchecked. Matching ignores case, so "Ab" and "AB" are one entry.
        /// SaveOptions copies this set into the speaker options.
        /// </summary>
        private readonly HashSet<string> disabledVoiceIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Starts at -1 so it differs from the 0 that GetSelectedEngineIndex returns by default,
        /// and the first RefreshEngineVisibility after construction rebuilds the list unless
        /// RebuildVoiceList has already run.
        /// </summary>
        private int lastEngineIndex = -1;

        /// <summary>
        /// The panel listens to the speaker's Turbo health alerts for as long as both live.
        /// </summary>
        public TtsAndVoicePanel(global::Messaging.EventBus eventBus, TtsOptionMapper optionMapper, TtsModuleHost host, VoiceSettingsView view)
        {
            this.eventBus = eventBus;
            this.optionMapper = optionMapper;
            this.host = host;
            this.view = view;
            // HandleHealthAlert touches no controls itself; it posts the UI work to
            // host.UiDispatcher.
            host.SubtitleSpeaker.OnTurboPerformanceAlert += HandleHealthAlert;
        }

        /// <summary>
        /// The TV-routing choice of the options (SaveOptions' RouteAudioToTv slot): the route combo
        /// (TtsRouteTv_Changed) on any entry but the first; no selection counts as off.
        /// </summary>
        private bool IsSystemFallbackEnabled()
        {
            // Lifted comparison: a null combo gives a null int?, and null > 0 is false, so an
            // absent combo also counts as off.
            return view.TtsRouteCombo?.SelectedIndex > 0;
        }

        /// <summary>
        /// Lists the voices of the engine and tier the controls show, grouped by region (accent)
        /// and gender, and records that engine and tier for RefreshEngineVisibility. Toggle events
        /// raised while the list is rebuilt are ignored.
        /// </summary>
        public void RebuildVoiceList()
        {
            // The engine and tier are recorded before the TagList check, so even without a list
            // RefreshEngineVisibility sees this pair as already built and does not keep retrying.
            int engineTag = GetSelectedEngineIndex();
            VieNeuQualityTier tier = GetQualityTier();
            lastEngineIndex = engineTag;
            lastQualityTier = tier;
            if (view.TagList == null)
            {
                return;
            }
            // Engine tags map as 1 Neural, 2 Hybrid, 3 Cloud, 5 Offline, and anything else, 0 and
            // 4 included, Standard. SaveOptions uses the same table.
            TtsEngineMode mode = engineTag switch
            {
                1 => TtsEngineMode.Neural,
                2 => TtsEngineMode.Hybrid,
                3 => TtsEngineMode.Cloud,
                5 => TtsEngineMode.Offline,
                _ => TtsEngineMode.Standard,
            };
            IReadOnlyList<TtsVoiceSpec> voices = global::App.VoiceNameFormatter.GetVoices(SubtitleSpeaker.ToEngineKind(mode), tier);
            List<global::ScreenTranslation.RegionVoiceGroup> regions = new List<global::ScreenTranslation.RegionVoiceGroup>();
            // Voices are grouped by AccentBadge, with a null badge counted as the empty key. The
            // comparison ignores case, so "US" and "us" form one group keyed by whichever spelling
            // came first. Groups keep the order of first appearance.
            foreach (IGrouping<string, TtsVoiceSpec> region in voices.GroupBy(voice => voice.AccentBadge ?? string.Empty, StringComparer.OrdinalIgnoreCase))
            {
                // Each group's voices are split by Gender into Male, Female and Unknown lists, and
                // each list keeps catalog order.
                regions.Add(new global::ScreenTranslation.RegionVoiceGroup(
                    region.Key,
                    region.Key,
                    region.Where(voice => voice.Gender == VoiceGender.Male).ToList(),
                    region.Where(voice => voice.Gender == VoiceGender.Female).ToList(),
                    region.Where(voice => voice.Gender == VoiceGender.Unknown).ToList()));
            }
            // The flag is cleared in finally, so an exception from BuildRegionGroups cannot leave
            // every later toggle ignored.
            suppressVoiceToggle = true;
            try
            {
                view.TagList.ItemsSource = BuildRegionGroups(regions);
            }
            finally
            {
                suppressVoiceToggle = false;
            }
        }

        /// <summary>
        /// The tier is never stored. It is read back from the radios, and Turbo requires both the
        /// feature switch and a checked VieNeuHighTierRadio. A null radio or a null IsChecked gives
        /// Normal.
        /// </summary>
        public VieNeuQualityTier GetQualityTier()
        {
            // TurboFeature.IsEnabled is tested first, so with the feature off the radio is never
            // read and the result is Standard.
            if (TurboFeature.IsEnabled && (view.VieNeuHighTierRadio?.IsChecked).GetValueOrDefault())
            {
                return VieNeuQualityTier.High;
            }
            return VieNeuQualityTier.Standard;
        }

        /// <summary>
        /// Returns the string key for the current tier, as produced by TtsOptionMapper.ToTierKey.
        /// </summary>
        public string GetQualityTierName()
        {
            return TtsOptionMapper.ToTierKey(GetQualityTier());
        }

        /// <summary>
        /// Parses the key with TtsOptionMapper.ParseTier. Only a High result checks the high radio,
        /// and every other result checks the standard radio, so the two radios always end opposite.
        /// </summary>
        public void SetQualityTier(string modeValue)
        {
            VieNeuQualityTier vieNeuQualityTier = TtsOptionMapper.ParseTier(modeValue);
            // Checking a radio raises its events synchronously. This flag makes OnEngineChanged
            // ignore them for the duration.
            suppressTierChange = true;
            try
            {
                if (view.VieNeuHighTierRadio != null)
                {
                    view.VieNeuHighTierRadio.IsChecked = vieNeuQualityTier == VieNeuQualityTier.High;
                }
                if (view.VieNeuStandardTierRadio != null)
                {
                    view.VieNeuStandardTierRadio.IsChecked = vieNeuQualityTier != VieNeuQualityTier.High;
                }
            }
            finally
            {
                suppressTierChange = false;
            }
            // Runs after the flag is cleared. RefreshQualityState goes on to RefreshTurboState,
            // which can re-check the standard radio when Turbo data is absent.
            RefreshQualityState();
        }

        /// <summary>
        /// Works through a fixed order: read the tier, force engine tag 5, save, refresh, rebuild
        /// the voice list, reset the engine, publish the tier, then report a status whose tone
        /// depends on install state.
        /// </summary>
        public void OnEngineChanged()
        {
            // Nothing is done while a tier change comes from code, while IsLoadingUiSettings()
            // holds, or while IsWindowLoaded() is false.
            if (suppressTierChange || host.IsLoadingUiSettings() || !host.IsWindowLoaded())
            {
                return;
            }
            VieNeuQualityTier vieNeuQualityTier = GetQualityTier();
            // The status border is hidden only for Standard. With High it is left as it is, since
            // a Turbo health alert may have shown it.
            if (vieNeuQualityTier == VieNeuQualityTier.Standard && view.StatusBorder != null)
            {
                view.StatusBorder.Visibility = Visibility.Collapsed;
            }
            // Tag 5 maps to Offline. Selecting it before SaveOptions and RebuildVoiceList makes
            // both read that engine rather than the previous one.
            SelectEngineIndex(5);
            SaveOptions();
            RefreshQualityState();
            RebuildVoiceList();
            host.HandleEngineReset();
            host.RefreshSpeakerControls();
            // The flag in the published QualityTier is true only for High.
            eventBus.Publish(new global::ScreenTranslation.QualityTier(TtsOptionMapper.ToTierKey(vieNeuQualityTier), vieNeuQualityTier == VieNeuQualityTier.High));
            string status = BuildTierStatus(vieNeuQualityTier, host.VoiceRuntimeInstaller.IsTurboInstalled, host.VoiceRuntimeInstaller.IsInstalled);
            // Warning when the runtime the chosen tier needs is not installed: High needs
            // IsTurboInstalled, Standard needs IsInstalled. For example, High with Turbo absent
            // gives Warning, while Standard with the runtime installed gives Info.
            TtsModuleStatusTone tone = ((vieNeuQualityTier == VieNeuQualityTier.High && !host.VoiceRuntimeInstaller.IsTurboInstalled) || (vieNeuQualityTier == VieNeuQualityTier.Standard && !host.VoiceRuntimeInstaller.IsInstalled)) ? TtsModuleStatusTone.Warning : TtsModuleStatusTone.Info;
            host.StatusChanged(status, tone);
        }

        /// <summary>
        /// Picks one of four texts. For High only turboInstalled is consulted, and for any other
        /// tier only normalInstalled is.
        /// </summary>
        private static string BuildTierStatus(VieNeuQualityTier modeValue, bool turboInstalled, bool normalInstalled)
        {
            if (modeValue == VieNeuQualityTier.High)
            {
                if (!turboInstalled)
                {
                    return EmbeddedResourceStore.Lookup(1721, 48054, 106, -552959205);
                }
                return EmbeddedResourceStore.Lookup(1722, 48160, 115, -355728177);
            }
            if (!normalInstalled)
            {
                return EmbeddedResourceStore.Lookup(1723, 48275, 114, -1516941937);
            }
            return EmbeddedResourceStore.Lookup(1724, 48389, 108, -1332265903);
        }

        private void HandleHealthAlert(global::DictionaryCatalog.RuntimeHealth result)
        {
            // Health results that do not ask for a user alert are dropped here, off the UI thread.
            if (!result.ShouldAlertUser)
            {
                return;
            }
            bool releaseNativeMemory = result.ShouldReleaseNativeMemory;
            // A null or blank AlertMessage falls back to RuntimeHealth.DefaultMessage, chosen by
            // whether native memory should be released.
            string message = string.IsNullOrWhiteSpace(result.AlertMessage) ? global::DictionaryCatalog.RuntimeHealth.DefaultMessage(releaseNativeMemory) : result.AlertMessage;
            // BeginInvoke queues the work and returns, so the speaker's event is not blocked on
            // the UI thread.
            host.UiDispatcher.BeginInvoke(new Action(() => ShowTurboHealthAlert(result, message, releaseNativeMemory)));
        }

        /// <summary>
        /// The third argument carries ShouldReleaseNativeMemory from HandleHealthAlert.
        /// </summary>
        private void ShowTurboHealthAlert(global::DictionaryCatalog.RuntimeHealth result, string installerMessage, bool installerError)
        {
            // The tier is checked when the queued work runs, not when the alert was raised, so
            // alerts arriving while Standard is selected are dropped.
            if (GetQualityTier() != VieNeuQualityTier.High)
            {
                return;
            }
            if (view.StatusBorder != null)
            {
                view.StatusBorder.Visibility = Visibility.Visible;
            }
            // Publishes the ReasonCode, the chosen message, AverageRtf and the memory flag as one
            // diagnostic before updating the label and status bar.
            eventBus.Publish(new global::ScreenTranslation.SynthesisDiagnostic(result.ReasonCode, installerMessage, result.AverageRtf, installerError));
            if (view.StatusLabel != null)
            {
                view.StatusLabel.Text = installerMessage;
            }
            host.StatusChanged(EmbeddedResourceStore.Lookup(1725, 48497, 123, -1452586153), TtsModuleStatusTone.Warning);
        }

        /// <summary>
        /// Resets the panel to the standard tier and engine tag 5. The QualityTier message is
        /// published with false before SetQualityTier applies the same key to the radios.
        /// </summary>
        public async Task EnsureInstalledAsync()
        {
            if (view.StatusBorder != null)
            {
                view.StatusBorder.Visibility = Visibility.Collapsed;
            }
            host.RefreshSpeakerControls();
            eventBus.Publish(new global::ScreenTranslation.QualityTier(EmbeddedResourceStore.Lookup(193, 6354, 4, -1818877825), false));
            SetQualityTier(EmbeddedResourceStore.Lookup(193, 6354, 4, -1818877825));
            SelectEngineIndex(5);
            SaveOptions();
            RefreshQualityState();
            RebuildVoiceList();
            // With the runtime absent it reports and then awaits UpdateEngineAsync, which performs
            // the install. With the runtime present only an Info status is shown.
            if (!host.VoiceRuntimeInstaller.IsInstalled)
            {
                host.StatusChanged(EmbeddedResourceStore.Lookup(1771, 50461, 81, -2009126371), TtsModuleStatusTone.Success);
                await UpdateEngineAsync();
                return;
            }
            host.StatusChanged(EmbeddedResourceStore.Lookup(1772, 50542, 134, -1920930807), TtsModuleStatusTone.Info);
        }

        /// <summary>
        /// Only hides the border, releases the speaker's engine and posts a neutral status.
        /// Options, tier and installed data are left untouched.
        /// </summary>
        public void ResetInstallState()
        {
            if (view.StatusBorder != null)
            {
                view.StatusBorder.Visibility = Visibility.Collapsed;
            }
            host.SubtitleSpeaker.ReleaseEngine();
            host.StatusChanged(EmbeddedResourceStore.Lookup(1726, 48620, 77, -1315961477), TtsModuleStatusTone.Neutral);
        }

        public bool IsDisabledVoice(string voiceId)
        {
            // Null or blank ids return false. The argument is trimmed before the case-insensitive
            // lookup, so " ab " matches a stored "AB".
            return !string.IsNullOrWhiteSpace(voiceId) && disabledVoiceIds.Contains(voiceId.Trim());
        }

        public List<string> GetDisabledVoiceIds()
        {
            // Returns the disabled ids in the order produced by TtsOptionMapper.SortVoiceIds.
            return TtsOptionMapper.SortVoiceIds(disabledVoiceIds);
        }

        /// <summary>
        /// Replaces the whole set. Only ids kept by FilterKnownVoiceIds enter it, and case-only
        /// duplicates collapse to one entry.
        /// </summary>
        public void LoadDisabledVoiceIds(IReadOnlyList<string> persistedDisabledIds)
        {
            disabledVoiceIds.Clear();
            foreach (string item in TtsOptionMapper.FilterKnownVoiceIds(persistedDisabledIds))
            {
                disabledVoiceIds.Add(item);
            }
            // Rebuilds the list so the check boxes show the loaded set. SaveOptions is not called,
            // so the speaker options keep the previous set until the next save.
            RebuildVoiceList();
            host.HandleEngineReset();
        }

        /// <summary>
        /// Engines are identified by the item's Tag, not its position. A Tag of "5" yields
        /// NormalizeEngineTag(5). No selection, a non-ComboBoxItem, or a null or non-numeric Tag
        /// yields 0.
        /// </summary>
        public int GetSelectedEngineIndex()
        {
            if (view.TtsEngineCombo?.SelectedItem is ComboBoxItem comboBoxItem && int.TryParse(comboBoxItem.Tag?.ToString(), out int value))
            {
                return TtsOptionMapper.NormalizeEngineTag(value);
            }
            return 0;
        }

        /// <summary>
        /// Does nothing on an absent or empty combo. Otherwise it selects the first item whose Tag
        /// parses to the normalized tag, and falls back to the first item when none matches.
        /// </summary>
        public void SelectEngineIndex(int tag)
        {
            if (view.TtsEngineCombo == null || view.TtsEngineCombo.Items.Count == 0)
            {
                return;
            }
            int num = TtsOptionMapper.NormalizeEngineTag(tag);
            for (int i = 0; i < view.TtsEngineCombo.Items.Count; i++)
            {
                if (view.TtsEngineCombo.Items[i] is ComboBoxItem comboBoxItem && int.TryParse(comboBoxItem.Tag?.ToString(), out int result) && result == num)
                {
                    view.TtsEngineCombo.SelectedIndex = i;
                    return;
                }
            }
            view.TtsEngineCombo.SelectedIndex = 0;
        }

        public void RefreshEngineVisibility()
        {
            if (view.TtsEngineCombo == null || view.PitchRow == null || view.RateRow == null)
            {
                return;
            }
            int num = GetSelectedEngineIndex();
            // The unsigned cast is a range test for 1 to 3: num 0 becomes 4294967295 and num 4
            // becomes 3, both above 2. The rate row therefore shows for tags 1, 2, 3 and 5.
            view.RateRow.Visibility = (num == 5 || (uint)(num - 1) <= 2u) ? Visibility.Visible : Visibility.Collapsed;
            view.PitchRow.Visibility = (num == 2) ? Visibility.Visible : Visibility.Collapsed;
            if (view.RateLabel != null)
            {
                // The rate label shows only for tag 3 when SubtitleSpeaker.HasSystemVoiceInstalled
                // returns false.
                view.RateLabel.Visibility = (num == 3 && !SubtitleSpeaker.HasSystemVoiceInstalled()) ? Visibility.Visible : Visibility.Collapsed;
            }
            // The list is rebuilt only when the engine or tier differs from the pair recorded by
            // the last RebuildVoiceList.
            if (lastEngineIndex != num || lastQualityTier != GetQualityTier())
            {
                RebuildVoiceList();
            }
        }

        private List<VoiceRegionGroupItemVm> BuildRegionGroups(IReadOnlyList<global::ScreenTranslation.RegionVoiceGroup> catalogRegions)
        {
            List<VoiceRegionGroupItemVm> list = new List<VoiceRegionGroupItemVm>(catalogRegions.Count);
            for (int i = 0; i < catalogRegions.Count; i++)
            {
                global::ScreenTranslation.RegionVoiceGroup j = catalogRegions[i];
                // Gender captions show when the region has a title or holds both male and female
                // voices. For example, an untitled region with only female voices gets an empty
                // caption. OtherVoices does not count toward this test.
                bool flag = !string.IsNullOrEmpty(j.RegionTitle) || (j.MaleVoices.Count > 0 && j.FemaleVoices.Count > 0);
                List<VoiceGenderRowItemVm> list2 = new List<VoiceGenderRowItemVm>(3);
                if (j.MaleVoices.Count > 0)
                {
                    // Rows are added in the fixed order male, female, other, and an empty gender
                    // list produces no row.
                    list2.Add(new VoiceGenderRowItemVm(flag ? EmbeddedResourceStore.Lookup(1727, 48697, 3, -1804889751) : string.Empty, BuildVoiceItems(j.MaleVoices), showTopDivider: false));
                }
                if (j.FemaleVoices.Count > 0)
                {
                    // Every row after the first one present gets a top divider. A region with
                    // female and other voices but no male gives the female row none and the other
                    // row one.
                    list2.Add(new VoiceGenderRowItemVm(flag ? EmbeddedResourceStore.Lookup(1728, 48700, 4, -1039096723) : string.Empty, BuildVoiceItems(j.FemaleVoices), list2.Count > 0));
                }
                if (j.OtherVoices.Count > 0)
                {
                    list2.Add(new VoiceGenderRowItemVm(flag ? EmbeddedResourceStore.Lookup(1729, 48704, 5, -1933322793) : string.Empty, BuildVoiceItems(j.OtherVoices), list2.Count > 0));
                }
                list.Add(new VoiceRegionGroupItemVm(j.RegionTitle, j.TotalCount, list2));
            }
            return list;
        }

        private List<VoicePreviewItemVm> BuildVoiceItems(IReadOnlyList<TtsVoiceSpec> voices)
        {
            List<VoicePreviewItemVm> list = new List<VoicePreviewItemVm>(voices.Count);
            for (int i = 0; i < voices.Count; i++)
            {
                TtsVoiceSpec ttsVoiceSpec = voices[i];
                // Each item starts enabled unless its Id is in disabledVoiceIds, matched without
                // regard to case.
                list.Add(new VoicePreviewItemVm(ttsVoiceSpec, !disabledVoiceIds.Contains(ttsVoiceSpec.Id)));
            }
            return list;
        }

        public void NotifyAllVoicesChanged()
        {
            // Acts only when ItemsSource is the group list built by RebuildVoiceList. Any other
            // source, or no TagList, leaves it a no-op.
            if (!(view.TagList?.ItemsSource is IEnumerable<VoiceRegionGroupItemVm> enumerable))
            {
                return;
            }
            foreach (VoiceRegionGroupItemVm item in enumerable)
            {
                item.NotifyAllVoicesChanged();
            }
        }

        public void SaveOptions()
        {
            TtsEngineMode engine;
            // The tag goes through NormalizeEngineTag again and is then mapped with the same table
            // as RebuildVoiceList.
            switch (TtsOptionMapper.NormalizeEngineTag(GetSelectedEngineIndex()))
            {
            case 1:
                engine = TtsEngineMode.Neural;
                break;
            case 2:
                engine = TtsEngineMode.Hybrid;
                break;
            case 3:
                engine = TtsEngineMode.Cloud;
                break;
            case 5:
                engine = TtsEngineMode.Offline;
                break;
            default:
                engine = TtsEngineMode.Standard;
                break;
            }
            // Overlap index 1 is Interrupt and 2 is Skip. Anything else, including -1 or an absent
            // combo, is Queue.
            TtsOverlapMode overlapMode = (view.TtsOverlapModeCombo?.SelectedIndex ?? 0) switch
            {
                1 => TtsOverlapMode.Interrupt,
                2 => TtsOverlapMode.Skip,
                _ => TtsOverlapMode.Queue,
            };
            // The output device is the text content of the selected TtsVoiceCombo item. With no
            // item, a non-ComboBoxItem or null content, a looked-up default is used.
            string outputDevice = (view.TtsVoiceCombo?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? EmbeddedResourceStore.Lookup(1024, 31370, 6, -152839411);
            // With the engine combo or either slider absent, nothing is written and the speaker
            // keeps its previous Options.
            if (view.TtsEngineCombo == null || view.TtsSpeechRateSlider == null || view.TtsVolumeSlider == null)
            {
                return;
            }
            // A fresh copy, so later toggles that change disabledVoiceIds do not reach the speaker
            // until the next SaveOptions.
            HashSet<string> disabledIds = new HashSet<string>(disabledVoiceIds, StringComparer.OrdinalIgnoreCase);
            // TtsVolumeSlider is stored as slider / 100, so 150 becomes 1.5. TtsQueueCatchUpSlider
            // is truncated to an int and is 10 when there is no slider. TtsAutoSpeedLongLinesCheck
            // and TtsMultiVoiceCheck use != false, so a null counts as on, while TtsEnabledCheck
            // and TtsSpeakSpeakerCheck need an explicit true.
            host.SubtitleSpeaker.Options = new SubtitleTtsOptions(view.TtsEnabledCheck?.IsChecked == true, engine, outputDevice, view.TtsSpeechRateSlider.Value, view.TtsVolumeSlider.Value / 100.0, view.TtsSpeakSpeakerCheck?.IsChecked == true, overlapMode, (int)(view.TtsQueueCatchUpSlider?.Value ?? 10.0), view.TtsAutoSpeedLongLinesCheck?.IsChecked != false, IsSystemFallbackEnabled(), view.TtsMultiVoiceCheck?.IsChecked != false, host.ResolveGameId(), disabledIds, GetQualityTier());
        }

        public void RefreshSliderLabels()
        {
            if (view.TtsSpeechRateValueText != null && view.TtsSpeechRateSlider != null)
            {
                // The rate label uses a looked-up numeric format plus a looked-up suffix.
                view.TtsSpeechRateValueText.Text = view.TtsSpeechRateSlider.Value.ToString(EmbeddedResourceStore.Lookup(1677, 46761, 2, -101924071)) + EmbeddedResourceStore.Lookup(789, 25148, 1, -1833897085);
            }
            if (view.TtsVolumeValueText != null && view.TtsVolumeSlider != null)
            {
                // Volume is truncated, not rounded: 87.9 displays as 87.
                view.TtsVolumeValueText.Text = $"{(int)view.TtsVolumeSlider.Value}{EmbeddedResourceStore.Lookup(78, 2218, 1, -738528763)}";
            }
            if (view.TtsQueueCatchUpValueText != null && view.TtsQueueCatchUpSlider != null)
            {
                view.TtsQueueCatchUpValueText.Text = $"{EmbeddedResourceStore.Lookup(926, 29016, 1, -912324511)}{(int)view.TtsQueueCatchUpSlider.Value}{EmbeddedResourceStore.Lookup(78, 2218, 1, -738528763)}";
            }
            // Labels update during settings load, but saving, resetting synthesis and persisting
            // UI settings happen only after the window is loaded and loading has finished, so
            // restoring values does not write them straight back.
            if (host.IsLoadingUiSettings() || !host.IsWindowLoaded())
            {
                return;
            }
            host.RefreshDesktopOverlay();
            SaveOptions();
            host.ResetSynthesis();
            host.SaveUiSettings();
        }

        public void UpdateCheckboxStates()
        {
            // A missing VoiceOnlyHideSubtitlesCheck or a null IsChecked counts as auto play off.
            bool autoPlay = view.VoiceOnlyHideSubtitlesCheck?.IsChecked.GetValueOrDefault() ?? false;
            // Play mode index 2 is the only case that counts. An absent combo reads as 0.
            bool thirdVoice = (view.PlayModeCombo?.SelectedIndex ?? 0) == 2;
            // Auto play on play mode index 2 forces LiveAudioSpeakCheck on. Auto play on any other
            // play mode forces TtsEnabledCheck on further down.
            if (autoPlay && thirdVoice && view.LiveAudioSpeakCheck != null && view.LiveAudioSpeakCheck.IsChecked != true)
            {
                view.LiveAudioSpeakCheck.IsChecked = true;
            }
            host.RefreshDesktopOverlay();
            // This save reads TtsEnabledCheck before the auto-play rule below may turn it on.
            SaveOptions();
            // One of two status texts is chosen by autoPlay.
            host.StatusChanged(autoPlay ? EmbeddedResourceStore.Lookup(1732, 48913, 95, -415598399) : EmbeddedResourceStore.Lookup(1731, 48802, 111, -1699794927), TtsModuleStatusTone.Info);
            if (autoPlay && !thirdVoice && view.TtsEnabledCheck != null && view.TtsEnabledCheck.IsChecked != true)
            {
                view.TtsEnabledCheck.IsChecked = true;
                host.StatusChanged(EmbeddedResourceStore.Lookup(1730, 48709, 93, -1979770331), TtsModuleStatusTone.Info);
            }
            // The synthesis reset and the final status happen only once the window is loaded and
            // settings are not loading.
            if (host.IsLoadingUiSettings() || !host.IsWindowLoaded())
            {
                return;
            }
            host.ResetSynthesis();
            host.RefreshSpeakerControls();
            host.StatusChanged(EmbeddedResourceStore.Lookup(1733, 49008, 106, -1240044385), TtsModuleStatusTone.Info);
        }

        public void RefreshQualityState()
        {
            VieNeuQualityTier vieNeuQualityTier = GetQualityTier();
            // All four install-row controls must exist for this block. Otherwise it skips straight
            // to RefreshTurboState.
            if (view.VieNeuStatusText != null && view.InstallVieNeuButton != null && view.InstallVieNeuLabel != null && view.InstallVieNeuIcon != null)
            {
                // When installed, the install button is swapped for the uninstall button, and the
                // reverse when not installed.
                if (host.VoiceRuntimeInstaller.IsInstalled)
                {
                    // RefreshTurboState uses the same two texts with the tier test reversed, so
                    // each row shows the first text when its own tier is selected.
                    view.VieNeuStatusText.Text = (vieNeuQualityTier == VieNeuQualityTier.Standard) ? EmbeddedResourceStore.Lookup(1738, 49179, 24, -942362461) : EmbeddedResourceStore.Lookup(1737, 49163, 16, -469714041);
                    // SetResourceReference binds like a dynamic resource, so the colour follows
                    // later changes to that resource.
                    view.VieNeuStatusText.SetResourceReference(TextBlock.ForegroundProperty, EmbeddedResourceStore.Lookup(285, 9196, 16, -693042329));
                    view.VieNeuStatusDot?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291));
                    view.InstallVieNeuButton.Visibility = Visibility.Collapsed;
                    if (view.UninstallVieNeuNanoButton != null)
                    {
                        view.UninstallVieNeuNanoButton.Visibility = Visibility.Visible;
                    }
                }
                else
                {
                    view.VieNeuStatusText.Text = EmbeddedResourceStore.Lookup(1734, 49114, 22, -1841519377);
                    view.VieNeuStatusText.SetResourceReference(TextBlock.ForegroundProperty, EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057));
                    view.VieNeuStatusDot?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057));
                    view.InstallVieNeuButton.Visibility = Visibility.Visible;
                    view.InstallVieNeuLabel.Text = EmbeddedResourceStore.Lookup(1735, 49136, 15, -837727301);
                    if (view.UninstallVieNeuNanoButton != null)
                    {
                        view.UninstallVieNeuNanoButton.Visibility = Visibility.Collapsed;
                    }
                }
                // When the resource is absent or is not a Geometry, the icon keeps its current
                // Data.
                Geometry icon = host.ResolveHostResource(EmbeddedResourceStore.Lookup(1736, 49151, 12, -1689251677)) as Geometry;
                if (icon != null)
                {
                    view.InstallVieNeuIcon.Data = icon;
                }
            }
            // Runs even when the normal-runtime controls are absent.
            RefreshTurboState();
        }

        public void RefreshTurboState()
        {
            // On this early return the standard radio is not reset either.
            if (view.VieNeuTurboStatusText == null || view.InstallVieNeuTurboButton == null || view.InstallVieNeuTurboLabel == null || view.InstallVieNeuTurboIcon == null)
            {
                return;
            }
            VieNeuQualityTier vieNeuQualityTier = GetQualityTier();
            if (host.VoiceRuntimeInstaller.IsTurboInstalled)
            {
                view.VieNeuTurboStatusText.Text = (vieNeuQualityTier == VieNeuQualityTier.High) ? EmbeddedResourceStore.Lookup(1738, 49179, 24, -942362461) : EmbeddedResourceStore.Lookup(1737, 49163, 16, -469714041);
                view.VieNeuTurboStatusText.SetResourceReference(TextBlock.ForegroundProperty, EmbeddedResourceStore.Lookup(285, 9196, 16, -693042329));
                view.VieNeuTurboStatusDot?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291));
                view.InstallVieNeuTurboButton.Visibility = Visibility.Collapsed;
                if (view.UninstallVieNeuTurboButton != null)
                {
                    view.UninstallVieNeuTurboButton.Visibility = Visibility.Visible;
                }
                // The Turbo content area is visible only when Turbo data is installed.
                if (view.ContentHost != null)
                {
                    view.ContentHost.Visibility = Visibility.Visible;
                }
            }
            else
            {
                view.VieNeuTurboStatusText.Text = EmbeddedResourceStore.Lookup(1742, 49305, 22, -1526853379);
                view.VieNeuTurboStatusText.SetResourceReference(TextBlock.ForegroundProperty, EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057));
                view.VieNeuTurboStatusDot?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057));
                view.InstallVieNeuTurboButton.Visibility = Visibility.Visible;
                if (view.UninstallVieNeuTurboButton != null)
                {
                    view.UninstallVieNeuTurboButton.Visibility = Visibility.Collapsed;
                }
                if (view.ContentHost != null)
                {
                    view.ContentHost.Visibility = Visibility.Collapsed;
                }
                if (view.StatusBorder != null)
                {
                    view.StatusBorder.Visibility = Visibility.Collapsed;
                }
                // Checking VieNeuStandardTierRadio unchecks VieNeuHighTierRadio, so GetQualityTier
                // reports Normal while Turbo data is absent. Unlike SetQualityTier, this runs
                // without suppressTierChange.
                if (view.VieNeuStandardTierRadio != null && !view.VieNeuStandardTierRadio.IsChecked.GetValueOrDefault())
                {
                    view.VieNeuStandardTierRadio.IsChecked = true;
                }
            }
            // The label text and icon are set in both branches.
            view.InstallVieNeuTurboLabel.Text = EmbeddedResourceStore.Lookup(1740, 49255, 15, -130701037);
            Geometry data = host.ResolveHostResource(EmbeddedResourceStore.Lookup(1736, 49151, 12, -1689251677)) as Geometry;
            if (data != null)
            {
                view.InstallVieNeuTurboIcon.Data = data;
            }
            // This text depends only on TurboFeature.IsEnabled, not on install state.
            if (TurboFeature.IsEnabled)
            {
                if (view.VolumeValueText != null)
                {
                    view.VolumeValueText.Text = EmbeddedResourceStore.Lookup(1739, 49203, 52, -2146419849);
                }
            }
            else if (view.VolumeValueText != null)
            {
                view.VolumeValueText.Text = EmbeddedResourceStore.Lookup(1741, 49270, 35, -358849281);
            }
        }

        public async Task InstallTurboAsync()
        {
            // Returns when the feature is off or a Turbo install is already running.
            if (!TurboFeature.IsEnabled || installingTurbo)
            {
                return;
            }
            // Applies the tier key that DownloadTurboAsync later publishes with a true flag, and
            // forces engine tag 5, before checking install state.
            SetQualityTier(EmbeddedResourceStore.Lookup(1768, 50382, 8, -2092353581));
            SelectEngineIndex(5);
            // With Turbo already present nothing is downloaded. The options and UI are refreshed
            // as after a download, but no EngineLocation or QualityTier message is published.
            if (host.VoiceRuntimeInstaller.IsTurboInstalled)
            {
                host.StatusChanged(EmbeddedResourceStore.Lookup(1775, 50754, 44, -370010653), TtsModuleStatusTone.Info);
                SaveOptions();
                RefreshQualityState();
                RebuildVoiceList();
                host.HandleEngineReset();
                host.RefreshSpeakerControls();
                return;
            }
            // The flag and button are set only after the early returns. The finally block restores
            // both even when the download throws.
            installingTurbo = true;
            if (view.InstallVieNeuTurboButton != null)
            {
                view.InstallVieNeuTurboButton.IsEnabled = false;
            }
            try
            {
                await DownloadTurboAsync();
            }
            catch (Exception ex)
            {
                // The exception is shown through ShowTurboError and not rethrown, so the returned
                // task completes normally.
                ShowTurboError(ex.Message);
            }
            finally
            {
                installingTurbo = false;
                if (view.InstallVieNeuTurboButton != null)
                {
                    view.InstallVieNeuTurboButton.IsEnabled = true;
                }
            }
        }

        private async Task DownloadTurboAsync()
        {
            // Progress<T> captures the current synchronization context when constructed, so
            // ReportTurboProgress runs on the thread that created it, here the caller's UI thread.
            Progress<string> progress = new Progress<string>(ReportTurboProgress);
            host.RefreshDesktopOverlay();
            SaveOptions();
            host.StatusChanged(EmbeddedResourceStore.Lookup(1770, 50402, 59, -452670969), TtsModuleStatusTone.Success);
            // Uses HttpClientFactory.LargeDownloadClient and CancellationToken.None, so the
            // download cannot be cancelled from here. If it throws, none of the steps after it
            // run.
            await host.VoiceRuntimeInstaller.DownloadTurboAsync(HttpClientFactory.LargeDownloadClient, progress, CancellationToken.None);
            // The tier and engine are applied again after the await because RefreshQualityState
            // and RebuildVoiceList read them from the controls.
            SetQualityTier(EmbeddedResourceStore.Lookup(1768, 50382, 8, -2092353581));
            SelectEngineIndex(5);
            RefreshQualityState();
            RebuildVoiceList();
            host.HandleEngineReset();
            host.RefreshSpeakerControls();
            // Publishes the Turbo directory first, then the tier key with the High flag set.
            eventBus.Publish(new global::ScreenTranslation.EngineLocation(EmbeddedResourceStore.Lookup(1769, 50390, 12, -1794042035), host.VoiceRuntimeInstaller.TurboDirectory));
            eventBus.Publish(new global::ScreenTranslation.QualityTier(EmbeddedResourceStore.Lookup(1768, 50382, 8, -2092353581), true));
        }

        private void ShowTurboError(string message)
        {
            if (view.VieNeuTurboStatusText != null)
            {
                view.VieNeuTurboStatusText.Text = EmbeddedResourceStore.Lookup(1743, 49327, 26, -722595987);
                view.VieNeuTurboStatusText.SetResourceReference(TextBlock.ForegroundProperty, EmbeddedResourceStore.Lookup(38, 1115, 11, -1509443303));
            }
            if (view.VieNeuTurboStatusDot != null)
            {
                view.VieNeuTurboStatusDot.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(38, 1115, 11, -1509443303));
            }
            // The exception message is appended to a looked-up prefix and shown with Error tone.
            host.StatusChanged(EmbeddedResourceStore.Lookup(1744, 49353, 28, -1423802703) + message, TtsModuleStatusTone.Error);
        }

        public async Task RemoveVoiceDataAsync()
        {
            // Returns when any busy operation is running.
            if (busy)
            {
                return;
            }
            busy = true;
            if (view.UninstallVieNeuNanoButton != null)
            {
                view.UninstallVieNeuNanoButton.IsEnabled = false;
            }
            try
            {
                host.StatusChanged(EmbeddedResourceStore.Lookup(1781, 51023, 42, -1784956609), TtsModuleStatusTone.Info);
                // RemoveVoiceDataCore runs on a pool thread. The code after the await updates
                // controls, so it relies on resuming on the UI context the call started on.
                await Task.Run(RemoveVoiceDataCore);
                // When Standard was selected and Turbo data is still reported installed, the
                // selection moves to the Turbo tier key.
                if (GetQualityTier() == VieNeuQualityTier.Standard && host.VoiceRuntimeInstaller.IsTurboInstalled)
                {
                    SetQualityTier(EmbeddedResourceStore.Lookup(1768, 50382, 8, -2092353581));
                }
                // The same refresh sequence as after an install, so the options, status rows and
                // voice list reflect the deleted data.
                SaveOptions();
                RefreshQualityState();
                RebuildVoiceList();
                host.HandleEngineReset();
                host.RefreshSpeakerControls();
                host.StatusChanged(EmbeddedResourceStore.Lookup(1780, 50995, 28, -1872172891), TtsModuleStatusTone.Info);
            }
            catch (Exception ex)
            {
                // Errors are reported as status text and not rethrown. The finally block clears
                // busy and re-enables the button.
                host.StatusChanged(EmbeddedResourceStore.Lookup(1782, 51065, 30, -1480689821) + ex.Message, TtsModuleStatusTone.Error);
            }
            finally
            {
                busy = false;
                if (view.UninstallVieNeuNanoButton != null)
                {
                    view.UninstallVieNeuNanoButton.IsEnabled = true;
                }
            }
        }

        public async Task RepairInstallAsync()
        {
            if (busy)
            {
                return;
            }
            busy = true;
            if (view.UninstallVieNeuTurboButton != null)
            {
                view.UninstallVieNeuTurboButton.IsEnabled = false;
            }
            try
            {
                // When High is selected, the tier is first moved to the key EnsureInstalledAsync
                // uses, because RepairInstallCore deletes the Turbo data.
                if (GetQualityTier() == VieNeuQualityTier.High)
                {
                    SetQualityTier(EmbeddedResourceStore.Lookup(193, 6354, 4, -1818877825));
                }
                if (view.StatusBorder != null)
                {
                    view.StatusBorder.Visibility = Visibility.Collapsed;
                }
                host.StatusChanged(EmbeddedResourceStore.Lookup(1783, 51095, 46, -1242968171), TtsModuleStatusTone.Info);
                // RepairInstallCore runs on a pool thread, then the standard refresh sequence
                // follows on the resumed context.
                await Task.Run(RepairInstallCore);
                SaveOptions();
                RefreshQualityState();
                RebuildVoiceList();
                host.HandleEngineReset();
                host.RefreshSpeakerControls();
                host.StatusChanged(EmbeddedResourceStore.Lookup(1784, 51141, 25, -1010909063), TtsModuleStatusTone.Info);
            }
            catch (Exception ex)
            {
                host.StatusChanged(EmbeddedResourceStore.Lookup(1785, 51166, 27, -583230005) + ex.Message, TtsModuleStatusTone.Error);
            }
            finally
            {
                busy = false;
                if (view.UninstallVieNeuTurboButton != null)
                {
                    view.UninstallVieNeuTurboButton.IsEnabled = true;
                }
            }
        }

        public async Task UpdateEngineAsync()
        {
            // Returns when an install started here is still running.
            if (updatingEngine)
            {
                return;
            }
            // The tier key and engine tag 5 are applied first, so both branches save options for
            // them.
            SetQualityTier(EmbeddedResourceStore.Lookup(193, 6354, 4, -1818877825));
            SelectEngineIndex(5);
            // With the runtime already installed, only an Info status and the refresh sequence
            // run.
            if (host.VoiceRuntimeInstaller.IsInstalled)
            {
                host.StatusChanged(EmbeddedResourceStore.Lookup(1774, 50707, 47, -1150755479), TtsModuleStatusTone.Info);
                SaveOptions();
                RefreshQualityState();
                RebuildVoiceList();
                host.HandleEngineReset();
                host.RefreshSpeakerControls();
                return;
            }
            // The flag is raised only on the install path, and finally lowers it again on success
            // and on error.
            updatingEngine = true;
            if (view.InstallVieNeuButton != null)
            {
                view.InstallVieNeuButton.IsEnabled = false;
            }
            try
            {
                await InstallVoicesAsync();
            }
            catch (Exception ex)
            {
                ShowVoiceError(ex.Message);
            }
            finally
            {
                updatingEngine = false;
                if (view.InstallVieNeuButton != null)
                {
                    view.InstallVieNeuButton.IsEnabled = true;
                }
            }
        }

        private async Task InstallVoicesAsync()
        {
            Progress<string> progress = new Progress<string>(ReportVoiceProgress);
            host.RefreshDesktopOverlay();
            SaveOptions();
            host.StatusChanged(EmbeddedResourceStore.Lookup(1767, 50324, 58, -418751629), TtsModuleStatusTone.Success);
            // Installs with host.Http and CancellationToken.None. An exception skips the remaining
            // steps and reaches ShowVoiceError.
            await host.VoiceRuntimeInstaller.InstallAsync(host.Http, progress, CancellationToken.None);
            SetQualityTier(EmbeddedResourceStore.Lookup(193, 6354, 4, -1818877825));
            SelectEngineIndex(5);
            RefreshQualityState();
            RebuildVoiceList();
            host.HandleEngineReset();
            host.RefreshSpeakerControls();
            // A null ActiveInstallDirectory is published as an empty string.
            eventBus.Publish(new global::ScreenTranslation.EngineLocation(EmbeddedResourceStore.Lookup(1171, 33907, 6, -1016927233), host.VoiceRuntimeInstaller.ActiveInstallDirectory ?? string.Empty));
        }

        private void ShowVoiceError(string message)
        {
            if (view.VieNeuStatusText != null)
            {
                view.VieNeuStatusText.Text = EmbeddedResourceStore.Lookup(1745, 49381, 29, -816469791);
                view.VieNeuStatusText.SetResourceReference(TextBlock.ForegroundProperty, EmbeddedResourceStore.Lookup(38, 1115, 11, -1509443303));
            }
            if (view.VieNeuStatusDot != null)
            {
                view.VieNeuStatusDot.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(38, 1115, 11, -1509443303));
            }
            // Appends the exception message to a looked-up prefix and posts it with Error tone.
            host.StatusChanged(EmbeddedResourceStore.Lookup(1746, 49410, 31, -135556903) + message, TtsModuleStatusTone.Error);
        }

        public void RefreshVoiceDataStatus()
        {
            // All four controls must exist, or nothing is updated.
            if (view.PiperStatusText == null || view.InstallPiperButton == null || view.InstallPiperLabel == null || view.InstallPiperIcon == null)
            {
                return;
            }
            // This status comes from host.DependencyInstaller, while the tier controls above
            // follow host.VoiceRuntimeInstaller.
            if (host.DependencyInstaller.IsInstalled)
            {
                view.PiperStatusText.Text = EmbeddedResourceStore.Lookup(1747, 49441, 32, -2125750123);
                view.PiperStatusText.SetResourceReference(TextBlock.ForegroundProperty, EmbeddedResourceStore.Lookup(285, 9196, 16, -693042329));
                view.PiperStatusDot?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291));
                view.InstallPiperButton.Visibility = Visibility.Collapsed;
                if (view.UninstallPiperButton != null)
                {
                    view.UninstallPiperButton.Visibility = Visibility.Visible;
                }
            }
            else
            {
                view.PiperStatusText.Text = EmbeddedResourceStore.Lookup(1748, 49473, 21, -519385883);
                view.PiperStatusText.SetResourceReference(TextBlock.ForegroundProperty, EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057));
                view.PiperStatusDot?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057));
                view.InstallPiperButton.Visibility = Visibility.Visible;
                if (view.UninstallPiperButton != null)
                {
                    view.UninstallPiperButton.Visibility = Visibility.Collapsed;
                }
            }
            // Uses the same icon resource key as the tier rows, and keeps the current icon when
            // the lookup gives no Geometry.
            Geometry icon = host.ResolveHostResource(EmbeddedResourceStore.Lookup(1736, 49151, 12, -1689251677)) as Geometry;
            if (icon != null)
            {
                view.InstallPiperIcon.Data = icon;
            }
            view.InstallPiperLabel.Text = EmbeddedResourceStore.Lookup(1749, 49494, 14, -638357995);
        }

        public async Task LoadEngineAsync()
        {
            // Shares busy with the removal and repair operations, so it returns while either of
            // them runs.
            if (busy)
            {
                return;
            }
            busy = true;
            if (view.UninstallPiperButton != null)
            {
                view.UninstallPiperButton.IsEnabled = false;
            }
            try
            {
                host.StatusChanged(EmbeddedResourceStore.Lookup(1776, 50798, 43, -1580618119), TtsModuleStatusTone.Info);
                // LoadEngineCore resets the engine, stops the server process and uninstalls
                // DependencyInstaller.
                await Task.Run(LoadEngineCore);
                // Runs after the pool-thread work, so the status row shows the installer state
                // after the uninstall.
                RefreshVoiceDataStatus();
                RebuildVoiceList();
                host.HandleEngineReset();
                host.RefreshSpeakerControls();
                // If DependencyInstaller still reports installed after that, the message is shown
                // as a warning.
                host.StatusChanged(host.DependencyInstaller.IsInstalled ? EmbeddedResourceStore.Lookup(1778, 50885, 84, -717919067) : EmbeddedResourceStore.Lookup(1777, 50841, 44, -285318627), host.DependencyInstaller.IsInstalled ? TtsModuleStatusTone.Warning : TtsModuleStatusTone.Info);
            }
            catch (Exception ex)
            {
                host.StatusChanged(EmbeddedResourceStore.Lookup(1779, 50969, 26, -1113890349) + ex.Message, TtsModuleStatusTone.Error);
            }
            finally
            {
                busy = false;
                if (view.UninstallPiperButton != null)
                {
                    view.UninstallPiperButton.IsEnabled = true;
                }
            }
        }

        public async Task RunInstallAsync()
        {
            // Nothing is installed again when DependencyInstaller is already installed. Only a
            // status is shown.
            if (host.DependencyInstaller.IsInstalled)
            {
                // An already installed DependencyInstaller gets only an Info status, and the
                // button state is not changed.
                host.StatusChanged(EmbeddedResourceStore.Lookup(1773, 50676, 31, -1736200099), TtsModuleStatusTone.Info);
                return;
            }
            // Repeat clicks are held off by disabling InstallPiperButton for the whole install,
            // and finally re-enables it.
            if (view.InstallPiperButton != null)
            {
                view.InstallPiperButton.IsEnabled = false;
            }
            try
            {
                await InstallEngineCoreAsync();
            }
            catch (Exception ex)
            {
                ShowEngineError(ex.Message);
            }
            finally
            {
                if (view.InstallPiperButton != null)
                {
                    view.InstallPiperButton.IsEnabled = true;
                }
            }
        }

        private async Task InstallEngineCoreAsync()
        {
            Progress<string> progress = new Progress<string>(ReportEngineProgress);
            // Tag 1 maps to Neural. It is selected before SaveOptions, so the saved options name
            // that engine during the install.
            SelectEngineIndex(1);
            host.RefreshDesktopOverlay();
            SaveOptions();
            host.RefreshSpeakerControls();
            host.StatusChanged(EmbeddedResourceStore.Lookup(1766, 50280, 44, -199886297), TtsModuleStatusTone.Success);
            // Installs with host.Http and no cancellation. An exception skips the status refresh
            // and the EngineLocation message.
            await host.DependencyInstaller.InstallAsync(host.Http, progress, CancellationToken.None);
            RefreshVoiceDataStatus();
            // Publishes the dependency InstallDirectory under a looked-up name.
            eventBus.Publish(new global::ScreenTranslation.EngineLocation(EmbeddedResourceStore.Lookup(991, 30304, 5, -1469279031), host.DependencyInstaller.InstallDirectory));
        }

        private void ShowEngineError(string message)
        {
            if (view.PiperStatusText != null)
            {
                view.PiperStatusText.Text = EmbeddedResourceStore.Lookup(1750, 49508, 24, -280333201);
                view.PiperStatusText.SetResourceReference(TextBlock.ForegroundProperty, EmbeddedResourceStore.Lookup(38, 1115, 11, -1509443303));
            }
            if (view.PiperStatusDot != null)
            {
                view.PiperStatusDot.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(38, 1115, 11, -1509443303));
            }
            // Appends the exception message to a looked-up prefix and posts it with Error tone.
            host.StatusChanged(EmbeddedResourceStore.Lookup(1751, 49532, 27, -1604929105) + message, TtsModuleStatusTone.Error);
        }

        public void OnVoiceToggled(object sender)
        {
            // Toggles are ignored while suppressVoiceToggle is set, while IsWindowLoaded() is
            // false, or while IsLoadingUiSettings() holds.
            if (suppressVoiceToggle || !host.IsWindowLoaded() || host.IsLoadingUiSettings())
            {
                return;
            }
            // Only a CheckBox whose Tag is a VoicePreviewItemVm is handled. Anything else is
            // ignored.
            if (!(sender is CheckBox checkBox) || !(checkBox.Tag is VoicePreviewItemVm voicePreviewItemVm))
            {
                return;
            }
            // A null IsChecked counts as enabled.
            bool enabled = checkBox.IsChecked != false;
            bool currentlyDisabled = disabledVoiceIds.Contains(voicePreviewItemVm.Id);
            // Continues only when the box disagrees with the set. A checked box whose id is
            // absent, or an unchecked box whose id is present, returns here, so repeated events
            // change nothing.
            if (enabled != currentlyDisabled)
            {
                return;
            }
            if (enabled)
            {
                disabledVoiceIds.Remove(voicePreviewItemVm.Id);
            }
            else
            {
                disabledVoiceIds.Add(voicePreviewItemVm.Id);
            }
            // The view model is updated and notified so its binding matches the set.
            voicePreviewItemVm.IsEnabled = enabled;
            voicePreviewItemVm.NotifyChanged();
            host.HandleEngineReset();
            eventBus.Publish(new global::ScreenTranslation.VoiceChoice(voicePreviewItemVm.Id, enabled));
            // SaveOptions copies the changed set into the speaker options after the VoiceChoice
            // message is published.
            SaveOptions();
            host.RefreshSpeakerControls();
            // The status is built from looked-up text around the voice's DisplayName, with one
            // form for enabling and another for disabling.
            host.StatusChanged(enabled ? (EmbeddedResourceStore.Lookup(1758, 49926, 25, -1401489505) + voicePreviewItemVm.DisplayName + EmbeddedResourceStore.Lookup(266, 8646, 1, -1987535527)) : (EmbeddedResourceStore.Lookup(1756, 49822, 19, -1332565385) + voicePreviewItemVm.DisplayName + EmbeddedResourceStore.Lookup(1757, 49841, 85, -1165923287)), TtsModuleStatusTone.Info);
        }

        public void ApplyChanges()
        {
            // Saves first, so Options.Engine reflects the current engine combo before the checks
            // below read it.
            SaveOptions();
            TtsEngineMode engine = host.SubtitleSpeaker.Options.Engine;
            // A null IsChecked counts as on, the same rule SaveOptions applies to this box.
            bool flag = view.TtsMultiVoiceCheck?.IsChecked != false;
            // With SpeakOnSelect on, only the Neural engine needs DependencyInstaller installed.
            // With it off, the VoiceRuntimeInstaller voices must be installed.
            if (flag)
            {
                // Returns with a Warning when Neural is chosen and DependencyInstaller is not
                // installed. Nothing is spoken in that case.
                if (engine == TtsEngineMode.Neural && !host.DependencyInstaller.IsInstalled)
                {
                    host.StatusChanged(EmbeddedResourceStore.Lookup(1764, 50173, 80, -1999816215), TtsModuleStatusTone.Warning);
                    return;
                }
            }
            else if (!host.VoiceRuntimeInstaller.IsInstalled)
            {
                host.StatusChanged(EmbeddedResourceStore.Lookup(1760, 50034, 78, -1827560843), TtsModuleStatusTone.Warning);
                return;
            }
            // Offline with High selected also needs Turbo data, whichever way the check box is
            // set.
            if (engine == TtsEngineMode.Offline && GetQualityTier() == VieNeuQualityTier.High && !host.VoiceRuntimeInstaller.IsTurboInstalled)
            {
                host.StatusChanged(EmbeddedResourceStore.Lookup(1759, 49951, 83, -742170673), TtsModuleStatusTone.Warning);
                return;
            }
            // The preview voice id comes from TtsOptionMapper and depends only on the check box.
            string voiceId = TtsOptionMapper.GetPreviewVoiceId(flag);
            host.SubtitleSpeaker.Speak(voiceId, true, null, true, false);
            // The status joins looked-up text, a mode word chosen by the check box and the engine
            // item's content.
            host.StatusChanged($"{EmbeddedResourceStore.Lookup(1761, 50112, 19, -1300936611)}{(flag ? EmbeddedResourceStore.Lookup(1763, 50145, 28, -1087673035) : EmbeddedResourceStore.Lookup(1762, 50131, 14, -2136293885))}{EmbeddedResourceStore.Lookup(79, 2219, 2, -1620639653)}{(view.TtsEngineCombo?.SelectedItem as ComboBoxItem)?.Content}{EmbeddedResourceStore.Lookup(590, 18179, 2, -331990979)}", TtsModuleStatusTone.Info);
        }

        public void ClearEngineSettings()
        {
            // Only the speaker's engine is reset and a neutral status is posted. Options and
            // installed data are left unchanged.
            host.SubtitleSpeaker.HandleEngineReset();
            host.StatusChanged(EmbeddedResourceStore.Lookup(1765, 50253, 27, -1623223521), TtsModuleStatusTone.Neutral);
        }

        private void ReportTurboProgress(string message)
        {
            // Receives Turbo download progress and shows each message both on the Turbo row and in
            // the status bar.
            if (view.VieNeuTurboStatusText != null)
            {
                view.VieNeuTurboStatusText.Text = message;
            }
            host.StatusChanged(message, TtsModuleStatusTone.Info);
        }

        private void RemoveVoiceDataCore()
        {
            // Touches no view controls, which is what lets RemoveVoiceDataAsync run it through
            // Task.Run. The engine and synthesis are reset before DeleteVoiceData runs.
            host.SubtitleSpeaker.HandleEngineReset();
            host.SubtitleSpeaker.ResetSynthesis();
            host.VoiceRuntimeInstaller.DeleteVoiceData();
        }

        private void RepairInstallCore()
        {
            // Runs through Task.Run. It resets the same way as RemoveVoiceDataCore, then deletes
            // the Turbo data instead of the voice data.
            host.SubtitleSpeaker.HandleEngineReset();
            host.SubtitleSpeaker.ResetSynthesis();
            host.VoiceRuntimeInstaller.DeleteTurboData();
        }

        private void ReportVoiceProgress(string message)
        {
            // Receives voice install progress and shows each message on the voice row and in the
            // status bar.
            if (view.VieNeuStatusText != null)
            {
                view.VieNeuStatusText.Text = message;
            }
            host.StatusChanged(message, TtsModuleStatusTone.Info);
        }

        private void LoadEngineCore()
        {
            // Runs on a pool thread through Task.Run and touches no view controls.
            host.SubtitleSpeaker.HandleEngineReset();
            // The server process is stopped before DependencyInstaller.Uninstall runs.
            host.SubtitleSpeaker.StopServerProcessSafely();
            host.DependencyInstaller.Uninstall();
        }

        private void ReportEngineProgress(string message)
        {
            // Receives dependency install progress and shows each message on its status row and in
            // the status bar.
            if (view.PiperStatusText != null)
            {
                view.PiperStatusText.Text = message;
            }
            host.StatusChanged(message, TtsModuleStatusTone.Info);
        }
    }
}
