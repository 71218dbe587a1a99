/*
 * Runs a modal setup wizard over the main window. The user picks a play mode, verifies and saves
 * Groq and Gemini keys, and in PlayStation mode links a PSN account and pairs a console before a
 * summary page. Lasting settings live in the MainWindow host: this class reads host state to
 * colour its status dots and calls host methods to apply the mode, store keys, set the IP, link
 * PSN and pair. Every navigation path changes _stepIndex and then calls RenderStep, which picks
 * the visible panel from _stepIndex and _ps5Selected and rebuilds the clickable stepper rail.
 * After ShowOverOwner returns, callers read CompletedWizard and StartTourAfterClose.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using App.Composition;
using App.LiveSession;
using DictionaryCatalog;
using PS5Translator.Core.RemotePlay;
using PS5Translator.Core.Translation;
using PS5Translator.Windows.Modules.ApiKeysAndRouting;

namespace PS5Translator.Windows.Views;

/// <summary>
/// Guided setup for new users: play mode, API keys, PlayStation linking and a summary.
/// </summary>
public partial class QuickSetupWindow : Window
{
    /// <summary>
    /// Owner of all stored settings and services; every read for a badge and every save goes
    /// through it.
    /// </summary>
    private readonly MainWindow _host;
    /// <summary>
    /// Used only for the PSN authorization-code exchange in WizardExchangePsn_Click.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Sets TotalSteps (4 when true, 3 when false) and whether step index 2 is the PlayStation
    /// panel or the summary.
    /// </summary>
    private bool _ps5Selected;
    private int _stepIndex;
    /// <summary>
    /// Limits PrimaryAction_Click to opening the host's PSN presence login once per wizard
    /// instance, even if the user goes back and leaves the PlayStation step again.
    /// </summary>
    private bool _loginDetailsRequested;
    /// <summary>
    /// Set to true only when the primary button is pressed on the summary step; every other close
    /// path sets it false.
    /// </summary>
    private bool _startTourAfterClose;
    private bool _completedWizard;
    /// <summary>
    /// Chooses the PlayStation target shown in the note, the summary, the target border and the
    /// same-account check after a PSN exchange.
    /// </summary>
    private bool _nativeAppTarget = true;
    /// <summary>
    /// Base64 account id, taken from the host at start or from a successful exchange; pairing
    /// refuses to run while it is blank.
    /// </summary>
    private string _psnAccountId = string.Empty;
    /// <summary>
    /// Starts true because setting the radios' IsChecked in the constructor raises their Checked
    /// handlers, which would otherwise overwrite the mode fields while they are still being loaded.
    /// </summary>
    private bool _suppressModeEvents = true;

    public bool StartTourAfterClose => _startTourAfterClose;
    public bool CompletedWizard => _completedWizard;

    public QuickSetupWindow(MainWindow host, HttpClient httpClient)
    {
        _host = host;
        _httpClient = httpClient;
        InitializeComponent();

        // Both lists bind to collections the host supplies, so removals done through the host can
        // show up here without rebinding.
        GroqKeyList.ItemsSource = _host.GetWizardKeyItems("Groq");
        GeminiKeyList.ItemsSource = _host.GetWizardKeyItems("Gemini");

        _ps5Selected = _host.IsPs5ModeSelected();
        // Native-app target is assumed in PC mode, or in PS5 mode when the host reports Smart TV
        // mode selected; otherwise the secondary target is checked.
        _nativeAppTarget = !_ps5Selected || _host.IsSmartTvModeSelected();

        // These assignments fire the Checked handlers, which return at once because
        // _suppressModeEvents is still true.
        Ps5ModeRadio.IsChecked = _ps5Selected;
        SmartTvModeRadio.IsChecked = !_ps5Selected;
        PrimaryTargetRadio.IsChecked = _nativeAppTarget;
        SecondaryTargetRadio.IsChecked = !_nativeAppTarget;
        Ps5ModeDetailBorder.Visibility = _ps5Selected ? Visibility.Visible : Visibility.Collapsed;

        var currentIp = _host.GetCurrentPs5Ip();
        // A blank address, or one equal to the literal compared here, leaves the IP box empty so
        // its placeholder shows.
        if (!string.IsNullOrWhiteSpace(currentIp) && currentIp != "10.0.1.99")
            Ps5IpBox.Text = currentIp;

        // An existing base64 account id lets pairing proceed without a new redirect exchange.
        var existingPsn = _host.GetCurrentPsnAccountIdBase64();
        if (!string.IsNullOrWhiteSpace(existingPsn))
        {
            _psnAccountId = existingPsn;
            SetDotStatus(PsnStatusDot, PsnStatusText,
                "SuccessBrush",
                "Already linked — paste a new redirect link to refresh this PSN.");
        }

        // From here on, radio changes update _ps5Selected and _nativeAppTarget.
        _suppressModeEvents = false;
        RefreshApiStatusBadges();
        RefreshPs5StatusBadge();
        UpdateModeNote();
        // Runs last because it reads TotalSteps and the badges filled in above.
        RenderStep();
    }

    /// <summary>
    /// Cover the main window while linking (same top-left and DPI scale) so there is no gap at the edges.
    /// </summary>
    public static QuickSetupWindow ShowOverOwner(MainWindow owner, HttpClient httpClient)
    {
        var wizard = new QuickSetupWindow(owner, httpClient);
        // Covers the owner only when it is loaded and larger than 100 by 100 DIPs; otherwise it
        // centres a fixed 760 by 680 window on the screen.
        if (owner.IsLoaded && owner.ActualWidth > 100 && owner.ActualHeight > 100)
        {
            wizard.Owner = owner;
            wizard.WindowStartupLocation = WindowStartupLocation.Manual;
            try
            {
                // PointToScreen returns device pixels, while Left and Top are in DIPs, so dividing
                // by the DPI scale converts them; at 150% scale, a screen point of 300,150 becomes
                // Left 200, Top 100.
                var topLeft = owner.PointToScreen(new Point(0, 0));
                var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(owner);
                wizard.Left = topLeft.X / dpi.DpiScaleX;
                wizard.Top = topLeft.Y / dpi.DpiScaleY;
                wizard.Width = owner.ActualWidth;
                wizard.Height = owner.ActualHeight;
            }
            catch
            {
                // Reached if PointToScreen or the DPI query throws, for example when the owner has
                // no presentation source; falls back to centring over the owner at the default
                // size.
                wizard.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                wizard.Width = 760;
                wizard.Height = 680;
            }
        }
        else
        {
            wizard.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            wizard.Width = 760;
            wizard.Height = 680;
        }

        // Blocks until the wizard closes; the returned instance is only useful for reading its
        // result properties.
        wizard.ShowDialog();
        return wizard;
    }

    /// <summary>Mode → API keys → summary. PS5 adds a PlayStation step before the summary.</summary>
    private int TotalSteps => _ps5Selected ? 4 : 3;
    /// <summary>
    /// Last index: 3 in PlayStation mode, 2 in PC mode.
    /// </summary>
    private int DoneStepIndex => TotalSteps - 1;
    /// <summary>
    /// In PC mode index 2 is the summary, so this is false there even though the index matches.
    /// </summary>
    private bool IsPs5Step => _ps5Selected && _stepIndex == 2;
    private bool IsDoneStep => _stepIndex == DoneStepIndex;

    /// <summary>
    /// Returns one label per step, so the array length always equals TotalSteps; the rail shows
    /// only the text after the "· " separator.
    /// </summary>
    private string[] GetStepLabels()
    {
        if (!_ps5Selected)
        {
            return new[]
            {
                "1 · AI for translation",
                "2 · Gemini vision key (for speakers / OCR)",
                "3 · Pick your mode"
            };
        }

        return new[]
        {
            "1 · AI for translation",
            "2 · Gemini vision key (for speakers / OCR)",
            "3 · PlayStation",
            "4 · How it plays"
        };
    }

    private void RenderStep()
    {
        // Clamps _stepIndex into 0..TotalSteps-1 before any panel is chosen, so an out-of-range
        // index shows the first or last step.
        if (_stepIndex < 0) _stepIndex = 0;
        if (_stepIndex >= TotalSteps) _stepIndex = TotalSteps - 1;

        ModeStepPanel.Visibility = _stepIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        ApiKeysStepPanel.Visibility = _stepIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        Ps5PanelStack.Visibility = IsPs5Step ? Visibility.Visible : Visibility.Collapsed;
        DonePanel.Visibility = IsDoneStep ? Visibility.Visible : Visibility.Collapsed;

        // For example, PlayStation mode at index 2 shows "Step 3 of 4".
        StepCounterText.Text = $"Step {_stepIndex + 1} of {TotalSteps}";

        // Indexes 2 and above share one branch: the PlayStation title when IsPs5Step, otherwise
        // the summary title.
        StepTitleText.Text = _stepIndex switch
        {
            0 => "Translation key",
            1 => "Vision key",
            _ => IsPs5Step ? "PlayStation on your network" : "How translation appears"
        };

        BackButton.Visibility = _stepIndex > 0 ? Visibility.Visible : Visibility.Collapsed;

        // On the summary step the panel is refreshed from host state each time it is shown, and
        // the two buttons change to finish actions.
        if (IsDoneStep)
        {
            RefreshSummaryPanel();
            SkipOrCloseButton.Content = "Open main window";
            PrimaryHintText.Text = "Start the tour";
            PrimaryArrowPath.Visibility = Visibility.Visible;
        }
        else
        {
            SkipOrCloseButton.Content = "Skip for now";
            // The step just before the summary says "See summary": index 2 in PlayStation mode,
            // index 1 in PC mode.
            PrimaryHintText.Text = _stepIndex == DoneStepIndex - 1 ? "See summary" : "Next";
            PrimaryArrowPath.Visibility = Visibility.Visible;
        }

        // The rail is rebuilt on every render because each pill's colours, glyph and weight depend
        // on the current _stepIndex.
        RebuildStepperRail();
        StepScrollViewer.ScrollToTop();
    }

    private void RebuildStepperRail()
    {
        // Discards every pill and separator and recreates them from GetStepLabels, so the rail
        // also follows mode changes that alter the step count.
        StepperRailPanel.Children.Clear();
        var labels = GetStepLabels();
        for (int i = 0; i < labels.Length; i++)
        {
            // Copies the loop variable so each pill's click handler keeps its own index; capturing
            // i directly would give every handler the final loop value.
            var idx = i;
            var isCurrent = i == _stepIndex;
            var isPast = i < _stepIndex;
            var pill = new Button
            {
                Style = (Style)FindResource("StepperPillStyle"),
                Height = 28,
                Padding = new Thickness(8, 0, 10, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Jumping by pill works like Next when leaving step 0, pushing the chosen mode to the
            // host first; it can jump forward past steps not yet done.
            pill.Click += (_, _) =>
            {
                if (_stepIndex == 0) _host.ApplyPlayModeFromWizard(_ps5Selected, _nativeAppTarget);
                _stepIndex = idx;
                RenderStep();
            };

            var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            var badge = new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(9),
                Margin = new Thickness(0, 0, 6, 0),
                BorderThickness = new Thickness(1)
            };
            // Current step gets brand colours, earlier steps the OK colours, later steps neutral
            // panel colours; all are resource references, so they follow theme changes.
            if (isCurrent)
            {
                badge.SetResourceReference(Border.BackgroundProperty, "BrandBrush");
                badge.SetResourceReference(Border.BorderBrushProperty, "BrandBrush");
            }
            else if (isPast)
            {
                badge.SetResourceReference(Border.BackgroundProperty, "RemotePlayOkBgBrush");
                badge.SetResourceReference(Border.BorderBrushProperty, "RemotePlayOkBrdBrush");
            }
            else
            {
                badge.SetResourceReference(Border.BackgroundProperty, "PanelBackgroundBrush");
                badge.SetResourceReference(Border.BorderBrushProperty, "PanelBorderBrush");
            }

            // Completed steps show a check glyph instead of their number.
            if (isPast)
            {
                var check = new System.Windows.Shapes.Path
                {
                    Width = 9,
                    Height = 9,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    Data = (Geometry)FindResource("CheckGlyph"),
                    StrokeThickness = 2.2,
                    StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                check.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "RemotePlayOkFgBrush");
                badge.Child = check;
            }
            else
            {
                var num = new TextBlock
                {
                    Text = (i + 1).ToString(),
                    FontSize = 10.5,
                    FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                if (isCurrent)
                {
                    num.Foreground = Brushes.White;
                }
                else
                {
                    num.SetResourceReference(TextBlock.ForegroundProperty, "DimTextBrush");
                }
                badge.Child = num;
            }

            string text;
            var summaryRaw = labels[i];
            // Strips the numeric prefix, so "3 · PlayStation" becomes "PlayStation"; a label
            // without "· " is shown whole.
            var dot = summaryRaw.IndexOf("· ", StringComparison.Ordinal);
            text = dot >= 0 ? summaryRaw[(dot + 2)..] : summaryRaw;

            var label = new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontWeight = isCurrent ? FontWeights.SemiBold : FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center
            };
            label.SetResourceReference(TextBlock.ForegroundProperty,
                isCurrent ? "PageTitleBrush" : isPast ? "MutedTextBrush" : "DimTextBrush");

            row.Children.Add(badge);
            row.Children.Add(label);
            pill.Content = row;
            StepperRailPanel.Children.Add(pill);

            // Adds an arrow separator between pills, none after the last one.
            if (i < labels.Length - 1)
            {
                var sep = new System.Windows.Shapes.Path
                {
                    Width = 8,
                    Height = 8,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    Data = (Geometry)FindResource("RightArrowGlyph"),
                    StrokeThickness = 1.6,
                    StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                    StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(4, 0, 4, 0)
                };
                sep.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "HintTextBrush");
                StepperRailPanel.Children.Add(sep);
            }
        }
    }

    /// <summary>
    /// Reads only Ps5ModeRadio, so either radio's Checked event produces the same result; the mode
    /// reaches the host only when the user leaves step 0.
    /// </summary>
    private void WizardMode_Checked(object sender, RoutedEventArgs e)
    {
        if (_suppressModeEvents) return;
        _ps5Selected = Ps5ModeRadio.IsChecked == true;
        Ps5ModeDetailBorder.Visibility = _ps5Selected ? Visibility.Visible : Visibility.Collapsed;
        UpdateModeNote();
        // Updates the counter and rail directly instead of calling RenderStep, because the user is
        // still on step 0 and only the step count changed.
        StepCounterText.Text = $"Step {_stepIndex + 1} of {TotalSteps}";
        RebuildStepperRail();
    }

    private void WizardPs5Target_Checked(object sender, RoutedEventArgs e)
    {
        if (_suppressModeEvents) return;
        // Reads only PrimaryTargetRadio, so the handler gives the same result whichever target
        // radio raised it.
        _nativeAppTarget = PrimaryTargetRadio.IsChecked == true;
        UpdateModeNote();
    }

    /// <summary>
    /// Rebuilds the note's inline runs from scratch on each call, so earlier runs never pile up.
    /// </summary>
    private void UpdateModeNote()
    {
        ModeNoteText.Inlines.Clear();
        if (_ps5Selected)
        {
            AddRun(ModeNoteText, "PlayStation Mode", "PageTitleBrush", bold: true);
            AddRun(ModeNoteText, " — subs render at your screen corners (PC ");
            AddRun(ModeNoteText, "OCR", "RemotePlayOkFgBrush", bold: true);
            AddRun(ModeNoteText, " is still on the same rail). PS5 target: ");
            AddRun(ModeNoteText, _nativeAppTarget ? "PS5 native app" : "Smart-TV installer",
                _nativeAppTarget ? "WarningBrush" : "PageTitleBrush", bold: true);
            AddRun(ModeNoteText, " (OCR from your console's ");
            AddRun(ModeNoteText, "PSN screen share", "RemotePlayOkFgBrush", bold: true);
            AddRun(ModeNoteText, _nativeAppTarget ? " or a face PIN)." : " or a face-match .PNG map).");
            return;
        }

        AddRun(ModeNoteText, "PC Mode", "PageTitleBrush", bold: true);
        AddRun(ModeNoteText, " — subs render at your screen corners (PC ");
        AddRun(ModeNoteText, "OCR", "RemotePlayOkFgBrush", bold: true);
        AddRun(ModeNoteText, " is still on the same rail). PC Mode auto-picks OCR from your Playback tab console, vision provider, and locale; Mosaic stays as a manual fallback.");
    }

    /// <summary>
    /// Builds one Run with optional weight, style and monospace font; the brush is a resource
    /// reference so theme changes restyle it, and a null or empty key leaves the inherited
    /// foreground.
    /// </summary>
    private static void AddRun(TextBlock target, string text, string? brushKey = null, bool bold = false, bool italic = false, bool mono = false)
    {
        var run = new Run(text);
        if (bold) run.FontWeight = FontWeights.SemiBold;
        if (italic) run.FontStyle = FontStyles.Italic;
        if (mono) run.FontFamily = new FontFamily("Consolas, Cascadia Mono, Courier New");
        if (!string.IsNullOrEmpty(brushKey))
            run.SetResourceReference(TextElement.ForegroundProperty, brushKey);
        target.Inlines.Add(run);
    }

    private void RefreshApiStatusBadges()
    {
        // Counts come from the host on every call, so the badges match whatever has been saved or
        // removed so far.
        var groqCount = _host.GetProviderKeyCount("Groq");
        GroqSavedBadge.Visibility = groqCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (groqCount > 0)
        {
            // The pointer to Settings is appended only when more than one key is on file.
            var extra = groqCount > 1 ? " (open Settings → Performance to manage)" : string.Empty;
            SetDotStatus(GroqStatusDot, GroqStatusText, "SuccessBrush",
                $"Keys on file: {groqCount} Groq key(s) saved for translation{extra}.");
        }
        else
            SetDotStatus(GroqStatusDot, GroqStatusText, "NeutralDotBrush",
                "Paste a Groq key below. Open to generate — not billed until you send traffic.");

        var geminiCount = _host.GetProviderKeyCount("Gemini");
        GeminiSavedBadge.Visibility = geminiCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (geminiCount > 0)
        {
            var extra = geminiCount > 1 ? " (open Settings → Performance to manage)" : string.Empty;
            SetDotStatus(GeminiStatusDot, GeminiStatusText, "SuccessBrush",
                $"Keys on file: {geminiCount} Gemini key(s) saved for vision and OCR{extra}.");
        }
        else
            SetDotStatus(GeminiStatusDot, GeminiStatusText, "NeutralDotBrush",
                "Paste a Gemini (Google AI Studio) key below. Scanner OCR needs one — Google has a free trial tier as of Q4 2025.");
    }

    private void RefreshPs5StatusBadge()
    {
        // Shows the host's paired-console summary in success colours, or a warning prompt to run
        // discovery when no console is paired.
        if (_host.TryGetPairedPs5Summary(out var summary))
        {
            SetDotStatus(Ps5StatusDot, Ps5StatusText, "SuccessBrush",
                "Paired with PS5: " + summary);
        }
        else
        {
            SetDotStatus(Ps5StatusDot, Ps5StatusText, "WarningBrush",
                "Use Find PS5 first. The username/P.IN prompt appears after Finish — not before.");
        }
    }

    /// <summary>
    /// Called on every render of the summary step and after the main PSN login button, so it always
    /// reflects current host state.
    /// </summary>
    private void RefreshSummaryPanel()
    {
        SummaryModeText.Text = _ps5Selected
            ? (_nativeAppTarget ? "PlayStation — PS5 native app (OCR via PSN screen share or face PIN)" : "PlayStation — Smart-TV installer (OCR via PSN screen share or face-match PNG)")
            : "PC (subtitles at your screen corners)";

        // Key counts are set even in PC mode, although their panel is collapsed there.
        var groqCount = _host.GetProviderKeyCount("Groq");
        SetDotStatus(SummaryGroqDot, SummaryGroqText,
            groqCount > 0 ? "SuccessBrush" : "WarningBrush",
            groqCount > 0 ? $"Saved ({groqCount})" : "Not set");

        var geminiCount = _host.GetProviderKeyCount("Gemini");
        SetDotStatus(SummaryGeminiDot, SummaryGeminiText,
            geminiCount > 0 ? "SuccessBrush" : "WarningBrush",
            geminiCount > 0 ? $"Saved ({geminiCount})" : "Not set");

        // The key and PSN rows show only in PlayStation mode, and the target border only for the
        // native-app target; in PC mode the method returns right after hiding them.
        SummaryApiKeysPanel.Visibility = _ps5Selected ? Visibility.Visible : Visibility.Collapsed;
        SummaryPsnPanel.Visibility = _ps5Selected ? Visibility.Visible : Visibility.Collapsed;
        Ps5TargetBorder.Visibility = _ps5Selected && _nativeAppTarget ? Visibility.Visible : Visibility.Collapsed;
        if (!_ps5Selected)
            return;

        if (_host.TryGetPairedPs5Summary(out var paired))
            SetDotStatus(SummaryPs5Dot, SummaryPs5Text, "SuccessBrush", "Paired via Chiaki: " + paired);
        else
            SetDotStatus(SummaryPs5Dot, SummaryPs5Text, "WarningBrush", "Not paired yet — finish in step 2.");

        var psnReady = _host.IsPsnPresenceConnected();
        var psnName = _host.GetPsnPresenceOnlineId();
        if (psnReady)
        {
            // Prints the online id when the host has one, otherwise a note that cookies are saved.
            var save = !string.IsNullOrWhiteSpace(psnName) ? " " + psnName : " (cookies saved)";
            SetDotStatus(SummaryPsnDot, SummaryPsnText, "SuccessBrush", "PSN connected:" + save);
            PsnLoginButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            SetDotStatus(SummaryPsnDot, SummaryPsnText, "NeutralDotBrush", "Not connected yet (add now if you skipped)");
            PsnLoginButton.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// The dot uses brushKey directly, and the label gets a matching text brush: SuccessBrush maps
    /// to SuccessTextBrush, BrandDangerBrush and WarningBrush reuse themselves, and any other key,
    /// such as BrandBrush or NeutralDotBrush, maps to DimTextBrush.
    /// </summary>
    private static void SetDotStatus(System.Windows.Shapes.Ellipse dot, TextBlock label, string brushKey, string text)
    {
        dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, brushKey);
        label.Text = text;
        label.SetResourceReference(TextBlock.ForegroundProperty,
            brushKey == "SuccessBrush" ? "SuccessTextBrush" :
            brushKey == "BrandDangerBrush" ? "BrandDangerBrush" :
            brushKey == "WarningBrush" ? "WarningBrush" :
            "DimTextBrush");
    }

    private static void OpenExternalUrl(string url)
    {
        try
        {
            // UseShellExecute must be true for a URL to open in the default browser on .NET Core
            // and later.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // User can type the URL manually.
        }
    }

    private void OpenGroqSite_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl("https://console.groq.com/keys");
        // Only changes the status text to instructions; nothing here checks whether a key was
        // created.
        SetDotStatus(GroqStatusDot, GroqStatusText, "BrandBrush",
            "Create API key → copy → paste below → OK → Yes when asked to save.");
    }

    private void OpenGeminiSite_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl("https://aistudio.google.com/app/apikey");
        SetDotStatus(GeminiStatusDot, GeminiStatusText, "BrandBrush",
            "Pick a project → Create API key → copy → paste below → OK. Gemini is required for Scanner OCR; no billing needed for the free tier.");
    }

    private void PasteGroqKey_Click(object sender, RoutedEventArgs e)
    {
        // An empty clipboard leaves the box unchanged; otherwise the trimmed text replaces the box
        // contents and the caret moves to the end.
        var text = Clipboard2.GetText();
        if (string.IsNullOrEmpty(text))
            return;

        GroqKeyBox.Text = text.Trim();
        GroqKeyBox.CaretIndex = GroqKeyBox.Text.Length;
    }

    private void PasteGeminiKey_Click(object sender, RoutedEventArgs e)
    {
        var text = Clipboard2.GetText();
        if (string.IsNullOrEmpty(text))
            return;

        GeminiKeyBox.Text = text.Trim();
        GeminiKeyBox.CaretIndex = GeminiKeyBox.Text.Length;
    }

    private void WizardGroqKeyBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter starts a save only while the button is enabled, so pressing Enter during a running
        // check does not start a second one.
        if (e.Key == Key.Enter && SaveGroqButton.IsEnabled)
        {
            e.Handled = true;
            SaveVerifyGroq_Click(sender, new RoutedEventArgs());
        }
    }

    private void WizardGeminiKeyBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && SaveGeminiButton.IsEnabled)
        {
            e.Handled = true;
            SaveVerifyGemini_Click(sender, new RoutedEventArgs());
        }
    }

    private async void WizardRemoveApiKey_Click(object sender, RoutedEventArgs e)
    {
        // Only acts when the sender's Tag holds an ApiKeyItemVm; any other sender is ignored.
        if (sender is not FrameworkElement fe || fe.Tag is not ApiKeyItemVm item) return;
        await _host.RemoveApiKeyFromWizardAsync(item);
        // Badges are refreshed afterwards so the count and saved marker drop when the last key
        // goes.
        RefreshApiStatusBadges();
    }

    /// <summary>
    /// Splits on newlines, commas, semicolons, spaces and tabs, trims, drops empties and removes
    /// exact duplicates; "a, b\nb;c" gives ["a","b","c"], while "Key" and "key" both stay because
    /// matching is ordinal.
    /// </summary>
    private static string[] ExtractDistinctKeyTokens(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return Array.Empty<string>();

        return raw
            .Split(new[] { '\r', '\n', ',', ';', ' ', '\t' },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    // Keys are checked by the same validator as the API keys page, reached through the host.
    private async Task<(bool, string)> VerifyGroqKeyLiveAsync(string key)
    {
        var result = await _host.ValidateApiKeyAsync("Groq", key);
        // Flattens the validator result into an (is valid, message) pair used by the save handler.
        return (result.IsValid, result.Message);
    }

    private async Task<(bool, string)> VerifyGeminiKeyLiveAsync(string key)
    {
        var result = await _host.ValidateApiKeyAsync("Gemini", key);
        return (result.IsValid, result.Message);
    }

    private async void SaveVerifyGroq_Click(object sender, RoutedEventArgs e)
    {
        // Tokenizes the box first; nothing is sent to the validator when no token remains.
        var tokens = ExtractDistinctKeyTokens(GroqKeyBox.Text);
        if (tokens.Length == 0)
        {
            SetDotStatus(GroqStatusDot, GroqStatusText, "WarningBrush",
                "Paste one or more Groq keys (one per line or separated by commas), then click Save + open.");
            return;
        }

        // The button is disabled during the check, which also blocks the Enter shortcut; the
        // finally block always restores it, including on the early return.
        SaveGroqButton.IsEnabled = false;
        SaveGroqButtonLabel.Text = "Checking keys…";
        SetDotStatus(GroqStatusDot, GroqStatusText, "BrandBrush",
            $"Testing {tokens.Length} key(s) against Groq...");

        try
        {
            // Checks all keys at the same time; Task.WhenAll keeps results in token order, so each
            // verdict stays paired with its key.
            var checks = await Task.WhenAll(tokens.Select(async k => (Original: k, Result: await VerifyGroqKeyLiveAsync(k))));
            var okKeys = checks.Where(r => r.Result.Item1).Select(r => r.Original).ToArray();
            // Despite its name, this holds every failing key; its length feeds the skipped count
            // below.
            var firstBad = checks.Where(r => !r.Result.Item1).ToArray();
            // When nothing passes, only the first failure's message is shown and the box keeps its
            // text so the user can edit it.
            if (okKeys.Length == 0)
            {
                SetDotStatus(GroqStatusDot, GroqStatusText, "BrandDangerBrush", firstBad[0].Result.Item2);
                return;
            }

            // Passing keys are joined with commas into one string for the host, which returns how
            // many were newly stored and how many are now on file.
            var (saved, total) = await _host.AddAndSaveApiKeysFromWizardAsync(
                "Groq", string.Join(",", okKeys));
            GroqSavedBadge.Visibility = total > 0 ? Visibility.Visible : Visibility.Collapsed;
            GroqKeyBox.Clear();

            var extra = total > 1 ? " (open Settings → Performance to manage)" : string.Empty;
            var skippedBad = firstBad.Length > 0
                ? $" ({firstBad.Length} key(s) skipped — failed live check; open Settings → Performance to retry.)"
                : string.Empty;
            // Any failed key turns the status to warning even when others saved; for example, 3
            // pasted, 2 passing and 1 already stored gives saved 1, a warning colour and "1 key(s)
            // skipped".
            SetDotStatus(GroqStatusDot, GroqStatusText,
                firstBad.Length > 0 ? "WarningBrush" : "SuccessBrush",
                saved > 0
                    ? $"Verified and saved {saved} new key(s). Groq keys on file: {total} total{extra}.{skippedBad}"
                    : $"All pasted keys were already saved — nothing new to store. Groq keys: {total}{extra}.{skippedBad}");
        }
        finally
        {
            SaveGroqButtonLabel.Text = "Save + verify";
            SaveGroqButton.IsEnabled = true;
        }
    }

    private async void SaveVerifyGemini_Click(object sender, RoutedEventArgs e)
    {
        // Same flow as the Groq handler, using the Gemini provider, its own box, button and status
        // dot.
        var tokens = ExtractDistinctKeyTokens(GeminiKeyBox.Text);
        if (tokens.Length == 0)
        {
            SetDotStatus(GeminiStatusDot, GeminiStatusText, "WarningBrush",
                "Paste one or more Gemini keys (one per line or separated by commas), then click Save + open.");
            return;
        }

        SaveGeminiButton.IsEnabled = false;
        SaveGeminiButtonLabel.Text = "Checking keys…";
        SetDotStatus(GeminiStatusDot, GeminiStatusText, "BrandBrush",
            $"Testing {tokens.Length} key(s) against Google...");

        try
        {
            // Verifies all Gemini tokens at the same time; results keep token order.
            var checks = await Task.WhenAll(tokens.Select(async k => (Original: k, Result: await VerifyGeminiKeyLiveAsync(k))));
            var okKeys = checks.Where(r => r.Result.Item1).Select(r => r.Original).ToArray();
            var firstBad = checks.Where(r => !r.Result.Item1).ToArray();
            if (okKeys.Length == 0)
            {
                // No key passed, so the first failure's message is shown and the typed text is
                // kept.
                SetDotStatus(GeminiStatusDot, GeminiStatusText, "BrandDangerBrush", firstBad[0].Result.Item2);
                return;
            }

            // Passing keys go to the host as one comma-joined string; the returned counts drive
            // the message and badge.
            var (saved, total) = await _host.AddAndSaveApiKeysFromWizardAsync(
                "Gemini", string.Join(",", okKeys));
            GeminiSavedBadge.Visibility = total > 0 ? Visibility.Visible : Visibility.Collapsed;
            GeminiKeyBox.Clear();

            var extra = total > 1 ? " (open Settings → Performance to manage)" : string.Empty;
            var skippedBad = firstBad.Length > 0
                ? $" ({firstBad.Length} key(s) skipped — failed live check; open Settings → Performance to retry.)"
                : string.Empty;
            SetDotStatus(GeminiStatusDot, GeminiStatusText,
                firstBad.Length > 0 ? "WarningBrush" : "SuccessBrush",
                saved > 0
                    ? $"Verified and saved {saved} new key(s). Gemini keys on file: {total} total{extra}.{skippedBad}"
                    : $"All pasted keys were already saved — nothing new to store. Gemini keys: {total}{extra}.{skippedBad}");
        }
        finally
        {
            SaveGeminiButtonLabel.Text = "Save + verify";
            SaveGeminiButton.IsEnabled = true;
        }
    }

    private async void WizardDiscoverPs5_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the finally block, which runs on success, empty result
        // or exception.
        DiscoverPs5Button.IsEnabled = false;
        DiscoverResultText.Inlines.Clear();
        AddRun(DiscoverResultText, "Scanning your network for PS5/PS4 consoles…", "RemotePlayOkFgBrush", italic: true);

        try
        {
            var hostFilter = Ps5IpBox.Text.Trim();
            // A typed IP limits discovery to that one host; a blank box passes null so the whole
            // network is scanned.
            var items = await RemotePlayDiscovery.DiscoverAsync(
                2000,
                string.IsNullOrWhiteSpace(hostFilter) ? null : new SingleItemList<string>(hostFilter));

            if (items.Count == 0)
            {
                DiscoverResultText.Inlines.Clear();
                AddRun(DiscoverResultText, "No console answered yet.", "WarningBrush", bold: true);
                AddRun(DiscoverResultText, " Allow the app in Windows Firewall, open ", null);
                AddRun(DiscoverResultText, "Settings", "PageTitleBrush", bold: true);
                AddRun(DiscoverResultText, " and enable ", null);
                AddRun(DiscoverResultText, "Remote Play", "RemotePlayOkFgBrush", bold: true);
                AddRun(DiscoverResultText, ", or type the IP in ", null);
                AddRun(DiscoverResultText, "the IP box", "PageTitleBrush", bold: true);
                AddRun(DiscoverResultText, " and retry.", null);
                return;
            }

            // Without a filter the first console found is used; with one, the console whose
            // address matches case-insensitively, falling back to the first result.
            var best = string.IsNullOrWhiteSpace(hostFilter)
                ? items[0]
                : items.FirstOrDefault(x => string.Equals(x.HostAddr, hostFilter, StringComparison.OrdinalIgnoreCase)) ?? items[0];
            // The IP box and the host setting change only when the user left the box blank, so a
            // typed address is never replaced.
            if (string.IsNullOrWhiteSpace(hostFilter))
            {
                Ps5IpBox.Text = best.HostAddr;
                _host.SetPs5IpFromWizard(best.HostAddr);
            }

            DiscoverResultText.Inlines.Clear();
            // With several consoles, each is listed by host name, or by "PS5"/"PS4" from IsPs5
            // when the name is blank.
            if (items.Count > 1)
            {
                AddRun(DiscoverResultText, $"Found {items.Count} consoles: ", "SuccessTextBrush", bold: true);
                for (int i = 0; i < items.Count; i++)
                {
                    if (i > 0) AddRun(DiscoverResultText, ", ", null);
                    var chipName = string.IsNullOrWhiteSpace(items[i].HostName)
                        ? (items[i].IsPs5 ? "PS5" : "PS4")
                        : items[i].HostName.Trim();
                    AddRun(DiscoverResultText, chipName, "PageTitleBrush", bold: true);
                    AddRun(DiscoverResultText, " at ", null);
                    AddRun(DiscoverResultText, items[i].HostAddr, "RemotePlayOkFgBrush", bold: true, mono: true);
                    AddRun(DiscoverResultText, "", null);
                }
                AddRun(DiscoverResultText, ".", null);
            }
            else
            {
                // Colours the state label by the numeric State value: 1 success, 2 warning, any
                // other value dim.
                var stateBrush = best.State switch
                {
                    1 => "SuccessTextBrush",
                    2 => "WarningBrush",
                    _ => "DimTextBrush"
                };
                var chip = string.IsNullOrWhiteSpace(best.HostName) ? (best.IsPs5 ? "PS5" : "PS4") : best.HostName.Trim();

                AddRun(DiscoverResultText, "Found ", null);
                AddRun(DiscoverResultText, chip, "PageTitleBrush", bold: true);
                AddRun(DiscoverResultText, " at ", null);
                AddRun(DiscoverResultText, best.HostAddr, "RemotePlayOkFgBrush", bold: true, mono: true);
                AddRun(DiscoverResultText, " — ", null);
                AddRun(DiscoverResultText, best.StateLabel, stateBrush, bold: true);

                // The running app name is added only when the console reports one.
                if (!string.IsNullOrWhiteSpace(best.RunningAppName))
                {
                    AddRun(DiscoverResultText, " · ", null);
                    AddRun(DiscoverResultText, best.RunningAppName.Trim(), "PageTitleBrush", italic: true);
                }

                AddRun(DiscoverResultText, ". ", null);
                AddRun(DiscoverResultText, "Paste redirect, then click Exchange link.", "SuccessTextBrush", bold: true);
            }
        }
        catch (Exception ex)
        {
            // Any exception replaces the progress text with the exception message.
            DiscoverResultText.Inlines.Clear();
            AddRun(DiscoverResultText, "Discovery failed: ", "BrandDangerBrush", bold: true);
            AddRun(DiscoverResultText, ex.Message, "MutedTextBrush");
        }
        finally
        {
            DiscoverPs5Button.IsEnabled = true;
        }
    }

    private void WizardOpenSony_Click(object sender, RoutedEventArgs e)
    {
        // Opens the Sony sign-in page in the browser; the user then pastes the address-bar
        // redirect link back into this step.
        OpenExternalUrl("https://ca.account.sony.com/api/authz/v3/oauth/authorize?response_type=code&scope=YOUR_PSN_SCOPE&client_id=YOUR_PSN_CLIENT_ID&redirect_uri=YOUR_PSN_REDIRECT_URI&service_entity=YOUR_PSN_SERVICE_ENTITY&prompt=login&ui=pr&default_lang=en-US&no_captcha=true&device_id=YOUR_PSN_DEVICE_ID");
        SetDotStatus(PsnStatusDot, PsnStatusText, "BrandBrush", "Browser opened — complete login, then copy address-bar link. Do not open Chiaki until paired.");
    }

    private void PastePsnRedirect_Click(object sender, RoutedEventArgs e)
    {
        // A non-empty clipboard replaces the redirect box contents with its trimmed text.
        var text = Clipboard2.GetText();
        if (!string.IsNullOrEmpty(text))
        {
            PsnRedirectBox.Text = text.Trim();
            PsnRedirectBox.CaretIndex = PsnRedirectBox.Text.Length;
        }
    }

    private async void WizardExchangePsn_Click(object sender, RoutedEventArgs e)
    {
        var redirect = PsnRedirectBox.Text.Trim();
        // An empty box stops before any network call.
        if (string.IsNullOrWhiteSpace(redirect))
        {
            SetDotStatus(PsnStatusDot, PsnStatusText, "WarningBrush", "Paste the redirect link first (blank address-bar page after login).");
            return;
        }

        PsnExchangeButton.IsEnabled = false;
        SetDotStatus(PsnStatusDot, PsnStatusText, "BrandBrush", "Exchanging authorization code with Sony…");

        try
        {
            // On success the base64 id is kept locally for pairing, and both the numeric and
            // base64 ids go to the host.
            var result = await PsnOAuthService.ExchangeRedirectForAccountAsync(redirect, _httpClient);
            _psnAccountId = result.AccountIdBase64;
            _host.ApplyPsnAccountFromWizard(result.NumericAccountId.ToString(), result.AccountIdBase64);
            PsnRedirectBox.Clear();

            // Shows the online id when present, otherwise the numeric account id.
            var name = !string.IsNullOrWhiteSpace(result.OnlineId)
                ? result.OnlineId ?? ""
                : result.NumericAccountId.ToString();
            // The same-account check runs only for the native-app target; a match still leaves the
            // link stored but shows a warning instead of success.
            if (_nativeAppTarget && _host.IsRemotePlayAccountSameAsMainPsn(result.AccountIdBase64, out var mainOnlineId))
            {
                var mainName = !string.IsNullOrWhiteSpace(mainOnlineId) ? " " + mainOnlineId : name;
                SetDotStatus(PsnStatusDot, PsnStatusText, "WarningBrush",
                    "That link is ready, but it is the same account as the main PSN login:" + mainName + ". A separate remote-play-only account is recommended; using it here can stop OCR keepalive.");
            }
            else
            {
                SetDotStatus(PsnStatusDot, PsnStatusText, "SuccessBrush", "Linked " + name + ". Cookies saved — pair with your console below.");
            }
        }
        catch (Exception ex)
        {
            // On failure the redirect box keeps its text so the user can retry or paste a new
            // link.
            SetDotStatus(PsnStatusDot, PsnStatusText, "BrandDangerBrush", "Exchange failed: " + ex.Message);
        }
        finally
        {
            PsnExchangeButton.IsEnabled = true;
        }
    }

    private async void WizardPairPs5_Click(object sender, RoutedEventArgs e)
    {
        var ip = Ps5IpBox.Text.Trim();
        // Hyphens are removed, so "1234-5678" becomes "12345678".
        var pin = Ps5PinBox.Text.Trim().Replace("-", "");

        // Checks run in order IP, linked account, PIN; the first failure sets a warning and
        // returns before the button is disabled.
        if (string.IsNullOrWhiteSpace(ip))
        {
            SetDotStatus(Ps5StatusDot, Ps5StatusText, "WarningBrush", "Enter your PS5 IP (try Find PS5, or check router) — but your Mac IP also works.");
            return;
        }

        if (string.IsNullOrWhiteSpace(_psnAccountId))
        {
            SetDotStatus(Ps5StatusDot, Ps5StatusText, "WarningBrush", "Go to the previous step and complete PlayStation login first.");
            return;
        }

        // Needs exactly eight characters that parse as uint; eight digits stay below 100,000,000,
        // so the value always fits.
        if (pin.Length != 8 || !uint.TryParse(pin, out var pinValue))
        {
            SetDotStatus(Ps5StatusDot, Ps5StatusText, "WarningBrush", "Enter the 8-digit pairing PIN (e.g. 12345678 or 1234-5678).");
            return;
        }

        PairPs5Button.IsEnabled = false;
        PairStatusText.Text = "Pairing…";
        SetDotStatus(Ps5StatusDot, Ps5StatusText, "BrandBrush", "Confirm on your TV/PS5. Pairing with " + ip + "…");

        try
        {
            // The host does the pairing and returns a success flag and message; the PIN box is
            // cleared only on success, so a failed attempt can be retried.
            var (ok, msg) = await _host.PairPs5FromWizardAsync(ip, _psnAccountId, pinValue);
            if (ok)
            {
                Ps5PinBox.Clear();
                SetDotStatus(Ps5StatusDot, Ps5StatusText, "SuccessBrush", msg);
            }
            else
            {
                SetDotStatus(Ps5StatusDot, Ps5StatusText, "BrandDangerBrush", msg);
            }
        }
        finally
        {
            PairStatusText.Text = "Pair with PS5";
            PairPs5Button.IsEnabled = true;
        }
    }

    private void WizardOpenTvInstaller_Click(object sender, RoutedEventArgs e)
    {
        // Passes this window to the host, which handles the installer.
        _host.OpenTvInstallerFromWizard(this);
    }

    private void WizardLoginMainPsn_Click(object sender, RoutedEventArgs e)
    {
        _host.ShowPsnPresenceFromWizard(this, false);
        // Refreshed after the host call returns, so the summary's PSN row and login button show
        // the new connection state.
        RefreshSummaryPanel();
    }

    private void WizardGroqKeyBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The placeholder shows only when the box is completely empty; whitespace counts as text
        // and hides it.
        GroqKeyPlaceholder.Visibility =
            string.IsNullOrEmpty(GroqKeyBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void WizardGeminiKeyBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        GeminiKeyPlaceholder.Visibility =
            string.IsNullOrEmpty(GeminiKeyBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void WizardPs5IpBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        Ps5IpPlaceholder.Visibility =
            string.IsNullOrEmpty(Ps5IpBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void WizardPsnRedirectBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        PsnRedirectPlaceholder.Visibility =
            string.IsNullOrEmpty(PsnRedirectBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void WizardPs5PinBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        Ps5PinPlaceholder.Visibility =
            string.IsNullOrEmpty(Ps5PinBox.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void BackBtn_Click(object sender, RoutedEventArgs e)
    {
        // Back does nothing on step 0 and never pushes the mode to the host.
        if (_stepIndex > 0)
        {
            _stepIndex--;
            RenderStep();
        }
    }

    private void PrimaryAction_Click(object sender, RoutedEventArgs e)
    {
        // Leaving step 0 pushes the chosen mode to the host, the same as jumping by pill.
        if (_stepIndex == 0)
            _host.ApplyPlayModeFromWizard(_ps5Selected, _nativeAppTarget);

        // Leaving the PlayStation step with no PSN presence connection opens the host's login
        // once; the wizard still moves on to the summary.
        if (IsPs5Step && !_host.IsPsnPresenceConnected() && !_loginDetailsRequested)
        {
            _loginDetailsRequested = true;
            _host.ShowPsnPresenceFromWizard(this, true);
        }

        // On the summary step the primary button completes the wizard and asks for the tour;
        // setting DialogResult ends ShowDialog.
        if (IsDoneStep)
        {
            _completedWizard = true;
            _startTourAfterClose = true;
            DialogResult = true;
            Close();
            return;
        }

        _stepIndex++;
        RenderStep();
    }

    private void SkipOrClose_Click(object sender, RoutedEventArgs e)
    {
        if (_stepIndex == 0)
            _host.ApplyPlayModeFromWizard(_ps5Selected, _nativeAppTarget);
        // On the summary this button reads "Open main window" and counts as completion but never
        // starts the tour; on earlier steps it closes with a false result.
        _completedWizard = IsDoneStep;
        _startTourAfterClose = false;
        DialogResult = IsDoneStep;
        Close();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e)
    {
        // Closing leaves CompletedWizard unchanged and turns off the tour.
        _startTourAfterClose = false;
        DialogResult = false;
        Close();
    }

    private void Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A backdrop click closes the wizard like the close button.
        _startTourAfterClose = false;
        DialogResult = false;
        Close();
    }

    private void WizardCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Marks the click handled so it stops bubbling to ancestors and does not reach the
        // backdrop handler, which would close the wizard.
        e.Handled = true;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape behaves exactly like the close button.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CloseBtn_Click(this, new RoutedEventArgs());
        }
    }
}
