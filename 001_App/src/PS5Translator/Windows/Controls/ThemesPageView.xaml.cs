/*
 * Shows a theme-picker page with a fixed default card and one generated card per theme pack in the
 * catalog. Each generated card draws a small mock window from the pack's preview colors. The view
 * never applies a theme itself: clicks, imports and removals raise VisualThemeSelected with a pack
 * id or "default", and results go out through ThemePackStatusReported. RebuildThemeCards lays the
 * cards out two per row and fills m_cardsById, which SyncSelectionState walks to highlight the
 * card matching ThemeManager's current theme. A ThemeManager.ThemeChanged subscription, held while
 * the view is loaded, keeps that highlight current from any thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Composition;
using PS5Translator.Core.Themes;
using PS5Translator.Windows.Views;

namespace PS5Translator.Windows.Controls;

public partial class ThemesPageView : UserControl
{
    /// <summary>
    /// Raised with a pack id, or with "default" for the built-in theme; the handler is expected to
    /// switch themes, after which ThemeChanged drives the highlight update.
    /// </summary>
    public event Action<string>? VisualThemeSelected;
    /// <summary>
    /// Carries a user-facing message and an error flag: false after a successful import or removal,
    /// true when an import throws.
    /// </summary>
    public event Action<string, bool>? ThemePackStatusReported;

    /// <summary>
    /// Maps pack id to its card and its "active" badge so SyncSelectionState can restyle cards
    /// without rebuilding them. Keys ignore case, matching the case-insensitive id comparisons used
    /// elsewhere. If two summaries share an id, the later one replaces the entry.
    /// </summary>
    private readonly Dictionary<string, (Border Card, Border ActiveBadge)> m_cardsById = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set after the first rebuild so a later Loaded only resyncs selection instead of regenerating
    /// every card.
    /// </summary>
    private bool m_cardsBuilt;

    public ThemesPageView()
    {
        InitializeComponent();
        // Loaded can fire again after Unloaded, for example when the page is re-hosted. Removing
        // the handler before adding it leaves exactly one subscription, whether it came from the
        // constructor or from an earlier load.
        Loaded += (_, _) =>
        {
            ThemeManager.ThemeChanged -= OnGlobalThemeChanged;
            ThemeManager.ThemeChanged += OnGlobalThemeChanged;
            if (!m_cardsBuilt) RebuildThemeCards();
            SyncSelectionState();
        };
        // ThemeChanged is reached through the type name, so the subscription is static and would
        // keep this view alive. The Unloaded handler below detaches it for that reason.
        ThemeManager.ThemeChanged += OnGlobalThemeChanged;
        Unloaded += (_, _) => ThemeManager.ThemeChanged -= OnGlobalThemeChanged;
    }

    /// <summary>
    /// ThemeChanged may be raised off the UI thread. In that case the resync is queued with
    /// BeginInvoke rather than touching controls directly.
    /// </summary>
    private void OnGlobalThemeChanged()
    {
        if (Dispatcher.CheckAccess()) SyncSelectionState();
        else Dispatcher.BeginInvoke(SyncSelectionState);
    }

    /// <summary>
    /// Rebuilds every generated card from the catalog while keeping the default card in place, then
    /// refreshes the highlight. Import and removal both call it so the grid matches the catalog
    /// again.
    /// </summary>
    public void RebuildThemeCards()
    {
        // Walks backwards so RemoveAt doesn't shift children that haven't been checked yet.
        // defaultCard is the only child kept.
        for (int i = cardGrid.Children.Count - 1; i >= 0; i--)
        {
            if (cardGrid.Children[i] != defaultCard) cardGrid.Children.RemoveAt(i);
        }
        m_cardsById.Clear();
        cardGrid.RowDefinitions.Clear();

        var summaries = ThemeManager.Catalog.GetSummaries();
        // Counts the default card plus one per summary, plus one more so the integer division
        // rounds up. For example, 3 summaries give 5/2 = 2 rows for 4 cards, and 2 summaries give
        // 4/2 = 2 rows for 3 cards.
        var totalCards = 1 + summaries.Count + 1;
        var actualRowCount = totalCards / 2;

        // Content rows sit at even indexes and 16-pixel spacer rows at odd indexes. Two content
        // rows therefore produce the row sequence Auto, 16, Auto.
        for (int i = 0; i < actualRowCount; i++)
        {
            if (i > 0) cardGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(16) });
            cardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        Grid.SetRow(defaultCard, 0);
        Grid.SetColumn(defaultCard, 0);

        for (int i = 0; i < summaries.Count; i++)
        {
            // The default card takes slot 0, so generated cards start at slot 1. Slot 3 lands in
            // row (3/2)*2 = 2, skipping the spacer row. It goes in column 2 because it is odd;
            // even slots go in column 0, and column 1 is left as the gap.
            int cardIndex = i + 1;
            var rowIdx = (cardIndex / 2) * 2;
            var colIdx = cardIndex % 2 == 0 ? 0 : 2;
            var summary = summaries[i];
            var (card, badge) = CreateDynamicThemeCard(summary);
            Grid.SetRow(card, rowIdx);
            Grid.SetColumn(card, colIdx);
            cardGrid.Children.Add(card);
            m_cardsById[summary.Id] = (card, badge);
        }

        m_cardsBuilt = true;
        // Restyles the new cards at once, since they are created unselected and unstyled.
        SyncSelectionState();
    }

    /// <summary>
    /// Highlights the active card and updates the notice and status line. It does nothing before
    /// the view is loaded; the Loaded handler calls it again once the view is loaded.
    /// </summary>
    public void SyncSelectionState()
    {
        if (!IsLoaded) return;
        var activeId = ThemeManager.CurrentVisualThemeId;
        var isDefaultActive = !ThemeManager.IsCustomTheme;

        builtInNotice.Visibility = isDefaultActive ? Visibility.Visible : Visibility.Collapsed;
        // The default card is highlighted whenever no custom theme is active, but never glows;
        // only pack cards get the glow effect.
        ApplyCardSelectionStyle(defaultCard, isDefaultActive, false);

        foreach (var (id, (card, badge)) in m_cardsById)
        {
            // A pack card is selected only while a custom theme is active and its id matches the
            // current one, ignoring case. Every other card, including a stale previous selection,
            // is reset.
            var shouldSelect = !isDefaultActive && id.Equals(activeId, StringComparison.OrdinalIgnoreCase);
            badge.Visibility = shouldSelect ? Visibility.Visible : Visibility.Collapsed;
            ApplyCardSelectionStyle(card, shouldSelect, shouldSelect);
        }

        if (ThemeManager.IsCustomTheme)
        {
            // FindResource throws if the key can't be resolved, so the icon geometries
            // "PathExport" and "PathEdit" must exist in the resources this control can reach.
            statusIcon.Data = (Geometry)FindResource("PathExport");
            statusText.Text = "当前正在使用的模式是：用户配色（" + ThemeManager.ActiveVisualThemeDisplayName + "）";
        }
        else
        {
            statusIcon.Data = (Geometry)FindResource("PathEdit");
            // With no custom theme, the built-in name is chosen from ThemeManager.IsLight alone.
            var defaultThemeName = ThemeManager.IsLight ? "Ayaka 配色" : "Hermes 配色";
            statusText.Text = "当前正在使用的内置主题是：" + defaultThemeName + "。";
        }
    }

    /// <summary>
    /// Builds one clickable card: a 132-pixel-high mock window (sidebar strip, buttons, panel,
    /// input, toggle) painted from the pack's preview colors, then the name row and description.
    /// Returns the card with its hidden "active" badge so SyncSelectionState can toggle the badge
    /// later.
    /// </summary>
    private (Border Card, Border ActiveBadge) CreateDynamicThemeCard(ThemePackSummary summary)
    {
        var preview = summary.Preview;

        var card = new Border
        {
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(16),
            Cursor = Cursors.Hand
        };
        // Resource references, not fixed brushes, so the card chrome follows whichever theme is
        // applied.
        card.SetResourceReference(Border.BackgroundProperty, "BgSecondaryBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "BorderSubtleBrush");
        card.SetResourceReference(Border.CornerRadiusProperty, "CardRadius");
        card.MouseLeftButtonUp += (_, _) =>
        {
            // Clicking the card of the theme already in use raises nothing.
            if (string.Equals(ThemeManager.CurrentVisualThemeId, summary.Id, StringComparison.OrdinalIgnoreCase)) return;
            VisualThemeSelected?.Invoke(summary.Id);
        };

        var stack = new StackPanel();

        var previewCard = new Border
        {
            Height = 132,
            CornerRadius = new CornerRadius(preview.BorderRadius),
            BorderBrush = MakeSolid(preview.BorderColor),
            BorderThickness = new Thickness(1),
            Background = MakeSolid(preview.CanvasBg),
            ClipToBounds = true,
            Margin = new Thickness(0, 0, 0, 14)
        };

        var previewGrid = new Grid();
        previewGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(74) });
        previewGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        if (summary.HasPreviewImage)
        {
            // The preview image is added before the sidebar and workspace and spans both columns,
            // so it sits underneath them as a backdrop. If decoding yields null, no image is added
            // and the canvas background shows instead.
            var bitmap = ThemeManager.LoadBitmapFromBytes(ThemeManager.Catalog.ReadPreviewBytes(summary.Id), 560);
            if (bitmap is not null)
            {
                var imgView = new Image { Source = bitmap, Stretch = Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
                RenderOptions.SetBitmapScalingMode(imgView, BitmapScalingMode.HighQuality);
                Grid.SetColumnSpan(imgView, 2);
                previewGrid.Children.Add(imgView);
            }
        }

        // With a preview image flagged, the sidebar stays transparent so the image shows through.
        // This is decided from HasPreviewImage, not from whether the bitmap actually loaded.
        var sidebarStrip = new Border
        {
            Background = summary.HasPreviewImage ? Brushes.Transparent : MakeSolid(preview.SidebarBg),
            BorderBrush = MakeSolid(preview.SidebarBorder),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Padding = new Thickness(8, 18, 8, 8)
        };

        // The bottom-docked status row is added first, so the nav stack added afterwards fills the
        // remaining space above it.
        var dock = new DockPanel();
        var brandRow = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(brandRow, Dock.Bottom);
        brandRow.Children.Add(new Border { Width = 5, Height = 5, CornerRadius = new CornerRadius(2.5), Background = MakeSolid(preview.StatusDot), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) });
        brandRow.Children.Add(new Border { Width = 30, Height = 4, CornerRadius = new CornerRadius(1), Background = MakeSolid(preview.StatusBar), VerticalAlignment = VerticalAlignment.Center });
        dock.Children.Add(brandRow);

        var nav = new StackPanel();
        var navBrandRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        navBrandRow.Children.Add(new Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(3.5), Background = MakeSolid(preview.DotColor), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 5, 0) });
        navBrandRow.Children.Add(new Border { Width = 34, Height = 5, CornerRadius = new CornerRadius(1.5), Background = MakeSolid(preview.BrandBar), VerticalAlignment = VerticalAlignment.Center });
        nav.Children.Add(navBrandRow);

        // Inner corner radii are derived from the pack's radius but never go below 2. A radius of
        // 8 gives 6 here, 5.5 on the buttons and 5 on the input. A radius of 0 gives 2 on all
        // three.
        var navActive = new Border
        {
            Height = 14,
            Background = MakeSolid(preview.NavActiveBg),
            BorderBrush = MakeSolid(preview.NavActiveBorder),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(Math.Max(2, preview.BorderRadius - 2)),
            Padding = new Thickness(3, 0, 3, 0),
            Margin = new Thickness(0, 0, 0, 5),
            Child = new Border { Width = 28, Height = 3.5, CornerRadius = new CornerRadius(1), Background = MakeSolid(preview.NavActiveBar), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center }
        };
        nav.Children.Add(navActive);
        nav.Children.Add(new Border { Height = 5, Width = 44, CornerRadius = new CornerRadius(1.5), Background = MakeSolid(preview.NavIdle1), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 5) });
        nav.Children.Add(new Border { Height = 5, Width = 38, CornerRadius = new CornerRadius(1.5), Background = MakeSolid(preview.NavIdle2), HorizontalAlignment = HorizontalAlignment.Left });

        dock.Children.Add(nav);
        sidebarStrip.Child = dock;
        Grid.SetColumn(sidebarStrip, 0);
        previewGrid.Children.Add(sidebarStrip);

        var workspace = new StackPanel { Margin = new Thickness(10, 10, 10, 10), VerticalAlignment = VerticalAlignment.Center };
        var actionsRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        actionsRow.Children.Add(new Border
        {
            Height = 16, Width = 62,
            Background = MakePairBrush(preview.CtaStart, preview.CtaEnd),
            CornerRadius = new CornerRadius(Math.Max(2, preview.BorderRadius - 2.5)),
            Margin = new Thickness(0, 0, 5, 0),
            Child = new Border { Height = 4, Width = 34, CornerRadius = new CornerRadius(1), Background = MakeSolid(preview.CtaBar), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        });
        actionsRow.Children.Add(new Border { Height = 16, Width = 44, Background = MakeSolid(preview.SecBtnBg), BorderBrush = MakeSolid(preview.SecBtn1Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(Math.Max(2, preview.BorderRadius - 2.5)), Margin = new Thickness(0, 0, 5, 0) });
        actionsRow.Children.Add(new Border { Height = 16, Width = 44, Background = MakeSolid(preview.SecBtnBg), BorderBrush = MakeSolid(preview.SecBtn2Border), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(Math.Max(2, preview.BorderRadius - 2.5)) });
        workspace.Children.Add(actionsRow);

        // The panel uses a floor of 3 and subtracts only 1, so it stays slightly rounder than the
        // controls inside it.
        var panel = new Border { Background = MakeSolid(preview.CardBg), BorderBrush = MakeSolid(preview.CardBorder), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(Math.Max(3, preview.BorderRadius - 1)), Padding = new Thickness(9) };
        var panelStack = new StackPanel();
        var surfaceRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        surfaceRow.Children.Add(new Border { Height = 14, Width = 92, Background = MakeSolid(preview.InputBg), BorderBrush = MakeSolid(preview.InputBorder), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(Math.Max(2, preview.BorderRadius - 3)), Margin = new Thickness(0, 0, 8, 0) });
        
        var toggle = new Border { Height = 12, Width = 24, CornerRadius = new CornerRadius(6), Background = MakeSolid(preview.ToggleBg), Padding = new Thickness(2), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        // The white knob is right-aligned, so the mock toggle always reads as switched on.
        toggle.Child = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Right };
        surfaceRow.Children.Add(toggle);
        surfaceRow.Children.Add(new Border { Height = 14, Width = 34, Background = MakePairBrush(preview.PillStart, preview.PillEnd), CornerRadius = new CornerRadius(Math.Max(2, preview.BorderRadius - 3)) });
        panelStack.Children.Add(surfaceRow);

        var subRow = new Border { Height = 18, Background = MakeSolid(preview.SubRowBg), BorderBrush = MakeSolid(preview.SubRowBorder), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(Math.Max(2, preview.BorderRadius - 3)), Padding = new Thickness(6, 0, 6, 0) };
        var subRowStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        subRowStack.Children.Add(new Border { Width = 22, Height = 4, CornerRadius = new CornerRadius(1), Background = MakeSolid(preview.SubAccent), Margin = new Thickness(0, 0, 6, 0) });
        subRowStack.Children.Add(new Border { Width = 76, Height = 4, CornerRadius = new CornerRadius(1), Background = MakeSolid(preview.SubText) });
        subRow.Child = subRowStack;
        panelStack.Children.Add(subRow);

        panel.Child = panelStack;
        workspace.Children.Add(panel);
        Grid.SetColumn(workspace, 1);
        previewGrid.Children.Add(workspace);

        // The tag badge is shown only for a non-blank tag. It spans both columns at the top left,
        // over the sidebar and any preview image.
        if (!string.IsNullOrWhiteSpace(summary.Tag))
        {
            var tagBadge = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(7, 6, 0, 0),
                Background = MakePairBrush(summary.TagStart, summary.TagEnd),
                CornerRadius = new CornerRadius(Math.Max(2, preview.BorderRadius - 3)),
                Padding = new Thickness(6, 2, 6, 2),
                Child = new TextBlock { Text = summary.Tag, FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = Brushes.White }
            };
            Grid.SetColumnSpan(tagBadge, 2);
            previewGrid.Children.Add(tagBadge);
        }

        // Starts collapsed. SyncSelectionState shows it only on the active pack's card.
        var activeBadge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(8),
            Background = MakePairBrush(preview.ActiveBadgeStart, preview.ActiveBadgeEnd),
            CornerRadius = new CornerRadius(Math.Max(2, preview.BorderRadius - 2)),
            Padding = new Thickness(8, 3, 8, 3),
            Visibility = Visibility.Collapsed,
            Child = new TextBlock { Text = "已启用", FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = MakeSolid(preview.ActiveBadgeFg) }
        };
        Grid.SetColumnSpan(activeBadge, 2);
        previewGrid.Children.Add(activeBadge);

        previewCard.Child = previewGrid;
        stack.Children.Add(previewCard);

        var nameRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        // Docked right and added before the name, so the name fills what is left and is trimmed
        // with an ellipsis instead of pushing the badges off the card.
        var badgeHost = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        DockPanel.SetDock(badgeHost, Dock.Right);

        var installedTag = new TextBlock { Text = "已安装", FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
        installedTag.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
        badgeHost.Children.Add(installedTag);

        // Only external packs get a remove button; other packs show just the installed label.
        if (summary.IsExternal)
        {
            var deleteButton = new Button
            {
                Content = "移除",
                Height = 24,
                Padding = new Thickness(8, 0, 8, 0),
                FontSize = 11,
                Margin = new Thickness(8, 0, 0, 0),
                ToolTip = "Trash"
            };
            // Marks the bubbling mouse-up as handled at the button. The card's MouseLeftButtonUp
            // handler then doesn't run, so pressing Remove doesn't also select this theme.
            deleteButton.MouseLeftButtonUp += static (_, args) => args.Handled = true;
            // Marks the click handled so the routed Click stops at the button before confirmation
            // runs.
            deleteButton.Click += (_, args) =>
            {
                args.Handled = true;
                ConfirmAndDeleteExternalTheme(summary);
            };
            badgeHost.Children.Add(deleteButton);
        }

        nameRow.Children.Add(badgeHost);

        var nameText = new TextBlock { Text = summary.Name, FontSize = 14.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        nameText.SetResourceReference(TextBlock.ForegroundProperty, "TextHeadingBrush");
        nameRow.Children.Add(nameText);
        stack.Children.Add(nameRow);

        var descText = new TextBlock { Text = summary.Description, Style = (Style)FindResource("InlineMutedTextStyle"), Margin = new Thickness(0) };
        stack.Children.Add(descText);

        card.Child = stack;
        return (card, activeBadge);
    }

    /// <summary>
    /// Switches the border and background between focus and idle resource keys. The glow is set
    /// when requested and cleared otherwise, so a card that loses selection also loses its glow.
    /// </summary>
    private static void ApplyCardSelectionStyle(Border card, bool isSelected, bool applyGlow)
    {
        card.SetResourceReference(Border.BorderBrushProperty, isSelected ? "BorderFocusBrush" : "BorderSubtleBrush");
        card.SetResourceReference(Border.BackgroundProperty, isSelected ? "BgActiveBrush" : "BgSecondaryBrush");
        if (applyGlow)
        {
            card.SetResourceReference(UIElement.EffectProperty, "ButtonGlowEffect");
        }
        else
        {
            card.Effect = null;
        }
    }

    private static Brush MakeSolid(string hex)
    {
        // An unparsable color becomes transparent, so a bad preview entry hides that element
        // instead of throwing.
        if (!ThemeManager.TryParseColor(hex, out var color)) color = Colors.Transparent;
        // A frozen brush can't be changed later and can be shared across threads, which suits
        // these fixed preview colors.
        var brush = new SolidColorBrush(color); brush.Freeze(); return brush;
    }

    private static Brush MakePairBrush(string startHex, string endHex)
    {
        // Equal hex strings, ignoring case, skip the gradient and produce a plain solid brush.
        if (string.Equals(startHex, endHex, StringComparison.OrdinalIgnoreCase)) return MakeSolid(startHex);
        ThemeManager.TryParseColor(startHex, out var startColor);
        ThemeManager.TryParseColor(endHex, out var endColor);
        // Start point (0,0) to end point (1,0) in relative coordinates gives a left-to-right
        // horizontal gradient.
        var brush = new LinearGradientBrush(startColor, endColor, new System.Windows.Point(0, 0), new System.Windows.Point(1, 0));
        brush.Freeze(); return brush;
    }

    private void SelectDefaultTheme_Click(object sender, MouseButtonEventArgs e)
    {
        // Does nothing if the built-in theme is already active.
        if (!ThemeManager.IsCustomTheme) return;
        VisualThemeSelected?.Invoke("default");
    }

    private void ImportThemePack_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "导入 HermesSub 主题包",
            Filter = "HermesSub Pack (*.hermes4;*.ayaka)|*.hermes4;*.ayaka",
            CheckFileExists = true,
            Multiselect = false
        };
        // ShowDialog returns a nullable bool, so comparing with true treats both cancel (false)
        // and null as "no file".
        if (dialog.ShowDialog(System.Windows.Window.GetWindow(this)) == true) ImportFromPath(dialog.FileName);
    }

    private void ThemesPageView_PreviewDragOver(object sender, System.Windows.DragEventArgs e)
    {
        // Shows the copy cursor only if at least one dropped path ends in ".hermes4", ignoring
        // case; otherwise drops are refused. Both branches mark the event handled.
        if (e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop) &&
            e.Data.GetData(System.Windows.DataFormats.FileDrop) is string[] paths &&
            paths.Any(static path => path.EndsWith(".hermes4", StringComparison.OrdinalIgnoreCase)))
        {
            e.Effects = System.Windows.DragDropEffects.Copy;
            e.Handled = true;
            return;
        }
        e.Effects = System.Windows.DragDropEffects.None;
        e.Handled = true;
    }

    private void ThemesPageView_Drop(object sender, System.Windows.DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop) || e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] paths) return;
        // Only the first ".hermes4" path is imported; any other dropped files are ignored.
        var firstPack = paths.FirstOrDefault(static path => path.EndsWith(".hermes4", StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(firstPack)) ImportFromPath(firstPack);
    }

    /// <summary>
    /// Imports a pack file and reports the result. Any exception from ImportPack, RebuildThemeCards
    /// or a handler is caught and reported with the error flag set.
    /// </summary>
    private void ImportFromPath(string filePath)
    {
        try
        {
            var summary = ThemeManager.Catalog.ImportPack(filePath);
            // The rebuild comes before the selection event so the new pack's card already exists
            // when ThemeChanged triggers the highlight.
            RebuildThemeCards();
            VisualThemeSelected?.Invoke(summary.Id);
            ThemePackStatusReported?.Invoke("主题已导入：" + summary.Name + "。", false);
        }
        catch (Exception ex)
        {
            ThemePackStatusReported?.Invoke("主题导入失败：" + ex.Message, true);
        }
    }

    /// <summary>
    /// Asks for confirmation, then removes an external pack. Nothing changes and nothing is
    /// reported if the user cancels or RemovePack returns false.
    /// </summary>
    private void ConfirmAndDeleteExternalTheme(ThemePackSummary summary)
    {
        var confirmed = ConfirmDialogWindow.ShowConfirm(Window.GetWindow(this), "轻查移除", "即将移除主题“" + summary.Name + "”。\n\n这只会删除主题自身。界面变回 Hermes 不会产生本体文案改动。", "移除主题", "取消", null, true);
        if (!confirmed) return;
        // Captured before removal, so the host can be told to fall back to "default" when the
        // removed pack was the one in use.
        var wasActive = string.Equals(ThemeManager.CurrentVisualThemeId, summary.Id, StringComparison.OrdinalIgnoreCase);
        if (ThemeManager.Catalog.RemovePack(summary.Id))
        {
            if (wasActive) VisualThemeSelected?.Invoke("default");
            RebuildThemeCards();
            ThemePackStatusReported?.Invoke("主题已移除：" + summary.Name + "。", false);
        }
    }
}
