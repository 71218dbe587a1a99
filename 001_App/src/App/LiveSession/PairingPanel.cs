/*
 * Runs the console connection page. It lists discovered and saved consoles in two pickers and as
 * cards. It pairs by PIN, signs in with a redirect code, imports registered consoles and vault
 * files, and maps a BitrateMapper stream profile onto the stream controls and back. PairingManager
 * supplies credentials and discovery results, while ShellCallbacks supplies status messages,
 * dialogs, resources, the active frame source and the stream profile. Many actions end with
 * RefreshComboBoxes and RefreshAll, which rebuild the pickers, the cards and every status text
 * from the host box and the session. Flags keep programmatic writes from looping back into the
 * event handlers, and two more stop RefreshAll from undoing the connect panel and mode choices
 * once pairing or the user has set them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using App.Composition;
using App.Media;
using Messaging;
using PronounGuides;
using PS5Translator.Core.RemotePlay;
using PS5Translator.Windows.Modules.Ps5Bridge;
using RemotePlay.Sessions;
using static App.Composition.EmbeddedResourceStore;

namespace App.LiveSession;

/// <summary>
/// Drives the connection page: the console cards and pickers, the pairing and sign-in forms, vault
/// import and export, and the stream-quality controls. Pairing state lives in the PairingManager,
/// and this class keeps only UI flags. Any control in ConnectionPageControls may be null, so every
/// access is guarded and a missing control just skips its part.
/// </summary>
public sealed class PairingPanel
{
    private readonly EventBus _eventBus;
    /// <summary>
    /// Source of the vault, the active credentials, the discovered consoles and the probe state
    /// that every status view in this class reads.
    /// </summary>
    private readonly PairingManager _session;
    private readonly ShellCallbacks _shell;
    private readonly ConnectionPageControls _controls;
    /// <summary>
    /// When true, RefreshAll leaves the connect panel as it is instead of opening it for an
    /// unpaired host and closing it for a paired one. BeginPairingFlow and ToggleStatusPanel set
    /// it. ClearPendingFlag, CompletePairingAsync, RegisterConsoleAsync and RegisterFirstAsync
    /// clear it.
    /// </summary>
    private bool _connectPanelPinned;
    /// <summary>
    /// When true, RefreshAll stops choosing the mode radios itself. BeginPairingFlow and
    /// ApplyToggleSelections set it, and only CompletePairingAsync clears it again.
    /// </summary>
    private bool _autoProbeOverridden;
    /// <summary>
    /// True only while ApplyStreamSettings writes the stream controls. A SaveStreamSettings call
    /// made during that time returns at once, so half-filled controls are never read back as a new
    /// profile.
    /// </summary>
    private bool _applyingStreamSettings;
    /// <summary>
    /// Flipped by ToggleEditMode and reset by ApplySignInResult. While true, RefreshHostStatus
    /// keeps the credentials panel visible even though an account id is present.
    /// </summary>
    private bool _editMode;
    /// <summary>
    /// Re-entrancy guard for mirroring Ps5IpBox and Ps5PairIpMirrorBox into each other. Without it,
    /// each write would trigger the copy in the other direction.
    /// </summary>
    private bool _syncingHostFields;
    /// <summary>
    /// True while this class changes combo lists, combo selections or the host box text itself.
    /// During that time both selection handlers return at once and OnHostTextChanged stops after
    /// mirroring, so these writes never connect, start pairing or trigger a second full refresh.
    /// </summary>
    private bool _suppressSelectionEvents;

    /// <summary>
    /// Only stores the dependencies. No control or session state is read until a method is called.
    /// </summary>
    public PairingPanel(EventBus eventBus, PairingManager session, ShellCallbacks shell, ConnectionPageControls controls)
    {
        _eventBus = eventBus;
        _session = session;
        _shell = shell;
        _controls = controls;
    }

    /// <summary>
    /// Passes the raw host box text, or null when the box is missing, to the session, which decides
    /// which host address it resolves to.
    /// </summary>
    public string ResolveInputHost()
    {
        return _session.ResolveHostIp(_controls.Ps5IpBox?.Text);
    }

    /// <summary>
    /// Looks up stored credentials from an explicit host, the host box text and an optional
    /// discovered console. Any of the three may be null, and the session decides which one takes
    /// priority.
    /// </summary>
    public Ps5PairingCredentials ResolveCredentials(string host = null, DiscoveredPsConsole console = null)
    {
        return _session.FindCredentials(host, _controls.Ps5IpBox?.Text, console);
    }

    /// <summary>
    /// Unpins the connect panel, so the next RefreshAll again opens or closes it by pairing state.
    /// </summary>
    public void ClearPendingFlag()
    {
        _connectPanelPinned = false;
    }

    public void ApplyPairingResult(string host, DiscoveredPsConsole console = null, bool fillFields = false)
    {
        // The session resolves credentials for the host and may also report pending credentials
        // that still need saving. Those are stored in the background before the form is
        // considered.
        Ps5PairingCredentials pending = null;
        var credentials = _session.ResolveCredentials(host, _controls.Ps5IpBox?.Text, console, out pending);
        if (pending != null)
        {
            // Fire-and-forget. StoreCredentialsAsync swallows its own exceptions, so a failed save
            // is neither reported nor allowed to block the UI thread.
            _ = StoreCredentialsAsync(pending);
        }

        // Without credentials, or when the caller asked not to fill fields, nothing on the form
        // changes.
        if (credentials == null || !fillFields)
        {
            return;
        }

        // The account id box is only overwritten with a non-blank id. The PIN box below is always
        // set, and becomes empty when ConsolePin is null.
        if (!string.IsNullOrWhiteSpace(credentials.PsnAccountIdBase64) && _controls.PsnAccountIdTextBox != null)
        {
            _controls.PsnAccountIdTextBox.Text = credentials.PsnAccountIdBase64;
        }

        if (_controls.Ps5ConsolePinBox != null)
        {
            _controls.Ps5ConsolePinBox.Text = credentials.ConsolePin ?? string.Empty;
        }
    }

    /// <summary>
    /// Saves one credential set through the session's store, which GetOrCreateStore creates on
    /// first use. Callers discard the returned task, so every exception is dropped here.
    /// </summary>
    private async Task StoreCredentialsAsync(Ps5PairingCredentials credentials)
    {
        try
        {
            // default is an empty CancellationToken, so the save cannot be cancelled.
            await _session.GetOrCreateStore().SaveCredentialsAsync(credentials, default);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Updates the manual fallback area. Its panel, dot and reason text show only when
    /// RemotePlayDiscovery reports the runtime as unavailable. The method then makes sure the
    /// pickers exist and recomputes the account status.
    /// </summary>
    public void RefreshStatusView()
    {
        bool available = RemotePlayDiscovery.IsRuntimeAvailable(out string reason);
        if (_controls.ManualPanel != null)
        {
            _controls.ManualPanel.Visibility = available ? Visibility.Collapsed : Visibility.Visible;
        }

        // The dot uses one theme brush key when the runtime is available and another when it is
        // not. The text shows the reason between two looked-up strings only in the unavailable
        // case.
        _controls.ManualStatusDot?.SetResourceReference(Shape.FillProperty, available ? Lookup(27, 825, 12, -1435930291) : Lookup(215, 7002, 12, -1645574057));

        if (_controls.ManualStatusText != null)
        {
            _controls.ManualStatusText.Text = available ? string.Empty : string.Concat(Lookup(2024, 58109, 40, -2010008951), reason, Lookup(81, 2224, 1, -1878029297));
        }

        // The pickers are filled here only while RegionComboBox has no items yet, so later
        // refreshes keep the existing lists. With RegionComboBox missing, the null-conditional
        // makes the check true on every call.
        if (_controls.RegionComboBox?.ItemsSource == null)
        {
            RefreshComboBoxes();
        }

        // Runs on every call, so the account id state stays current even when the pickers are not
        // rebuilt.
        RefreshHostStatus();
    }

    public void RefreshComboBoxes()
    {
        // Both lists share the same item objects. Assigning ItemsSource can raise
        // SelectionChanged, so events are suppressed while the lists are swapped, and the
        // selection is then restored from the host box.
        var (regionItems, accountItems) = BuildComboItems();
        _suppressSelectionEvents = true;
        try
        {
            if (_controls.RegionComboBox != null)
            {
                _controls.RegionComboBox.ItemsSource = regionItems;
            }

            if (_controls.AccountComboBox != null)
            {
                _controls.AccountComboBox.ItemsSource = accountItems;
                // The account picker is hidden below two items. For example, one saved console
                // alone gives a count of 1 and hides it.
                _controls.AccountComboBox.Visibility = accountItems.Count >= 2 ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        finally
        {
            _suppressSelectionEvents = false;
        }

        // Order matters. The selection is re-synced to the host text on the new lists first, and
        // only then are the console cards rebuilt.
        SyncHostFromInput();
        RebuildConsoleList();
    }

    /// <summary>
    /// Builds the region list as a header item at index 0, followed by every discovered console and
    /// then every saved entry from GetCredentialsNotDiscovered. The account list gets the same
    /// items in the same order but no header.
    /// </summary>
    private (List<Ps5ComboItemVm>, List<Ps5ComboItemVm>) BuildComboItems()
    {
        var saved = _session.GetCredentialsNotDiscovered();
        var discovered = _session.DiscoveredConsoles;
        int total = discovered.Count + saved.Count;
        // Capacity total + 1 leaves room for the header, which only the region list has.
        var regionItems = new List<Ps5ComboItemVm>(total + 1);
        var accountItems = new List<Ps5ComboItemVm>(total);
        // With nothing discovered and nothing saved, the region list holds a single placeholder
        // with no console or credentials. The account list stays empty, and RefreshComboBoxes then
        // hides that picker.
        if (total == 0)
        {
            regionItems.Add(new Ps5ComboItemVm(Lookup(2025, 58149, 59, -1586461847), null, null, null));
            return (regionItems, accountItems);
        }

        // The header names one count when only one source has entries, and both counts otherwise.
        // For example, 2 discovered and 1 saved give the combined form with 2 and 1 inserted
        // between looked-up strings.
        string header;
        if (discovered.Count <= 0 || saved.Count <= 0)
        {
            if (discovered.Count <= 0)
            {
                header = $"{Lookup(2026, 58208, 31, -579240035)}{saved.Count}{Lookup(2027, 58239, 10, -1228363411)}";
            }
            else
            {
                header = $"{Lookup(2028, 58249, 21, -2141647557)}{discovered.Count}{Lookup(2029, 58270, 22, -1192030111)}";
            }
        }
        else
        {
            header = $"{Lookup(2028, 58249, 21, -2141647557)}{discovered.Count}{Lookup(2030, 58292, 17, -1255117983)}{saved.Count}{Lookup(2031, 58309, 15, -443808715)}";
        }

        regionItems.Add(new Ps5ComboItemVm(header, null, null, null));

        for (int i = 0; i < discovered.Count; i++)
        {
            var console = discovered[i];
            // A discovered console counts as paired only if the vault holds credentials for its
            // address and those report HasValidKeys. Those credentials, valid or not, are kept on
            // the item for OnComboSelectionChanged.
            var credentials = PairingVaultService.ResolveCredentials(_session.PairedVault, console.HostAddr, console, null);
            bool paired = credentials != null && credentials.HasValidKeys;
            string label = paired ? console.DisplayLabel + Lookup(2032, 58324, 20, -483773751) : console.DisplayLabel;
            // State 1 and State 2 each get their own text. Any other state value falls back to a
            // third.
            string state = console.State == 1
                ? Lookup(2034, 58347, 11, -122350171)
                : console.State == 2 ? Lookup(311, 10541, 9, -1568722597) : Lookup(2033, 58344, 3, -514728331);
            // Unpaired consoles get a tooltip built from the host name alone. Paired ones get a
            // tooltip that also carries the state text.
            string tooltip = !paired
                ? Lookup(1654, 46053, 4, -295806249) + console.HostName + Lookup(2035, 58358, 14, -617676113)
                : $"{Lookup(2036, 58372, 4, -109354761)}{console.HostName}{Lookup(79, 2219, 2, -1620639653)}{state}{Lookup(81, 2224, 1, -1878029297)}";
            var item = new Ps5ComboItemVm(label, console, credentials, tooltip);
            regionItems.Add(item);
            accountItems.Add(item);
        }

        for (int i = 0; i < saved.Count; i++)
        {
            var credentials = saved[i];
            // A blank saved host name falls back to one of two fixed labels chosen by IsPs5. A
            // blank HostIp falls back to a fixed placeholder, so labels are never empty.
            string name = string.IsNullOrWhiteSpace(credentials.HostName)
                ? (credentials.IsPs5 ? Lookup(320, 10637, 3, -320640609) : Lookup(319, 10634, 3, -1987596981))
                : credentials.HostName.Trim();
            string ip = string.IsNullOrWhiteSpace(credentials.HostIp) ? Lookup(2037, 58376, 12, -1199085887) : credentials.HostIp.Trim();
            string label = name + Lookup(104, 2869, 4, -1957639057) + ip + Lookup(2038, 58388, 12, -1491334083);
            string tooltip = $"{Lookup(2036, 58372, 4, -109354761)}{name}{Lookup(79, 2219, 2, -1620639653)}{ip}{Lookup(81, 2224, 1, -1878029297)}";
            var item = new Ps5ComboItemVm(label, null, credentials, tooltip);
            regionItems.Add(item);
            accountItems.Add(item);
        }

        return (regionItems, accountItems);
    }

    public void SyncHostFromInput()
    {
        // Selects the combo entries that match the trimmed host text. Events are suppressed so
        // this selection change neither connects nor starts pairing.
        string host = _controls.Ps5IpBox?.Text?.Trim() ?? string.Empty;
        _suppressSelectionEvents = true;
        try
        {
            SelectHostInCombos(host);
        }
        finally
        {
            _suppressSelectionEvents = false;
        }
    }

    private void SelectHostInCombos(string host)
    {
        // The region search starts at index 1 to skip the header and falls back to index 0, the
        // header, when nothing matches or the host is blank. Matching compares HostIp
        // case-insensitively, and items with a blank HostIp never match.
        var regionItems = _controls.RegionComboBox?.ItemsSource as IList<Ps5ComboItemVm>;
        if (regionItems != null && regionItems.Count > 0)
        {
            int index = 0;
            if (!string.IsNullOrWhiteSpace(host))
            {
                for (int i = 1; i < regionItems.Count; i++)
                {
                    if (!string.IsNullOrWhiteSpace(regionItems[i].HostIp)
                        && string.Equals(regionItems[i].HostIp, host, StringComparison.OrdinalIgnoreCase))
                    {
                        index = i;
                        break;
                    }
                }
            }

            _controls.RegionComboBox.SelectedIndex = index;
        }

        // The account list has no header, so its search starts at 0 and falls back to -1, which
        // clears the selection instead of pointing at an item.
        var accountItems = _controls.AccountComboBox?.ItemsSource as IList<Ps5ComboItemVm>;
        if (accountItems != null && accountItems.Count > 0)
        {
            int index = -1;
            if (!string.IsNullOrWhiteSpace(host))
            {
                for (int i = 0; i < accountItems.Count; i++)
                {
                    if (!string.IsNullOrWhiteSpace(accountItems[i].HostIp)
                        && string.Equals(accountItems[i].HostIp, host, StringComparison.OrdinalIgnoreCase))
                    {
                        index = i;
                        break;
                    }
                }
            }

            _controls.AccountComboBox.SelectedIndex = index;
        }
    }

    /// <summary>
    /// Rebuilds the console cards from scratch on every call. Discovered consoles come first and
    /// saved entries after, matching the order in the combo lists.
    /// </summary>
    public void RebuildConsoleList()
    {
        if (_controls.HostPanel == null)
        {
            return;
        }

        _controls.HostPanel.Children.Clear();
        // The card whose address equals this resolved host, compared case-insensitively after
        // trimming, is drawn as selected. A blank host selects no card.
        string currentHost = ResolveInputHost();
        var saved = _session.GetCredentialsNotDiscovered();
        var discovered = _session.DiscoveredConsoles;
        // With no consoles at all, the panel shows only the hint card.
        if (discovered.Count == 0 && saved.Count == 0)
        {
            _controls.HostPanel.Children.Add(BuildEmptyHint());
            return;
        }

        for (int i = 0; i < discovered.Count; i++)
        {
            var console = discovered[i];
            var credentials = PairingVaultService.ResolveCredentials(_session.PairedVault, console.HostAddr, console, null);
            bool paired = credentials != null && credentials.HasValidKeys;
            bool selected = !string.IsNullOrWhiteSpace(currentHost) && string.Equals(currentHost, console.HostAddr?.Trim(), StringComparison.OrdinalIgnoreCase);
            // Only State 1 gets the first dot brush. The state texts for State 2 and unknown
            // states use different keys from the ones in BuildComboItems.
            string dotBrush = console.State == 1 ? Lookup(27, 825, 12, -1435930291) : Lookup(215, 7002, 12, -1645574057);
            string stateText = console.State == 1
                ? Lookup(2034, 58347, 11, -122350171)
                : console.State == 2 ? Lookup(2040, 58422, 24, -1415337259) : Lookup(2039, 58400, 22, -827788421);
            string stateBrush = console.State == 1 ? Lookup(285, 9196, 16, -693042329) : Lookup(215, 7002, 12, -1645574057);
            string name = string.IsNullOrWhiteSpace(console.HostName)
                ? (console.IsPs5 ? Lookup(320, 10637, 3, -320640609) : Lookup(319, 10634, 3, -1987596981))
                : console.HostName.Trim();
            _controls.HostPanel.Children.Add(BuildConsoleCard(name, console.HostAddr?.Trim() ?? string.Empty, dotBrush, stateText, stateBrush, console.RunningAppName, paired, selected, console, credentials));
        }

        // Saved entries have no discovered console, so they are always drawn as paired with a
        // fixed state text. Their dot brush depends only on whether the card is selected.
        for (int i = 0; i < saved.Count; i++)
        {
            var credentials = saved[i];
            string ip = credentials.HostIp?.Trim() ?? string.Empty;
            bool selected = !string.IsNullOrWhiteSpace(currentHost) && string.Equals(currentHost, ip, StringComparison.OrdinalIgnoreCase);
            string name = string.IsNullOrWhiteSpace(credentials.HostName)
                ? (credentials.IsPs5 ? Lookup(320, 10637, 3, -320640609) : Lookup(319, 10634, 3, -1987596981))
                : credentials.HostName.Trim();
            _controls.HostPanel.Children.Add(BuildConsoleCard(
                name,
                ip,
                selected ? Lookup(14, 482, 11, -1430735729) : Lookup(267, 8647, 15, -1681169539),
                Lookup(2041, 58446, 53, -2001351629),
                Lookup(57, 1933, 12, -1656436049),
                null,
                true,
                selected,
                null,
                credentials));
        }
    }

    /// <summary>
    /// Builds the card shown when no console is known. Its text is five segments, each a string, a
    /// brush resource key and a flag handed to InlineSegmentWriter.
    /// </summary>
    private static UIElement BuildEmptyHint()
    {
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(13, 10, 13, 10)
        };
        // SetResourceReference binds to the theme key dynamically, so the card follows a theme
        // change without being rebuilt.
        border.SetResourceReference(Border.BackgroundProperty, Lookup(2042, 58499, 17, -1150420931));
        border.SetResourceReference(Border.BorderBrushProperty, Lookup(53, 1881, 17, -1435832439));

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var dot = new Ellipse
        {
            Width = 7,
            Height = 7,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        dot.SetResourceReference(Shape.FillProperty, Lookup(267, 8647, 15, -1681169539));
        var text = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        InlineSegmentWriter.WriteSegments(text, new (string, string, bool)[]
        {
            (Lookup(2043, 58516, 50, -1248207665), Lookup(57, 1933, 12, -1656436049), false),
            (Lookup(2044, 58566, 27, -1379503589), Lookup(55, 1912, 14, -638726575), true),
            (Lookup(2045, 58593, 35, -1795575483), Lookup(57, 1933, 12, -1656436049), false),
            (Lookup(2046, 58628, 23, -2028424043), Lookup(14, 482, 11, -1430735729), true),
            (Lookup(266, 8646, 1, -1987535527), Lookup(57, 1933, 12, -1656436049), false)
        });
        row.Children.Add(dot);
        row.Children.Add(text);
        border.Child = row;
        return border;
    }

    /// <summary>
    /// Builds one console card: a bordered DockPanel with the action buttons on the right and the
    /// dot plus text runs filling the rest.
    /// </summary>
    private UIElement BuildConsoleCard(string name, string ip, string dotBrush, string stateText, string stateBrush, string runningGame, bool paired, bool selected, DiscoveredPsConsole discovered, Ps5PairingCredentials savedCreds)
    {
        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 0, 0, 6)
        };
        border.SetResourceReference(Border.BackgroundProperty, Lookup(2042, 58499, 17, -1150420931));
        // A selected card uses a different border brush key, which is the only visual change on
        // the border itself.
        border.SetResourceReference(Border.BorderBrushProperty, selected ? Lookup(247, 8255, 18, -1175987561) : Lookup(53, 1881, 17, -1435832439));

        var dock = new DockPanel();
        var actions = BuildCardActions(name, ip, paired, selected, discovered, savedCreds);
        DockPanel.SetDock(actions, Dock.Right);
        var info = new StackPanel { Orientation = Orientation.Horizontal };
        info.VerticalAlignment = VerticalAlignment.Center;

        var dot = new Ellipse
        {
            Width = 7,
            Height = 7,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        dot.SetResourceReference(Shape.FillProperty, dotBrush);
        var text = new TextBlock
        {
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };

        // Text runs, in order: the name, the address if any, a separator, a paired or unpaired
        // label, another separator, the state, and the running app if one is reported.
        var segments = new List<(string, string, bool)> { (name, Lookup(55, 1912, 14, -638726575), true) };
        if (!string.IsNullOrWhiteSpace(ip))
        {
            segments.Add((Lookup(66, 2016, 2, -950258163) + ip, Lookup(70, 2028, 16, -1491788199), false));
        }

        segments.Add((Lookup(104, 2869, 4, -1957639057), Lookup(57, 1933, 12, -1656436049), false));
        segments.Add(paired
            ? (Lookup(2048, 58668, 20, -633429589), Lookup(285, 9196, 16, -693042329), true)
            : (Lookup(2047, 58651, 17, -336767003), Lookup(215, 7002, 12, -1645574057), false));
        segments.Add((Lookup(104, 2869, 4, -1957639057), Lookup(57, 1933, 12, -1656436049), false));
        // The state run's flag is off when stateBrush equals either of two muted keys. For
        // example, a saved card passes the same key used for separators, so its state run is not
        // flagged.
        bool muted = stateBrush == Lookup(57, 1933, 12, -1656436049) || stateBrush == Lookup(215, 7002, 12, -1645574057);
        segments.Add((stateText, stateBrush, !muted));
        if (!string.IsNullOrWhiteSpace(runningGame))
        {
            segments.Add((Lookup(104, 2869, 4, -1957639057) + runningGame.Trim(), Lookup(70, 2028, 16, -1491788199), true));
        }

        InlineSegmentWriter.WriteSegments(text, segments.ToArray());
        info.Children.Add(dot);
        info.Children.Add(text);
        // Actions must be added before info. A DockPanel stretches its last child over the
        // remaining space, so info takes whatever the docked actions leave.
        dock.Children.Add(actions);
        dock.Children.Add(info);
        border.Child = dock;
        return border;
    }

    /// <summary>
    /// Builds a card's right-hand controls: a selected label when selected, then either a pair
    /// button for unpaired consoles or a connect button for paired ones, and a refresh button
    /// whenever credentials are attached.
    /// </summary>
    private StackPanel BuildCardActions(string hostLabel, string hostAddress, bool paired, bool selected, DiscoveredPsConsole discovered, Ps5PairingCredentials savedCreds)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.VerticalAlignment = VerticalAlignment.Center;
        panel.Margin = new Thickness(12, 0, 0, 0);

        if (selected)
        {
            var selectedText = new TextBlock
            {
                Text = Lookup(2055, 58770, 15, -242168633),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            selectedText.SetResourceReference(TextBlock.ForegroundProperty, Lookup(285, 9196, 16, -693042329));
            panel.Children.Add(selectedText);
        }

        if (!paired)
        {
            var pairButton = new Button
            {
                Content = Lookup(2051, 58706, 25, -79386073),
                Height = 28,
                Padding = new Thickness(12, 0, 12, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // The pair style is looked up in host resources. If the key is not found, the button
            // keeps its default style.
            var pairStyle = _shell.FindHostResource(Lookup(96, 2751, 18, -1302302759)) as Style;
            if (pairStyle != null)
            {
                pairButton.Style = pairStyle;
            }

            // Each lambda captures its own card's parameters, so a button acts on the host it was
            // built for even after the list changes.
            pairButton.Click += (_, _) => BeginPairingFlow(hostLabel, hostAddress, discovered);
            panel.Children.Add(pairButton);
        }
        else
        {
            var connectButton = new Button
            {
                Content = Lookup(2049, 58688, 15, -869285217),
                Height = 28,
                Padding = new Thickness(11, 0, 11, 0),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            connectButton.Click += (_, _) => ConnectToHost(hostAddress, discovered, savedCreds);
            panel.Children.Add(connectButton);
        }

        // Discovered cards pass the credentials they resolved from the vault, so a paired or
        // unpaired discovered console with a vault entry gets this button too, not only saved
        // entries.
        if (savedCreds != null)
        {
            var refreshButton = new Button
            {
                Height = 28,
                Width = 28,
                Padding = new Thickness(0)
            };
            // The tooltip falls back to a fixed label when the card has no address.
            refreshButton.ToolTip = $"{Lookup(2052, 58731, 11, -516742557)}{hostLabel}{Lookup(79, 2219, 2, -1620639653)}{(string.IsNullOrWhiteSpace(hostAddress) ? Lookup(2053, 58742, 9, -2072337019) : hostAddress)}{Lookup(2054, 58751, 19, -812066011)}";
            var refreshStyle = _shell.FindHostResource(Lookup(244, 8196, 21, -580305867)) as Style;
            if (refreshStyle != null)
            {
                refreshButton.Style = refreshStyle;
            }

            var icon = new TextBlock
            {
                Text = Lookup(2050, 58703, 3, -1914007425),
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            icon.SetResourceReference(TextBlock.ForegroundProperty, Lookup(57, 1933, 12, -1656436049));
            refreshButton.Content = icon;
            // Re-activates the attached credentials after the shell's overwrite confirmation.
            refreshButton.Click += async (_, _) => await PairFromCredentialsAsync(savedCreds, hostLabel, hostAddress);
            panel.Children.Add(refreshButton);
        }

        return panel;
    }

    public void ConnectToHost(string ip, DiscoveredPsConsole console, Ps5PairingCredentials credentials)
    {
        // An empty ip falls back to the credentials' trimmed HostIp, or to empty if there is none.
        // SetHostText ignores an empty host, so the box then keeps its current text.
        string host = string.IsNullOrWhiteSpace(ip) ? credentials?.HostIp?.Trim() ?? string.Empty : ip;
        SetHostText(host);
        if (credentials != null)
        {
            // The credentials become active before ApplyPairingResult, so the resolution and the
            // refreshes below already see them. They are also saved in the background.
            _session.SetActiveCredentials(credentials);
            _ = StoreCredentialsAsync(credentials);
        }

        // fillFields true writes the PIN and account id into the form. Then the combos and all
        // status views are rebuilt for the new host.
        ApplyPairingResult(host, console, true);
        RefreshComboBoxes();
        RefreshAll();
        // The name prefers the credentials' host name, then the discovered console's, then a fixed
        // label.
        string name = credentials?.HostName ?? console?.HostName ?? Lookup(320, 10637, 3, -320640609);
        _shell.ShowStatus($"{Lookup(2056, 58785, 24, -1691505403)}{name}{Lookup(79, 2219, 2, -1620639653)}{host}{Lookup(590, 18179, 2, -331990979)}", Ps5ModuleStatusTone.Success);
        // Publishes a ConsoleInfo for this host and name, with the flag set to true, after the
        // success status is shown.
        _eventBus.Publish(new ConsoleInfo(host, name, true));
    }

    /// <summary>
    /// Starts pairing for a host. It pins the connect panel open and switches to auto-probe. Both
    /// flags are set before the RefreshAll below, so that refresh does not undo them. Focus moves
    /// to Ps5PairPinTextBox, the box ConnectWithPinAsync reads the PIN from, only when an account
    /// id is already present.
    /// </summary>
    public void BeginPairingFlow(string label, string host, DiscoveredPsConsole discovered)
    {
        SetHostText(host);
        _connectPanelPinned = true;
        SetStatusIcon(true);
        _autoProbeOverridden = true;
        SetAutoProbe(true);
        RefreshAll();
        // The status message has two forms depending on whether an account id is already filled
        // in. Without one, focus is not moved.
        bool hasAccount = !string.IsNullOrWhiteSpace(_controls.PsnAccountIdTextBox?.Text);
        string message = !hasAccount
            ? $"{Lookup(2057, 58809, 18, -1881608253)}{label}{Lookup(79, 2219, 2, -1620639653)}{host}{Lookup(2058, 58827, 60, -445331537)}"
            : $"{Lookup(2057, 58809, 18, -1881608253)}{label}{Lookup(79, 2219, 2, -1620639653)}{host}{Lookup(2059, 58887, 69, -137337955)}";
        _shell.ShowStatus(message, Ps5ModuleStatusTone.Info);
        if (hasAccount)
        {
            _controls.Ps5PairPinTextBox?.Focus();
        }
    }

    public void SetHostText(string host)
    {
        // A blank host or a missing box leaves the current text unchanged.
        if (string.IsNullOrWhiteSpace(host) || _controls.Ps5IpBox == null)
        {
            return;
        }

        // If OnHostTextChanged runs because of this write, the suppression makes it stop after
        // mirroring. Callers of SetHostText run their own refresh.
        _suppressSelectionEvents = true;
        try
        {
            _controls.Ps5IpBox.Text = host;
        }
        finally
        {
            _suppressSelectionEvents = false;
        }

        // Mirrors the new text into Ps5PairIpMirrorBox.
        SyncSearchField();
    }

    public async Task PairFromCredentialsAsync(Ps5PairingCredentials credentials, string label, string host)
    {
        // The confirmation and status use the label alone when there is no host, or the label with
        // the host between two looked-up strings.
        string display = string.IsNullOrWhiteSpace(host)
            ? label
            : string.Concat(label, Lookup(79, 2219, 2, -1620639653), host, Lookup(81, 2224, 1, -1878029297));
        // Declining the confirmation leaves the vault and the form unchanged.
        if (!_shell.ConfirmOverwrite(label, display))
        {
            return;
        }

        // Activation is awaited so AfterCredentialsSaved reads the new ActiveCredentials.
        await _session.ActivateCredentialsAsync(credentials, default);
        AfterCredentialsSaved(display, host);
    }

    private void AfterCredentialsSaved(string display, string host)
    {
        // With active credentials the form is filled from them. With none, and with the host box
        // still showing this host, the box is emptied instead.
        var active = _session.ActiveCredentials;
        if (active != null)
        {
            ApplyCredentials(active);
        }
        else if (_controls.Ps5IpBox != null && string.Equals(_controls.Ps5IpBox.Text.Trim(), host, StringComparison.OrdinalIgnoreCase))
        {
            _controls.Ps5IpBox.Text = string.Empty;
        }

        // RefreshAll runs again here even when ApplyCredentials already ran it, because the combo
        // lists change in between.
        RefreshComboBoxes();
        RefreshAll();
        _shell.RefreshTvOverlay();
        // The status suffix is a single looked-up string for an empty vault. Otherwise it names
        // the active host, or a fallback label, and the vault count.
        int count = _session.PairedVault.Count;
        string suffix = count <= 0
            ? Lookup(266, 8646, 1, -1987535527)
            : $"{Lookup(2061, 58972, 24, -1057522183)}{active?.HostName ?? Lookup(2062, 58996, 15, -1595893095)}{Lookup(2063, 59011, 7, -1719835943)}{count}{Lookup(2064, 59018, 7, -1847075287)}";
        // Subscribers get the vault size and the active host, or empty strings when nothing is
        // active.
        _eventBus.Publish(new PairingInfo(count, active?.HostName ?? string.Empty, active?.HostIp ?? string.Empty));
        _shell.ShowStatus(Lookup(2060, 58956, 16, -476227753) + display + suffix, Ps5ModuleStatusTone.Info);
    }

    public async Task RefreshVaultAsync()
    {
        // When the session resolves active credentials, they fill the form and the combos are
        // rebuilt. ApplyCredentials already ran RefreshAll, so the method returns early. A null
        // result or any exception falls through to a plain rebuild and full refresh.
        try
        {
            var credentials = await _session.ResolveActiveCredentialsAsync(default);
            if (credentials != null)
            {
                ApplyCredentials(credentials);
                RefreshComboBoxes();
                return;
            }
        }
        catch
        {
        }

        RefreshComboBoxes();
        RefreshAll();
    }

    /// <summary>
    /// Fills the form from credentials. A blank HostIp leaves the host box as it is. The PIN box is
    /// always overwritten, and left empty when ConsolePin is null. The session's account id is used
    /// only when PsnAccountIdTextBox is empty. Otherwise a non-blank PsnAccountIdBase64 replaces
    /// whatever the box holds.
    /// </summary>
    public void ApplyCredentials(Ps5PairingCredentials credentials)
    {
        if (!string.IsNullOrWhiteSpace(credentials.HostIp) && _controls.Ps5IpBox != null)
        {
            _controls.Ps5IpBox.Text = credentials.HostIp;
        }

        if (_controls.Ps5ConsolePinBox != null)
        {
            _controls.Ps5ConsolePinBox.Text = credentials.ConsolePin ?? string.Empty;
        }

        // The session supplies the account id for these credentials, or its own default, and that
        // id is only written into an empty box.
        string accountId = _session.GetAccountIdOrDefault(credentials);
        if (!string.IsNullOrWhiteSpace(accountId) && _controls.PsnAccountIdTextBox != null && string.IsNullOrWhiteSpace(_controls.PsnAccountIdTextBox.Text))
        {
            _controls.PsnAccountIdTextBox.Text = accountId;
        }
        else if (!string.IsNullOrWhiteSpace(credentials.PsnAccountIdBase64) && _controls.PsnAccountIdTextBox != null)
        {
            _controls.PsnAccountIdTextBox.Text = credentials.PsnAccountIdBase64;
        }

        // After the form is filled, the host boxes are mirrored, the account status is recomputed,
        // and every connection view is refreshed.
        SyncSearchField();
        RefreshHostStatus();
        RefreshAll();
    }

    public void RefreshAll()
    {
        // Recomputes the whole page from the host box. It reads runtime availability, the
        // discovered console at that host, its credentials, and whether any vault entry has valid
        // keys.
        bool available = RemotePlayDiscovery.IsRuntimeAvailable(out _);
        string host = ResolveInputHost();
        var console = _session.FindDiscoveredConsole(host);
        var credentials = ResolveCredentials(host, console);
        bool hasSavedPairing = _session.HasAnyValidKeys();
        bool paired = credentials != null && credentials.HasValidKeys;
        // vaultMismatch means the typed host has no valid pairing while some vault entry does. For
        // example, an unpaired host typed in while another console is paired gives true, and an
        // empty host box gives false.
        bool vaultMismatch = !paired & hasSavedPairing && !string.IsNullOrWhiteSpace(host);
        var segments = new List<(string, string, bool)>();
        // DescribeConnection fills the hint segments and returns the tooltip, connect dot brush
        // key, console status text and console status brush key, in that order.
        var (tooltip, dotBrush, statusText, statusBrush) = DescribeConnection(available, host, console, credentials, paired, vaultMismatch, segments);
        InlineSegmentWriter.WriteSegments(_controls.ConnectHintText, segments.ToArray());
        if (_controls.ConnectHintText != null)
        {
            _controls.ConnectHintText.ToolTip = tooltip;
        }

        _controls.ConnectStatusDot?.SetResourceReference(Shape.FillProperty, dotBrush);
        if (_controls.ConsoleStatusText != null)
        {
            _controls.ConsoleStatusText.Text = statusText;
        }

        _controls.ConsoleStatusDot?.SetResourceReference(Shape.FillProperty, statusBrush);
        if (_controls.ConsoleGrid != null)
        {
            _controls.ConsoleGrid.ToolTip = tooltip;
        }

        // These steps follow the status texts. Button visibility, the cards, the pairing text and
        // the account state all read the same host and session values.
        UpdateButtonVisibility();
        RebuildConsoleList();
        UpdatePairingStatusText(host, console, paired);
        RefreshHostStatus();
        // Unless pinned, the connect panel opens for an unpaired host and closes for a paired one.
        if (!_connectPanelPinned)
        {
            SetStatusIcon(!paired);
        }

        // Until overridden, auto-probe is on only when no vault entry has valid keys and no
        // console has been discovered.
        if (!_autoProbeOverridden)
        {
            bool autoProbe = !hasSavedPairing && _session.DiscoveredConsoles.Count == 0;
            SetAutoProbe(autoProbe);
        }
    }

    private (string, string, string, string) DescribeConnection(bool available, string ip, DiscoveredPsConsole console, Ps5PairingCredentials credentials, bool paired, bool vaultMismatch, List<(string, string, bool)> segments)
    {
        // name prefers the discovered host name, then the credentials' host name, then a fixed
        // label. kind prefers credentials.IsPs5, then the console's value, and defaults to true.
        string name = !string.IsNullOrWhiteSpace(console?.HostName)
            ? console.HostName.Trim()
            : !string.IsNullOrWhiteSpace(credentials?.HostName) ? credentials.HostName.Trim() : Lookup(320, 10637, 3, -320640609);
        string kind = (credentials?.IsPs5 ?? console?.IsPs5 ?? true) ? Lookup(320, 10637, 3, -320640609) : Lookup(319, 10634, 3, -1987596981);
        string address = string.IsNullOrWhiteSpace(ip) ? Lookup(2037, 58376, 12, -1199085887) : ip;
        string runningApp = !string.IsNullOrWhiteSpace(console?.RunningAppName) ? Lookup(104, 2869, 4, -1957639057) + console.RunningAppName.Trim() : string.Empty;
        int vaultCount = _session.PairedVault.Count;
        // vaultSummary stays empty unless the vault holds two or more entries.
        string vaultSummary = vaultCount <= 1
            ? string.Empty
            : $"{Lookup(2065, 59025, 14, -1905139317)}{vaultCount}{Lookup(2066, 59039, 9, -1872514099)}";

        // The cases are tested in order: runtime unavailable, fatal disconnect of the active
        // session, running session (connected or still connecting), vault mismatch, paired host,
        // and last the unpaired fallback. The first match decides all four returned values.
        if (!available)
        {
            segments.Add((Lookup(2067, 59048, 73, -1786953025), Lookup(215, 7002, 12, -1645574057), false));
            return (Lookup(2067, 59048, 73, -1786953025), Lookup(215, 7002, 12, -1645574057), Lookup(2068, 59121, 29, -1719788971), Lookup(215, 7002, 12, -1645574057));
        }

        // The active frame source counts only when it is a RemotePlaySession. Any other source, or
        // none, skips both session cases.
        var frameSource = _shell.GetActiveFrameSource() as RemotePlaySession;
        if (frameSource != null && frameSource.IsFatalDisconnected)
        {
            // A stored fatal message is shown as it is. Otherwise one is built from the name and
            // address.
            string message = !string.IsNullOrWhiteSpace(frameSource.LastFatalDisconnectMessage)
                ? frameSource.LastFatalDisconnectMessage
                : $"{Lookup(2069, 59150, 24, -1189637957)}{name}{Lookup(79, 2219, 2, -1620639653)}{address}{Lookup(590, 18179, 2, -331990979)}";
            segments.Add((Lookup(2070, 59174, 19, -1887915845), Lookup(215, 7002, 12, -1645574057), false));
            segments.Add((message, Lookup(70, 2028, 16, -1491788199), false));
            return (message, Lookup(215, 7002, 12, -1645574057), Lookup(2071, 59193, 18, -1268529615) + name + Lookup(81, 2224, 1, -1878029297), Lookup(215, 7002, 12, -1645574057));
        }

        if (frameSource != null && frameSource.IsRunning)
        {
            // A running but not yet connected session falls through to the connecting texts, which
            // use the address rather than the kind.
            if (frameSource.IsConnected)
            {
                string connectedTooltip = $"{Lookup(2072, 59211, 18, -579682443)}{name}{Lookup(79, 2219, 2, -1620639653)}{kind}{Lookup(104, 2869, 4, -1957639057)}{address}{Lookup(81, 2224, 1, -1878029297)}{runningApp}";
                segments.Add((Lookup(2073, 59229, 23, -266137005), Lookup(285, 9196, 16, -693042329), true));
                segments.Add((name, Lookup(55, 1912, 14, -638726575), true));
                segments.Add(($"{Lookup(79, 2219, 2, -1620639653)}{kind}{Lookup(104, 2869, 4, -1957639057)}{address}{Lookup(81, 2224, 1, -1878029297)}", Lookup(57, 1933, 12, -1656436049), false));
                if (!string.IsNullOrWhiteSpace(console?.RunningAppName))
                {
                    segments.Add((Lookup(104, 2869, 4, -1957639057) + console.RunningAppName.Trim(), Lookup(70, 2028, 16, -1491788199), true));
                }

                return (connectedTooltip, Lookup(27, 825, 12, -1435930291), Lookup(2074, 59252, 25, -1943242839) + name, Lookup(27, 825, 12, -1435930291));
            }

            string connectingTooltip = $"{Lookup(190, 6290, 24, -471458853)}{name}{Lookup(79, 2219, 2, -1620639653)}{address}{Lookup(824, 26112, 4, -414513955)}";
            segments.Add((Lookup(190, 6290, 24, -471458853), Lookup(57, 1933, 12, -1656436049), false));
            segments.Add((name, Lookup(55, 1912, 14, -638726575), true));
            segments.Add((Lookup(79, 2219, 2, -1620639653) + address + Lookup(824, 26112, 4, -414513955), Lookup(57, 1933, 12, -1656436049), false));
            return (connectingTooltip, Lookup(14, 482, 11, -1430735729), Lookup(2075, 59277, 24, -504404203) + address + Lookup(824, 26112, 4, -414513955), Lookup(14, 482, 11, -1430735729));
        }

        // others is a count label when the vault has zero or several entries. With exactly one
        // entry, it is that entry's host name, or empty when the name is null.
        if (vaultMismatch)
        {
            string others = vaultCount != 1
                ? $"{vaultCount}{Lookup(2076, 59301, 11, -1686304295)}"
                : _session.PairedVault[0].HostName ?? "";
            string mismatchTooltip = $"{Lookup(2077, 59312, 24, -1796293033)}{name}{Lookup(79, 2219, 2, -1620639653)}{ip}{Lookup(2078, 59336, 25, -1192462143)}{others}{Lookup(2079, 59361, 37, -2072896985)}";
            segments.Add((Lookup(2080, 59398, 19, -1763711587), Lookup(215, 7002, 12, -1645574057), false));
            segments.Add((name + Lookup(79, 2219, 2, -1620639653) + ip + Lookup(81, 2224, 1, -1878029297), Lookup(55, 1912, 14, -638726575), true));
            segments.Add((Lookup(2065, 59025, 14, -1905139317) + others + Lookup(2081, 59417, 11, -1634897315), Lookup(57, 1933, 12, -1656436049), false));
            segments.Add((Lookup(2046, 58628, 23, -2028424043), Lookup(14, 482, 11, -1430735729), true));
            segments.Add((Lookup(2082, 59428, 17, -1138580999), Lookup(57, 1933, 12, -1656436049), false));
            return (mismatchTooltip, Lookup(215, 7002, 12, -1645574057), Lookup(2083, 59445, 18, -1742138505) + ip + Lookup(81, 2224, 1, -1878029297), Lookup(215, 7002, 12, -1645574057));
        }

        if (paired && credentials != null)
        {
            return DescribePairedHost(ip, name, kind, address, runningApp, vaultSummary, vaultCount, console, segments);
        }

        // Unpaired fallback: fixed hint runs and texts with the warning brush, independent of name
        // or address.
        segments.Add((Lookup(2084, 59463, 26, -339995469), Lookup(215, 7002, 12, -1645574057), false));
        segments.Add((Lookup(2085, 59489, 15, -1775763485), Lookup(57, 1933, 12, -1656436049), false));
        segments.Add((Lookup(2086, 59504, 22, -78963271), Lookup(55, 1912, 14, -638726575), true));
        segments.Add((Lookup(2087, 59526, 27, -1185372813), Lookup(57, 1933, 12, -1656436049), false));
        return (Lookup(2088, 59553, 96, -1306264045), Lookup(215, 7002, 12, -1645574057), Lookup(2089, 59649, 22, -1787813943), Lookup(215, 7002, 12, -1645574057));
    }

    /// <summary>
    /// Describes a host that has valid credentials. The first runs are shared, then a
    /// state-specific ending is added, and a vault count run is appended when the vault has more
    /// than one entry.
    /// </summary>
    private (string, string, string, string) DescribePairedHost(string ip, string name, string kind, string address, string runningApp, string vaultSummary, int vaultCount, DiscoveredPsConsole known, List<(string, string, bool)> segments)
    {
        // probedWithoutAnswer is true once the session has probed and either no host is typed or
        // the last probed address equals it, compared case-insensitively.
        bool probedWithoutAnswer = _session.HasProbedOnce
            && (string.IsNullOrWhiteSpace(ip) || string.Equals(_session.LastProbedIp, ip, StringComparison.OrdinalIgnoreCase));
        segments.Add((name, Lookup(55, 1912, 14, -638726575), true));
        segments.Add((Lookup(79, 2219, 2, -1620639653) + address + Lookup(81, 2224, 1, -1878029297), Lookup(57, 1933, 12, -1656436049), false));
        if (!string.IsNullOrWhiteSpace(known?.RunningAppName))
        {
            segments.Add((Lookup(104, 2869, 4, -1957639057) + known.RunningAppName.Trim(), Lookup(70, 2028, 16, -1491788199), true));
        }

        segments.Add((Lookup(104, 2869, 4, -1957639057), Lookup(57, 1933, 12, -1656436049), false));
        string tooltip;
        string dotBrush;
        string statusText;
        string statusBrush;
        // Four outcomes, checked in order: discovered with State 1, discovered with State 2,
        // probed without an answer, and otherwise a neutral paired state. Each one sets its own
        // tooltip, runs and both brushes.
        if (known != null && known.State == 1)
        {
            tooltip = $"{Lookup(271, 8816, 18, -995940233)}{name}{Lookup(79, 2219, 2, -1620639653)}{kind}{Lookup(104, 2869, 4, -1957639057)}{address}{Lookup(81, 2224, 1, -1878029297)}{runningApp}{Lookup(2090, 59671, 15, -67431557)}{vaultSummary}";
            segments.Add((Lookup(2091, 59686, 26, -2086483231), Lookup(285, 9196, 16, -693042329), true));
            dotBrush = Lookup(27, 825, 12, -1435930291);
            statusText = Lookup(2092, 59712, 5, -1551465409) + name + Lookup(2090, 59671, 15, -67431557);
            statusBrush = Lookup(27, 825, 12, -1435930291);
        }
        else if (known != null && known.State == 2)
        {
            tooltip = $"{Lookup(271, 8816, 18, -995940233)}{name}{Lookup(79, 2219, 2, -1620639653)}{address}{Lookup(2093, 59717, 56, -767603287)}{vaultSummary}";
            segments.Add((Lookup(2040, 58422, 24, -1415337259), Lookup(215, 7002, 12, -1645574057), false));
            segments.Add((Lookup(2081, 59417, 11, -1634897315), Lookup(57, 1933, 12, -1656436049), false));
            segments.Add((Lookup(2094, 59773, 17, -442372317), Lookup(70, 2028, 16, -1491788199), true));
            segments.Add((Lookup(2095, 59790, 12, -2045467261), Lookup(57, 1933, 12, -1656436049), false));
            dotBrush = Lookup(215, 7002, 12, -1645574057);
            statusText = Lookup(2092, 59712, 5, -1551465409) + name + Lookup(2096, 59802, 13, -2017404449);
            statusBrush = Lookup(215, 7002, 12, -1645574057);
        }
        else if (probedWithoutAnswer)
        {
            tooltip = $"{Lookup(271, 8816, 18, -995940233)}{name}{Lookup(79, 2219, 2, -1620639653)}{address}{Lookup(2097, 59815, 41, -1515061459)}{vaultSummary}";
            segments.Add((Lookup(2098, 59856, 36, -235851061), Lookup(215, 7002, 12, -1645574057), false));
            dotBrush = Lookup(215, 7002, 12, -1645574057);
            statusText = Lookup(2092, 59712, 5, -1551465409) + name + Lookup(2099, 59892, 19, -669005213);
            statusBrush = Lookup(215, 7002, 12, -1645574057);
        }
        else
        {
            tooltip = $"{Lookup(271, 8816, 18, -995940233)}{name}{Lookup(79, 2219, 2, -1620639653)}{kind}{Lookup(104, 2869, 4, -1957639057)}{address}{Lookup(2100, 59911, 38, -1221335913)}{vaultSummary}";
            segments.Add((Lookup(2048, 58668, 20, -633429589), Lookup(285, 9196, 16, -693042329), true));
            segments.Add((Lookup(2101, 59949, 37, -1669962355), Lookup(57, 1933, 12, -1656436049), false));
            dotBrush = Lookup(14, 482, 11, -1430735729);
            statusText = Lookup(2092, 59712, 5, -1551465409) + name + Lookup(2102, 59986, 16, -2599601);
            statusBrush = Lookup(14, 482, 11, -1430735729);
        }

        // A vault of two or more adds a count run. For example, 3 entries add the number 3 between
        // two looked-up strings.
        if (vaultCount > 1)
        {
            segments.Add((Lookup(104, 2869, 4, -1957639057), Lookup(57, 1933, 12, -1656436049), false));
            segments.Add(($"{Lookup(2103, 60002, 10, -1145728957)}{vaultCount}{Lookup(2104, 60012, 5, -577373243)}", Lookup(70, 2028, 16, -1491788199), true));
        }

        return (tooltip, dotBrush, statusText, statusBrush);
    }

    private void UpdatePairingStatusText(string host, DiscoveredPsConsole known, bool paired)
    {
        if (_controls.PairingStatusText == null)
        {
            return;
        }

        // Without a host, a fixed prompt with the warning dot is shown.
        if (string.IsNullOrWhiteSpace(host))
        {
            _controls.PairingStatusDot?.SetResourceReference(Shape.FillProperty, Lookup(215, 7002, 12, -1645574057));
            InlineSegmentWriter.WriteSegments(_controls.PairingStatusText, new (string, string, bool)[]
            {
                (Lookup(2105, 60017, 28, -1011319825), Lookup(215, 7002, 12, -1645574057), false),
                (Lookup(2106, 60045, 6, -2051679857), Lookup(57, 1933, 12, -1656436049), false),
                (Lookup(2044, 58566, 27, -1379503589), Lookup(55, 1912, 14, -638726575), true),
                (Lookup(2107, 60051, 53, -674566363), Lookup(57, 1933, 12, -1656436049), false)
            });
            return;
        }

        // target is the discovered host name with the host between two looked-up strings, or just
        // the host when no name is known.
        string target = !string.IsNullOrWhiteSpace(known?.HostName)
            ? known.HostName.Trim() + Lookup(79, 2219, 2, -1620639653) + host + Lookup(81, 2224, 1, -1878029297)
            : host;
        if (paired)
        {
            _controls.PairingStatusDot?.SetResourceReference(Shape.FillProperty, Lookup(27, 825, 12, -1435930291));
            InlineSegmentWriter.WriteSegments(_controls.PairingStatusText, new (string, string, bool)[]
            {
                (Lookup(2108, 60104, 5, -2080006089), Lookup(57, 1933, 12, -1656436049), false),
                (target, Lookup(55, 1912, 14, -638726575), true),
                (Lookup(2109, 60109, 23, -208009089), Lookup(285, 9196, 16, -693042329), true),
                (Lookup(2110, 60132, 79, -2008218423), Lookup(57, 1933, 12, -1656436049), false)
            });
            return;
        }

        // When the host is unpaired but the vault is not empty, up to two entries are listed by
        // host name, or by HostIp when the name is blank. For example, 5 entries list two names
        // followed by a looked-up separator and 3.
        int count = _session.PairedVault.Count;
        if (count > 0)
        {
            string names = string.Join(Lookup(318, 10632, 2, -1717390859), _session.PairedVault.Take(2).Select(c => !string.IsNullOrWhiteSpace(c.HostName) ? c.HostName : c.HostIp));
            if (count > 2)
            {
                names = names + $"{Lookup(1625, 45114, 2, -701001373)}{count - 2}";
            }

            _controls.PairingStatusDot?.SetResourceReference(Shape.FillProperty, Lookup(14, 482, 11, -1430735729));
            InlineSegmentWriter.WriteSegments(_controls.PairingStatusText, new (string, string, bool)[]
            {
                (Lookup(2111, 60211, 25, -2030951593), Lookup(57, 1933, 12, -1656436049), false),
                (target, Lookup(55, 1912, 14, -638726575), true),
                (Lookup(2112, 60236, 30, -1272754355), Lookup(57, 1933, 12, -1656436049), false),
                (names, Lookup(285, 9196, 16, -693042329), true),
                (Lookup(266, 8646, 1, -1987535527), Lookup(57, 1933, 12, -1656436049), false)
            });
            return;
        }

        // Unpaired host and empty vault: the last fallback prompt.
        _controls.PairingStatusDot?.SetResourceReference(Shape.FillProperty, Lookup(14, 482, 11, -1430735729));
        InlineSegmentWriter.WriteSegments(_controls.PairingStatusText, new (string, string, bool)[]
        {
            (Lookup(2113, 60266, 23, -1674965927), Lookup(57, 1933, 12, -1656436049), false),
            (target, Lookup(55, 1912, 14, -638726575), true),
            (Lookup(2114, 60289, 21, -426276455), Lookup(57, 1933, 12, -1656436049), false),
            (Lookup(2115, 60310, 18, -1404861091), Lookup(70, 2028, 16, -1491788199), true),
            (Lookup(266, 8646, 1, -1987535527), Lookup(57, 1933, 12, -1656436049), false)
        });
    }

    /// <summary>
    /// The account id comes from the PsnAccountIdTextBox text. If that is empty, the session's
    /// stored id is used and written into the box. The result is always pushed to the session, even
    /// when empty. The credentials panel shows when there is no id or edit mode is on. The start
    /// button shows only when there is an id.
    /// </summary>
    public void RefreshHostStatus()
    {
        string accountId = _controls.PsnAccountIdTextBox?.Text?.Trim() ?? string.Empty;
        bool hasAccount = !string.IsNullOrWhiteSpace(accountId);
        // A blank box is filled from the session's first stored account id when one exists, so
        // hasAccount can turn true here.
        if (!hasAccount)
        {
            string stored = _session.GetFirstAccountId();
            if (!string.IsNullOrWhiteSpace(stored) && _controls.PsnAccountIdTextBox != null)
            {
                _controls.PsnAccountIdTextBox.Text = stored;
                accountId = stored.Trim();
                hasAccount = true;
            }
        }

        _session.SetTypedIp(accountId);
        _controls.PairingDot?.SetResourceReference(Shape.FillProperty, hasAccount ? Lookup(27, 825, 12, -1435930291) : Lookup(215, 7002, 12, -1645574057));
        bool showCredentials = !hasAccount || _editMode;
        if (_controls.PairingHintText != null)
        {
            _controls.PairingHintText.Text = showCredentials ? Lookup(2117, 60361, 23, -1975725207) : Lookup(2116, 60328, 33, -240546713);
        }

        if (_controls.CredentialsPanel != null)
        {
            _controls.CredentialsPanel.Visibility = showCredentials ? Visibility.Visible : Visibility.Collapsed;
        }

        // The account-step toggle shows only when an id exists. The manual-id toggle follows the
        // same condition as the credentials panel.
        if (_controls.TogglePsnStepBodyButton != null)
        {
            _controls.TogglePsnStepBodyButton.Visibility = hasAccount ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_controls.ToggleManualPsnIdButton != null)
        {
            _controls.ToggleManualPsnIdButton.Visibility = showCredentials ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_controls.PairingDetailText != null)
        {
            // The detail text and its colour switch between two fixed strings and brush keys by
            // hasAccount.
            _controls.PairingDetailText.Text = hasAccount ? Lookup(2119, 60408, 74, -1063293021) : Lookup(2118, 60384, 24, -1195694697);
            _controls.PairingDetailText.SetResourceReference(TextBlock.ForegroundProperty, hasAccount ? Lookup(285, 9196, 16, -693042329) : Lookup(215, 7002, 12, -1645574057));
        }
    }

    public void SetAutoProbe(bool enabled)
    {
        // The secondary radio is set to the opposite of enabled, the tertiary to enabled, and the
        // quaternary is always unchecked. Each write happens only when the value would change.
        // Because IsChecked is bool?, a null state never equals enabled, so the secondary write is
        // then skipped.
        if (_controls.ModeRadioSecondary != null && _controls.ModeRadioSecondary.IsChecked == enabled)
        {
            _controls.ModeRadioSecondary.IsChecked = !enabled;
        }

        if (_controls.ModeRadioTertiary != null && _controls.ModeRadioTertiary.IsChecked != enabled)
        {
            _controls.ModeRadioTertiary.IsChecked = enabled;
        }

        if (_controls.ModeRadioQuaternary != null && _controls.ModeRadioQuaternary.IsChecked == true)
        {
            _controls.ModeRadioQuaternary.IsChecked = false;
        }

        // The panels follow the requested mode directly, with the options panel always hidden,
        // whether or not any radio changed.
        UpdateModePanels(enabled, false);
    }

    /// <summary>
    /// Reads the mode radios and shows the matching panel. If the options mode is picked and the
    /// window is loaded, the controls are filled from the stream profile. Before the window is
    /// loaded it returns before setting _autoProbeOverridden, so later refreshes may still change
    /// the mode.
    /// </summary>
    public void ApplyToggleSelections()
    {
        // A missing radio or a null IsChecked reads as false.
        bool tertiary = _controls.ModeRadioTertiary?.IsChecked.GetValueOrDefault() ?? false;
        bool quaternary = _controls.ModeRadioQuaternary?.IsChecked.GetValueOrDefault() ?? false;
        UpdateModePanels(tertiary, quaternary);
        if (quaternary)
        {
            if (!_shell.IsWindowLoaded())
            {
                return;
            }

            ApplyStreamSettings(_shell.GetStreamProfile());
        }

        _autoProbeOverridden = true;
    }

    private void UpdateModePanels(bool tertiary, bool quaternary)
    {
        // RegionPanel shows only when neither mode is on. Step3Progress follows tertiary and
        // OptionsPanel follows quaternary, so both flags true would show both of those panels.
        bool neither = !tertiary && !quaternary;
        if (_controls.RegionPanel != null)
        {
            _controls.RegionPanel.Visibility = neither ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_controls.Step3Progress != null)
        {
            _controls.Step3Progress.Visibility = tertiary ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_controls.OptionsPanel != null)
        {
            _controls.OptionsPanel.Visibility = quaternary ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    public void ApplyStreamSettings(BitrateMapper profile)
    {
        // A null profile throws ArgumentNullException with a looked-up parameter name, before the
        // flag is set.
        ArgumentNullException.ThrowIfNull(profile, Lookup(2120, 60482, 7, -101157153));
        // The flag is cleared in finally, so an exception inside the core still lets
        // SaveStreamSettings work afterwards.
        _applyingStreamSettings = true;
        try
        {
            ApplyStreamSettingsCore(profile);
        }
        finally
        {
            _applyingStreamSettings = false;
        }
    }

    private void ApplyStreamSettingsCore(BitrateMapper profile)
    {
        // Describe receives IsPs5 of the active credentials, and true when none are active.
        bool isPs5 = _session.ActiveCredentials?.IsPs5 ?? true;
        if (_controls.AudioDeviceLabel != null)
        {
            _controls.AudioDeviceLabel.Text = profile.Describe(isPs5);
        }

        if (_controls.QualityComboBox != null)
        {
            int height = profile.Height;
            // Height maps to QualityComboBox as 540 to 2, 720 to 1 and anything else to 0.
            // ReadStreamSettings maps 0 back to 1080, so a height like 900 returns as 1080.
            _controls.QualityComboBox.SelectedIndex = height == 540 ? 2 : height == 720 ? 1 : 0;
        }

        if (_controls.ResolutionComboBox != null)
        {
            // MaxFps of 30 or less selects index 1 in ResolutionComboBox, which is read back as
            // 30. For example, 24 returns as 30 and 50 returns as 60.
            _controls.ResolutionComboBox.SelectedIndex = profile.MaxFps <= 30 ? 1 : 0;
        }

        if (_controls.FrameRateComboBox != null)
        {
            // CodecCode 0 selects index 1 in FrameRateComboBox and any other code selects index 0,
            // which ReadStreamSettings reads back as code 1.
            _controls.FrameRateComboBox.SelectedIndex = profile.CodecCode == 0 ? 1 : 0;
        }

        if (_controls.CodecComboBox != null)
        {
            int bufferMs = profile.AudioBufferMs;
            // AudioBufferMs of 90 or less selects index 0 in CodecComboBox, 320 and up selects 2,
            // and anything else selects 1. These read back as 90, 320 and 180, so 200 returns as
            // 180.
            _controls.CodecComboBox.SelectedIndex = bufferMs <= 90 ? 0 : bufferMs >= 320 ? 2 : 1;
        }

        if (_controls.HdrCheckBox != null)
        {
            // HdrCheckBox holds IsAutoBitrate, and the slider below is disabled while it is on.
            _controls.HdrCheckBox.IsChecked = profile.IsAutoBitrate;
        }

        if (_controls.BitrateSlider != null)
        {
            _controls.BitrateSlider.IsEnabled = !profile.IsAutoBitrate;
            // Kilobits per second become whole megabits, clamped to 5 to 100. For example, 12400
            // gives 12, and 3000 gives 3, which is clamped to 5.
            _controls.BitrateSlider.Value = Math.Clamp(Math.Round(profile.EffectiveBitrateKbps / 1000d), 5d, 100d);
        }

        if (_controls.BitrateValueText != null)
        {
            // The text uses the unclamped value, so 3000 kbps shows 3 while the slider sits at 5.
            // In auto mode the number is wrapped in two other looked-up strings.
            int mbps = (int)Math.Round(profile.EffectiveBitrateKbps / 1000d);
            _controls.BitrateValueText.Text = !profile.IsAutoBitrate
                ? $"{mbps}{Lookup(158, 5275, 5, -1558206615)}"
                : $"{Lookup(159, 5280, 6, -680755373)}{mbps}{Lookup(160, 5286, 6, -1559301767)}";
        }

        if (_controls.AudioCheckBox != null)
        {
            // AudioCheckBox holds AutoDowngrade, MicCheckBox holds EnableIdrOnFecFailure, and
            // AudioDeviceComboBox holds SharpnessLevel clamped to 0 to 2.
            _controls.AudioCheckBox.IsChecked = profile.AutoDowngrade;
        }

        if (_controls.MicCheckBox != null)
        {
            _controls.MicCheckBox.IsChecked = profile.EnableIdrOnFecFailure;
        }

        if (_controls.AudioDeviceComboBox != null)
        {
            _controls.AudioDeviceComboBox.SelectedIndex = Math.Clamp(profile.SharpnessLevel, 0, 2);
        }

        // The apply button is updated last, from the same profile.
        UpdateRefreshButton(profile);
    }

    private void UpdateRefreshButton(BitrateMapper profile)
    {
        if (_controls.Ps5StreamApplyReconnectButton == null)
        {
            return;
        }

        var frameSource = _shell.GetActiveFrameSource() as RemotePlaySession;
        // live means a RemotePlaySession is running and is not IsHeadlessTvCompanion. The button
        // text and tooltip change with it, and the idle tooltip includes profile.Describe(true).
        bool live = frameSource != null && frameSource.IsRunning && !frameSource.IsHeadlessTvCompanion;
        _controls.Ps5StreamApplyReconnectButton.Content = live ? Lookup(169, 5415, 30, -2012111113) : Lookup(168, 5399, 16, -840515721);
        _controls.Ps5StreamApplyReconnectButton.ToolTip = live
            ? Lookup(2123, 60561, 86, -1402076969)
            : Lookup(2121, 60489, 24, -284176371) + profile.Describe(true) + Lookup(2122, 60513, 48, -1580987453);
    }

    private BitrateMapper ReadStreamSettings()
    {
        // Missing controls use defaults: quality 0 (1080), fps index 0 (60), codec index 0 (code
        // 1), buffer index 1 (180 ms), slider 20 Mbps and sharpness 1. A SelectedIndex of -1 also
        // lands on 1080, 60, code 1 and 180 ms.
        int qualityIndex = _controls.QualityComboBox?.SelectedIndex ?? 0;
        int height = qualityIndex == 1 ? 720 : qualityIndex == 2 ? 540 : 1080;
        int maxFps = (_controls.ResolutionComboBox?.SelectedIndex ?? 0) == 1 ? 30 : 60;
        // FrameRateComboBox index 1 gives codec 0. Every other index gives 1.
        int codec = !((_controls.FrameRateComboBox?.SelectedIndex ?? 0) == 1) ? 1 : 0;
        int bufferIndex = _controls.CodecComboBox?.SelectedIndex ?? 1;
        int audioBufferMs;
        switch (bufferIndex)
        {
            case 0:
                audioBufferMs = 90;
                break;
            case 2:
                audioBufferMs = 320;
                break;
            default:
                audioBufferMs = 180;
                break;
        }

        bool autoBitrate = _controls.HdrCheckBox?.IsChecked.GetValueOrDefault() ?? false;
        // The slider is rounded and clamped. For example, 37.6 becomes 38 and is stored as 38000
        // kbps, and auto bitrate stores 0 instead.
        int mbps = Math.Clamp((int)Math.Round(_controls.BitrateSlider?.Value ?? 20d), 5, 100);
        int bitrate = autoBitrate ? 0 : mbps * 1000;
        bool autoDowngrade = _controls.AudioCheckBox?.IsChecked.GetValueOrDefault() ?? false;
        bool enableIdr = _controls.MicCheckBox?.IsChecked.GetValueOrDefault() ?? false;
        // Clamping turns an unselected -1 into sharpness 0.
        int sharpness = Math.Clamp(_controls.AudioDeviceComboBox?.SelectedIndex ?? 1, 0, 2);
        // The constructor arguments follow the order also used in SetBitrate: height, fps,
        // bitrate, codec, buffer, downgrade, IDR flag, sharpness.
        return new BitrateMapper(height, maxFps, bitrate, codec, audioBufferMs, autoDowngrade, enableIdr, sharpness);
    }

    /// <summary>
    /// Does nothing while ApplyStreamSettings is filling the controls or before the window is loaded.
    /// </summary>
    public void SaveStreamSettings(bool persist)
    {
        if (_applyingStreamSettings || !_shell.IsWindowLoaded())
        {
            return;
        }

        var profile = ReadStreamSettings();
        _shell.ApplyStreamProfile(profile, persist);
    }

    /// <summary>
    /// Copies the stream profile with only the bitrate replaced, and always persists it. Does
    /// nothing before the window is loaded.
    /// </summary>
    public void SetBitrate(int bitrateKbps)
    {
        if (!_shell.IsWindowLoaded())
        {
            return;
        }

        var current = _shell.GetStreamProfile();
        var updated = new BitrateMapper(current.Height, current.MaxFps, bitrateKbps, current.CodecCode, current.AudioBufferMs, current.AutoDowngrade, current.EnableIdrOnFecFailure, current.SharpnessLevel);
        _shell.ApplyStreamProfile(updated, true);
    }

    public void ResetStreamSettings()
    {
        // Persists BitrateMapper.Default and then reports the reset as information.
        _shell.ApplyStreamProfile(BitrateMapper.Default, true);
        _shell.ShowStatus(Lookup(2124, 60647, 97, -1477704443), Ps5ModuleStatusTone.Info);
    }

    public async Task DiscoverConsolesAsync()
    {
        // Discovery runs through the shell. A failure becomes a warning carrying the exception
        // message instead of propagating.
        try
        {
            await _shell.StartDiscoveryAsync();
        }
        catch (Exception ex)
        {
            _shell.ShowStatus(Lookup(2157, 62161, 43, -629931243) + ex.Message, Ps5ModuleStatusTone.Warning);
        }
    }

    public void ToggleEditMode()
    {
        // Flipping edit mode only changes which credential controls RefreshHostStatus shows.
        _editMode = !_editMode;
        RefreshHostStatus();
    }

    /// <summary>
    /// Copies Ps5IpBox into Ps5PairIpMirrorBox. Writing only when the text differs avoids a
    /// needless TextChanged round trip. The flag makes PushHostToField return without writing back
    /// while the copy runs.
    /// </summary>
    public void SyncSearchField()
    {
        if (_syncingHostFields || _controls.Ps5PairIpMirrorBox == null || _controls.Ps5IpBox == null)
        {
            return;
        }

        _syncingHostFields = true;
        try
        {
            if (!string.Equals(_controls.Ps5PairIpMirrorBox.Text, _controls.Ps5IpBox.Text, StringComparison.Ordinal))
            {
                _controls.Ps5PairIpMirrorBox.Text = _controls.Ps5IpBox.Text;
            }

            // AudioNameLabel acts as the mirror box's placeholder and shows only while that box is
            // empty.
            if (_controls.AudioNameLabel != null)
            {
                _controls.AudioNameLabel.Visibility = string.IsNullOrEmpty(_controls.Ps5PairIpMirrorBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        finally
        {
            _syncingHostFields = false;
        }
    }

    /// <summary>
    /// The reverse direction: copies Ps5PairIpMirrorBox into Ps5IpBox. The placeholder label is
    /// updated before the guard, so it stays correct even during a sync.
    /// </summary>
    public void PushHostToField()
    {
        if (_controls.Ps5PairIpMirrorBox == null)
        {
            return;
        }

        if (_controls.AudioNameLabel != null)
        {
            _controls.AudioNameLabel.Visibility = string.IsNullOrEmpty(_controls.Ps5PairIpMirrorBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_syncingHostFields || _controls.Ps5IpBox == null)
        {
            return;
        }

        _syncingHostFields = true;
        try
        {
            // If OnHostTextChanged runs from this write, its SyncSearchField call returns at once
            // because the flag is still set, which stops the copy from going back.
            _controls.Ps5IpBox.Text = _controls.Ps5PairIpMirrorBox.Text;
        }
        finally
        {
            _syncingHostFields = false;
        }
    }

    public void OnComboSelectionChanged()
    {
        if (_suppressSelectionEvents)
        {
            return;
        }

        // The header placeholder and items without a HostIp do nothing.
        var item = _controls.AccountComboBox?.SelectedItem as Ps5ComboItemVm;
        if (item == null || item.IsPlaceholder)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(item.HostIp))
        {
            return;
        }

        // An item whose credentials have valid keys connects directly. Any other item starts the
        // pairing flow, labelled with the console's host name or a fixed label.
        var saved = item.SavedCredentials;
        if (saved != null && saved.HasValidKeys)
        {
            ConnectToHost(item.HostIp, item.Console, item.SavedCredentials);
        }
        else
        {
            BeginPairingFlow(item.Console?.HostName ?? Lookup(320, 10637, 3, -320640609), item.HostIp, item.Console);
        }
    }

    public void OnPairedListSelectionChanged()
    {
        if (_suppressSelectionEvents)
        {
            return;
        }

        // Picking from the region list only moves to that host and fills its saved PIN and account
        // id. Unlike the account list, it neither connects nor starts pairing.
        var item = _controls.RegionComboBox?.SelectedItem as Ps5ComboItemVm;
        if (item == null || item.IsPlaceholder)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(item.HostIp))
        {
            return;
        }

        SetHostText(item.HostIp);
        ApplyPairingResult(item.HostIp, item.Console, true);
        RefreshAll();
    }

    public void OnHostTextChanged()
    {
        if (_controls.Ps5IpBox == null)
        {
            return;
        }

        // HostAddressLabel is the host box placeholder and shows only while the box is empty.
        if (_controls.HostAddressLabel != null)
        {
            _controls.HostAddressLabel.Visibility = string.IsNullOrEmpty(_controls.Ps5IpBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        // Mirroring runs even for programmatic writes, so the mirror box always follows. The rest
        // is skipped while suppressed, since those callers run their own refresh.
        SyncSearchField();
        if (_suppressSelectionEvents)
        {
            return;
        }

        // Typed input selects the matching combo entries and resolves credentials with fillFields
        // false, so typing never overwrites the PIN or account id. Then the whole page is
        // refreshed.
        SyncHostFromInput();
        ApplyPairingResult(_controls.Ps5IpBox.Text?.Trim(), null, false);
        RefreshAll();
    }

    /// <summary>
    /// RootPanel shows when the console picker is at index 3 or 4, a pairing is saved, or a device
    /// is connected to the LAN server. ConsoleGrid uses the same rule without the connected-device
    /// condition. ContentGrid needs index 4 or a connected device. A missing console picker counts
    /// as index 0.
    /// </summary>
    public void UpdateButtonVisibility()
    {
        if (_controls.RootPanel == null)
        {
            return;
        }

        // A missing PlayModeCombo counts as index 0, and an unselected -1 also counts as not
        // console mode.
        int consoleIndex = _controls.PlayModeCombo?.SelectedIndex ?? 0;
        bool consoleMode = consoleIndex == 3 || consoleIndex == 4;
        bool hasSavedPairing = _session.HasAnyValidKeys();
        int connectedDeviceCount = _shell.GetConnectedDeviceCount();
        bool visible = consoleMode | hasSavedPairing || connectedDeviceCount > 0;
        _controls.RootPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (_controls.ConsoleGrid != null)
        {
            _controls.ConsoleGrid.Visibility = consoleMode | hasSavedPairing ? Visibility.Visible : Visibility.Collapsed;
        }

        if (_controls.ContentGrid != null)
        {
            _controls.ContentGrid.Visibility = consoleIndex == 4 || connectedDeviceCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    public void SetStatusIcon(bool expanded)
    {
        if (_controls.ConnectPanel == null)
        {
            return;
        }

        // When collapsed, the status text depends on whether any vault entry has valid keys. When
        // expanded, it is a single fixed string.
        bool hasSavedPairing = _session.HasAnyValidKeys();
        if (_controls.ConnectStatusText != null)
        {
            _controls.ConnectStatusText.Text = expanded
                ? Lookup(2127, 60795, 9, -1227840001)
                : hasSavedPairing ? Lookup(2126, 60770, 25, -2109424871) : Lookup(2125, 60744, 26, -1976056965);
        }

        _controls.ConnectPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        if (_controls.ConnectIconPath != null)
        {
            // The icon geometry comes from host resources by key. If the key is not found, the
            // previous geometry stays.
            var geometry = _shell.FindHostResource(expanded ? Lookup(2128, 60804, 15, -601013599) : Lookup(249, 8289, 16, -961353067)) as Geometry;
            if (geometry != null)
            {
                _controls.ConnectIconPath.Data = geometry;
            }
        }
    }

    public void ToggleStatusPanel()
    {
        if (_controls.ConnectPanel == null)
        {
            return;
        }

        // A manual toggle pins the panel, so later RefreshAll calls keep the user's choice until
        // something clears the flag.
        _connectPanelPinned = true;
        SetStatusIcon(_controls.ConnectPanel.Visibility != Visibility.Visible);
    }

    public void UpdateSecondaryPanel()
    {
        if (_controls.ExportPanel == null)
        {
            return;
        }

        // Toggles ExportPanel and switches PairingTitleText between two strings to match the new
        // state.
        bool show = _controls.ExportPanel.Visibility != Visibility.Visible;
        _controls.ExportPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (_controls.PairingTitleText != null)
        {
            _controls.PairingTitleText.Text = show ? Lookup(2130, 60848, 31, -1233471531) : Lookup(2129, 60819, 29, -126458659);
        }
    }

    public void OnPinTextChanged()
    {
        if (_controls.Ps5ConsolePinBox == null)
        {
            return;
        }

        // The trimmed PIN is checked for length. The placeholder below uses the untrimmed text, so
        // a box holding only spaces hides it.
        string pin = _controls.Ps5ConsolePinBox.Text.Trim();
        if (_controls.HostPortLabel != null)
        {
            _controls.HostPortLabel.Visibility = string.IsNullOrEmpty(_controls.Ps5ConsolePinBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        // Exactly 4 characters after trimming are forwarded to an active RemotePlaySession. Any
        // other length, or no such session, forwards nothing.
        if (pin.Length == 4)
        {
            var frameSource = _shell.GetActiveFrameSource() as RemotePlaySession;
            if (frameSource != null)
            {
                frameSource.SetConsolePin(pin);
            }
        }
    }

    public void UpdatePlaceholder(TextBox input, TextBlock placeholder, bool refreshStatus = false)
    {
        // Shows the placeholder only while the input is empty. With refreshStatus, it also reruns
        // RefreshHostStatus.
        if (placeholder != null && input != null)
        {
            placeholder.Visibility = string.IsNullOrEmpty(input.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        if (refreshStatus)
        {
            RefreshHostStatus();
        }
    }

    public void OpenExternalLink()
    {
        // UseShellExecute true lets the operating system open the looked-up target with its
        // default handler.
        Process.Start(new ProcessStartInfo(Lookup(290, 9473, 380, -305318647)) { UseShellExecute = true });
        _shell.ShowStatus(Lookup(2131, 60879, 160, -1242653127), Ps5ModuleStatusTone.Info);
    }

    /// <summary>
    /// Signs in with the code from PsnRedirectTextBox. The submit button is disabled for the call
    /// and re-enabled in the finally. Sign-in errors become an error status.
    /// </summary>
    public async Task SignInAsync()
    {
        // An empty or missing code produces a warning and returns before the button is touched, so
        // nothing needs re-enabling.
        string code = _controls.PsnRedirectTextBox?.Text.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(code))
        {
            _shell.ShowStatus(Lookup(2145, 61579, 84, -776434951), Ps5ModuleStatusTone.Warning);
            return;
        }

        if (_controls.ExchangeSonyOAuthButton != null)
        {
            _controls.ExchangeSonyOAuthButton.IsEnabled = false;
        }

        _shell.ShowStatus(Lookup(2146, 61663, 63, -606190491), Ps5ModuleStatusTone.Info);
        try
        {
            try
            {
                // The exchange uses the shell's ApiClient. Only on success does ApplySignInResult
                // touch the form.
                var account = await PsnOAuthService.ExchangeRedirectForAccountAsync(code, _shell.ApiClient, default);
                ApplySignInResult(account);
            }
            catch (Exception ex)
            {
                // The error message carries the exception text, and the finally below still
                // re-enables the button.
                _shell.ShowStatus(string.Concat(Lookup(2147, 61726, 28, -94992963), ex.Message), Ps5ModuleStatusTone.Error);
            }
        }
        finally
        {
            if (_controls.ExchangeSonyOAuthButton != null)
            {
                _controls.ExchangeSonyOAuthButton.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// PsnNumericIdTextBox gets the numeric id and PsnAccountIdTextBox the base64 id. The form and
    /// the session are updated before the conflict check. A conflict therefore leaves the new id in
    /// place and only replaces the success message with a warning.
    /// </summary>
    private void ApplySignInResult(PsnOAuthAccountResult account)
    {
        if (_controls.PsnNumericIdTextBox != null)
        {
            _controls.PsnNumericIdTextBox.Text = account.NumericAccountId.ToString();
        }

        if (_controls.PsnAccountIdTextBox != null)
        {
            _controls.PsnAccountIdTextBox.Text = account.AccountIdBase64;
        }

        // SetTypedIp receives the base64 account id from the exchange.
        _session.SetTypedIp(account.AccountIdBase64);
        if (_controls.PsnRedirectTextBox != null)
        {
            _controls.PsnRedirectTextBox.Text = string.Empty;
        }

        // Edit mode is cleared, so RefreshHostStatus collapses the credentials panel now that an
        // id exists.
        _editMode = false;
        RefreshHostStatus();
        _eventBus.Publish(new PairingInfo(_session.PairedVault.Count, _session.ActiveCredentials?.HostName ?? string.Empty, _session.ActiveCredentials?.HostIp ?? string.Empty));
        // Focus moves to the pairing PIN box, the input ConnectWithPinAsync reads next.
        _controls.Ps5PairPinTextBox?.Focus();

        // accountLabel is the OnlineId with the numeric id between two looked-up strings, or only
        // the numeric id when OnlineId is blank.
        string accountLabel = !string.IsNullOrWhiteSpace(account.OnlineId)
            ? $"{account.OnlineId}{Lookup(79, 2219, 2, -1620639653)}{account.NumericAccountId}{Lookup(81, 2224, 1, -1878029297)}"
            : account.NumericAccountId.ToString();
        // The conflict check runs only after the form and session hold the new id. It can only
        // change the message shown.
        var (conflict, conflictName) = _shell.CheckRemotePlayConflict(account.AccountIdBase64);
        if (conflict)
        {
            string owner = !string.IsNullOrWhiteSpace(conflictName) ? Lookup(282, 9152, 1, -658347481) + conflictName : accountLabel;
            _shell.ShowStatus(Lookup(327, 10844, 61, -1796106893) + owner + Lookup(328, 10905, 110, -1073488265), Ps5ModuleStatusTone.Warning);
            return;
        }

        _shell.ShowStatus(Lookup(2132, 61039, 30, -1464258669) + accountLabel + Lookup(2133, 61069, 74, -164764859), Ps5ModuleStatusTone.Success);
    }

    public async Task SignOutAsync()
    {
        // The vault is cleared first. Then both id boxes are emptied and the page is refreshed.
        await _session.ClearVaultAsync(default);
        if (_controls.PsnNumericIdTextBox != null)
        {
            _controls.PsnNumericIdTextBox.Text = string.Empty;
        }

        if (_controls.PsnAccountIdTextBox != null)
        {
            _controls.PsnAccountIdTextBox.Text = string.Empty;
        }

        RefreshAll();
        // A zero count with empty host fields tells subscribers nothing is paired.
        _eventBus.Publish(new PairingInfo(0, string.Empty, string.Empty));
    }

    public async Task ConnectWithPinAsync()
    {
        // Host and account id are trimmed. A missing box reads as empty and fails validation
        // below.
        string host = _controls.Ps5IpBox?.Text.Trim() ?? string.Empty;
        string accountId = _controls.PsnAccountIdTextBox?.Text.Trim() ?? string.Empty;
        // The PIN is trimmed and one looked-up character is removed everywhere before validation.
        string pinText = (_controls.Ps5PairPinTextBox?.Text ?? string.Empty).Trim().Replace(Lookup(332, 11123, 1, -235296251), "");
        if (!ValidatePairingInput(host, accountId, pinText, out uint pin))
        {
            return;
        }

        // The runtime is checked after input validation, so input warnings come first.
        if (!RemotePlayDiscovery.IsRuntimeAvailable(out string reason))
        {
            _shell.ShowStatus(string.Concat(Lookup(2180, 63095, 30, -1880778277), reason), Ps5ModuleStatusTone.Warning);
            return;
        }

        // The pair button is disabled for the whole call and re-enabled in finally, even when
        // Register throws. Such an exception then propagates to the caller.
        if (_controls.PairPs5PinButton != null)
        {
            _controls.PairPs5PinButton.IsEnabled = false;
        }

        _shell.ShowStatus(string.Concat(Lookup(337, 11343, 34, -327481019), host, Lookup(2179, 63070, 25, -566365237)), Ps5ModuleStatusTone.Info);
        try
        {
            // Register is a blocking call, so it runs on the thread pool. The await resumes on the
            // calling context for the UI updates that follow.
            var result = await Task.Run(() => RemotePlayDiscovery.Register(host, accountId, pin));
            // A failed result, or a success without credentials, shows the error message and saves
            // nothing.
            if (!result.Succeeded || result.Credentials == null)
            {
                _shell.ShowStatus(string.Concat(Lookup(2181, 63125, 30, -613972767), result.ErrorMessage), Ps5ModuleStatusTone.Error);
                return;
            }

            await CompletePairingAsync(result.Credentials);
        }
        finally
        {
            if (_controls.PairPs5PinButton != null)
            {
                _controls.PairPs5PinButton.IsEnabled = true;
            }
        }
    }

    private bool ValidatePairingInput(string host, string accountId, string pinText, out uint pin)
    {
        // Checks run in order host, account id, then PIN, and the first failure shows its warning
        // and returns false. The PIN must be exactly 8 characters that parse as uint, so 12345678
        // passes while 1234567 and 1234abcd fail.
        pin = 0u;
        if (string.IsNullOrWhiteSpace(host))
        {
            _shell.ShowStatus(Lookup(2134, 61143, 55, -1992051691), Ps5ModuleStatusTone.Warning);
            return false;
        }

        if (string.IsNullOrWhiteSpace(accountId))
        {
            _shell.ShowStatus(Lookup(2136, 61255, 69, -1871847717), Ps5ModuleStatusTone.Warning);
            return false;
        }

        if (pinText.Length != 8 || !uint.TryParse(pinText, out pin))
        {
            _shell.ShowStatus(Lookup(2135, 61198, 57, -1166007357), Ps5ModuleStatusTone.Warning);
            return false;
        }

        return true;
    }

    private async Task CompletePairingAsync(Ps5PairingCredentials credentials)
    {
        // Both flags are cleared before the refreshes, so the connect panel and the mode radios
        // again follow pairing state.
        _connectPanelPinned = false;
        _autoProbeOverridden = false;
        await _session.ActivateCredentialsAsync(credentials, default);
        if (_controls.Ps5PairPinTextBox != null)
        {
            // The used PIN is cleared so the box is empty for the next pairing.
            _controls.Ps5PairPinTextBox.Text = string.Empty;
        }

        // Auto-probe is turned off explicitly before ApplyCredentials runs RefreshAll.
        SetAutoProbe(false);
        ApplyCredentials(credentials);
        RefreshComboBoxes();
        int count = _session.PairedVault.Count;
        // The vault count suffix appears only when the vault holds more than one entry.
        string suffix = count <= 1
            ? string.Empty
            : $"{Lookup(2154, 62043, 19, -2047074333)}{count}{Lookup(2149, 61875, 10, -1577140025)}";
        _shell.ShowStatus($"{Lookup(2155, 62062, 36, -764495483)}{credentials.HostName}{Lookup(79, 2219, 2, -1620639653)}{credentials.HostIp}{Lookup(81, 2224, 1, -1878029297)}{suffix}{Lookup(2156, 62098, 63, -416349971)}", Ps5ModuleStatusTone.Success);
        _eventBus.Publish(new PairingInfo(count, credentials.HostName ?? Lookup(320, 10637, 3, -320640609), credentials.HostIp ?? string.Empty));
    }

    public async Task<(bool, string)> RegisterConsoleAsync(string host, string accountId, uint pin)
    {
        // Performs the same registration as ConnectWithPinAsync, but takes host, account id and
        // PIN as arguments and returns (success, message). Input is not validated here, and it
        // unpins the panel while leaving _autoProbeOverridden, the mode radios and the PIN box
        // untouched.
        if (!RemotePlayDiscovery.IsRuntimeAvailable(out string reason))
        {
            return (false, string.Concat(Lookup(2177, 63031, 37, -1294734657), reason));
        }

        var result = await Task.Run(() => RemotePlayDiscovery.Register(host, accountId, pin));
        if (!result.Succeeded || result.Credentials == null)
        {
            // The failure message wraps the registration error between two looked-up strings and
            // is returned without a status message.
            return (false, string.Concat(Lookup(2174, 62903, 26, -1760623777), result.ErrorMessage, Lookup(2175, 62929, 71, -1779848135)));
        }

        _connectPanelPinned = false;
        await _session.ActivateCredentialsAsync(result.Credentials, default);
        ApplyCredentials(result.Credentials);
        RefreshComboBoxes();
        string message = $"{Lookup(2176, 63000, 31, -1387332019)}{result.Credentials.HostName}{Lookup(79, 2219, 2, -1620639653)}{result.Credentials.HostIp}{Lookup(2178, 63068, 2, -1618878751)}";
        _eventBus.Publish(new PairingInfo(_session.PairedVault.Count, result.Credentials.HostName ?? Lookup(320, 10637, 3, -320640609), result.Credentials.HostIp ?? string.Empty));
        // The status prepends a looked-up word and lowercases the message's first character. The
        // returned message keeps its original case.
        _shell.ShowStatus($"{Lookup(2173, 62898, 5, -1796634595)}{char.ToLowerInvariant(message[0])}{message.Substring(1, message.Length - 1)}", Ps5ModuleStatusTone.Success);
        return (true, message);
    }

    public async Task LoadRegisteredConsolesAsync()
    {
        // Reads registered consoles from ChiakiConfigReader and turns those with valid keys into
        // vault entries. An empty read produces a warning and changes nothing.
        var registered = ChiakiConfigReader.ReadRegisteredConsoles();
        if (registered.Count == 0)
        {
            _shell.ShowStatus(Lookup(2158, 62204, 104, -1234102255), Ps5ModuleStatusTone.Warning);
            return;
        }

        IReadOnlyList<DiscoveredPsConsole> discovered = null;
        // Discovery runs only if some entry lacks a HostIp, so entries that all carry addresses
        // need no network probe.
        if (registered.Any(c => string.IsNullOrWhiteSpace(c.HostIp)))
        {
            _shell.ShowStatus($"{Lookup(2159, 62308, 12, -1672162983)}{registered.Count}{Lookup(2160, 62320, 60, -733154139)}", Ps5ModuleStatusTone.Info);
            discovered = await RemotePlayDiscovery.DiscoverAsync(1600, null, default);
        }

        // Entries without valid keys are dropped. If none remain, a warning is shown and the vault
        // is not touched.
        var credentials = BuildCredentialsFromRegistered(registered, discovered);
        if (credentials.Count == 0)
        {
            _shell.ShowStatus(Lookup(2161, 62380, 76, -2059222345), Ps5ModuleStatusTone.Warning);
            return;
        }

        // The first usable entry becomes active, and the whole list is saved with it.
        var active = credentials[0];
        await _session.SaveVaultAsync(credentials, active, default);
        ApplyCredentials(active);
        RefreshComboBoxes();
        _eventBus.Publish(new PairingInfo(_session.PairedVault.Count, active.HostName ?? Lookup(320, 10637, 3, -320640609), active.HostIp ?? string.Empty));
        string message;
        // One entry gives a message naming it, with a fixed label when HostIp is blank. Several
        // entries list every host name and the resulting vault count.
        if (credentials.Count <= 1)
        {
            message = $"{Lookup(2162, 62456, 23, -394019669)}{active.HostName}{Lookup(79, 2219, 2, -1620639653)}{(string.IsNullOrWhiteSpace(active.HostIp) ? Lookup(2140, 61481, 12, -1357610483) : active.HostIp)}{Lookup(2163, 62479, 51, -1940122509)}";
        }
        else
        {
            message = $"{Lookup(1842, 52910, 12, -1690276965)}{credentials.Count}{Lookup(2164, 62530, 26, -480074557)}{string.Join(Lookup(318, 10632, 2, -1717390859), credentials.Select(c => c.HostName))}{Lookup(2141, 61493, 13, -304845809)}{_session.PairedVault.Count}{Lookup(2142, 61506, 16, -771530611)}";
        }

        _shell.ShowStatus(message, Ps5ModuleStatusTone.Success);
    }

    private static List<Ps5PairingCredentials> BuildCredentialsFromRegistered(IReadOnlyList<ChiakiRegisteredConsole> registered, IReadOnlyList<DiscoveredPsConsole> discovered)
    {
        var result = new List<Ps5PairingCredentials>(registered.Count);
        for (int i = 0; i < registered.Count; i++)
        {
            var console = registered[i];
            string host = console.HostIp;
            // An entry without a HostIp takes an address from discovery. It prefers a console
            // whose normalized HostId equals the entry's normalized ServerMacHex, then the first
            // of the same IsPs5 kind, then the first one discovered. Without discovery results the
            // host stays blank.
            if (string.IsNullOrWhiteSpace(host) && discovered != null && discovered.Count > 0)
            {
                // An empty normalized MAC makes the first match test fail for every console, so
                // matching falls through to the kind test.
                string mac = Ps5PairingCredentials.NormalizeMacHex(console.ServerMacHex);
                var match = discovered.FirstOrDefault(d => !string.IsNullOrEmpty(mac) && string.Equals(Ps5PairingCredentials.NormalizeMacHex(d.HostId), mac, StringComparison.OrdinalIgnoreCase))
                    ?? discovered.FirstOrDefault(d => d.IsPs5 == console.IsPs5)
                    ?? discovered.FirstOrDefault();
                if (match != null)
                {
                    host = match.HostAddr;
                }
            }

            // Entries whose keys are not valid are skipped, so the result can be shorter than the
            // input or empty.
            var credentials = console.ToPairingCredentials(host);
            if (credentials.HasValidKeys)
            {
                result.Add(credentials);
            }
        }

        return result;
    }

    public async Task<(bool, string, string)> RegisterFirstAsync(string host)
    {
        var registered = ChiakiConfigReader.ReadRegisteredConsoles();
        if (registered.Count == 0)
        {
            return (false, Lookup(2165, 62556, 108, -501017417), null);
        }

        // The given host is used only when it is not blank and not equal to one looked-up value,
        // and only for the first registered entry. The others get null.
        string preferredHost = string.IsNullOrWhiteSpace(host) || host == Lookup(227, 7497, 12, -265948005) ? null : host;
        // Filtering happens after the host is attached, so if the first entry has invalid keys it
        // is dropped together with that host.
        var credentials = registered
            .Select((c, index) => c.ToPairingCredentials(index == 0 ? preferredHost : null))
            .Where(c => c.HasValidKeys)
            .ToList();
        if (credentials.Count == 0)
        {
            return (false, Lookup(2166, 62664, 65, -751476501), null);
        }

        // The first remaining entry becomes active, and the whole list is saved with it.
        var active = credentials[0];
        _connectPanelPinned = false;
        await _session.SaveVaultAsync(credentials, active, default);
        ApplyCredentials(active);
        RefreshComboBoxes();
        _eventBus.Publish(new PairingInfo(_session.PairedVault.Count, active.HostName ?? Lookup(320, 10637, 3, -320640609), active.HostIp ?? string.Empty));
        string message;
        if (credentials.Count <= 1)
        {
            message = string.Concat(Lookup(2167, 62729, 34, -1443341317), active.HostName, Lookup(2168, 62763, 45, -1295835151));
        }
        else
        {
            message = $"{Lookup(2169, 62808, 17, -1230201131)}{credentials.Count}{Lookup(2164, 62530, 26, -480074557)}{active.HostName}{Lookup(2170, 62825, 5, -911683587)}{credentials.Count - 1}{Lookup(2171, 62830, 41, -1538954595)}";
        }

        _shell.ShowStatus(message, Ps5ModuleStatusTone.Success);
        // The caller gets the message and the active HostIp, which may be null or empty.
        return (true, message, active.HostIp);
    }

    public async Task SaveVaultFileAsync()
    {
        // The vault is reloaded first. A failed load is ignored, and the export uses whatever the
        // session already holds.
        try
        {
            await _session.LoadVaultAsync(default);
        }
        catch
        {
        }

        // BuildVaultSelection receives the host and PIN box texts. A null result means there is
        // nothing to export and produces a warning.
        var export = _session.BuildVaultSelection(_controls.Ps5IpBox?.Text, _controls.Ps5ConsolePinBox?.Text);
        if (export == null)
        {
            _shell.ShowStatus(Lookup(2148, 61754, 121, -740289297), Ps5ModuleStatusTone.Warning);
            return;
        }

        // A cancelled dialog yields a blank path and returns without any message.
        string path = _shell.ShowExportPairingSaveDialog();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            string json = PsnOAuthService.SerializeVault(export.Consoles, export.ActiveSnapshot);
            // The JSON is written as UTF-8 without a byte-order mark.
            await File.WriteAllTextAsync(path, json, new UTF8Encoding(false), default);
            // One console is named in the summary, while several show only the count.
            string summary = export.Consoles.Count <= 1
                ? Lookup(79, 2219, 2, -1620639653) + export.ActiveSnapshot.HostName + Lookup(81, 2224, 1, -1878029297)
                : $"{Lookup(79, 2219, 2, -1620639653)}{export.Consoles.Count}{Lookup(2149, 61875, 10, -1577140025)}";
            _shell.ShowStatus($"{Lookup(2150, 61885, 33, -655429511)}{summary}{Lookup(2151, 61918, 4, -208320829)}{System.IO.Path.GetFileName(path)}{Lookup(2152, 61922, 94, -1139005547)}", Ps5ModuleStatusTone.Success);
        }
        catch (Exception ex)
        {
            _shell.ShowStatus(Lookup(2153, 62016, 27, -1524300185) + ex.Message, Ps5ModuleStatusTone.Error);
        }
    }

    public async Task ReadVaultJsonAsync()
    {
        string path = _shell.ShowImportPairingOpenDialog();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            // Any U+FEFF left at the start of the text is trimmed before parsing. Read errors and
            // import errors both end in this one error status.
            string json = (await File.ReadAllTextAsync(path, Encoding.UTF8, default)).TrimStart('\uFEFF');
            await ImportVaultAsync(json);
        }
        catch (Exception ex)
        {
            _shell.ShowStatus(string.Concat(Lookup(2172, 62871, 27, -1147356589), ex.Message), Ps5ModuleStatusTone.Error);
        }
    }

    /// <summary>
    /// Replaces the whole vault with the file's entries. SelectCredentialByIp chooses the active
    /// entry using the current host text. Blank input, or a file that yields no entries, is reported and
    /// changes nothing.
    /// </summary>
    private async Task ImportVaultAsync(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            _shell.ShowStatus(Lookup(2137, 61324, 30, -803215051), Ps5ModuleStatusTone.Warning);
            return;
        }

        // The parsed entries replace the vault. An empty parse result is reported as an error
        // before anything is saved.
        var imported = PsnOAuthService.ParseVault(json);
        if (imported.Count == 0)
        {
            _shell.ShowStatus(Lookup(2138, 61354, 99, -929227473), Ps5ModuleStatusTone.Error);
            return;
        }

        // The active entry is chosen from the imported list by the host box text, so importing
        // keeps the current console selected when it is in the file.
        var active = PairingManager.SelectCredentialByIp(imported, _controls.Ps5IpBox?.Text);
        await _session.SaveVaultAsync(imported, active, default);
        ApplyCredentials(active);
        RefreshComboBoxes();
        _shell.RefreshTvOverlay();
        // The status reports the vault count after the save. One imported entry is named with its
        // address or a fixed label, and several are listed by host name.
        int count = _session.PairedVault.Count;
        string message;
        if (imported.Count <= 1)
        {
            message = $"{Lookup(2139, 61453, 28, -1813804913)}{active.HostName}{Lookup(79, 2219, 2, -1620639653)}{(string.IsNullOrWhiteSpace(active.HostIp) ? Lookup(2140, 61481, 12, -1357610483) : active.HostIp)}{Lookup(2141, 61493, 13, -304845809)}{count}{Lookup(2142, 61506, 16, -771530611)}";
        }
        else
        {
            message = $"{Lookup(1842, 52910, 12, -1690276965)}{imported.Count}{Lookup(2143, 61522, 11, -544609543)}{string.Join(Lookup(318, 10632, 2, -1717390859), imported.Select(c => c.HostName))}{Lookup(2141, 61493, 13, -304845809)}{count}{Lookup(2144, 61533, 46, -753753063)}";
        }

        _shell.ShowStatus(message, Ps5ModuleStatusTone.Success);
        _eventBus.Publish(new PairingInfo(count, active.HostName ?? Lookup(320, 10637, 3, -320640609), active.HostIp ?? string.Empty));
    }
}
