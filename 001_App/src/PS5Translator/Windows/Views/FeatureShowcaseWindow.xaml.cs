using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Composition;
using App.Media;

namespace PS5Translator.Windows.Views
{
    /// <summary>
    /// Modal card for one release-showcase campaign: its badge, title and subtitle, its videos (each
    /// opened in the browser), a call-to-action per video when it has one, and the "don't show
    /// again" choice. Opened by the campaign controller through MainWindowBinder.ShowcaseBridge.
    /// </summary>
    public partial class FeatureShowcaseWindow : Window
    {
        /// <summary>Counts showcase windows shown and not yet closed (UI thread only).</summary>
        private static int _openCount;

        private string? _triggeredVideoId;
        private string? _triggeredCtaAction;

        /// <summary>True while any showcase window is on screen.</summary>
        public static bool IsAnyShowcaseOpen => _openCount > 0;

        /// <summary>An indeterminate (null) checkbox state counts as false.</summary>
        public bool DontShowAgain => DontShowAgainCheck.IsChecked == true;

        public FeatureShowcaseWindow(ShowcaseCampaign campaign, bool initialDontShowAgain)
        {
            InitializeComponent();

            Title = campaign.Title ?? string.Empty;
            TitleText.Text = campaign.Title ?? string.Empty;
            SubtitleText.Text = campaign.Subtitle ?? string.Empty;
            SubtitleText.Visibility = string.IsNullOrWhiteSpace(campaign.Subtitle) ? Visibility.Collapsed : Visibility.Visible;
            if (!string.IsNullOrWhiteSpace(campaign.Badge))
            {
                BadgeText.Text = campaign.Badge.Trim();
                BadgeBorder.Visibility = Visibility.Visible;
            }

            DontShowAgainCheck.IsChecked = initialDontShowAgain;

            if (campaign.Videos != null)
            {
                foreach (var video in campaign.Videos)
                {
                    if (video != null)
                    {
                        VideoListPanel.Children.Add(BuildVideoRow(video));
                    }
                }
            }

            Loaded += (_, _) => CloseButton.Focus();
        }

        /// <summary>
        /// Shows the campaign modally over the owner and returns the user's choice. The second
        /// argument is the campaign's current dismissed state (the checkbox starts from it, and the
        /// controller compares the returned DontShowAgain with it); platform is the one the feed
        /// was read for. onClosed runs once the window has closed.
        /// </summary>
        public static OverlayDecision ShowOverOwner(Window owner, ShowcaseCampaign campaign, bool initialDontShowAgain, string platform, Action onClosed)
        {
            var dlg = new FeatureShowcaseWindow(campaign, initialDontShowAgain);
            TvOutdatedDialogWindow.AttachOwnerBounds(dlg, owner, 640, 480);

            _openCount++;
            try
            {
                dlg.ShowDialog();
            }
            finally
            {
                _openCount--;
                onClosed?.Invoke();
            }

            return new OverlayDecision(dlg.DontShowAgain, dlg._triggeredVideoId, dlg._triggeredCtaAction);
        }

        private FrameworkElement BuildVideoRow(ShowcaseVideo video)
        {
            var text = new StackPanel();
            var title = new TextBlock
            {
                Text = video.Title ?? string.Empty,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "BodyTextBrush");
            text.Children.Add(title);

            string duration = FormatDuration(video.DurationSec);
            string detail = string.IsNullOrWhiteSpace(video.Description)
                ? duration
                : (duration.Length > 0 ? duration + " · " : string.Empty) + video.Description.Trim();
            if (detail.Length > 0)
            {
                var description = new TextBlock
                {
                    Text = detail,
                    FontSize = 12,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0),
                };
                description.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
                text.Children.Add(description);
            }

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (!string.IsNullOrWhiteSpace(video.Url))
            {
                var watch = new Button { Content = "Watch", MinWidth = 80, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0) };
                watch.Click += (_, _) => OpenVideo(video);
                buttons.Children.Add(watch);
            }

            if (video.HasActiveCta)
            {
                var cta = new Button
                {
                    Content = video.CtaLabel.Trim(),
                    MinWidth = 80,
                    Padding = new Thickness(12, 4, 12, 4),
                    Margin = new Thickness(8, 0, 0, 0),
                    Foreground = Brushes.White,
                };
                cta.SetResourceReference(BackgroundProperty, "BrandBrush");
                cta.Click += (_, _) => TriggerCta(video);
                buttons.Children.Add(cta);
            }

            var row = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(buttons, Dock.Right);
            row.Children.Add(buttons);
            row.Children.Add(text);

            var border = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 8),
                Child = row,
            };
            border.SetResourceReference(Border.BorderBrushProperty, "PanelBorderBrush");
            border.SetResourceReference(Border.BackgroundProperty, "PanelBackgroundBrush");
            return border;
        }

        /// <summary>"m:ss" for a positive length, empty otherwise.</summary>
        private static string FormatDuration(int seconds)
        {
            return seconds > 0 ? $"{seconds / 60}:{seconds % 60:00}" : string.Empty;
        }

        /// <summary>
        /// Opens the video's link in the default browser. Only absolute http(s) links are opened;
        /// a failure to start the browser is swallowed.
        /// </summary>
        private static void OpenVideo(ShowcaseVideo video)
        {
            if (!Uri.TryCreate((video.Url ?? string.Empty).Trim(), UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Closes the card with the video's call-to-action; the campaign controller runs it after
        /// applying the "don't show again" choice.
        /// </summary>
        private void TriggerCta(ShowcaseVideo video)
        {
            _triggeredVideoId = video.Id;
            _triggeredCtaAction = video.CtaAction;
            DialogResult = true;
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>A click outside the card closes it like Close.</summary>
        private void Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>Keeps a click on the card from bubbling to the backdrop, which would close it.</summary>
        private void DialogCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) =>
            e.Handled = true;

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                DialogResult = false;
                Close();
            }
        }
    }
}
