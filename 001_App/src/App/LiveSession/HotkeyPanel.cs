/*
 * Keeps three global hotkey combinations (select region, menu translate, quick translate) as spec
 * strings. It registers them through the context's hotkey service and redraws each slot's button,
 * reset button, state text, badge and label from the service's registration report. It also
 * records a new combination from key events. Clicking a slot's button sets _recordingSlot and
 * suspends the service, and HandleRecordingKey then takes key events until a usable combination is
 * stored, Escape is pressed or the button is clicked again. Each display refresh ends by passing
 * the three specs to the persist callback, if one is set. A separate method shows or hides option
 * sections according to which radio button is checked.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PS5Translator.Core.Input;
using PS5Translator.Windows.Modules.LiveSessionAndCapture;
using PS5Translator.Windows.Services;

namespace App.LiveSession
{
    public sealed class HotkeyPanel
    {
        /// <summary>
        /// Shared context that supplies the hotkey service, its last report and the window-loaded
        /// check.
        /// </summary>
        private readonly MainViewContext _context;
        private readonly ChoicePanelView _view;
        /// <summary>
        /// Called after a spec change whenever persistence is requested, and always after a
        /// successful recording.
        /// </summary>
        private readonly Action _saveSettings;
        /// <summary>
        /// Receives a user-facing message and its tone. Nothing is thrown to callers.
        /// </summary>
        private readonly Action<string, LiveSessionStatusTone> _reportStatus;
        /// <summary>
        /// The slot capturing keys, or null when not recording. It sets how slot buttons look and
        /// whether HandleRecordingKey consumes keys.
        /// </summary>
        private HotkeyActionSlot? _recordingSlot;
        /// <summary>
        /// Optional sink that gets the specs in select, menu, quick order at the end of every
        /// UpdateSlotDisplays call.
        /// </summary>
        private Action<string, string, string>? _persistSpecs;
        /// <summary>
        /// The specs start at the defaults until ApplySpecs, a reset or a recording changes them.
        /// An empty string marks an unset slot.
        /// </summary>
        private string _selectRoiSpec = HotkeyBinding.DefaultScreenshotMenuSpec;
        private string _menuTranslateSpec = HotkeyBinding.DefaultMenuTranslateSpec;
        private string _quickTranslateSpec = HotkeyBinding.DefaultQuickTranslateSpec;

        public HotkeyPanel(MainViewContext context, ChoicePanelView view, Action saveSettings, Action<string, LiveSessionStatusTone> reportStatus)
        {
            _context = context;
            _view = view;
            _saveSettings = saveSettings;
            _reportStatus = reportStatus;
        }

        /// <summary>
        /// Passing null detaches the sink, and later refreshes then push nothing.
        /// </summary>
        internal void SetPersistCallback(Action<string, string, string>? callback)
        {
            _persistSpecs = callback;
        }

        public string HotkeySelectRoiSpec => _selectRoiSpec;

        public string HotkeyMenuTranslateSpec => _menuTranslateSpec;

        public string HotkeyQuickTranslateSpec => _quickTranslateSpec;

        /// <summary>
        /// Attaches the service to the window with the current specs, so it needs a created window.
        /// The returned report lets the slots show conflicts straight away.
        /// </summary>
        public void RegisterHotkeys(Window window)
        {
            HotkeyRegistrationReport hotkeyRegistrationReport = _context.HotkeyService.Attach(window, _selectRoiSpec, _menuTranslateSpec, _quickTranslateSpec);
            UpdateSlotDisplays(hotkeyRegistrationReport);
        }

        /// <summary>
        /// Any capture in progress is ended first, with registration restored, so the panel never
        /// changes while the service is suspended. When the fifth radio is checked, the four
        /// borders are not touched and keep their last visibility. Otherwise each border is shown
        /// only if its radio is checked: with the first radio checked, OptionBorderOne is visible
        /// and the other three are collapsed.
        /// </summary>
        public void RefreshSectionVisibility()
        {
            CancelRecording(true);
            bool fifthSelected = _view.FifthRadio?.IsChecked == true;
            if (!fifthSelected)
            {
                if (_view.OptionBorderOne != null)
                {
                    _view.OptionBorderOne.Visibility = ((_view.FirstRadio?.IsChecked == true) ? Visibility.Visible : Visibility.Collapsed);
                }
                if (_view.OptionBorderTwo != null)
                {
                    _view.OptionBorderTwo.Visibility = ((_view.SecondRadio?.IsChecked == true) ? Visibility.Visible : Visibility.Collapsed);
                }
                if (_view.ActionBorder != null)
                {
                    _view.ActionBorder.Visibility = ((_view.ThirdRadio?.IsChecked == true) ? Visibility.Visible : Visibility.Collapsed);
                }
                if (_view.ButtonBorder != null)
                {
                    _view.ButtonBorder.Visibility = ((_view.FourthRadio?.IsChecked == true) ? Visibility.Visible : Visibility.Collapsed);
                }
            }
            // The two stacks are toggled only once the window has loaded and both exist. Otherwise
            // they are left as they are.
            if (_context.IsWindowLoaded() && _view.OptionStack != null && _view.ButtonStack != null)
            {
                // The fifth radio swaps the stacks: it hides the option stack and shows the button
                // stack, and the reverse when it is unchecked.
                _view.OptionStack.Visibility = (fifthSelected ? Visibility.Collapsed : Visibility.Visible);
                _view.ButtonStack.Visibility = (fifthSelected ? Visibility.Visible : Visibility.Collapsed);
            }
        }

        /// <summary>
        /// Normalizes each persisted value against its own default and refreshes with a null
        /// report, so no slot shows a conflict. Nothing is registered here: RegisterHotkeys or
        /// RegisterAndReport must follow before the new specs take effect.
        /// </summary>
        public void ApplySpecs(string selectRoiSpec, string menuTranslateSpec, string quickTranslateSpec)
        {
            _selectRoiSpec = HotkeyBinding.NormalizePersistedSpec(selectRoiSpec, HotkeyBinding.DefaultScreenshotMenuSpec);
            _menuTranslateSpec = HotkeyBinding.NormalizePersistedSpec(menuTranslateSpec, HotkeyBinding.DefaultMenuTranslateSpec);
            _quickTranslateSpec = HotkeyBinding.NormalizePersistedSpec(quickTranslateSpec, HotkeyBinding.DefaultQuickTranslateSpec);
            UpdateSlotDisplays(null);
        }

        /// <summary>
        /// Registers the current specs. A slot counts as failed only when the report shows it
        /// requested but not registered. Displays are refreshed from the report whatever the
        /// outcome, and settings are saved afterwards only when persist is true.
        /// </summary>
        public void RegisterAndReport(bool persist, bool reportFailures = false)
        {
            HotkeyRegistrationReport report = _context.HotkeyService.Register(_selectRoiSpec, _menuTranslateSpec, _quickTranslateSpec);
            if (reportFailures)
            {
                List<string> list = new List<string>(3);
                if (report.SelectRoiRequested && !report.SelectRoiRegistered)
                {
                    list.Add(FormatSpecLabel(_selectRoiSpec));
                }
                if (report.MenuTranslateRequested && !report.MenuTranslateRegistered)
                {
                    list.Add(FormatSpecLabel(_menuTranslateSpec));
                }
                if (report.QuickTranslateRequested && !report.QuickTranslateRegistered)
                {
                    list.Add(FormatSpecLabel(_quickTranslateSpec));
                }
                if (list.Count > 0)
                {
                    // Lists the failed combinations, joined with a full-width comma, in one
                    // warning. No message is sent when nothing failed.
                    _reportStatus("部分热键绑定失败，程序将继续运行（冲突热键将不会触发）： " + string.Join("，", list) + "。可在设置中更换为未占用的组合。", LiveSessionStatusTone.Warning);
                }
            }
            UpdateSlotDisplays(report);
            if (persist)
            {
                _saveSettings();
            }
        }

        /// <summary>
        /// Uses the same requested-but-not-registered test as RegisterAndReport for each slot's
        /// conflict flag. A null report clears every conflict mark. The persist callback fires on
        /// every call, including from ApplySpecs and CancelRecording.
        /// </summary>
        public void UpdateSlotDisplays(HotkeyRegistrationReport? report)
        {
            UpdateSlotButton(HotkeyActionSlot.SelectRoi, _selectRoiSpec, _view.SelectRoiHotkeyButton, _view.SelectRoiHotkeyResetButton, _view.SelectRoiHotkeyStateText, report != null && report.SelectRoiRequested && !report.SelectRoiRegistered);
            UpdateSlotButton(HotkeyActionSlot.MenuTranslate, _menuTranslateSpec, _view.MenuTranslateHotkeyButton, _view.MenuTranslateHotkeyResetButton, _view.MenuTranslateHotkeyStateText, report != null && report.MenuTranslateRequested && !report.MenuTranslateRegistered);
            UpdateSlotButton(HotkeyActionSlot.QuickTranslate, _quickTranslateSpec, _view.QuickTranslateHotkeyButton, _view.QuickTranslateHotkeyResetButton, _view.QuickTranslateHotkeyStateText, report != null && report.QuickTranslateRequested && !report.QuickTranslateRegistered);
            UpdateBadge(_view.SelectRoiHotkeyBadgeBorder, _view.SelectRoiHotkeyBadgeText, _selectRoiSpec, isSettings: false);
            UpdateBadge(_view.MenuTranslateHotkeyBadgeBorder, _view.MenuTranslateHotkeyBadgeText, _menuTranslateSpec, isSettings: false);
            UpdateBadge(_view.QuickTranslateHotkeyBadgeBorder, _view.QuickTranslateHotkeyBadgeText, _quickTranslateSpec, isSettings: false);
            SetSpecLabel(_view.MenuTranslateHotkeyText, _menuTranslateSpec);
            SetSpecLabel(_view.SelectRoiHotkeyText, _selectRoiSpec);
            SetSpecLabel(_view.QuickTranslateHotkeyText, _quickTranslateSpec);
            _persistSpecs?.Invoke(_selectRoiSpec, _menuTranslateSpec, _quickTranslateSpec);
        }

        /// <summary>
        /// The button has three states, checked in order: recording, empty spec, set spec. Only the
        /// set state can show the conflict border. The state label follows its own order (recording
        /// prompt, then conflict, else hidden), so it can show a conflict even while the button is
        /// in the empty state.
        /// </summary>
        private void UpdateSlotButton(HotkeyActionSlot slot, string spec, Button? button, Button? resetButton, TextBlock? stateLabel, bool hasConflict)
        {
            if (button == null)
            {
                return;
            }
            bool isRecording = _recordingSlot == slot;
            bool isEmpty = string.IsNullOrWhiteSpace(spec);
            if (isRecording)
            {
                // Recording state: prompt text plus accent colours. The colours are bound by
                // resource key, so they follow theme changes.
                button.Content = "长按保存";
                button.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "Accent");
                button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "AccentFill");
                button.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextPrimary");
            }
            else if (isEmpty)
            {
                button.Content = "长按修改";
                button.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, "ControlStroke");
                button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "AccentFill");
                button.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextSecondary");
            }
            else
            {
                // Set state: the button shows the spaced display form of the spec with an empty
                // fallback.
                button.Content = HotkeyBinding.FormatSpecForDisplay(spec, isMacOs: false, spaced: true, "");
                button.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, hasConflict ? "ErrorFill" : "ControlStroke");
                button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "ControlFillPrimary");
                button.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Accent");
            }
            if (resetButton != null)
            {
                // Reset stays usable while recording even for an empty slot, so a capture can be
                // abandoned from there.
                resetButton.IsEnabled = !isEmpty || isRecording;
            }
            if (stateLabel == null)
            {
                return;
            }
            if (isRecording)
            {
                stateLabel.Text = "请按组合键";
                stateLabel.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Accent");
                stateLabel.Visibility = Visibility.Visible;
            }
            else if (hasConflict)
            {
                stateLabel.Text = "冲突：点击重试";
                stateLabel.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "ErrorFill");
                stateLabel.Visibility = Visibility.Visible;
            }
            else
            {
                stateLabel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// When the formatted text is blank, the border collapses and the old text is left in
        /// place. isSettings only selects the spaced form. Each caller here passes false, so badges
        /// use the compact form.
        /// </summary>
        private static void UpdateBadge(Border? border, TextBlock? textBlock, string spec, bool isSettings)
        {
            if (border == null || textBlock == null)
            {
                return;
            }
            string text = HotkeyBinding.FormatSpecForDisplay(spec, isMacOs: false, spaced: isSettings, "");
            if (string.IsNullOrWhiteSpace(text))
            {
                border.Visibility = Visibility.Collapsed;
                return;
            }
            textBlock.Text = text;
            border.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Uses the "not set" fallback, so a label always has visible text even for an empty spec.
        /// </summary>
        private static void SetSpecLabel(TextBlock? textBlock, string spec)
        {
            if (textBlock != null)
            {
                textBlock.Text = HotkeyBinding.FormatSpecForDisplay(spec, isMacOs: false, spaced: true, "未设置");
            }
        }

        /// <summary>
        /// Same formatting as SetSpecLabel, returned as a string for the registration-failure
        /// warning.
        /// </summary>
        private static string FormatSpecLabel(string spec)
        {
            return HotkeyBinding.FormatSpecForDisplay(spec, isMacOs: false, spaced: true, "未设置");
        }

        /// <summary>
        /// The button's string Tag selects the slot. Other senders or unknown tags are ignored.
        /// Clicking a different slot while recording switches to it directly, without
        /// re-registering in between.
        /// </summary>
        public void OnRecordButtonClick(object sender)
        {
            if (sender is Button button && button.Tag is string text && TryParseSlotTag(text, out HotkeyActionSlot slot))
            {
                if (_recordingSlot != slot)
                {
                    _recordingSlot = slot;
                    _context.HotkeyService.Suspend();
                    // Uses the previous report so the other slots keep their conflict marks while
                    // this one shows the recording state.
                    UpdateSlotDisplays(_context.HotkeyService.LastReport);
                }
                else
                {
                    CancelRecording(true);
                }
            }
        }

        /// <summary>
        /// Clears the slot to an empty spec. The cancel skips its own re-registration because
        /// Reregister and RegisterAndReport follow here. Settings are saved and failures are not
        /// reported.
        /// </summary>
        public void OnResetButtonClick(object sender)
        {
            if (sender is Button button && button.Tag is string text && TryParseSlotTag(text, out HotkeyActionSlot slot))
            {
                CancelRecording(false);
                SetSlotSpec(slot, string.Empty);
                _context.HotkeyService.Reregister();
                RegisterAndReport(true, false);
                _reportStatus("已停止录制「" + GetSlotName(slot) + "」热键", LiveSessionStatusTone.Info);
            }
        }

        /// <summary>
        /// Restores the three defaults, then registers with failure reporting on, so a default
        /// already held elsewhere produces a warning before the success message.
        /// </summary>
        public void ResetToDefaults()
        {
            CancelRecording(false);
            _selectRoiSpec = HotkeyBinding.DefaultScreenshotMenuSpec;
            _menuTranslateSpec = HotkeyBinding.DefaultMenuTranslateSpec;
            _quickTranslateSpec = HotkeyBinding.DefaultQuickTranslateSpec;
            _context.HotkeyService.Reregister();
            RegisterAndReport(true, true);
            _reportStatus("已恢复全部热键为默认值 F1/F2/F11", LiveSessionStatusTone.Success);
        }

        /// <summary>
        /// Returns at once when nothing is recording, so callers may call it unconditionally. With
        /// restoreRegistration false the caller must re-register itself, and the displays reuse the
        /// last report.
        /// </summary>
        public void CancelRecording(bool restoreRegistration = true)
        {
            if (!_recordingSlot.HasValue)
            {
                return;
            }
            _recordingSlot = null;
            if (restoreRegistration)
            {
                HotkeyRegistrationReport hotkeyRegistrationReport = _context.HotkeyService.Reregister();
                UpdateSlotDisplays(hotkeyRegistrationReport);
            }
            else
            {
                UpdateSlotDisplays(_context.HotkeyService.LastReport);
            }
        }

        /// <summary>
        /// Returns false when not recording so the caller can handle the key normally. Otherwise
        /// every path marks the event handled and returns true, and a rejected key leaves recording
        /// active.
        /// </summary>
        public bool HandleRecordingKey(KeyEventArgs e)
        {
            if (!_recordingSlot.HasValue)
            {
                return false;
            }
            HotkeyActionSlot slot = _recordingSlot.Value;
            e.Handled = true;
            // Alt combinations arrive as Key.System with the real key in SystemKey. For example,
            // Alt+F gives Key.System and the code uses SystemKey F.
            Key key = ((e.Key == Key.System) ? e.SystemKey : e.Key);
            if (key == Key.Escape)
            {
                CancelRecording(true);
                return true;
            }
            // Modifier-only presses (the LeftShift..RightAlt range of the Key enum, both Win keys)
            // and dead-key processing are swallowed while the main key is awaited.
            if (key is Key.LWin or Key.RWin or (>= Key.LeftShift and <= Key.RightAlt) or Key.DeadCharProcessed)
            {
                return true;
            }
            if (!TryGetKeyName(key, out string text))
            {
                _reportStatus($"不支持将「{key}」用作全局热键（请使用字母、数字、F1–F24、方向键、Shift/Ctrl/Alt/Win 或 Tab 等，或按 Esc 取消）", LiveSessionStatusTone.Warning);
                return true;
            }
            // Modifiers are read at event time in a fixed order: Ctrl, Alt, Shift, Win. For
            // example, holding Shift and Ctrl and pressing K builds "Ctrl+Shift+K".
            List<string> list = new List<string>(5);
            ModifierKeys modifiers = Keyboard.Modifiers;
            if (modifiers.HasFlag(ModifierKeys.Control))
            {
                list.Add("Ctrl");
            }
            if (modifiers.HasFlag(ModifierKeys.Alt))
            {
                list.Add("Alt");
            }
            if (modifiers.HasFlag(ModifierKeys.Shift))
            {
                list.Add("Shift");
            }
            if (modifiers.HasFlag(ModifierKeys.Windows))
            {
                list.Add("Win");
            }
            list.Add(text);
            // If parsing fails, the parser's error or a fallback text is reported and recording
            // continues.
            if (!HotkeyBinding.TryParse(string.Join("+", list), out HotkeyBinding? binding, out string? error) || binding == null)
            {
                _reportStatus(error ?? "当前组合无法识别：", LiveSessionStatusTone.Warning);
                return true;
            }
            // The canonical form is what gets stored and compared with the other slots,
            // case-insensitively.
            string canonicalString = binding.ToCanonicalString();
            HotkeyActionSlot? conflictingSlot = FindConflictingSlot(slot, canonicalString);
            // On a match with another slot the spec is left unchanged and recording stays on, so
            // the user can press another combination.
            if (conflictingSlot.HasValue)
            {
                HotkeyActionSlot otherSlot = conflictingSlot.Value;
                _reportStatus($"热键已保存（{binding.FormatDisplay(false, true)}），与「{GetSlotName(otherSlot)}」相同会重复绑定失败，请换一个组合", LiveSessionStatusTone.Warning);
                return true;
            }
            // Recording is cleared before the spec is stored, so the refresh below draws the set
            // state. The service is re-registered and then given all three specs, and settings are
            // saved whether or not the new key registered.
            _recordingSlot = null;
            SetSlotSpec(slot, canonicalString);
            _context.HotkeyService.Reregister();
            HotkeyRegistrationReport hotkeyRegistrationReport = _context.HotkeyService.Register(_selectRoiSpec, _menuTranslateSpec, _quickTranslateSpec);
            UpdateSlotDisplays(hotkeyRegistrationReport);
            _saveSettings();
            // The report's flag for the recorded slot decides between the success and warning
            // messages. The default arm returns true.
            bool registered = (slot switch
            {
                HotkeyActionSlot.SelectRoi => hotkeyRegistrationReport.SelectRoiRegistered,
                HotkeyActionSlot.MenuTranslate => hotkeyRegistrationReport.MenuTranslateRegistered,
                HotkeyActionSlot.QuickTranslate => hotkeyRegistrationReport.QuickTranslateRegistered,
                _ => true,
            });
            string display = binding.FormatDisplay(false, true);
            if (registered)
            {
                _reportStatus($"已设置「{GetSlotName(slot)}」为 {display}（立即生效，配置已保存）", LiveSessionStatusTone.Success);
                return true;
            }
            _reportStatus("该组合未能注册（可能被其他程序占用），请换一个组合。错误信息： " + display, LiveSessionStatusTone.Warning);
            return true;
        }

        /// <summary>
        /// Checks select, menu and quick in that order, skipping the slot being edited, and returns
        /// the first slot whose spec matches.
        /// </summary>
        private HotkeyActionSlot? FindConflictingSlot(HotkeyActionSlot slot, string spec)
        {
            if (slot != HotkeyActionSlot.SelectRoi && string.Equals(_selectRoiSpec, spec, StringComparison.OrdinalIgnoreCase))
            {
                return HotkeyActionSlot.SelectRoi;
            }
            if (slot != HotkeyActionSlot.MenuTranslate && string.Equals(_menuTranslateSpec, spec, StringComparison.OrdinalIgnoreCase))
            {
                return HotkeyActionSlot.MenuTranslate;
            }
            if (slot != HotkeyActionSlot.QuickTranslate && string.Equals(_quickTranslateSpec, spec, StringComparison.OrdinalIgnoreCase))
            {
                return HotkeyActionSlot.QuickTranslate;
            }
            return null;
        }

        /// <summary>
        /// A slot value outside the three cases leaves every spec unchanged.
        /// </summary>
        private void SetSlotSpec(HotkeyActionSlot slot, string spec)
        {
            switch (slot)
            {
                case HotkeyActionSlot.SelectRoi:
                    _selectRoiSpec = spec;
                    break;
                case HotkeyActionSlot.MenuTranslate:
                    _menuTranslateSpec = spec;
                    break;
                case HotkeyActionSlot.QuickTranslate:
                    _quickTranslateSpec = spec;
                    break;
            }
        }

        /// <summary>
        /// Names used inside status messages. Any other value gets a generic name.
        /// </summary>
        private static string GetSlotName(HotkeyActionSlot slot)
        {
            return slot switch
            {
                HotkeyActionSlot.SelectRoi => "全屏截图选择区域",
                HotkeyActionSlot.MenuTranslate => "菜单翻译",
                HotkeyActionSlot.QuickTranslate => "快速翻译",
                _ => "热键"
            };
        }

        /// <summary>
        /// Maps the three fixed Tag strings to slots. An unknown tag returns false with SelectRoi
        /// as a placeholder out value.
        /// </summary>
        private static bool TryParseSlotTag(string tag, out HotkeyActionSlot slot)
        {
            if (!(tag == "hotkey-select-roi"))
            {
                if (tag == "hotkey-menu-translate")
                {
                    slot = HotkeyActionSlot.MenuTranslate;
                    return true;
                }
                if (tag == "hotkey-quick-translate")
                {
                    slot = HotkeyActionSlot.QuickTranslate;
                    return true;
                }
                slot = HotkeyActionSlot.SelectRoi;
                return false;
            }
            slot = HotkeyActionSlot.SelectRoi;
            return true;
        }

        /// <summary>
        /// Letters use their enum name. Digit-row keys map by offset: D7 gives '0' + 7 = "7".
        /// Numpad keys map to "NumPadN" and F1–F12 use their enum name. The remaining listed keys
        /// get fixed names, and any other key yields an empty name and false.
        /// </summary>
        private static bool TryGetKeyName(Key key, out string name)
        {
            if (key >= Key.A && key <= Key.Z)
            {
                name = key.ToString();
                return true;
            }
            if (key >= Key.D0 && key <= Key.D9)
            {
                char c = (char)('0' + (key - Key.D0));
                name = c.ToString();
                return true;
            }
            if (key >= Key.NumPad0 && key <= Key.NumPad9)
            {
                // Subtracting the enum values gives the digit. For example, NumPad3 minus NumPad0
                // is 3, which gives "NumPad3".
                name = $"NumPad{key - Key.NumPad0}";
                return true;
            }
            if (key >= Key.F1 && key <= Key.F12)
            {
                name = key.ToString();
                return true;
            }
            switch (key)
            {
                case Key.Space:
                    name = "Space";
                    break;
                case Key.Tab:
                    name = "Tab";
                    break;
                case Key.Insert:
                    name = "Insert";
                    break;
                case Key.Delete:
                    name = "Delete";
                    break;
                case Key.Home:
                    name = "Home";
                    break;
                case Key.End:
                    name = "End";
                    break;
                case Key.PageUp:
                    name = "PageUp";
                    break;
                case Key.PageDown:
                    name = "PageDown";
                    break;
                case Key.Up:
                    name = "Up";
                    break;
                case Key.Down:
                    name = "Down";
                    break;
                case Key.Left:
                    name = "Left";
                    break;
                case Key.Right:
                    name = "Right";
                    break;
                case Key.OemTilde:
                    name = "OemTilde";
                    break;
                case Key.OemMinus:
                    name = "OemMinus";
                    break;
                case Key.OemPlus:
                    name = "OemPlus";
                    break;
                case Key.OemOpenBrackets:
                    name = "OemOpenBrackets";
                    break;
                case Key.OemCloseBrackets:
                    name = "OemCloseBrackets";
                    break;
                default:
                    name = string.Empty;
                    break;
            }
            return !string.IsNullOrEmpty(name);
        }

        /// <summary>
        /// Nested and private, so slots are visible only as Tag strings and spec properties outside
        /// this class.
        /// </summary>
        private enum HotkeyActionSlot
        {
            SelectRoi = 0,
            MenuTranslate = 1,
            QuickTranslate = 2
        }
    }
}
