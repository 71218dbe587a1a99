/*
 * Runs the first-launch flow and a step-by-step guided tour drawn over the main window.
 * ScheduleStartupCheck queues idle-time work that can show the FAQ prompt and the quick-setup
 * dialog, and FinishSetup can then queue StartTour when that dialog returns true. StartTour builds
 * a fixed list of steps, and ShowStep fills the tour card and rebuilds the numbered dots. ShowStep
 * then queues UpdateSpotlight at Loaded priority, so the scrim hole and the card are placed only
 * after the step's BeforeShow action has changed the layout. Apart from RestoreFlags, which only
 * loads them, every change to the three completion flags is followed by the injected persist
 * callback, and HandleTourKey routes key presses to menu navigation, popup closing or tour
 * navigation.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using App.Composition;
using DictionaryCatalog;
using PS5Translator.Windows.Modules.LiveSessionAndCapture;

namespace App.LiveSession
{
    public sealed class GuidedTourController
    {
        /// <summary>
        /// _context supplies the dispatcher, the dialogs, resource lookup and window state, and
        /// _view supplies the controls; most of those controls are null-checked at each use.
        /// </summary>
        private readonly MainViewContext _context;
        private readonly ScrollPanelView _view;
        private readonly Func<int> _getTutorialInteractionCancelGeneration;
        /// <summary>
        /// The host owns these callbacks, and this class only calls them; none are null-checked
        /// before use.
        /// </summary>
        private readonly Action _showInstalledSection;
        private readonly Action _persistUiPreferences;
        private readonly Action<string, LiveSessionStatusTone> _setUiStatus;
        private readonly Func<KeyEventArgs, bool> _handleInstalledMenuNavigationKey;
        private readonly Func<bool> _isNavQuickPopupOpen;
        private readonly Func<bool> _isNavModePopupOpen;
        private readonly Action _closeAllNavPopups;
        private readonly Action<string> _dismissMenuOverlay;
        /// <summary>
        /// These three flags are the persisted part of the state. RestoreFlags loads them, and the
        /// remaining methods change them and persist right after.
        /// </summary>
        private bool _hasCompletedOnboardingSetup;
        private bool _hasCompletedAppTour;
        private bool _hideStartupFaqPopup;
        /// <summary>
        /// _tourSteps starts empty, so ShowStep and UpdateSpotlight do nothing until StartTour
        /// fills it and sets _tourActive. StopTour keeps the list and the index, but it clears the
        /// active flag.
        /// </summary>
        private bool _tourActive;
        private int _tourStepIndex;
        private IReadOnlyList<TourStep> _tourSteps = Array.Empty<TourStep>();

        public GuidedTourController(
            MainViewContext context,
            ScrollPanelView view,
            Func<int> getTutorialInteractionCancelGeneration,
            Action showInstalledSection,
            Action persistUiPreferences,
            Action<string, LiveSessionStatusTone> setUiStatus,
            Func<KeyEventArgs, bool> handleInstalledMenuNavigationKey,
            Func<bool> isNavQuickPopupOpen,
            Func<bool> isNavModePopupOpen,
            Action closeAllNavPopups,
            Action<string> dismissMenuOverlay)
        {
            _context = context;
            _view = view;
            _getTutorialInteractionCancelGeneration = getTutorialInteractionCancelGeneration;
            _showInstalledSection = showInstalledSection;
            _persistUiPreferences = persistUiPreferences;
            _setUiStatus = setUiStatus;
            _handleInstalledMenuNavigationKey = handleInstalledMenuNavigationKey;
            _isNavQuickPopupOpen = isNavQuickPopupOpen;
            _isNavModePopupOpen = isNavModePopupOpen;
            _closeAllNavPopups = closeAllNavPopups;
            _dismissMenuOverlay = dismissMenuOverlay;
        }

        public bool HasCompletedOnboardingSetup => _hasCompletedOnboardingSetup;

        public bool HasCompletedAppTour => _hasCompletedAppTour;

        public bool HideStartupFaqPopup => _hideStartupFaqPopup;

        public bool IsTourActive => _tourActive;

        /// <summary>
        /// Only assigns the fields and persists nothing. ScheduleStartupCheck reads these values at
        /// the moment it is called, so they must be restored before that call to affect the queued
        /// work.
        /// </summary>
        public void RestoreFlags(bool hasCompletedOnboardingSetup, bool hasCompletedAppTour, bool hideStartupFaqPopup)
        {
            _hasCompletedOnboardingSetup = hasCompletedOnboardingSetup;
            _hasCompletedAppTour = hasCompletedAppTour;
            _hideStartupFaqPopup = hideStartupFaqPopup;
        }

        /// <summary>
        /// A null control counts as not selected, because a null compared with true is false. Index
        /// 4 is the same value that OpenTourSection writes into PlayModeCombo, and BuildTourSteps
        /// uses this result to pick alternate texts.
        /// </summary>
        public bool IsMenuTabSelected()
        {
            return _view.SmartTvRadio?.IsChecked == true
                || _view.PlayModeCombo?.SelectedIndex == 4;
        }

        /// <summary>
        /// PlayModeCombo is set to index 4 whatever selectTabs is, so afterwards IsMenuTabSelected
        /// returns true whenever the combo exists.
        /// </summary>
        public void OpenTourSection(bool selectTabs, bool includeThemeTab = true)
        {
            // SmartTvRadio is checked before the section is shown and preferences are persisted.
            // ThemeRadioOne is checked only afterwards, so this order is part of the behaviour.
            if (selectTabs && includeThemeTab && _view.SmartTvRadio is not null)
            {
                _view.SmartTvRadio.IsChecked = true;
            }

            _showInstalledSection();
            _persistUiPreferences();

            if (selectTabs && _view.ThemeRadioOne is not null)
            {
                _view.ThemeRadioOne.IsChecked = true;
            }

            if (_view.PlayModeCombo is not null)
            {
                _view.PlayModeCombo.SelectedIndex = 4;
            }
        }

        /// <summary>
        /// The dialog decisions are computed now, and the dialogs themselves run later on the
        /// dispatcher. A ToggleHideStartupFaq call made in between does not change whether the
        /// queued FAQ prompt appears.
        /// </summary>
        public void ScheduleStartupCheck()
        {
            // If a cloud API key is already set, onboarding is marked done and persisted right
            // away, and the deferred setup check is skipped.
            bool shouldCheckSetup = !_hasCompletedOnboardingSetup;
            // The key check only runs while onboarding is still open. Once the flag is true, this
            // method never re-marks it or persists it.
            if (shouldCheckSetup && _context.HasAnyCloudApiKey())
            {
                _hasCompletedOnboardingSetup = true;
                _persistUiPreferences();
                shouldCheckSetup = false;
            }

            bool showFaq = !_hideStartupFaqPopup;

            // This runs at ApplicationIdle, after startup work. The showcase loop is awaited first,
            // so the FAQ prompt and setup only follow once it has finished.
            _context.UiDispatcher.BeginInvoke(new Func<Task>(async () =>
            {
                // The showcase loop is skipped when the window is not both loaded and visible, but
                // the FAQ prompt can still appear after that.
                if (_context.IsWindowLoaded() && _context.IsWindowVisible())
                {
                    await _context.RunShowcaseLoopAsync();
                }

                if (showFaq)
                {
                    ConfirmStartupFaqChoice();
                }

                // The loaded state is read again here rather than reused from the first check, so
                // setup still runs when the window is loaded but hidden.
                if (shouldCheckSetup && _context.IsWindowLoaded())
                {
                    FinishSetup();
                }
            }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// An active tour is stopped without counting as completed, and then the FAQ dialog is
        /// reopened with the current hide value.
        /// </summary>
        public void ToggleHideStartupFaq()
        {
            if (_tourActive)
            {
                StopTour(false);
            }

            ConfirmStartupFaqChoice();
        }

        /// <summary>
        /// Example: the stored value is false and the dialog returns true, so the field becomes
        /// true and is persisted. If the dialog returns false, nothing is written.
        /// </summary>
        private void ConfirmStartupFaqChoice()
        {
            // The FAQ dialog returns the new value. Preferences are persisted only when it actually
            // changes.
            bool hide = _context.ShowStartupFaq(_hideStartupFaqPopup);
            if (_hideStartupFaqPopup != hide)
            {
                _hideStartupFaqPopup = hide;
                _persistUiPreferences();
            }
        }

        /// <summary>
        /// The tour is stopped first with completed false, so _hasCompletedAppTour is left
        /// unchanged. FinishSetup may then queue a fresh tour from step 0.
        /// </summary>
        public void CompleteSetup()
        {
            if (_tourActive)
            {
                StopTour(false);
            }

            FinishSetup();
        }

        private void FinishSetup()
        {
            // ShowQuickSetup runs before the flag is set and persisted. When it returns true, the
            // tour starts on a later Loaded pass instead of inside this call.
            bool startTour = _context.ShowQuickSetup();
            _hasCompletedOnboardingSetup = true;
            _persistUiPreferences();

            if (startTour)
            {
                // StartTour runs with its default index 0 and rebuilds the steps at that time, so
                // the texts chosen from the menu tab reflect the tab state after the setup dialog
                // has closed.
                _context.UiDispatcher.BeginInvoke(new Action(() => StartTour()), DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// The steps are rebuilt on every start, so the texts that depend on the tab match the
        /// current selection. Without a ContentGrid the method returns before _tourActive is set,
        /// and the tour never becomes active.
        /// </summary>
        public void StartTour(int startIndex = 0)
        {
            _tourSteps = BuildTourSteps();
            if (_tourSteps.Count == 0 || _view.ContentGrid is null)
            {
                return;
            }

            // The flag must be set before ShowStep, because ShowStep returns at once while the
            // tour is inactive.
            _tourActive = true;
            _view.ContentGrid.Visibility = Visibility.Visible;
            // With eight steps, a startIndex of 20 becomes 7 and a startIndex of -3 becomes 0.
            ShowStep(Math.Clamp(startIndex, 0, _tourSteps.Count - 1));
        }

        /// <summary>
        /// Hides the overlay in every case. Only completed true records the tour as done, persists
        /// it and posts a status message; completed false leaves the completion flag as it was.
        /// </summary>
        public void StopTour(bool completed)
        {
            _tourActive = false;
            if (_view.ContentGrid is not null)
            {
                _view.ContentGrid.Visibility = Visibility.Collapsed;
            }

            if (completed)
            {
                _hasCompletedAppTour = true;
                _persistUiPreferences();
                // After completion the sidebar connection section is selected and its scroll
                // viewer is scrolled back to the top.
                SelectAndScrollToTop(_view.SidebarConnectionRadio, _view.FirstScrollViewer);
                _setUiStatus(EmbeddedResourceStore.Lookup(2481, 75867, 87, -1064401571), LiveSessionStatusTone.Success);
            }
        }

        /// <summary>
        /// Either argument may be null, and each one is skipped on its own. IsChecked is only
        /// written when it is not already true.
        /// </summary>
        private static void SelectAndScrollToTop(RadioButton radioButton, ScrollViewer scrollViewer)
        {
            if (radioButton is not null && radioButton.IsChecked != true)
            {
                radioButton.IsChecked = true;
            }

            scrollViewer?.ScrollToTop();
        }

        /// <summary>
        /// Builds eight steps in a fixed order. isMenuTab is read once, so the second and third
        /// steps take their alternate texts from the same tab state. Targets are lambdas, so each
        /// control is looked up when its spotlight is placed, not when the list is built. Every
        /// step passes a margin of 4 instead of the default 6, and only the fifth and sixth steps
        /// are emphasized. The first three steps share one placement value and the last five share
        /// another; these are the two values that PositionSpotlight compares against.
        /// </summary>
        private IReadOnlyList<TourStep> BuildTourSteps()
        {
            bool isMenuTab = IsMenuTabSelected();
            return new ArrayReadOnlyList<TourStep>(new[]
            {
                new TourStep(
                    EmbeddedResourceStore.Lookup(2482, 75954, 40, -1824802335),
                    EmbeddedResourceStore.Lookup(2483, 75994, 166, -5707911),
                    EmbeddedResourceStore.Lookup(2484, 76160, 108, -2087361427),
                    EmbeddedResourceStore.Lookup(1630, 45172, 8, -1017120481),
                    () => _view.SyncDeltaPacksButton,
                    () => SelectAndScrollToTop(_view.SidebarConnectionRadio, _view.FirstScrollViewer),
                    EmbeddedResourceStore.Lookup(2485, 76268, 6, -707399305),
                    4,
                    false),
                new TourStep(
                    EmbeddedResourceStore.Lookup(2486, 76274, 34, -383445363),
                    isMenuTab
                        ? EmbeddedResourceStore.Lookup(2488, 76465, 187, -2080717673)
                        : EmbeddedResourceStore.Lookup(2487, 76308, 157, -750146735),
                    EmbeddedResourceStore.Lookup(2489, 76652, 80, -815757805),
                    EmbeddedResourceStore.Lookup(2490, 76732, 8, -301476583),
                    () => _view.ClearStylePromptButton,
                    () => SelectAndScrollToTop(_view.SidebarConnectionRadio, _view.FirstScrollViewer),
                    EmbeddedResourceStore.Lookup(2485, 76268, 6, -707399305),
                    4,
                    false),
                new TourStep(
                    isMenuTab
                        ? EmbeddedResourceStore.Lookup(2492, 76781, 33, -1883341153)
                        : EmbeddedResourceStore.Lookup(2491, 76740, 41, -841727249),
                    isMenuTab
                        ? EmbeddedResourceStore.Lookup(2494, 77015, 179, -8819713)
                        : EmbeddedResourceStore.Lookup(2493, 76814, 201, -1974231881),
                    isMenuTab
                        ? EmbeddedResourceStore.Lookup(2496, 77274, 91, -1575996027)
                        : EmbeddedResourceStore.Lookup(2495, 77194, 80, -626365121),
                    EmbeddedResourceStore.Lookup(2497, 77365, 8, -1355284515),
                    () => _view.ToggleDictToolsButton,
                    () => SelectAndScrollToTop(_view.SidebarConnectionRadio, _view.FirstScrollViewer),
                    EmbeddedResourceStore.Lookup(2485, 76268, 6, -707399305),
                    4,
                    false),
                new TourStep(
                    EmbeddedResourceStore.Lookup(2498, 77373, 31, -276590997),
                    EmbeddedResourceStore.Lookup(2499, 77404, 190, -113804935),
                    EmbeddedResourceStore.Lookup(2500, 77594, 137, -193644131),
                    EmbeddedResourceStore.Lookup(2501, 77731, 13, -1888442071),
                    () => _view.SidebarConnectionRadio,
                    () => SelectAndScrollToTop(_view.SidebarConnectionRadio, _view.FirstScrollViewer),
                    EmbeddedResourceStore.Lookup(1154, 33806, 5, -939888887),
                    4,
                    false),
                new TourStep(
                    EmbeddedResourceStore.Lookup(2502, 77744, 37, -1561127477),
                    EmbeddedResourceStore.Lookup(2503, 77781, 196, -239989329),
                    EmbeddedResourceStore.Lookup(2504, 77977, 140, -1694784623),
                    EmbeddedResourceStore.Lookup(2505, 78117, 11, -1883157511),
                    () => _view.ModeRadioTwo,
                    () => SelectAndScrollToTop(_view.ModeRadioTwo, _view.SecondScrollViewer),
                    EmbeddedResourceStore.Lookup(1154, 33806, 5, -939888887),
                    4,
                    true),
                new TourStep(
                    EmbeddedResourceStore.Lookup(2506, 78128, 39, -1518535115),
                    EmbeddedResourceStore.Lookup(2507, 78167, 287, -1645608917),
                    EmbeddedResourceStore.Lookup(2508, 78454, 159, -1937212959),
                    EmbeddedResourceStore.Lookup(2509, 78613, 16, -1542612121),
                    () => _view.JumpAppearanceButton,
                    () => SelectAndScrollToTop(_view.JumpAppearanceButton, _view.FourthScrollViewer),
                    EmbeddedResourceStore.Lookup(1154, 33806, 5, -939888887),
                    4,
                    true),
                new TourStep(
                    EmbeddedResourceStore.Lookup(2510, 78629, 32, -1455389159),
                    EmbeddedResourceStore.Lookup(2511, 78661, 202, -1522494607),
                    EmbeddedResourceStore.Lookup(2512, 78863, 119, -1011739795),
                    EmbeddedResourceStore.Lookup(2513, 78982, 10, -1396510195),
                    () => _view.JumpTtsButton,
                    () => SelectAndScrollToTop(_view.JumpTtsButton, _view.FifthScrollViewer),
                    EmbeddedResourceStore.Lookup(1154, 33806, 5, -939888887),
                    4,
                    false),
                new TourStep(
                    EmbeddedResourceStore.Lookup(2514, 78992, 22, -793218421),
                    EmbeddedResourceStore.Lookup(2515, 79014, 178, -2030993875),
                    EmbeddedResourceStore.Lookup(2516, 79192, 152, -2025463335),
                    EmbeddedResourceStore.Lookup(2517, 79344, 9, -1288838389),
                    () => _view.JumpModelsButton,
                    () => SelectAndScrollToTop(_view.JumpModelsButton, _view.ThirdScrollViewer),
                    EmbeddedResourceStore.Lookup(1154, 33806, 5, -939888887),
                    4,
                    false)
            });
        }

        /// <summary>
        /// Does nothing while the tour is inactive. Otherwise it clamps the index, runs BeforeShow
        /// first so the right section is selected and scrolled, and then fills the card.
        /// </summary>
        public void ShowStep(int stepIndex)
        {
            if (!_tourActive || _tourSteps.Count == 0)
            {
                return;
            }

            _tourStepIndex = Math.Clamp(stepIndex, 0, _tourSteps.Count - 1);
            TourStep step = _tourSteps[_tourStepIndex];
            step.BeforeShow?.Invoke();

            if (_view.HeadingText is not null)
            {
                // The position is 1-based. For internal index 2 of 8 steps, the numbers 3 and 8
                // are placed between two looked-up strings.
                _view.HeadingText.Text = $"{EmbeddedResourceStore.Lookup(234, 7692, 8, -806206757)}{_tourStepIndex + 1}{EmbeddedResourceStore.Lookup(80, 2221, 3, -664392947)}{_tourSteps.Count}";
            }

            if (_view.FirstDetailText is not null)
            {
                _view.FirstDetailText.Text = step.Label;
            }

            if (_view.SecondDetailText is not null)
            {
                _view.SecondDetailText.Text = step.Title;
            }

            if (_view.ThirdDetailText is not null)
            {
                _view.ThirdDetailText.Text = step.Body;
                // A blank body collapses the text block, so no empty line is left in the card.
                _view.ThirdDetailText.Visibility = string.IsNullOrWhiteSpace(step.Body) ? Visibility.Collapsed : Visibility.Visible;
                _view.ThirdDetailText.FontWeight = step.IsEmphasized ? FontWeights.Bold : FontWeights.Normal;
                // SetResourceReference makes the brush follow resource changes, such as a theme
                // switch, instead of copying the current brush once.
                _view.ThirdDetailText.SetResourceReference(
                    TextBlock.ForegroundProperty,
                    step.IsEmphasized
                        ? EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057)
                        : EmbeddedResourceStore.Lookup(57, 1933, 12, -1656436049));
            }

            if (_view.SecondIconPath is not null)
            {
                // The icon is replaced only when the key resolves to a Geometry. Otherwise the
                // previous step's icon stays on screen.
                Geometry? icon = _context.FindResource(step.IconKey) as Geometry;
                if (icon is not null)
                {
                    _view.SecondIconPath.Data = icon;
                }
            }

            if (_view.TourPrevButton is not null)
            {
                // The previous button is hidden on the first step, which matches PreviousStep
                // doing nothing at index 0.
                _view.TourPrevButton.Visibility = _tourStepIndex > 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            // On the last step the status text changes and ThirdIconPath is hidden. Pressing next
            // there makes NextStep end the tour as completed.
            bool isLastStep = _tourStepIndex == _tourSteps.Count - 1;

            if (_view.StatusText is not null)
            {
                _view.StatusText.Text = isLastStep
                    ? EmbeddedResourceStore.Lookup(2518, 79353, 18, -63727959)
                    : EmbeddedResourceStore.Lookup(242, 8169, 11, -254865873);
            }

            if (_view.ThirdIconPath is not null)
            {
                _view.ThirdIconPath.Visibility = isLastStep ? Visibility.Collapsed : Visibility.Visible;
            }

            RebuildStepDots();
            // Deferred to Loaded priority, so the positions read by UpdateSpotlight already
            // reflect the selection and scrolling done by BeforeShow.
            _context.UiDispatcher.BeginInvoke(new Action(UpdateSpotlight), DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Clears the stack and recreates one button per step on every call. Steps before the
        /// current one are styled as done, the current one is filled, and later steps are styled as
        /// pending.
        /// </summary>
        private void RebuildStepDots()
        {
            if (_view.DetailStack is null)
            {
                return;
            }

            _view.DetailStack.Children.Clear();

            for (int index = 0; index < _tourSteps.Count; index++)
            {
                // The loop variable is shared across iterations, so the click handler needs this
                // copy. Without it, every dot would call ShowStep with the final counter value,
                // which equals the step count.
                int stepIndex = index;
                bool isCurrent = index == _tourStepIndex;
                bool isDone = index < _tourStepIndex;

                var dot = new Border
                {
                    Width = 22,
                    Height = 22,
                    CornerRadius = new CornerRadius(11),
                    BorderThickness = new Thickness(1)
                };

                if (isCurrent)
                {
                    dot.SetResourceReference(Border.BackgroundProperty, EmbeddedResourceStore.Lookup(14, 482, 11, -1430735729));
                    dot.SetResourceReference(Border.BorderBrushProperty, EmbeddedResourceStore.Lookup(14, 482, 11, -1430735729));
                }
                else if (isDone)
                {
                    dot.SetResourceReference(Border.BackgroundProperty, EmbeddedResourceStore.Lookup(245, 8217, 17, -1195890051));
                    dot.SetResourceReference(Border.BorderBrushProperty, EmbeddedResourceStore.Lookup(246, 8234, 21, -1668095437));
                }
                else
                {
                    dot.SetResourceReference(Border.BackgroundProperty, EmbeddedResourceStore.Lookup(2042, 58499, 17, -1150420931));
                    dot.SetResourceReference(Border.BorderBrushProperty, EmbeddedResourceStore.Lookup(247, 8255, 18, -1175987561));
                }

                var number = new TextBlock
                {
                    Text = (index + 1).ToString(),
                    FontSize = 10.5,
                    FontWeight = isCurrent ? FontWeights.Bold : FontWeights.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                if (isCurrent)
                {
                    number.Foreground = Brushes.White;
                }
                else
                {
                    number.SetResourceReference(
                        TextBlock.ForegroundProperty,
                        isDone
                            ? EmbeddedResourceStore.Lookup(248, 8273, 16, -674415663)
                            : EmbeddedResourceStore.Lookup(57, 1933, 12, -1656436049));
                }

                dot.Child = number;
                // A template holding only a ContentPresenter removes the default button chrome, so
                // only the round Border is drawn while the control still raises Click.
                var template = new ControlTemplate(typeof(Button));
                template.VisualTree = new FrameworkElementFactory(typeof(ContentPresenter));

                var button = new Button
                {
                    Width = 22,
                    Height = 22,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0, 0, 4, 0),
                    Cursor = Cursors.Hand,
                    ToolTip = $"{EmbeddedResourceStore.Lookup(234, 7692, 8, -806206757)}{index + 1}{EmbeddedResourceStore.Lookup(565, 17778, 2, -1619680093)}{_tourSteps[index].Label}"
                };

                button.Template = template;
                button.Content = dot;
                // ShowStep rebuilds the dots itself, so a click replaces the button that was just
                // clicked.
                button.Click += (_, _) => ShowStep(stepIndex);
                _view.DetailStack.Children.Add(button);
            }
        }

        /// <summary>
        /// Returns without changing anything when the tour is inactive, the index is out of range
        /// or any required overlay element is missing.
        /// </summary>
        public void UpdateSpotlight()
        {
            if (!_tourActive || _tourStepIndex < 0)
            {
                return;
            }

            if (_tourStepIndex >= _tourSteps.Count)
            {
                return;
            }

            if (_view.ContentGrid is null || _view.TourScrimPath is null)
            {
                return;
            }

            if (_view.FirstBorder is null || _view.SecondBorder is null)
            {
                return;
            }

            double layerWidth = _view.ContentGrid.ActualWidth;
            double layerHeight = _view.ContentGrid.ActualHeight;
            // A layer under 100 px in either dimension is skipped. This covers the case where
            // layout has not run yet and the actual size is still 0.
            if (layerWidth < 100 || layerHeight < 100)
            {
                return;
            }

            TourStep step = _tourSteps[_tourStepIndex];
            Rect targetRect = GetTargetRect(step, layerWidth, layerHeight);
            PositionSpotlight(step, targetRect, layerWidth, layerHeight);
        }

        /// <summary>
        /// Returns Rect.Empty when the target is missing, hidden or not larger than 2 px. The
        /// margin pads the target rectangle, which is then clipped to stay 4 px inside the layer.
        /// </summary>
        private Rect GetTargetRect(TourStep step, double layerWidth, double layerHeight)
        {
            FrameworkElement? target = step.TargetResolver();
            if (target is null
                || !target.IsVisible
                || !(target.ActualWidth > 2)
                || !(target.ActualHeight > 2)
                || _view.ContentGrid is null)
            {
                return Rect.Empty;
            }

            try
            {
                // TransformToVisual throws when the target and the grid share no common visual
                // ancestor. The catch below turns that case into Empty, which centres the card.
                Point origin = target.TransformToVisual(_view.ContentGrid).Transform(new Point(0, 0));
                double margin = step.TargetMargin;
                double left = Math.Round(Math.Max(4, origin.X - margin));
                double top = Math.Round(Math.Max(4, origin.Y - margin));
                // Example: origin (10, 3), margin 4, a 100x30 target and an 800x600 layer give
                // left 6, top 4 (from max(4, -1)), width min(790, 108) = 108 and height min(592,
                // 38) = 38.
                double width = Math.Round(Math.Min(layerWidth - left - 4, target.ActualWidth + margin * 2));
                double height = Math.Round(Math.Min(layerHeight - top - 4, target.ActualHeight + margin * 2));
                // A rectangle left with 4 px or less after clipping is treated as having no
                // target.
                return width > 4 && height > 4 ? new Rect(left, top, width, height) : Rect.Empty;
            }
            catch
            {
                return Rect.Empty;
            }
        }

        /// <summary>
        /// The scrim covers the whole layer except for a rounded hole over the target. The card is
        /// placed next to the target when it fits there, and centred otherwise.
        /// </summary>
        private void PositionSpotlight(TourStep step, Rect targetRect, double layerWidth, double layerHeight)
        {
            var fullArea = new RectangleGeometry(new Rect(0, 0, layerWidth, layerHeight));

            if (!targetRect.IsEmpty)
            {
                // The hole is inset by 1 px on each side and given an 8 px corner radius, so the
                // frame border drawn over the full target rectangle covers the edge of the hole.
                var hole = new RectangleGeometry(
                    new Rect(
                        targetRect.X + 1,
                        targetRect.Y + 1,
                        Math.Max(2, targetRect.Width - 2),
                        Math.Max(2, targetRect.Height - 2)),
                    8,
                    8);
                _view.TourScrimPath.Data = new CombinedGeometry(GeometryCombineMode.Exclude, fullArea, hole);
                Canvas.SetLeft(_view.FirstBorder, targetRect.X);
                Canvas.SetTop(_view.FirstBorder, targetRect.Y);
                _view.FirstBorder.Width = targetRect.Width;
                _view.FirstBorder.Height = targetRect.Height;
                _view.FirstBorder.Visibility = Visibility.Visible;
            }
            else
            {
                // With no target, the whole layer is dimmed and the frame is hidden.
                _view.TourScrimPath.Data = fullArea;
                _view.FirstBorder.Visibility = Visibility.Collapsed;
            }

            Border card = _view.SecondBorder;
            card.Measure(new Size(card.Width, layerHeight));
            double cardWidth = card.Width;
            // The card uses its fixed Width, and its height is the measured height with a floor of
            // 180 px.
            double cardHeight = Math.Max(180, card.DesiredSize.Height);
            double left;
            double top;

            if (targetRect.IsEmpty)
            {
                left = (layerWidth - cardWidth) / 2;
                top = (layerHeight - cardHeight) / 2;
            }
            else
            {
                string placement = step.Placement;
                // Each fit test needs a 14 px gap to the target and 16 px from the layer edge.
                // Example: target right edge 600, card width 320, layer width 900 gives 950 > 900,
                // so the card does not fit on the right.
                bool fitsRight = targetRect.Right + 14 + cardWidth + 16 <= layerWidth;
                bool fitsLeft = targetRect.Left - 14 - cardWidth >= 16;
                bool fitsBelow = targetRect.Bottom + 14 + cardHeight + 16 <= layerHeight;
                bool fitsAbove = targetRect.Top - 14 - cardHeight >= 16;

                // The step's preferred placement is used only if it fits. Otherwise the order is
                // right, left, below, above and then centred. Right placement lifts the card 8 px
                // above the target's top, while left placement aligns it with the top.
                if (placement == EmbeddedResourceStore.Lookup(1154, 33806, 5, -939888887) && fitsRight)
                {
                    left = targetRect.Right + 14;
                    top = targetRect.Top - 8;
                }
                else if (placement == EmbeddedResourceStore.Lookup(2485, 76268, 6, -707399305) && fitsBelow)
                {
                    left = targetRect.Left;
                    top = targetRect.Bottom + 14;
                }
                else if (fitsRight)
                {
                    left = targetRect.Right + 14;
                    top = targetRect.Top - 8;
                }
                else if (fitsLeft)
                {
                    left = targetRect.Left - 14 - cardWidth;
                    top = targetRect.Top;
                }
                else if (fitsBelow)
                {
                    left = targetRect.Left;
                    top = targetRect.Bottom + 14;
                }
                else if (fitsAbove)
                {
                    left = targetRect.Left;
                    top = targetRect.Top - 14 - cardHeight;
                }
                else
                {
                    left = (layerWidth - cardWidth) / 2;
                    top = (layerHeight - cardHeight) / 2;
                }
            }

            // The inner Math.Max keeps the upper bound at least 16, because Math.Clamp throws when
            // min exceeds max. For a 300 px layer and a 320 px card, 300 - 320 - 16 = -36 becomes
            // 16, so left is pinned to 16.
            left = Math.Clamp(left, 16, Math.Max(16, layerWidth - cardWidth - 16));
            top = Math.Clamp(top, 16, Math.Max(16, layerHeight - cardHeight - 16));

            Canvas.SetLeft(card, left);
            Canvas.SetTop(card, top);
        }

        /// <summary>
        /// Does nothing on the first step. The active check is left to ShowStep.
        /// </summary>
        public void PreviousStep()
        {
            if (_tourStepIndex > 0)
            {
                ShowStep(_tourStepIndex - 1);
            }
        }

        /// <summary>
        /// When the index is on or past the last step, the tour is stopped as completed instead of
        /// advancing.
        /// </summary>
        public void NextStep()
        {
            if (_tourStepIndex >= _tourSteps.Count - 1)
            {
                StopTour(true);
                return;
            }

            ShowStep(_tourStepIndex + 1);
        }

        public void CompleteTour()
        {
            StopTour(true);
        }

        /// <summary>
        /// Menu navigation gets the key first and stops all further handling when it returns true.
        /// While no tour is active, only Escape is handled: it closes the quick popup first, or
        /// else dismisses the mode popup, and Handled is set only in those two cases.
        /// </summary>
        public void HandleTourKey(KeyEventArgs e)
        {
            if (_handleInstalledMenuNavigationKey(e))
            {
                return;
            }

            if (!_tourActive)
            {
                if (e.Key != Key.Escape)
                {
                    return;
                }

                if (_isNavQuickPopupOpen())
                {
                    e.Handled = true;
                    _closeAllNavPopups();
                    return;
                }

                if (_isNavModePopupOpen())
                {
                    e.Handled = true;
                    _dismissMenuOverlay(EmbeddedResourceStore.Lookup(2519, 79371, 34, -739816423));
                }

                return;
            }

            // During a tour, Escape counts as completing it, so it sets the completion flag and
            // persists it just like finishing the last step.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                StopTour(true);
                return;
            }

            Key key = e.Key;
            // Enter and Right both advance, so on the last step either key completes the tour.
            // Keys that are not handled here are left unhandled for other listeners.
            bool moveNext = key == Key.Enter || key == Key.Right;

            if (moveNext)
            {
                e.Handled = true;
                NextStep();
                return;
            }

            if (e.Key == Key.Left)
            {
                e.Handled = true;
                PreviousStep();
            }
        }

        /// <summary>
        /// Holds the content and layout hints for one tour step. The fields are read-only and are
        /// set once in the constructor.
        /// </summary>
        private sealed class TourStep
        {
            public readonly string Label;
            public readonly string Title;
            public readonly string Body;
            public readonly string IconKey;
            /// <summary>
            /// Called each time the spotlight is placed. A null result, or a hidden or tiny
            /// control, makes the card appear centred with no hole.
            /// </summary>
            public readonly Func<FrameworkElement> TargetResolver;
            public readonly Action BeforeShow;
            /// <summary>
            /// PositionSpotlight compares this against two looked-up values. A value that matches
            /// neither leaves only the fallback fit order.
            /// </summary>
            public readonly string Placement;
            /// <summary>
            /// The padding in pixels added on every side of the target before clipping in
            /// GetTargetRect.
            /// </summary>
            public readonly double TargetMargin;
            /// <summary>
            /// Switches the body text to bold and to the alternate foreground brush resource in
            /// ShowStep.
            /// </summary>
            public readonly bool IsEmphasized;

            public TourStep(
                string label,
                string title,
                string body,
                string iconKey,
                Func<FrameworkElement> targetResolver,
                Action beforeShow,
                string placement = "Auto",
                double targetMargin = 6,
                bool isEmphasized = false)
            {
                Label = label;
                Title = title;
                Body = body;
                IconKey = iconKey;
                TargetResolver = targetResolver;
                BeforeShow = beforeShow;
                Placement = placement;
                TargetMargin = targetMargin;
                IsEmphasized = isEmphasized;
            }
        }
    }
}
