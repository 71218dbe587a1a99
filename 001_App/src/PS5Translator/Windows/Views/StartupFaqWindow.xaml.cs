/*
 * Shows a modal, full-window walkthrough of eleven fixed slides on setting up live on-screen
 * translation, with Back/Next buttons, clickable position dots, keyboard shortcuts and a checkbox
 * whose state the caller reads afterwards. ShowOverOwner builds the window, sizes it over its
 * owner and blocks in ShowDialog, and the constructor renders the first slide without animation.
 * Every path that changes slides sets the shared _index and then calls RenderSlide. RenderSlide
 * clamps the index, rewrites the named elements from the matching FaqSlideSpec, inserts the
 * preview chosen by PreviewKind, rebuilds the dots and, when given a direction, plays the entrance
 * animation. Finishing on the last slide yields DialogResult true; the close button, Escape or a
 * backdrop click yield false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace PS5Translator.Windows.Views
{
    /// <summary>
    /// First-start FAQ wizard with 11 informational slides, back/next navigation and a persistent
    /// dismiss checkbox.
    /// </summary>
    public partial class StartupFaqWindow : Window
    {
        // Visual contract of a generated preview card mapped in RenderSlide.
        private enum SlidePreviewKind
        {
            /// <summary>
            /// No preview card: RenderSlide clears and collapses the preview host and uses the
            /// largest headline (38) and body (17) sizes.
            /// </summary>
            None,
            /// <summary>
            /// Used by the sixth slide; it renders BuildGamePromptPreviewCard tinted with the
            /// slide's accent and counts as a compact slide, with a 30-point headline and a
            /// 14.5-point body.
            /// </summary>
            GamePrompt,
            /// <summary>
            /// Used by the eighth slide; it renders the annotated screenshot plus legend from
            /// BuildRoiGuidePreview and is also compact, with a 30-point headline.
            /// </summary>
            RoiGuide,
            /// <summary>
            /// Used by the ninth slide. It is the only preview kind not treated as compact, so the
            /// headline stays at 38 while the body drops to 16 with a 23.5 line height.
            /// </summary>
            DailyFlow,
            /// <summary>
            /// Used by the tenth slide; it gets the smallest headline size of all, 24.5, plus the
            /// compact body sizing.
            /// </summary>
            GameWindow,
            /// <summary>
            /// Used by the last slide; it gets a 28-point headline and the stacked screenshot plus
            /// two explanation cards from BuildSubtitleBgGuidePreview.
            /// </summary>
            SubtitleBackground
        }

        /// <summary>
        /// One run of body text. RenderSlide turns each part into a Run in array order, with bold
        /// parts in solid white and the rest in slightly translucent white. Spaces between parts
        /// must therefore be written into the Text values themselves.
        /// </summary>
        private sealed record TextPart(string Text, bool IsBold = false);
        /// <summary>
        /// One action chip below the body. IsSolid switches to a white chip with bold
        /// accent-coloured text and a shadow. A non-empty StepNum adds a round numbered badge
        /// before the label, and PrecededByArrow inserts a separate arrow glyph before the chip.
        /// </summary>
        private sealed record PillItem(string Text, bool IsSolid = false, string? StepNum = null, bool PrecededByArrow = false);
        /// <summary>
        /// Complete description of one slide, read only by RenderSlide. The headline is split in
        /// three so the middle part can sit inside a white pill drawn in AccentColor, and empty
        /// parts are skipped. A null or empty Question hides the question chip, and an empty Pills
        /// array hides the pill row. The three angles are degrees written directly into the rotate
        /// transforms of the decorative shapes.
        /// </summary>
        private sealed record FaqSlideSpec(
            string Badge,
            string Topic,
            string? Question,
            string HeadlineBefore,
            string HeadlineHighlight,
            string HeadlineAfter,
            TextPart[] SubParts,
            PillItem[] Pills,
            Color GradientStart,
            Color GradientEnd,
            Color AccentColor,
            double TriangleAngle,
            double CrossAngle,
            double SquareAngle,
            SlidePreviewKind PreviewKind = SlidePreviewKind.None);

        /// <summary>
        /// Array order is the display order, and it is what _index and the dots address. The number
        /// inside each Badge is only text and is never read by the code. The dot count, the tooltip
        /// total and the last-slide test all come from this array's length.
        /// </summary>
        private static readonly FaqSlideSpec[] Slides = new[]
        {
            new FaqSlideSpec(
                Badge: "01 — WHAT IT IS",
                Topic: "Live translation overlay for games",
                Question: "What does the app actually do?",
                HeadlineBefore: "Reads on-screen dialogue and ",
                HeadlineHighlight: "translates",
                HeadlineAfter: "",
                SubParts: new[]
                {
                    new TextPart("Choose a game screen region where subtitles appear, then the app ", false),
                    new TextPart("captures", true),
                    new TextPart(" it, translates the text, and shows the result ", false),
                    new TextPart("above the game", true),
                    new TextPart(" in a transparent overlay window — the game keeps running untouched.", false)
                },
                Pills: new[]
                {
                    new PillItem("Monitor ROI", IsSolid: true, StepNum: "1"),
                    new PillItem("Source language", PrecededByArrow: true, StepNum: "2"),
                    new PillItem("Overlay result", PrecededByArrow: true, StepNum: "3")
                },
                GradientStart: Color.FromRgb(0, 122, 230),
                GradientEnd: Color.FromRgb(0, 67, 156),
                AccentColor: Color.FromRgb(0, 82, 180),
                TriangleAngle: 14, CrossAngle: -12, SquareAngle: 10),
            new FaqSlideSpec(
                Badge: "02 — EXAMPLE",
                Topic: "The live-translation flow",
                Question: "What does a typical session look like?",
                HeadlineBefore: "Monitor ROI → Source language → ",
                HeadlineHighlight: "Overlay result",
                HeadlineAfter: "",
                SubParts: new[]
                {
                    new TextPart("Set ", false),
                    new TextPart("Monitor ROI", true),
                    new TextPart(", choose the ", false),
                    new TextPart("Source language", true),
                    new TextPart(", then the app captures subtitles, translates them, and shows the result in ", false),
                    new TextPart("Overlay result", true),
                    new TextPart(".", false)
                },
                Pills: new[]
                {
                    new PillItem("Monitor ROI", IsSolid: true),
                    new PillItem("Source language", IsSolid: true),
                    new PillItem("Overlay result", IsSolid: true),
                    new PillItem("OCR captures subtitles from the monitored region")
                },
                GradientStart: Color.FromRgb(255, 109, 44),
                GradientEnd: Color.FromRgb(223, 58, 0),
                AccentColor: Color.FromRgb(226, 61, 0),
                TriangleAngle: -16, CrossAngle: 14, SquareAngle: -12),
            new FaqSlideSpec(
                Badge: "03 — HOW TO START",
                Topic: "The usual session flow",
                Question: "How to begin a session?",
                HeadlineBefore: "",
                HeadlineHighlight: "Monitor ROI",
                HeadlineAfter: " → Source language → Overlay result",
                SubParts: new[]
                {
                    new TextPart("Select or adjust ", false),
                    new TextPart("Monitor ROI", true),
                    new TextPart(", verify ", false),
                    new TextPart("Source language", true),
                    new TextPart(", then check results in ", false),
                    new TextPart("Overlay result", true),
                    new TextPart(" and check memory usage if OCR feels sluggish.", false)
                },
                Pills: new[]
                {
                    new PillItem("Monitor ROI"),
                    new PillItem("Source language", IsSolid: true),
                    new PillItem("Overlay result")
                },
                GradientStart: Color.FromRgb(16, 196, 134),
                GradientEnd: Color.FromRgb(4, 120, 87),
                AccentColor: Color.FromRgb(5, 122, 85),
                TriangleAngle: 22, CrossAngle: -8, SquareAngle: 16),
            new FaqSlideSpec(
                Badge: "04 — GAME PROMPT",
                Topic: "Wait for the game prompt",
                Question: "If nothing appears, what should I do?",
                HeadlineBefore: "",
                HeadlineHighlight: "game screen",
                HeadlineAfter: " prompt first.",
                SubParts: new[]
                {
                    new TextPart("Start the translation session, then press ", false),
                    new TextPart("R3 or Start", true),
                    new TextPart(" if the game is waiting for input.", false)
                },
                Pills: new[]
                {
                    new PillItem("Wait for game prompt", IsSolid: false),
                    new PillItem("Press R3", IsSolid: true, PrecededByArrow: true),
                    new PillItem("or Start", PrecededByArrow: true)
                },
                GradientStart: Color.FromRgb(20, 178, 255),
                GradientEnd: Color.FromRgb(2, 101, 184),
                AccentColor: Color.FromRgb(3, 105, 161),
                TriangleAngle: -10, CrossAngle: 20, SquareAngle: -14),
            new FaqSlideSpec(
                Badge: "05 — MONITOR ROI",
                Topic: "Pick the subtitle area",
                Question: "Where should the monitor area go?",
                HeadlineBefore: "",
                HeadlineHighlight: "Drag Monitor ROI",
                HeadlineAfter: " around the region where subtitles appear.",
                SubParts: new[]
                {
                    new TextPart("Cover ", false),
                    new TextPart("the dialogue area", true),
                    new TextPart(", then use ", false),
                    new TextPart("Adjust", true),
                    new TextPart(" if the game updates after its own loading screen. ", false),
                    new TextPart("Fullscreen", true),
                    new TextPart(" usually works best.", false)
                },
                Pills: new[]
                {
                    new PillItem("Select Monitor ROI", IsSolid: true),
                    new PillItem("Adjust after game loading"),
                    new PillItem("Fullscreen usually works best")
                },
                GradientStart: Color.FromRgb(255, 162, 26),
                GradientEnd: Color.FromRgb(224, 75, 9),
                AccentColor: Color.FromRgb(217, 72, 15),
                TriangleAngle: 12, CrossAngle: 22, SquareAngle: -14),
            new FaqSlideSpec(
                Badge: "06 — IMPORT",
                Topic: "Already have an XUnity setup?",
                Question: null,
                HeadlineBefore: "Reuse an existing setup: ",
                HeadlineHighlight: "Import XUnity.AutoTranslator",
                HeadlineAfter: "",
                SubParts: new[]
                {
                    new TextPart("Tip: ", true),
                    new TextPart("use it to reuse an existing ", false),
                    new TextPart("XUnity.AutoTranslator setup", true),
                    new TextPart(". It is shown as a manual option when automatic detection is unavailable.", false)
                },
                Pills: Array.Empty<PillItem>(),
                GradientStart: Color.FromRgb(13, 148, 136),
                GradientEnd: Color.FromRgb(15, 94, 107),
                AccentColor: Color.FromRgb(15, 118, 110),
                TriangleAngle: -18, CrossAngle: 16, SquareAngle: 12,
                PreviewKind: SlidePreviewKind.GamePrompt),
            new FaqSlideSpec(
                Badge: "07 — MEMORY",
                Topic: "If OCR feels sluggish",
                Question: "Check memory usage",
                HeadlineBefore: "Check ",
                HeadlineHighlight: "memory usage",
                HeadlineAfter: " in ",
                SubParts: new[]
                {
                    new TextPart("Use the ", false),
                    new TextPart("memory usage", true),
                    new TextPart(" indicator above ", false),
                    new TextPart("Open Chat", true),
                    new TextPart(". ", false),
                    new TextPart("Think / Classic OCR", true),
                    new TextPart(" can use more memory and become slow.", false)
                },
                Pills: new[]
                {
                    new PillItem("Done", IsSolid: false),
                    new PillItem("Reduce ROI size", IsSolid: true),
                    new PillItem("Disable monitor OCR", IsSolid: false)
                },
                GradientStart: Color.FromRgb(239, 68, 68),
                GradientEnd: Color.FromRgb(185, 28, 28),
                AccentColor: Color.FromRgb(220, 38, 38),
                TriangleAngle: 16, CrossAngle: -16, SquareAngle: 20),
            new FaqSlideSpec(
                Badge: "08 — HOW ROI WORKS",
                Topic: "Monitor area vs. live captures",
                Question: null,
                HeadlineBefore: "Draw the ",
                HeadlineHighlight: "Monitor ROI",
                HeadlineAfter: "",
                SubParts: new[]
                {
                    new TextPart("Tip: ", true),
                    new TextPart("Draw the subtitle area with ", false),
                    new TextPart("Select Monitor ROI", true),
                    new TextPart(". Inside it, Capture regions lets you choose smaller scan areas. OCR reads those live areas.", false)
                },
                Pills: Array.Empty<PillItem>(),
                GradientStart: Color.FromRgb(29, 78, 216),
                GradientEnd: Color.FromRgb(23, 37, 84),
                AccentColor: Color.FromRgb(29, 78, 216),
                TriangleAngle: -12, CrossAngle: 14, SquareAngle: -18,
                PreviewKind: SlidePreviewKind.RoiGuide),
            new FaqSlideSpec(
                Badge: "09 — AFTER CLICKING START",
                Topic: "Normal Start flow",
                Question: "Nothing happens after clicking Start?",
                HeadlineBefore: "Press the game’s start/continue button ",
                HeadlineHighlight: "after Start",
                HeadlineAfter: "",
                SubParts: new[]
                {
                    new TextPart("Click ", false),
                    new TextPart("Translation Settings", true),
                    new TextPart(", select the source language, then click ", false),
                    new TextPart("Start", true),
                    new TextPart(". Wait until translation starts.", false)
                },
                Pills: Array.Empty<PillItem>(),
                GradientStart: Color.FromRgb(22, 163, 74),
                GradientEnd: Color.FromRgb(20, 83, 45),
                AccentColor: Color.FromRgb(21, 128, 61),
                TriangleAngle: 14, CrossAngle: -16, SquareAngle: 12,
                PreviewKind: SlidePreviewKind.DailyFlow),
            new FaqSlideSpec(
                Badge: "10 — WINDOW TIPS",
                Topic: "Limitations and visibility",
                Question: null,
                HeadlineBefore: "Use ",
                HeadlineHighlight: "Borderless / Fullscreen",
                HeadlineAfter: " for best results.",
                SubParts: new[]
                {
                    new TextPart("Tip: ", true),
                    new TextPart("Windowed mode works only if the game is not covered by other windows. Overlay result must be clearly visible in ", false),
                    new TextPart("Borderless / Fullscreen", true),
                    new TextPart(" too. ", false),
                    new TextPart("Toggle Visible / Click-through if it feels in the way.", true)
                },
                Pills: Array.Empty<PillItem>(),
                GradientStart: Color.FromRgb(2, 132, 199),
                GradientEnd: Color.FromRgb(7, 89, 133),
                AccentColor: Color.FromRgb(3, 105, 161),
                TriangleAngle: -14, CrossAngle: 18, SquareAngle: -10,
                PreviewKind: SlidePreviewKind.GameWindow),
            new FaqSlideSpec(
                Badge: "11 — SUBTITLE SPEAKER",
                Topic: "Overlay vs. subtitle speaker",
                Question: null,
                HeadlineBefore: "Choose ",
                HeadlineHighlight: "Overlay / Text Below",
                HeadlineAfter: "",
                SubParts: new[]
                {
                    new TextPart("Tip: ", true),
                    new TextPart("choose where translated text appears first. ", false),
                    new TextPart("Overlay", true),
                    new TextPart(" uses the transparent window. ", false),
                    new TextPart("Text Below", true),
                    new TextPart(" writes text to the subtitle speaker/TXT and usually requires a client. ", false),
                    new TextPart("Speak reads the translated text.", true)
                },
                Pills: Array.Empty<PillItem>(),
                GradientStart: Color.FromRgb(234, 88, 12),
                GradientEnd: Color.FromRgb(154, 52, 18),
                AccentColor: Color.FromRgb(194, 65, 12),
                TriangleAngle: 16, CrossAngle: -14, SquareAngle: 18,
                PreviewKind: SlidePreviewKind.SubtitleBackground)
        };

        /// <summary>
        /// Zero-based position of the current slide. It is shared by RenderSlide, the Back/Next
        /// handlers, the keyboard handler and the dot click handlers, and RenderSlide clamps it
        /// into 0..Slides.Length-1 before using it.
        /// </summary>
        private int _index;

        /// <summary>
        /// Reads the checkbox live, so the value stays meaningful after ShowDialog has returned.
        /// IsChecked is a nullable bool, and comparing it with true maps an indeterminate (null)
        /// state to false.
        /// </summary>
        public bool DontShowAgain => dontShowAgainCheck.IsChecked == true;

        /// <summary>
        /// initialDontShowAgain only seeds the checkbox; the caller gets the possibly changed
        /// choice back through DontShowAgain.
        /// </summary>
        public StartupFaqWindow(bool initialDontShowAgain)
        {
            // Must run first: it creates the named elements, such as dontShowAgainCheck and
            // headlinePanel, that every later line writes to.
            InitializeComponent();

            dontShowAgainCheck.IsChecked = initialDontShowAgain;
            // Direction 0 renders the first slide without the entrance animation; _index still
            // holds its default of 0 here.
            RenderSlide(0);
        }

        /// <summary>Opens the FAQ modal over the owner bounds (DPI-scaled screen coordinates).</summary>
        public static StartupFaqWindow ShowOverOwner(Window owner, bool initialDontShowAgain)
        {
            // Constructing the window already renders the first slide, so the sizing below only
            // positions a window that already has content.
            var faq = new StartupFaqWindow(initialDontShowAgain);

            // The window covers the owner only when the owner has been laid out and is larger than
            // 100 units on both axes. Otherwise it is centred on screen at a fixed 920 x 600, and
            // that branch leaves Owner unset.
            if (owner.IsLoaded && owner.ActualWidth > 100.0 && owner.ActualHeight > 100.0)
            {
                faq.Owner = owner;
                faq.WindowStartupLocation = WindowStartupLocation.Manual;
                try
                {
                    // PointToScreen returns the owner's top-left corner in physical pixels. It
                    // throws InvalidOperationException when the owner has no presentation source,
                    // and that case lands in the catch below.
                    var tl = owner.PointToScreen(new Point(0, 0));
                    var dpi = VisualTreeHelper.GetDpi(owner);
                    // Left and Top are device-independent units, so the pixel values are divided
                    // by the DPI scale: at 150% scaling, a corner at pixel (300, 150) becomes
                    // (200, 100). ActualWidth and ActualHeight are already device-independent and
                    // are copied unchanged.
                    faq.Left = tl.X / dpi.DpiScaleX;
                    faq.Top = tl.Y / dpi.DpiScaleY;
                    faq.Width = owner.ActualWidth;
                    faq.Height = owner.ActualHeight;
                }
                catch
                {
                    // If the screen mapping fails, the window keeps the owner assigned above but
                    // falls back to centring over it at the default 920 x 600.
                    faq.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    faq.Width = 920;
                    faq.Height = 600;
                }
            }
            else
            {
                faq.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                faq.Width = 920;
                faq.Height = 600;
            }

            // Blocks until one of the close handlers runs. The returned instance is already closed
            // and serves only to read DontShowAgain and DialogResult.
            faq.ShowDialog();
            return faq;
        }

        // ---------------- renderer ----------------

        private void RenderSlide(int animateDirection)
        {
            // animateDirection is +1 for a forward move, -1 for a backward move and 0 for no
            // animation. The index is clamped rather than rejected, so an out-of-range value shows
            // the nearest end slide instead of throwing.
            if (_index < 0) _index = 0;
            if (_index >= Slides.Length) _index = Slides.Length - 1;
            var slide = Slides[_index];

            // One accent brush is shared by the badge, the accent label, the headline highlight,
            // the solid pills and two of the previews. Freezing it makes it immutable, so no
            // element sharing it can alter it for the others.
            var accentBrush = new SolidColorBrush(slide.AccentColor);
            accentBrush.Freeze();

            // gradient background
            var g = new LinearGradientBrush(slide.GradientStart, slide.GradientEnd,
                                            new Point(0, 0), new Point(1, 1));
            // The diagonal runs from the top-left corner (0,0) to the bottom-right corner (1,1) in
            // relative coordinates, and the brush is frozen like the accent brush.
            g.Freeze();
            slideBackground.Background = g;

            // floating shapes (named rotate transforms)
            triangleRotate.Angle = slide.TriangleAngle;
            // The angles are absolute degrees, not increments, so each slide sets all three shapes
            // to its own pose whatever the previous slide was.
            crossRotate.Angle = slide.CrossAngle;
            squareRotate.Angle = slide.SquareAngle;

            // badge + topic
            badgeText.Text = slide.Badge;
            badgeText.Foreground = accentBrush;
            topicText.Text = slide.Topic;
            // The badge and the accent label follow the slide's accent colour, while the topic
            // text keeps whatever foreground the markup gives it.
            accentLabel.Foreground = accentBrush;

            // question chip
            if (string.IsNullOrEmpty(slide.Question))
            {
                // IsNullOrEmpty covers both the null Question used by the tip slides and an empty
                // string. Collapsed removes the chip from layout instead of leaving a gap.
                questionBorder.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Visibility is set on both branches because the same elements are reused for
                // every slide. A chip hidden on one slide has to be shown again on the next.
                questionBorder.Visibility = Visibility.Visible;
                questionText.Text = slide.Question;
            }

            // headline — smaller on slides that carry a visual preview card.
            bool compactAddonSlide = slide.PreviewKind == SlidePreviewKind.RoiGuide
                || slide.PreviewKind == SlidePreviewKind.GamePrompt
                || slide.PreviewKind == SlidePreviewKind.GameWindow
                || slide.PreviewKind == SlidePreviewKind.SubtitleBackground;
            // Any preview, DailyFlow included, counts as wide for body sizing, while
            // compactAddonSlide excludes DailyFlow. The headline sizes resolve as follows:
            // GameWindow 24.5, SubtitleBackground 28, GamePrompt or RoiGuide 30, and DailyFlow or
            // None 38.
            bool wideBodyPreview = slide.PreviewKind != SlidePreviewKind.None;
            double headlineSize = slide.PreviewKind == SlidePreviewKind.GameWindow ? 24.5
                : slide.PreviewKind == SlidePreviewKind.SubtitleBackground ? 28.0
                : compactAddonSlide ? 30.0
                : 38.0;
            // Compact slides also tighten the gap below the headline from 14 to 8 units.
            headlinePanel.Margin = compactAddonSlide ? new Thickness(0, 0, 0, 8) : new Thickness(0, 0, 0, 14);
            // The headline is rebuilt from scratch on each render. Without Clear, the parts of
            // every visited slide would pile up in the panel.
            headlinePanel.Children.Clear();

            if (!string.IsNullOrEmpty(slide.HeadlineBefore))
            {
                // CreateHeadlineText receives the size computed above; its own default of 38
                // matches only the non-compact case.
                headlinePanel.Children.Add(CreateHeadlineText(slide.HeadlineBefore, headlineSize));
            }
            if (!string.IsNullOrEmpty(slide.HeadlineHighlight))
            {
                // The highlight uses the same size and ExtraBold weight as the plain parts but the
                // accent colour, so it reads as part of the same line, set inside a pill.
                var highlightText = new TextBlock
                {
                    Text = slide.HeadlineHighlight,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = headlineSize,
                    FontWeight = FontWeights.ExtraBold,
                    Foreground = accentBrush,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // A white rounded pill with a soft shadow hosts the highlight, and its 2-unit side
                // margins keep it off the neighbouring text. A slide with an empty HeadlineBefore,
                // such as the third, produces just this pill followed by the after part.
                var highlightPill = new Border
                {
                    Background = Brushes.White,
                    CornerRadius = new CornerRadius(13),
                    Padding = new Thickness(18, 3, 18, 6),
                    Margin = new Thickness(2, 0, 2, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Effect = new DropShadowEffect
                    {
                        Color = Colors.Black, BlurRadius = 18, ShadowDepth = 5, Opacity = 0.20
                    },
                    Child = highlightText
                };
                headlinePanel.Children.Add(highlightPill);
            }
            if (!string.IsNullOrEmpty(slide.HeadlineAfter))
            {
                // HeadlineAfter can be a long tail such as " → Source language → Overlay result",
                // which appears in plain white after the pill.
                headlinePanel.Children.Add(CreateHeadlineText(slide.HeadlineAfter, headlineSize));
            }

            // body with bold inline runs; preview slides use a smaller, denser text.
            bodyText.FontSize = compactAddonSlide ? 14.5 : wideBodyPreview ? 16 : 17;
            // Body sizing by case: compact preview slides get 14.5 with a 21 line height,
            // DailyFlow gets 16 with 23.5, and slides without a preview get 17 with 25. MaxWidth
            // widens to 785 only for compact slides.
            bodyText.LineHeight = compactAddonSlide ? 21 : wideBodyPreview ? 23.5 : 25;
            bodyText.MaxWidth = compactAddonSlide ? 785 : 770;

            // Inlines are cleared for the same reason as the headline: bodyText is reused on every
            // slide.
            bodyText.Inlines.Clear();
            foreach (var part in slide.SubParts)
            {
                // Bold parts get solid white. Normal parts get a new white brush at alpha 0xEB,
                // about 92% opacity, so emphasis comes from both weight and brightness.
                var run = new Run(part.Text)
                {
                    FontWeight = part.IsBold ? FontWeights.Bold : FontWeights.Normal,
                    Foreground = part.IsBold
                        ? Brushes.White
                        : new SolidColorBrush(Color.FromArgb(0xEB, 0xFF, 0xFF, 0xFF))
                };
                bodyText.Inlines.Add(run);
            }

            // optional generated visual example (explicit contract, no title/body string checks).
            switch (slide.PreviewKind)
            {
                // Each preview case sets its own top margin, between 12 and 16, assigns the
                // content, and only then makes the host visible.
                case SlidePreviewKind.GamePrompt:
                    previewHost.Margin = new Thickness(0, 16, 0, 0);
                    // GamePrompt and DailyFlow take the slide's accent brush; the three
                    // image-based previews use only fixed colours.
                    previewHost.Content = BuildGamePromptPreviewCard(accentBrush);
                    previewHost.Visibility = Visibility.Visible;
                    break;
                case SlidePreviewKind.RoiGuide:
                    previewHost.Margin = new Thickness(0, 12, 0, 0);
                    previewHost.Content = BuildRoiGuidePreview();
                    previewHost.Visibility = Visibility.Visible;
                    break;
                case SlidePreviewKind.DailyFlow:
                    previewHost.Margin = new Thickness(0, 14, 0, 0);
                    previewHost.Content = BuildDailyFlowPreview(accentBrush);
                    previewHost.Visibility = Visibility.Visible;
                    break;
                case SlidePreviewKind.GameWindow:
                    previewHost.Margin = new Thickness(0, 14, 0, 0);
                    previewHost.Content = BuildGameWindowGuidePreview();
                    previewHost.Visibility = Visibility.Visible;
                    break;
                case SlidePreviewKind.SubtitleBackground:
                    previewHost.Margin = new Thickness(0, 14, 0, 0);
                    previewHost.Content = BuildSubtitleBgGuidePreview();
                    previewHost.Visibility = Visibility.Visible;
                    break;
                default:
                    // Dropping the content removes the previous preview from the visual tree, so a
                    // slide with no preview shows nothing in its place.
                    previewHost.Content = null;
                    previewHost.Visibility = Visibility.Collapsed;
                    break;
            }

            // action pills
            pillPanel.Children.Clear();
            // An empty Pills array collapses the row entirely, as on the tip slides that carry
            // previews, instead of leaving an empty band.
            pillPanel.Visibility = slide.Pills.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            // An index loop is used because the last pill needs a zero right margin: with three
            // pills the margins come out as 8, 8 and 0.
            for (int pi = 0; pi < slide.Pills.Length; pi++)
            {
                var pill = slide.Pills[pi];

                // arrow (only if the pill asks for one)
                if (pill.PrecededByArrow)
                {
                    // The arrow is its own child of pillPanel, added before the chip it belongs
                    // to, with an 8-unit gap on its right. The previous chip's right margin
                    // supplies the gap on its left.
                    pillPanel.Children.Add(new TextBlock
                    {
                        Text = "→",
                        FontFamily = new FontFamily("Segoe UI"),
                        FontSize = 15,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromArgb(0xC8, 0xFF, 0xFF, 0xFF)),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 8, 0)
                    });
                }

                // inner content: step badge + label
                var inner = new StackPanel { Orientation = Orientation.Horizontal };
                inner.VerticalAlignment = VerticalAlignment.Center;

                // A step badge appears only for pills with a StepNum, as in the first slide's
                // 1-2-3 sequence; the other pills show just the label.
                if (!string.IsNullOrEmpty(pill.StepNum))
                {
                    // 20 x 20 with a corner radius of 10 makes a circle. Solid pills fill it with
                    // the accent colour, and outline pills use translucent white (alpha 0x3D) so
                    // the white digit still reads.
                    var stepBadge = new Border
                    {
                        Width = 20, Height = 20,
                        CornerRadius = new CornerRadius(10),
                        Background = pill.IsSolid
                            ? accentBrush  // accent colour dot for solid pills
                            : new SolidColorBrush(Color.FromArgb(0x3D, 0xFF, 0xFF, 0xFF)),
                        Margin = new Thickness(0, 0, 7, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        Child = new TextBlock
                        {
                            Text = pill.StepNum,
                            FontFamily = new FontFamily("Segoe UI"),
                            FontSize = 11,
                            FontWeight = FontWeights.Bold,
                            Foreground = Brushes.White,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    };
                    inner.Children.Add(stepBadge);
                }

                // The label colours invert with IsSolid: accent text on a white chip, or white
                // text on a translucent chip.
                inner.Children.Add(new TextBlock
                {
                    Text = pill.Text,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 12.5,
                    FontWeight = pill.IsSolid ? FontWeights.Bold : FontWeights.SemiBold,
                    Foreground = pill.IsSolid ? accentBrush : Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center
                });

                // Outline chips use a faint white fill (0x2B) and a slightly stronger white border
                // (0x5A) over the gradient. Solid chips use white for both, so their 1-unit border
                // does not show.
                var pillBorder = new Border
                {
                    Background = pill.IsSolid
                        ? Brushes.White
                        : new SolidColorBrush(Color.FromArgb(0x2B, 0xFF, 0xFF, 0xFF)),
                    BorderBrush = pill.IsSolid
                        ? Brushes.White
                        : new SolidColorBrush(Color.FromArgb(0x5A, 0xFF, 0xFF, 0xFF)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(13, 8, 13, 8),
                    Margin = new Thickness(0, 0, pi < slide.Pills.Length - 1 ? 8 : 0, 0),
                    Child = inner
                };

                if (pill.IsSolid)
                {
                    // Only solid chips cast a shadow, which lifts them above the outline chips on
                    // the same row.
                    pillBorder.Effect = new DropShadowEffect
                    {
                        Color = Colors.Black, BlurRadius = 14, ShadowDepth = 4, Opacity = 0.18
                    };
                }

                pillPanel.Children.Add(pillBorder);
            }

            // navigation
            bool isLast = _index == Slides.Length - 1;
            // Back is collapsed on the first slide, so it takes no layout space there rather than
            // showing as inactive.
            backButton.Visibility = _index > 0 ? Visibility.Visible : Visibility.Collapsed;
            // On the last slide, the Next button reads Done and shows a check icon, and
            // NextBtn_Click then closes with true instead of advancing. Both geometry keys must
            // resolve through FindResource, or the call throws.
            nextLabel.Text = isLast ? "Done" : "Next";
            arrowIcon.Data = isLast
                ? (Geometry)FindResource("IconCheckPath")
                : (Geometry)FindResource("IconChevronRightPath");

            // dot indicators
            RebuildDotIndicators();

            // animate entrance
            if (animateDirection != 0)
            {
                // This runs last, after all content is in place, so the animation moves the new
                // slide's content rather than the old one.
                AnimateSlideEntrance(animateDirection);
            }
        }

        /// <summary>
        /// Builds one plain headline segment in white ExtraBold with a light drop shadow. Callers
        /// in this file always pass the size chosen by RenderSlide.
        /// </summary>
        private static TextBlock CreateHeadlineText(string text, double fontSize = 38)
        {
            return new TextBlock
            {
                Text = text,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = fontSize,
                FontWeight = FontWeights.ExtraBold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black, BlurRadius = 14, ShadowDepth = 3, Opacity = 0.16
                }
            };
        }

        /// <summary>
        /// Mockup of the game-prompt card: a mint card with a title, a short blurb, two chips,
        /// a game-name box with a Start button and a toggle with its label.
        /// </summary>
        private static Border BuildGamePromptPreviewCard(SolidColorBrush accentBrush)
        {
            // All colours here are local constants except accentBrush, which is used on the Start
            // button. The brush named peach is actually a very pale mint (235, 251, 248), and
            // accentStrong equals the sixth slide's GradientStart, so the dot and the toggle match
            // that slide's gradient.
            var peach = new SolidColorBrush(Color.FromRgb(235, 251, 248));
            var peachBorder = new SolidColorBrush(Color.FromRgb(153, 246, 228));
            var pillBorder = new SolidColorBrush(Color.FromRgb(199, 238, 231));
            var textDark = new SolidColorBrush(Color.FromRgb(11, 34, 38));
            var textMuted = new SolidColorBrush(Color.FromRgb(59, 91, 94));
            var chipText = new SolidColorBrush(Color.FromRgb(184, 223, 217));
            var mutedPill = new SolidColorBrush(Color.FromRgb(108, 138, 141));
            var accentStrong = new SolidColorBrush(Color.FromRgb(0x0D, 0x94, 0x88));

            // A vertical stack of title row, blurb, divider, chip row and input row; child order
            // is the visual top-to-bottom order.
            var stack = new StackPanel();

            var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            titleRow.VerticalAlignment = VerticalAlignment.Center;
            // A small 7-unit dot in accentStrong before the title, with an 8-unit gap to the text.
            titleRow.Children.Add(new Ellipse
            {
                Width = 7,
                Height = 7,
                Fill = accentStrong,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            titleRow.Children.Add(new TextBlock
            {
                Text = "Find the game’s start prompt first",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = textDark,
                VerticalAlignment = VerticalAlignment.Center
            });
            stack.Children.Add(titleRow);

            // blurb
            stack.Children.Add(new TextBlock
            {
                Text = "When the game title screen appears, press R3.\n" +
                       "Then the dialogues area can be found.",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                Foreground = textMuted,
                Margin = new Thickness(0, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });

            // divider
            stack.Children.Add(new Border
            {
                Height = 1,
                Background = pillBorder,
                Margin = new Thickness(0, 10, 0, 10)
            });

            // chips row (Wait for game prompt / Press R3)
            var chipsRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 9)
            };
            // The chips repeat the first two pills of the game-prompt slide. chipText is passed
            // here as the chip border brush, not as a text colour.
            chipsRow.Children.Add(CreateGameChip("Wait for game prompt", textDark, chipText));
            chipsRow.Children.Add(CreateGameChip("Press R3", textDark, chipText));
            stack.Children.Add(chipsRow);

            // textbox row (game name search box • Start)
            var rowPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            // A mock input box at a fixed width of 286, showing placeholder text in the muted
            // colour; nothing in this card is interactive.
            rowPanel.Children.Add(new Border
            {
                Width = 286,
                Height = 32,
                Background = Brushes.White,
                BorderBrush = chipText,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock
                {
                    Text = "Game name",
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 12,
                    Foreground = mutedPill,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });

            // The Start button is drawn as a Border with the accent background and no fixed width,
            // so it is sized by its text plus 14 units of padding per side.
            rowPanel.Children.Add(new Border
            {
                Height = 32,
                Background = accentBrush,
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(14, 0, 14, 0),
                Margin = new Thickness(0, 0, 12, 0),
                Child = new TextBlock
                {
                    Text = "Start",
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });

            // A toggle drawn in its on state. The 34 x 19 track with 2-unit padding leaves exactly
            // 15 units of height for the knob, which is right-aligned. A corner radius of 9.5 is
            // half the height, which gives fully rounded ends.
            rowPanel.Children.Add(new Border
            {
                Width = 34,
                Height = 19,
                CornerRadius = new CornerRadius(9.5),
                Background = accentStrong,
                Padding = new Thickness(2),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new Ellipse
                {
                    Width = 15,
                    Height = 15,
                    Fill = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });
            rowPanel.Children.Add(new TextBlock
            {
                Text = "Remember in playlist",
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                Foreground = textDark,
                VerticalAlignment = VerticalAlignment.Center
            });

            stack.Children.Add(rowPanel);

            // The fixed 740 width fits inside the 785 body width used on compact slides; padding
            // and a deeper shadow set the card apart from the gradient.
            return new Border
            {
                Width = 740,
                Background = peach,
                BorderBrush = peachBorder,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(18, 14, 18, 14),
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black, BlurRadius = 24, ShadowDepth = 8, Opacity = 0.24
                },
                Child = stack
            };
        }

        /// <summary>Small white chip used in the game-prompt mockup.</summary>
        private static Border CreateGameChip(string label, Brush fg, Brush borderBrush)
        {
            // Every chip carries an 8-unit right margin, including the last chip in its row. fg
            // colours the label and borderBrush the 1-unit outline.
            return new Border
            {
                Height = 30,
                Background = Brushes.White,
                BorderBrush = borderBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(7),
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock
                {
                    Text = label,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 12.5,
                    FontWeight = FontWeights.Medium,
                    Foreground = fg,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
        }

        /// <summary>
        /// Builds the two-column explainer for the ROI slide: an annotated, uniformly scaled
        /// screenshot on the left and three stacked legend cards on the right.
        /// </summary>
        private static Grid BuildRoiGuidePreview()
        {
            // 512 panel + 16 gap + legend column
            var root = new Grid
            {
                Width = 782
            };
            // The star column gets whatever remains: 782 - 512 - 16 = 254 units of legend width,
            // and the card descriptions wrap within it.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(512) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // ---- left panel: game screenshot with the monitor boxes + callouts ----
            // This canvas maps to the guide art's own pixel coordinates; the Viewbox below
            // scales it into the 512x286 panel.
            var canvas = new Canvas
            {
                Width = 1056,
                Height = 591
            };

            // Canvas children paint in insertion order, so the screenshot goes in first and every
            // box and badge added after it draws on top. The image fills the canvas exactly, so
            // the box coordinates refer to positions in the picture. The pack URI resolves against
            // the application's own resources.
            var screenshot = new System.Windows.Controls.Image
            {
                Width = 1056,
                Height = 591,
                Stretch = Stretch.Fill,
                Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/Assets/roi_guide_example.png"))
            };
            // High-quality scaling is requested because the Viewbox shrinks the 1056-wide art to
            // under half its size.
            RenderOptions.SetBitmapScalingMode(screenshot, BitmapScalingMode.HighQuality);
            canvas.Children.Add(screenshot);

            // The tints use low alpha values (28 and 34 of 255), so the boxes colour the
            // screenshot without hiding it.
            var red = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            var redTint = new SolidColorBrush(Color.FromArgb(28, 239, 68, 68));
            var sky = new SolidColorBrush(Color.FromRgb(56, 189, 248));
            var blueTint = new SolidColorBrush(Color.FromArgb(34, 59, 130, 246));
            var blue = new SolidColorBrush(Color.FromRgb(37, 99, 235));

            // The outer dashed box spans x 64–992 and y 306–574. Its badge sits 36 units above the
            // box's top edge, at (76, 270).
            AddRoiBox(canvas, 64, 306, 928, 268, red, redTint, 4.5, dashed: true);
            AddRoiBadge(canvas, 76, 270, "Game screen area", red, Brushes.White);

            // The Monitor ROI box spans x 222–834 and y 432–536, nested inside the game-area box.
            // It is the only sky-blue box and has the thickest stroke, 5.5.
            AddRoiBox(canvas, 222, 432, 612, 104, sky, blueTint, 5.5, dashed: false);
            AddRoiBadge(canvas, 600, 396, "Monitor ROI", blue, Brushes.White);

            // capture region inside the monitored ROI, with a connector down to its label
            AddRoiBox(canvas, 308, 472, 384, 26, red, redTint, 4.5, dashed: false);
            // The connector at x 368 starts at the capture box's bottom edge (472 + 26 = 498) and
            // ends at 544, two units into the badge placed at y 542, so the line and badge touch.
            canvas.Children.Add(new Line
            {
                X1 = 368,
                Y1 = 498,
                X2 = 368,
                Y2 = 544,
                Stroke = red,
                StrokeThickness = 3.5
            });
            AddRoiBadge(canvas, 272, 542, "Capture region", red, Brushes.White);

            // Uniform stretch keeps the art's aspect ratio. Inside the roughly 509 x 283 area left
            // by the 1.5 border, the scale is min(509/1056, 283/591) ≈ 0.479, so the 18-point
            // badge text shows about 8.6 units tall.
            var viewbox = new Viewbox
            {
                Stretch = Stretch.Uniform,
                Child = canvas
            };

            // Framed, clipped panel around the scaled screenshot.
            var screenshotContainer = new Border
            {
                Width = 512,
                Height = 286,
                CornerRadius = new CornerRadius(11),
                ClipToBounds = true,
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x58, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(1.5),
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black, BlurRadius = 22, ShadowDepth = 6, Opacity = 0.34
                },
                Child = viewbox
            };

            Grid.SetColumn(screenshotContainer, 0);
            root.Children.Add(screenshotContainer);

            // ---- right panel: legend ----
            var legendPanel = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };

            // The first item is the only recommended one, so it gets the brighter card, the sky
            // border and dark badge text. Both TIP items use the same red as the capture box.
            legendPanel.Children.Add(CreateRoiLegendItem(
                badgeText: "REC",
                title: "Monitor ROI",
                desc: "Translation results and overlays are based on this monitored area. Best on the dialogue box.",
                accentColor: Color.FromRgb(56, 189, 248),
                isRecommended: true));

            legendPanel.Children.Add(CreateRoiLegendItem(
                badgeText: "TIP",
                title: "Capture region",
                desc: "XUnity only captures this smaller area inside the monitored ROI. Helps isolate text but does not change which area is monitored.",
                accentColor: Color.FromRgb(239, 68, 68),
                isRecommended: false));

            // isLast drops the bottom margin on the final card, so the vertically centred stack
            // has no trailing gap.
            legendPanel.Children.Add(CreateRoiLegendItem(
                badgeText: "TIP",
                title: "Threshold mask + mini-OCR",
                desc: "Finds a highlighted subtitle line inside the monitor quickly, but the subtitle must be visible in that area.",
                accentColor: Color.FromRgb(239, 68, 68),
                isRecommended: false,
                isLast: true));

            Grid.SetColumn(legendPanel, 2);
            root.Children.Add(legendPanel);

            return root;
        }

        /// <summary>
        /// Draws a rectangle with 6-unit rounded corners at canvas position (x, y) with size w x h,
        /// and adds it on top of whatever the canvas already holds.
        /// </summary>
        private static void AddRoiBox(Canvas canvas, double x, double y, double w, double h, Brush stroke, Brush fill, double thickness, bool dashed)
        {
            var rect = new Rectangle
            {
                Width = w,
                Height = h,
                Stroke = stroke,
                Fill = fill,
                StrokeThickness = thickness,
                RadiusX = 6,
                RadiusY = 6
            };
            if (dashed)
            {
                // Dash lengths are multiples of StrokeThickness. At a thickness of 4.5 this gives
                // 15.75 units of line and 11.25 of gap; at 3 it gives 10.5 and 7.5.
                rect.StrokeDashArray = new DoubleCollection { 3.5, 2.5 };
            }
            Canvas.SetLeft(rect, x);
            Canvas.SetTop(rect, y);
            canvas.Children.Add(rect);
        }

        /// <summary>
        /// Places a rounded label with its top-left corner at (x, y). Its size comes from the text
        /// and padding, so callers position it by its corner, not its centre.
        /// </summary>
        private static void AddRoiBadge(Canvas canvas, double x, double y, string text, Brush bg, Brush fg)
        {
            var badge = new Border
            {
                Background = bg,
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 4, 12, 5),
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black, BlurRadius = 10, ShadowDepth = 2, Opacity = 0.42
                },
                Child = new TextBlock
                {
                    Text = text,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    Foreground = fg
                }
            };
            Canvas.SetLeft(badge, x);
            Canvas.SetTop(badge, y);
            canvas.Children.Add(badge);
        }

        /// <summary>
        /// Builds one legend card: a small coloured badge and bold title on one line, with the
        /// wrapped description underneath. isRecommended brightens the fill (0x30 instead of 0x1A
        /// white), switches to a sky-blue border whatever the accent, and makes the badge text
        /// dark. isLast removes the 8-unit bottom margin.
        /// </summary>
        private static Border CreateRoiLegendItem(string badgeText, string title, string desc, Color accentColor, bool isRecommended, bool isLast = false)
        {
            // A new brush is created for each card because each call may pass a different accent
            // colour.
            var accentBrush = new SolidColorBrush(accentColor);
            var inner = new StackPanel();

            var badgeAndTitle = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };

            badgeAndTitle.Children.Add(new Border
            {
                Background = accentBrush,
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(0, 0, 7, 0),
                Child = new TextBlock
                {
                    Text = badgeText,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 10.5,
                    FontWeight = FontWeights.ExtraBold,
                    Foreground = isRecommended
                        ? new SolidColorBrush(Color.FromRgb(10, 30, 61))   // #0A1E3D on sky badge
                        : Brushes.White
                }
            });

            badgeAndTitle.Children.Add(new TextBlock
            {
                Text = title,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            });

            inner.Children.Add(badgeAndTitle);

            // The description wraps to the width its parent provides: about 254 units in the ROI
            // legend column and 386 in each subtitle card.
            inner.Children.Add(new TextBlock
            {
                Text = desc,
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11.5,
                LineHeight = 16.5,
                Foreground = new SolidColorBrush(Color.FromArgb(0xE2, 0xFF, 0xFF, 0xFF)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });

            var border = new Border
            {
                Background = isRecommended
                    ? new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF))
                    : new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)),
                BorderBrush = isRecommended
                    ? new SolidColorBrush(Color.FromArgb(0x78, 0x38, 0xBD, 0xF8))
                    : new SolidColorBrush(Color.FromArgb(0x38, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(1.2),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(11, 8, 11, 8),
                Margin = new Thickness(0, 0, 0, isLast ? 0 : 8),
                Child = inner
            };

            return border;
        }

        /// <summary>
        /// Lays out four step cards in a row joined by arrows, followed by a hint bar. Steps
        /// flagged Accent (the first step and the final check) render as white cards with accent
        /// titles and a shadow; the middle steps render as translucent cards.
        /// </summary>
        private static StackPanel BuildDailyFlowPreview(SolidColorBrush accentBrush)
        {
            // The tuple fields drive each card: Badge is the text in the circle, and Accent
            // selects the highlighted style.
            var steps = new (string Badge, string Title, string Body, bool Accent)[]
            {
                ("1", "Select Monitor ROI", "Choose where subtitles appear.", true),
                ("2", "Select source language", "Choose the language to translate.", false),
                ("3", "Check Overlay result", "See translated text above the game.", false),
                ("✓", "Use Overlay", "Keep transparent text above the game.", true)
            };

            var grid = new Grid
            {
                Width = 786
            };

            // The columns alternate star and Auto. With four steps this gives seven columns, and
            // the four cards share equally whatever width the three arrows leave of the 786.
            for (int i = 0; i < steps.Length; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                if (i < steps.Length - 1)
                {
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                }
            }

            // colIdx walks those columns in order: card 0, arrow 1, card 2, arrow 3, card 4, arrow
            // 5, card 6.
            int colIdx = 0;
            for (int i = 0; i < steps.Length; i++)
            {
                var step = steps[i];
                var card = new StackPanel();

                // An Auto column for the badge and a star column for the title, so a long title
                // wraps beside the badge instead of underneath it.
                var titleRow = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var badge = new Border
                {
                    Width = 21, Height = 21,
                    CornerRadius = new CornerRadius(10.5),
                    Background = step.Accent ? accentBrush : new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)),
                    Margin = new Thickness(0, 1, 7, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                    Child = new TextBlock
                    {
                        Text = step.Badge,
                        FontFamily = new FontFamily("Segoe UI"),
                        FontSize = 11,
                        FontWeight = FontWeights.ExtraBold,
                        Foreground = Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                Grid.SetColumn(badge, 0);
                titleRow.Children.Add(badge);

                var titleText = new TextBlock
                {
                    Text = step.Title,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 12.8,
                    LineHeight = 16.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = step.Accent ? accentBrush : Brushes.White,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(titleText, 1);
                titleRow.Children.Add(titleText);
                card.Children.Add(titleRow);

                // Body text on accented cards is dark slate because those cards are white; on
                // translucent cards it is near-opaque white.
                card.Children.Add(new TextBlock
                {
                    Text = step.Body,
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 11.5,
                    LineHeight = 16,
                    Foreground = step.Accent
                        ? new SolidColorBrush(Color.FromRgb(51, 65, 85))
                        : new SolidColorBrush(Color.FromArgb(0xE8, 0xFF, 0xFF, 0xFF)),
                    TextWrapping = TextWrapping.Wrap
                });

                var cardBorder = new Border
                {
                    Background = step.Accent
                        ? Brushes.White
                        : new SolidColorBrush(Color.FromArgb(0x26, 0xFF, 0xFF, 0xFF)),
                    BorderBrush = step.Accent
                        ? Brushes.White
                        : new SolidColorBrush(Color.FromArgb(0x52, 0xFF, 0xFF, 0xFF)),
                    BorderThickness = new Thickness(1.2),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(11, 10, 11, 10),
                    Child = card
                };

                if (step.Accent)
                {
                    cardBorder.Effect = new DropShadowEffect
                    {
                        Color = Colors.Black,
                        BlurRadius = 16,
                        ShadowDepth = 4,
                        Opacity = 0.18
                    };
                }

                Grid.SetColumn(cardBorder, colIdx++);
                grid.Children.Add(cardBorder);

                // No arrow follows the last card, which matches the three Auto columns created
                // above.
                if (i < steps.Length - 1)
                {
                    var arrow = new TextBlock
                    {
                        Text = "→",
                        FontFamily = new FontFamily("Segoe UI"),
                        FontSize = 15,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(5, 0, 5, 0)
                    };
                    Grid.SetColumn(arrow, colIdx++);
                    grid.Children.Add(arrow);
                }
            }

            // The hint is assembled from Runs so that some phrases can be bold pure white, while
            // the rest keep the block's slightly translucent foreground.
            var hintText = new TextBlock
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 11.8,
                LineHeight = 17,
                Foreground = new SolidColorBrush(Color.FromArgb(0xF0, 0xFF, 0xFF, 0xFF)),
                TextWrapping = TextWrapping.Wrap
            };
            hintText.Inlines.Add(new Run("Start the session, then press ")
            {
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White
            });
            // This run has no overrides, so it uses the block's 0xF0 white at normal weight
            // between the two bold runs.
            hintText.Inlines.Add(new Run("R3/"));
            hintText.Inlines.Add(new Run("Start")
            {
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White
            });
            hintText.Inlines.Add(new Run(" if the game is waiting for input."));

            // The hint uses the same 786 width as the grid, so it lines up with the cards, and its
            // dark translucent fill separates it from the gradient.
            var hintBorder = new Border
            {
                Width = 786,
                Background = new SolidColorBrush(Color.FromArgb(0x28, 0x00, 0x00, 0x00)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x42, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 12, 0, 0),
                Child = hintText
            };

            var stackPanel = new StackPanel();
            stackPanel.Children.Add(grid);
            stackPanel.Children.Add(hintBorder);
            return stackPanel;
        }

        /// <summary>
        /// Builds a single annotated screenshot: the 859 x 283 art scaled into a 768 x 253 white
        /// card, with a dashed red box, a connector and a label marking where translated text is
        /// shown.
        /// </summary>
        private static StackPanel BuildGameWindowGuidePreview()
        {
            var canvas = new Canvas
            {
                Width = 859,
                Height = 283
            };

            var screenshot = new System.Windows.Controls.Image
            {
                Width = 859,
                Height = 283,
                Stretch = Stretch.Fill,
                Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/Assets/game_window_guide.png"))
            };
            RenderOptions.SetBitmapScalingMode(screenshot, BitmapScalingMode.HighQuality);
            canvas.Children.Add(screenshot);

            var red = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            var redTint = new SolidColorBrush(Color.FromArgb(24, 239, 68, 68));

            // dashed red box around the overlay area, a short connector and its label badge
            AddRoiBox(canvas, 391, 93, 254, 43, red, redTint, 3.2, dashed: true);
            // The connector runs at x 518 from the box's bottom edge (93 + 43 = 136) down to 147,
            // one unit into the badge whose top is at 146.
            canvas.Children.Add(new Line
            {
                X1 = 518,
                Y1 = 136,
                X2 = 518,
                Y2 = 147,
                Stroke = red,
                StrokeThickness = 2.8
            });
            // Unlike AddRoiBadge, this label uses an 11.5-point font, a corner radius of 12 and a
            // lighter shadow (0.34 opacity).
            var overlayBadge = new Border
            {
                Background = red,
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(12, 4, 12, 5),
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black, BlurRadius = 10, ShadowDepth = 2, Opacity = 0.34
                },
                Child = new TextBlock
                {
                    Text = "Overlay / Text Below",
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 11.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White
                }
            };
            // Left 354 and top 146 place the badge under the box, starting to the left of the
            // box's left edge at 391.
            Canvas.SetLeft(overlayBadge, 354);
            Canvas.SetTop(overlayBadge, 146);
            canvas.Children.Add(overlayBadge);

            // After the border, the scale is about min(765/859, 250/283) ≈ 0.88, so all canvas
            // coordinates shrink by roughly an eighth.
            var viewbox = new Viewbox
            {
                Stretch = Stretch.Uniform,
                Child = canvas
            };

            var container = new Border
            {
                Width = 768,
                Height = 253,
                CornerRadius = new CornerRadius(11),
                ClipToBounds = true,
                // White card background behind the uniformly scaled artwork.
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x60, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(1.5),
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black, BlurRadius = 24, ShadowDepth = 8, Opacity = 0.30
                },
                Child = viewbox
            };

            var panel = new StackPanel();
            panel.Children.Add(container);
            return panel;
        }

        /// <summary>
        /// Builds the subtitle-speaker preview: a 1024 x 207 screenshot scaled into a 784 x 159
        /// black card, followed by a two-card explanation grid of the same width.
        /// </summary>
        private static StackPanel BuildSubtitleBgGuidePreview()
        {
            // Composite: speaker-panel screenshot on top, two color-key explanation cards below
            var canvas = new Canvas
            {
                Width = 1024,
                Height = 207
            };

            var screenshot = new System.Windows.Controls.Image
            {
                Width = 1024,
                Height = 207,
                Stretch = Stretch.Fill,
                Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("pack://application:,,,/Assets/subtitle_bg_speaker_guide.jpg"))
            };
            RenderOptions.SetBitmapScalingMode(screenshot, BitmapScalingMode.HighQuality);
            canvas.Children.Add(screenshot);

            // Each box colour matches the accent of the card below that explains it: amber for the
            // first card, light blue for the second.
            var amber = new SolidColorBrush(Color.FromRgb(245, 158, 11));
            var amberTint = new SolidColorBrush(Color.FromArgb(32, 245, 158, 11));
            var blue = new SolidColorBrush(Color.FromRgb(56, 189, 248));
            var blueTint = new SolidColorBrush(Color.FromArgb(32, 56, 189, 248));

            // amber box marks the speaker line, light-blue box the subtitle background
            AddRoiBox(canvas, 18, 141, 555, 29, amber, amberTint, 3, dashed: true);
            // The boxes cover the speaker line at x 18–573, y 141–170 (dashed) and the subtitle
            // background at x 694–968, y 71–107 (solid).
            AddRoiBox(canvas, 694, 71, 274, 36, blue, blueTint, 3, dashed: false);

            // The scale is min(781/1024, 156/207) ≈ 0.754, limited by height. The scaled art is
            // about 772 wide, which leaves roughly 9 units of the black container showing across
            // the width.
            var viewbox = new Viewbox
            {
                Stretch = Stretch.Uniform,
                Child = canvas
            };

            var container = new Border
            {
                Width = 784,
                Height = 159,
                CornerRadius = new CornerRadius(11),
                ClipToBounds = true,
                Background = Brushes.Black,
                BorderBrush = new SolidColorBrush(Color.FromArgb(0x60, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(1.5),
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black, BlurRadius = 24, ShadowDepth = 8, Opacity = 0.34
                },
                Child = viewbox
            };

            // Two star columns around a 12-unit gap split 784 into two cards of 386 each.
            var explainGrid = new Grid
            {
                Width = 784,
                Margin = new Thickness(0, 12, 0, 0)
            };
            explainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            explainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            explainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Both cards pass isRecommended, so they get the brighter fill and dark badge text.
            // They also pass isLast because they sit side by side rather than stacked, so no
            // bottom spacing is added.
            var cardA = CreateRoiLegendItem(
                badgeText: "TIP",
                title: "Speaker subtitles in monitor — OPTIONAL",
                desc: "Overlays the window / art so line detection can collect the write label. Do *not* use this for the usual game subtitle bar: it often becomes the main target and Monitor ROI stops following that bar and its red border hides elsewhere. Use only when your reader needs it."
            , accentColor: Color.FromRgb(245, 158, 11), isRecommended: true, isLast: true);
            Grid.SetColumn(cardA, 0);
            explainGrid.Children.Add(cardA);

            var cardB2 = CreateRoiLegendItem(
                badgeText: "HINT",
                title: "Game subtitle box + text box size",
                desc: "That bar is usually what should be inside Monitor ROI for live translation. In Translation → Settings set Monitor OCR mode to Think (not inside-only), then adjust the subtitle textbox size if text is split or cut. Settings subtitle preview can differ."
            , accentColor: Color.FromRgb(56, 189, 248), isRecommended: true, isLast: true);
            Grid.SetColumn(cardB2, 2);
            explainGrid.Children.Add(cardB2);

            var stackPanel = new StackPanel();
            stackPanel.Children.Add(container);
            stackPanel.Children.Add(explainGrid);
            return stackPanel;
        }

        /// <summary>
        /// Recreates one dot per slide on every render. Clear discards the old dots together with
        /// their click handlers, so handlers never pile up.
        /// </summary>
        private void RebuildDotIndicators()
        {
            dotPanel.Children.Clear();
            for (int i = 0; i < Slides.Length; i++)
            {
                // capture index for the click handler (avoid loop-closure pitfalls)
                int idx = i;

                bool isCurrent = i == _index;
                // The current dot is stretched to a 24 x 8 pill, and the others are 8 x 8 circles
                // (radius 4). The tooltip numbers are one-based, so index 0 shows "Slide 1 of 11".
                var dot = new Border
                {
                    Width = isCurrent ? 24 : 8,
                    Height = 8,
                    CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(3, 0, 3, 0),
                    Cursor = Cursors.Hand,
                    ToolTip = $"Slide {i + 1} of {Slides.Length}"
                };

                // dynamic brush lookup keeps indicators theme-adaptive
                dot.SetResourceReference(Border.BackgroundProperty,
                    isCurrent ? "PrimaryBrush" : "BorderSubtleBrush");

                // Handled stops the press from bubbling further up the element tree. Clicking the
                // current dot does nothing. Otherwise the direction follows the jump, so going
                // from the second dot to the seventh animates as forward (+1) whatever the
                // distance.
                dot.MouseLeftButtonDown += (_, e) =>
                {
                    e.Handled = true;
                    if (idx != _index)
                    {
                        int dir = idx > _index ? 1 : -1;
                        _index = idx;
                        RenderSlide(dir);
                    }
                };

                dotPanel.Children.Add(dot);
            }
        }

        /// <summary>
        /// Slides the content in from 22 units on the side of travel (right for forward, left for
        /// backward) while fading it from 0.25 to full opacity. Both animations run over 190 ms on
        /// an ease-out cubic curve.
        /// </summary>
        private void AnimateSlideEntrance(int direction)
        {
            // One easing instance is shared by both animations so they decelerate together.
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var dur = TimeSpan.FromMilliseconds(190);

            var slideAnim = new DoubleAnimation(direction > 0 ? 22.0 : -22.0, 0, dur)
            {
                EasingFunction = ease
            };

            var opacityAnim = new DoubleAnimation(0.25, 1.0, dur)
            {
                EasingFunction = ease
            };

            // BeginAnimation without a handoff argument replaces any animation already running on
            // that property. Rapid clicks therefore restart the entrance from its explicit start
            // values instead of queuing.
            slideTransform.BeginAnimation(TranslateTransform.XProperty, slideAnim);
            contentPanel.BeginAnimation(OpacityProperty, opacityAnim);
        }

        // ---------------- navigation ----------------

        private void BackBtn_Click(object sender, RoutedEventArgs e)
        {
            // The check makes a Back press on the first slide do nothing; -1 makes the new slide
            // enter from the left.
            if (_index > 0)
            {
                _index--;
                RenderSlide(-1);
            }
        }

        /// <summary>
        /// On the last slide, the same button acts as Done. DialogResult true marks a finished
        /// walkthrough, distinct from the false set by every dismissal path.
        /// </summary>
        private void NextBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_index < Slides.Length - 1)
            {
                _index++;
                RenderSlide(1);
            }
            else
            {
                // Setting DialogResult on a window opened with ShowDialog ends the modal loop, and
                // ShowDialog returns this value to the caller.
                DialogResult = true;
                Close();
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            // False reports a dismissal without finishing. DontShowAgain can still be read
            // afterwards, so the checkbox choice is kept however the window closes.
            DialogResult = false;
            Close();
        }

        private void Backdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // closes only if the click landed directly on backdrop
            DialogResult = false;
            // A backdrop click reports the same false result as the close button.
            Close();
        }

        private void FaqCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the press handled on the card stops it from bubbling to
            // Backdrop_MouseLeftButtonDown, wherever the card sits inside the backdrop.
            e.Handled = true;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Right, Space and Enter all go through NextBtn_Click, so on the last slide they
            // finish the walkthrough with DialogResult true.
            switch (e.Key)
            {
                case Key.Right:
                case Key.Space:
                case Key.Enter:
                    e.Handled = true;
                    NextBtn_Click(this, new RoutedEventArgs());
                    break;
                case Key.Left:
                    // Left is marked handled only when it actually moves back; on the first slide
                    // it stays unhandled and keeps routing.
                    if (_index > 0)
                    {
                        e.Handled = true;
                        BackBtn_Click(this, new RoutedEventArgs());
                    }
                    break;
                case Key.Escape:
                    // Escape dismisses exactly as the close button does, with DialogResult false.
                    e.Handled = true;
                    CloseBtn_Click(this, new RoutedEventArgs());
                    break;
            }
        }
    }
}
