/*
 * Connects the window's markup to its code while the markup is being loaded: the loader calls
 * Connect once for each numbered element, passing the object it just created, and each case either
 * stores that object in a field, subscribes window handler methods to its events, or both. Ids
 * follow the order elements appear in the markup, so fields fill in one after another, and a field
 * with a higher id than the element being connected is still null at that moment. Many handlers
 * are shared: whole groups of checkboxes, sliders and combo boxes in one settings area feed a
 * single change handler, and several buttons in different places call the same click handler. An
 * id that no case matches leaves the switch and sets the initialized flag instead of returning.
 */
namespace PS5Translator.Windows.Views {
    using PS5Translator.Windows.Controls;
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Documents;
    using System.Windows.Ink;
    using System.Windows.Input;
    using System.Windows.Markup;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Effects;
    using System.Windows.Media.Media3D;
    using System.Windows.Media.TextFormatting;
    using System.Windows.Shapes;
    
    
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {

        /// <summary>
        /// Explicit implementation of IComponentConnector.Connect, so it can only be reached
        /// through that interface and never as a plain window method. DebuggerNonUserCode makes the
        /// debugger step over it, and EditorBrowsable Never keeps it out of completion lists.
        /// Precondition: target must be an instance of the type the matching case casts to; every
        /// cast is a direct cast, so a mismatch throws InvalidCastException instead of yielding
        /// null. For example, if the element given id 35 were changed to a TextBox while RootBorder
        /// stays typed as Border, loading would fail at case 2. Handlers are added with += and
        /// nothing checks for an earlier subscription, so each id must be connected only once per
        /// load.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "8.0.34.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            // Dispatches on the number the loader assigned. Every listed case ends with return, so
            // at most one case runs per call and control only reaches the statement after the
            // switch when the id matches none of them.
            switch (connectionId)
            {
            // Id 1 stands for the window itself, so target is ignored and the handlers go on this.
            // PreviewKeyDown is a tunnelling event that starts at the window, so
            // MainWindow_PreviewKeyDown sees every key press before the focused child control
            // does, including keys a TextBox would otherwise consume; setting Handled there stops
            // the key from reaching the child at all. SizeChanged also fires on the first layout
            // pass, when the size moves from zero to its initial value, not only on user resizes.
            case 1:
            this.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.MainWindow_PreviewKeyDown);
            this.SizeChanged += new System.Windows.SizeChangedEventHandler(this.MainWindow_SizeChanged);
            return;
            case 2:
            // RootBorder, MainGrid and the elements after them are stored so code-behind can reach
            // them by field. Because of the load order, code that runs while loading is in
            // progress, such as a handler fired by an initial value set in markup, can find fields
            // with higher ids still null.
            this.RootBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 3:
            this.MainGrid = ((System.Windows.Controls.Grid)(target));
            return;
            case 4:
            this.CoverImage = ((System.Windows.Controls.Image)(target));
            return;
            case 5:
            // Transforms get connection ids just like visual elements. Keeping CoverScale,
            // CoverOffset, PreviewOffset and ThumbnailScale as fields lets code change scale
            // factors and offsets directly, which moves or resizes the image they are attached to
            // without touching its layout properties.
            this.CoverScale = ((System.Windows.Media.ScaleTransform)(target));
            return;
            case 6:
            this.CoverOffset = ((System.Windows.Media.TranslateTransform)(target));
            return;
            case 7:
            // OverlayCanvas is a Canvas, so its children are placed by the attached Left and Top
            // values set on them instead of by the panel's own arrangement; anything drawn over
            // the preview has to be positioned that way.
            this.OverlayCanvas = ((System.Windows.Controls.Canvas)(target));
            return;
            case 8:
            this.PreviewImage = ((System.Windows.Controls.Image)(target));
            return;
            case 9:
            this.PreviewOffset = ((System.Windows.Media.TranslateTransform)(target));
            return;
            case 10:
            this.PreviewGrid = ((System.Windows.Controls.Grid)(target));
            return;
            case 11:
            this.ThumbnailImage = ((System.Windows.Controls.Image)(target));
            return;
            case 12:
            this.ThumbnailScale = ((System.Windows.Media.ScaleTransform)(target));
            return;
            // Id 13 is an unnamed Border: no field keeps it, so later code cannot reach it, and
            // its only role is to forward left-button presses to
            // HeaderDragZone_MouseLeftButtonDown. Id 61 wires a second unnamed Border to the same
            // handler, so both areas behave the same way on a press.
            case 13:
            ((System.Windows.Controls.Border)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.HeaderDragZone_MouseLeftButtonDown);
            return;
            case 14:
            // StatusRun is a Run, an inline text element that lives inside a TextBlock rather than
            // a control of its own. Changing its Text replaces just that span, leaving any other
            // inlines of the same TextBlock unchanged.
            this.StatusRun = ((System.Windows.Documents.Run)(target));
            return;
            case 15:
            // ToggleThemeButton is kept as a field and also gets its Click handler here, so code
            // can change its look or state while the click still reaches ToggleTheme_Click.
            this.ToggleThemeButton = ((System.Windows.Controls.Button)(target));
            this.ToggleThemeButton.Click += new System.Windows.RoutedEventHandler(this.ToggleTheme_Click);
            return;
            case 16:
            this.CloseIcon = ((System.Windows.Shapes.Path)(target));
            return;
            case 17:
            this.TitleText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 18:
            // StatusDot, StatusText, ProgressText and the dot and label pairs that follow are
            // display-only elements: they get fields but no handlers, so they change only when
            // code writes to them.
            this.StatusDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 19:
            this.StatusText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 20:
            this.ProgressText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 21:
            // MouseLeftButtonUp on a StackPanel is a bubbling event, so it also arrives when the
            // release happens over any child inside ActionPanel. A panel whose Background is null
            // is not hit-testable in its empty gaps, so releases there reach
            // SidebarConnectionPanel_MouseLeftButtonUp only if the panel has a background brush
            // set.
            this.ActionPanel = ((System.Windows.Controls.StackPanel)(target));
            this.ActionPanel.MouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.SidebarConnectionPanel_MouseLeftButtonUp);
            return;
            case 22:
            this.ProgressGrid = ((System.Windows.Controls.Grid)(target));
            return;
            case 23:
            this.ProgressDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 24:
            this.ProgressLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 25:
            this.ErrorGrid = ((System.Windows.Controls.Grid)(target));
            return;
            case 26:
            this.ErrorDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 27:
            this.ErrorText = ((System.Windows.Controls.TextBlock)(target));
            return;
            // Ids 28 and 32 both call OpenNewPresetBox_Click, once from an unnamed Button and once
            // from an unnamed MenuItem. The sender is a different type in each case, so the
            // handler receives two kinds of sender for the same action.
            case 28:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenNewPresetBox_Click);
            return;
            case 29:
            // PresetMoreMenuButton opens its menu through PresetMoreMenu_Click. The ContextMenu
            // with id 30 and its menu items 31 to 33 sit next to it in the id order, so that
            // menu's items are wired in the same pass as the button.
            this.PresetMoreMenuButton = ((System.Windows.Controls.Button)(target));
            this.PresetMoreMenuButton.Click += new System.Windows.RoutedEventHandler(this.PresetMoreMenu_Click);
            return;
            case 30:
            // LanguageMenu is stored so code can open it or change its items. A ContextMenu shows
            // its items in a popup of its own, outside the window's normal layout, so its size and
            // position do not affect the window.
            this.LanguageMenu = ((System.Windows.Controls.ContextMenu)(target));
            return;
            case 31:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OverwritePreset_Click);
            return;
            case 32:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenNewPresetBox_Click);
            return;
            case 33:
            // DeletePresetMenuItem is the only item of this menu kept as a field, so code can
            // enable, disable or hide the delete entry. The overwrite and new-preset items (31,
            // 32) are wired anonymously and cannot be changed later through a field.
            this.DeletePresetMenuItem = ((System.Windows.Controls.MenuItem)(target));
            this.DeletePresetMenuItem.Click += new System.Windows.RoutedEventHandler(this.DeletePreset_Click);
            return;
            case 34:
            // SelectionChanged on LanguageCombo also fires when the selection is set from code or
            // from an initial value in markup, not only when the user picks an item.
            // PresetCombo_SelectionChanged therefore has to cope with selections that no user
            // made, and with ones made while later fields are still null during loading.
            this.LanguageCombo = ((System.Windows.Controls.ComboBox)(target));
            this.LanguageCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.PresetCombo_SelectionChanged);
            return;
            case 35:
            this.LanguagePanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 36:
            // KeyDown is a bubbling event raised after the TextBox has handled the key. Editing
            // keys the TextBox uses itself, such as arrows, Backspace or Delete, are marked
            // handled and never reach NewPresetNameBox_KeyDown, while keys a single-line box
            // leaves alone, such as Enter and Escape, still arrive. The text boxes at ids 108 and
            // 351 use PreviewKeyDown instead and see every key first.
            this.SearchBox = ((System.Windows.Controls.TextBox)(target));
            this.SearchBox.KeyDown += new System.Windows.Input.KeyEventHandler(this.NewPresetNameBox_KeyDown);
            return;
            case 37:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ConfirmSaveNewPreset_Click);
            return;
            case 38:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CancelNewPreset_Click);
            return;
            case 39:
            this.OpenWebGuidesButton = ((System.Windows.Controls.Button)(target));
            // OpenWebGuidesButton gets a field and a click handler in one step, the same shape
            // used by most named buttons in this method.
            this.OpenWebGuidesButton.Click += new System.Windows.RoutedEventHandler(this.OpenWebGuides_Click);
            return;
            case 40:
            this.SearchBorder = ((System.Windows.Controls.Border)(target));
            // MouseEnter and MouseLeave are direct events raised on SearchBorder itself when the
            // pointer crosses its outer edge; moving between its children does not raise them
            // again. SidebarQuickTipCard_MouseEnter and SidebarQuickTipCard_MouseLeave therefore
            // run once per entry and once per exit of the whole card.
            this.SearchBorder.MouseEnter += new System.Windows.Input.MouseEventHandler(this.SidebarQuickTipCard_MouseEnter);
            this.SearchBorder.MouseLeave += new System.Windows.Input.MouseEventHandler(this.SidebarQuickTipCard_MouseLeave);
            return;
            case 41:
            this.SearchHint = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 42:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SidebarTipPrev_Click);
            return;
            case 43:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SidebarTipNext_Click);
            return;
            case 44:
            this.SearchResultText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 45:
            // SidebarTipActionButton is kept as a field so its content or visibility can follow
            // whichever tip the previous and next handlers select; its click goes to
            // SidebarTipAction_Click.
            this.SidebarTipActionButton = ((System.Windows.Controls.Button)(target));
            this.SidebarTipActionButton.Click += new System.Windows.RoutedEventHandler(this.SidebarTipAction_Click);
            return;
            case 46:
            this.EmptyStateText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 47:
            this.EmptyStatePanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 48:
            this.InstallButton = ((System.Windows.Controls.Button)(target));
            // InstallButton, UpdateButton, RemoveButton and BackButton all call
            // OpenCommunityLink_Click, and eight more unnamed buttons at ids 677 to 680 and 695 to
            // 698 call it too, twelve in all. The handler receives only the clicked button as
            // sender, so anything that differs between these twelve buttons has to come from that
            // sender.
            this.InstallButton.Click += new System.Windows.RoutedEventHandler(this.OpenCommunityLink_Click);
            return;
            case 49:
            this.UpdateButton = ((System.Windows.Controls.Button)(target));
            this.UpdateButton.Click += new System.Windows.RoutedEventHandler(this.OpenCommunityLink_Click);
            return;
            case 50:
            this.RemoveButton = ((System.Windows.Controls.Button)(target));
            this.RemoveButton.Click += new System.Windows.RoutedEventHandler(this.OpenCommunityLink_Click);
            return;
            case 51:
            this.BackButton = ((System.Windows.Controls.Button)(target));
            this.BackButton.Click += new System.Windows.RoutedEventHandler(this.OpenCommunityLink_Click);
            return;
            case 52:
            this.SidebarConnectionRadio = ((System.Windows.Controls.RadioButton)(target));
            // Nine radio buttons, ids 52 to 60, share Nav_Checked. Only Checked is subscribed, not
            // Unchecked, so the handler runs for the button that becomes selected and never for
            // the one that loses selection. A radio button that starts checked in markup raises
            // Checked while loading, when fields with ids above its own are still null.
            this.SidebarConnectionRadio.Checked += new System.Windows.RoutedEventHandler(this.Nav_Checked);
            return;
            case 53:
            this.ThemeRadioDark = ((System.Windows.Controls.RadioButton)(target));
            this.ThemeRadioDark.Checked += new System.Windows.RoutedEventHandler(this.Nav_Checked);
            return;
            case 54:
            this.JumpAppearanceButton = ((System.Windows.Controls.RadioButton)(target));
            this.JumpAppearanceButton.Checked += new System.Windows.RoutedEventHandler(this.Nav_Checked);
            return;
            case 55:
            this.JumpTtsButton = ((System.Windows.Controls.RadioButton)(target));
            this.JumpTtsButton.Checked += new System.Windows.RoutedEventHandler(this.Nav_Checked);
            return;
            case 56:
            this.JumpModelsButton = ((System.Windows.Controls.RadioButton)(target));
            this.JumpModelsButton.Checked += new System.Windows.RoutedEventHandler(this.Nav_Checked);
            return;
            case 57:
            this.RegionRadioJp = ((System.Windows.Controls.RadioButton)(target));
            this.RegionRadioJp.Checked += new System.Windows.RoutedEventHandler(this.Nav_Checked);
            return;
            case 58:
            this.RegionRadioUs = ((System.Windows.Controls.RadioButton)(target));
            this.RegionRadioUs.Checked += new System.Windows.RoutedEventHandler(this.Nav_Checked);
            return;
            case 59:
            this.RegionRadioOther = ((System.Windows.Controls.RadioButton)(target));
            this.RegionRadioOther.Checked += new System.Windows.RoutedEventHandler(this.Nav_Checked);
            return;
            case 60:
            this.RegionRadioAll = ((System.Windows.Controls.RadioButton)(target));
            this.RegionRadioAll.Checked += new System.Windows.RoutedEventHandler(this.Nav_Checked);
            return;
            case 61:
            ((System.Windows.Controls.Border)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.HeaderDragZone_MouseLeftButtonDown);
            return;
            case 62:
            // StartStopButton is one field with one Click handler, StartStop_Click, so starting
            // and stopping share the same handler.
            this.StartStopButton = ((System.Windows.Controls.Button)(target));
            this.StartStopButton.Click += new System.Windows.RoutedEventHandler(this.StartStop_Click);
            return;
            case 63:
            this.ShareIcon = ((System.Windows.Shapes.Path)(target));
            return;
            case 64:
            this.ShareText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 65:
            // SelectRoiButton calls SelectRoi_Click; the unnamed buttons at ids 575 and 608 call
            // the same method, so the same selection action can be started from three places.
            this.SelectRoiButton = ((System.Windows.Controls.Button)(target));
            this.SelectRoiButton.Click += new System.Windows.RoutedEventHandler(this.SelectRoi_Click);
            return;
            case 66:
            this.DownloadBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 67:
            this.DownloadText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 68:
            // TranslateMenuButton opens its menu through TranslateMenu_Click. The status and queue
            // elements after it (69 to 73) are display-only fields with no handlers.
            this.TranslateMenuButton = ((System.Windows.Controls.Button)(target));
            this.TranslateMenuButton.Click += new System.Windows.RoutedEventHandler(this.TranslateMenu_Click);
            return;
            case 69:
            this.PauseIcon = ((System.Windows.Shapes.Path)(target));
            return;
            case 70:
            this.PauseDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 71:
            this.MenuStatusText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 72:
            this.QueueBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 73:
            this.QueueText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 74:
            this.ArModePopup = ((System.Windows.Controls.Primitives.Popup)(target));
            // ArModePopup is a Popup, whose content is shown in a separate top-level window. The
            // PreviewKeyDown handler is attached to the popup element itself, so
            // MainScreenArModePopup_PreviewKeyDown runs for keys pressed while focus is inside the
            // popup's content.
            this.ArModePopup.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.MainScreenArModePopup_PreviewKeyDown);
            return;
            case 75:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.MainRunMenuTranslateNow_Click);
            return;
            case 76:
            this.QueueCancelButton = ((System.Windows.Controls.Button)(target));
            // Ids 76 to 79 are four named buttons that all call MainScreenArMode_Click. Since they
            // share one handler, the sender, which is one of these four fields, is the only thing
            // that tells the handler which button was clicked.
            this.QueueCancelButton.Click += new System.Windows.RoutedEventHandler(this.MainScreenArMode_Click);
            return;
            case 77:
            this.QueueRetryButton = ((System.Windows.Controls.Button)(target));
            this.QueueRetryButton.Click += new System.Windows.RoutedEventHandler(this.MainScreenArMode_Click);
            return;
            case 78:
            this.QueueSkipButton = ((System.Windows.Controls.Button)(target));
            this.QueueSkipButton.Click += new System.Windows.RoutedEventHandler(this.MainScreenArMode_Click);
            return;
            case 79:
            this.QueueClearButton = ((System.Windows.Controls.Button)(target));
            this.QueueClearButton.Click += new System.Windows.RoutedEventHandler(this.MainScreenArMode_Click);
            return;
            case 80:
            this.QuickTranslateButton = ((System.Windows.Controls.Button)(target));
            // QuickTranslateButton calls QuickTranslate_Click, separate from the translate-now
            // button of id 75.
            this.QuickTranslateButton.Click += new System.Windows.RoutedEventHandler(this.QuickTranslate_Click);
            return;
            case 81:
            this.HistoryBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 82:
            this.HistoryText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 83:
            this.HistoryButton = ((System.Windows.Controls.Button)(target));
            // HistoryButton calls SendLanTestSubtitle_Click; the buttons at ids 300 and 584 call
            // the same method, so all three perform one action despite their different field
            // names.
            this.HistoryButton.Click += new System.Windows.RoutedEventHandler(this.SendLanTestSubtitle_Click);
            return;
            case 84:
            this.HistoryGrid = ((System.Windows.Controls.Grid)(target));
            return;
            case 85:
            this.HistoryDeleteButton = ((System.Windows.Controls.Button)(target));
            // HistoryDeleteButton calls OpenUpdateDialog_Click, the same handler as the button at
            // id 688, so both buttons open the same dialog.
            this.HistoryDeleteButton.Click += new System.Windows.RoutedEventHandler(this.OpenUpdateDialog_Click);
            return;
            case 86:
            this.HistoryDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 87:
            this.HistoryTitle = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 88:
            this.HistoryOpenButton = ((System.Windows.Controls.Button)(target));
            // HistoryOpenButton calls OpenRemoteDictStoreFromPill_Click, also wired to the unnamed
            // button at id 275.
            this.HistoryOpenButton.Click += new System.Windows.RoutedEventHandler(this.OpenRemoteDictStoreFromPill_Click);
            return;
            case 89:
            this.HistoryDate = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 90:
            this.ActiveGameHeaderButton = ((System.Windows.Controls.Button)(target));
            // ActiveGameHeaderButton is kept as a field and calls ActiveGameHeader_Click; the
            // favourite display elements around it (91, 94, 96 to 99) have no handlers.
            this.ActiveGameHeaderButton.Click += new System.Windows.RoutedEventHandler(this.ActiveGameHeader_Click);
            return;
            case 91:
            this.FavoriteText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 92:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.MinimizeWindow_Click);
            return;
            case 93:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.MaxRestoreWindow_Click);
            return;
            case 94:
            this.FavoriteIcon = ((System.Windows.Shapes.Path)(target));
            return;
            case 95:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CloseWindow_Click);
            return;
            case 96:
            this.FavoriteLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 97:
            this.FavoriteDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 98:
            this.FavoriteCount = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 99:
            this.FavoriteBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 100:
            this.RejectAutoGameButton = ((System.Windows.Controls.Button)(target));
            // RejectAutoGameButton and DismissGamePromptButton each have their own handler, so
            // rejecting a detected game and just closing the prompt go through different methods.
            this.RejectAutoGameButton.Click += new System.Windows.RoutedEventHandler(this.RejectAutoGame_Click);
            return;
            case 101:
            this.DismissGamePromptButton = ((System.Windows.Controls.Button)(target));
            this.DismissGamePromptButton.Click += new System.Windows.RoutedEventHandler(this.DismissGamePrompt_Click);
            return;
            case 102:
            // NotifyDot, NotifyText, NotifyTitle and NotifyBorder are display-only fields; code
            // changes them directly to show a notice.
            this.NotifyDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 103:
            this.NotifyText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 104:
            this.NotifyTitle = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 105:
            this.NotifyBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 106:
            // TagWrapPanel and FilterWrapPanel are WrapPanels, which lay children in a row and
            // start a new row when the available width runs out, so the number of rows depends on
            // the window width.
            this.TagWrapPanel = ((System.Windows.Controls.WrapPanel)(target));
            return;
            case 107:
            this.FilterWrapPanel = ((System.Windows.Controls.WrapPanel)(target));
            return;
            case 108:
            // PromptGameInputBox gets five handlers. GotFocus is the routed logical-focus event,
            // while LostKeyboardFocus fires whenever keyboard focus leaves the box, including when
            // it moves to another window, so the two are not exact mirrors.
            // PreviewMouseLeftButtonDown tunnels and runs before the TextBox places the caret.
            // TextChanged runs on every edit, including text set from code. PreviewKeyDown sees
            // each key before the TextBox acts on it. The popup and list at ids 110 and 111 follow
            // right after it in the id order.
            this.PromptGameInputBox = ((System.Windows.Controls.TextBox)(target));
            this.PromptGameInputBox.GotFocus += new System.Windows.RoutedEventHandler(this.PromptGameInputBox_GotFocus);
            this.PromptGameInputBox.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.PromptGameInputBox_LostKeyboardFocus);
            this.PromptGameInputBox.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.PromptGameInputBox_PreviewMouseLeftButtonDown);
            this.PromptGameInputBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.PromptGameInputBox_TextChanged);
            this.PromptGameInputBox.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.PromptGameInputBox_PreviewKeyDown);
            return;
            case 109:
            this.FilterLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 110:
            // FilterPopup is stored without handlers, so it opens and closes only when code sets
            // IsOpen or a binding does.
            this.FilterPopup = ((System.Windows.Controls.Primitives.Popup)(target));
            return;
            case 111:
            this.FilterList = ((System.Windows.Controls.ListBox)(target));
            // PreviewMouseLeftButtonDown on FilterList is a tunnelling event, so
            // PromptGameAcList_PreviewMouseLeftButtonDown runs before the ListBoxItem under the
            // pointer handles the press and changes the selection; marking it handled there stops
            // that selection change.
            this.FilterList.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.PromptGameAcList_PreviewMouseLeftButtonDown);
            return;
            case 112:
            this.ConfirmPromptGameButton = ((System.Windows.Controls.Button)(target));
            // ConfirmPromptGameButton calls ConfirmPromptGame_Click, separate from the text box
            // handlers above, so a game name can be confirmed either by the button or by whatever
            // the key handler does.
            this.ConfirmPromptGameButton.Click += new System.Windows.RoutedEventHandler(this.ConfirmPromptGame_Click);
            return;
            case 113:
            this.FilterEnabledCheck = ((System.Windows.Controls.CheckBox)(target));
            // Checked and Unchecked both go to AutoStyleByGameCheck_Changed, so one method sees
            // both directions and must read IsChecked to know the new state. The checkbox at id
            // 361 uses the same handler, so a change from either box reaches the same method.
            this.FilterEnabledCheck.Checked += new System.Windows.RoutedEventHandler(this.AutoStyleByGameCheck_Changed);
            this.FilterEnabledCheck.Unchecked += new System.Windows.RoutedEventHandler(this.AutoStyleByGameCheck_Changed);
            return;
            case 114:
            this.FilterBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 115:
            this.SwitchInstantPacingButton = ((System.Windows.Controls.Button)(target));
            // Ids 115 and 116 are a pair of buttons for one notice: one switches pacing, the other
            // dismisses; each has its own handler.
            this.SwitchInstantPacingButton.Click += new System.Windows.RoutedEventHandler(this.SwitchInstantPacing_Click);
            return;
            case 116:
            this.DismissTypewriterNoticeButton = ((System.Windows.Controls.Button)(target));
            this.DismissTypewriterNoticeButton.Click += new System.Windows.RoutedEventHandler(this.DismissTypewriterNotice_Click);
            return;
            case 117:
            this.FilterCountText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 118:
            this.FilterHintText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 119:
            this.ResultBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 120:
            // Ids 120 and 121 form the same accept and dismiss pair for another alert, again with
            // one handler each.
            this.AcceptTurboSwitchNanoButton = ((System.Windows.Controls.Button)(target));
            this.AcceptTurboSwitchNanoButton.Click += new System.Windows.RoutedEventHandler(this.AcceptTurboSwitchNano_Click);
            return;
            case 121:
            this.DismissTurboAlertButton = ((System.Windows.Controls.Button)(target));
            this.DismissTurboAlertButton.Click += new System.Windows.RoutedEventHandler(this.DismissTurboAlert_Click);
            return;
            case 122:
            this.ResultText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 123:
            // ThemesPage is typed as ThemesPageView from the PS5Translator.Windows.Controls
            // namespace, so the markup element at id 123 has to be that control or a subclass of
            // it for the cast to succeed.
            this.ThemesPage = ((PS5Translator.Windows.Controls.ThemesPageView)(target));
            return;
            case 124:
            this.ThemesScroller = ((System.Windows.Controls.ScrollViewer)(target));
            return;
            case 125:
            this.ThemesApplyButton = ((System.Windows.Controls.Button)(target));
            // ThemesApplyButton calls StartAppTour_Click and ThemesResetButton calls
            // OpenQuickSetup_Click; the buttons at ids 672 and 673 use the same two handlers, so
            // each action has two entry points.
            this.ThemesApplyButton.Click += new System.Windows.RoutedEventHandler(this.StartAppTour_Click);
            return;
            case 126:
            this.ThemesResetButton = ((System.Windows.Controls.Button)(target));
            this.ThemesResetButton.Click += new System.Windows.RoutedEventHandler(this.OpenQuickSetup_Click);
            return;
            case 127:
            this.PlayModeCombo = ((System.Windows.Controls.ComboBox)(target));
            // PlayModeCombo reports changes through SourceModeCombo_SelectionChanged, which, like
            // any SelectionChanged handler, also runs when the selection is set from code or from
            // an initial value in markup.
            this.PlayModeCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.SourceModeCombo_SelectionChanged);
            return;
            case 128:
            this.ThemesRadioDefault = ((System.Windows.Controls.RadioButton)(target));
            // ThemesRadioDefault and SmartTvRadio (ids 128 and 130) share PrimaryPlayMode_Checked
            // with Checked only, so the handler runs just for the newly selected button; the image
            // at id 129 sits between them in the id order.
            this.ThemesRadioDefault.Checked += new System.Windows.RoutedEventHandler(this.PrimaryPlayMode_Checked);
            return;
            case 129:
            this.ThemesPreviewImage = ((System.Windows.Controls.Image)(target));
            return;
            case 130:
            this.SmartTvRadio = ((System.Windows.Controls.RadioButton)(target));
            this.SmartTvRadio.Checked += new System.Windows.RoutedEventHandler(this.PrimaryPlayMode_Checked);
            return;
            case 131:
            this.ThemesIconImage = ((System.Windows.Controls.Image)(target));
            return;
            case 132:
            this.ThemesBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 133:
            this.ThemesRadioOne = ((System.Windows.Controls.RadioButton)(target));
            // Four radio buttons, ids 133 to 136, share PcMethodRadio_Checked. As with the other
            // radio groups here, only Checked is subscribed, so the handler sees only the newly
            // chosen button.
            this.ThemesRadioOne.Checked += new System.Windows.RoutedEventHandler(this.PcMethodRadio_Checked);
            return;
            case 134:
            this.ThemesRadioTwo = ((System.Windows.Controls.RadioButton)(target));
            this.ThemesRadioTwo.Checked += new System.Windows.RoutedEventHandler(this.PcMethodRadio_Checked);
            return;
            case 135:
            this.ThemesRadioThree = ((System.Windows.Controls.RadioButton)(target));
            this.ThemesRadioThree.Checked += new System.Windows.RoutedEventHandler(this.PcMethodRadio_Checked);
            return;
            case 136:
            this.ThemesRadioFour = ((System.Windows.Controls.RadioButton)(target));
            this.ThemesRadioFour.Checked += new System.Windows.RoutedEventHandler(this.PcMethodRadio_Checked);
            return;
            case 137:
            this.ThemesPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 138:
            this.ThemesAccentCombo = ((System.Windows.Controls.ComboBox)(target));
            // DropDownOpened is a plain CLR event (System.EventHandler), not a routed one, so it
            // is raised only on ThemesAccentCombo itself when its list opens.
            // WindowListCombo_DropDownOpened can refill the items at that moment, and the list
            // shows whatever items exist when it opens. SelectionChanged still goes to its own
            // handler.
            this.ThemesAccentCombo.DropDownOpened += new System.EventHandler(this.WindowListCombo_DropDownOpened);
            this.ThemesAccentCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.WindowListCombo_SelectionChanged);
            return;
            case 139:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.RefreshWindows_Click);
            return;
            case 140:
            this.ToggleBorderlessButton = ((System.Windows.Controls.Button)(target));
            // ToggleBorderlessButton is a field so its label or state can follow the toggle done
            // in ToggleBorderless_Click.
            this.ToggleBorderlessButton.Click += new System.Windows.RoutedEventHandler(this.ToggleBorderless_Click);
            return;
            case 141:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenChiakiGithub_Click);
            return;
            case 142:
            this.ChiakiUpdateButton = ((System.Windows.Controls.Button)(target));
            // ChiakiUpdateButton and ChiakiActionButton each have a field and a handler; the
            // unnamed button at id 141 has a handler only.
            this.ChiakiUpdateButton.Click += new System.Windows.RoutedEventHandler(this.ChiakiUpdate_Click);
            return;
            case 143:
            this.ThemesNameText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 144:
            this.ChiakiActionButton = ((System.Windows.Controls.Button)(target));
            this.ChiakiActionButton.Click += new System.Windows.RoutedEventHandler(this.ChiakiAction_Click);
            return;
            case 145:
            this.ThemesIcon = ((System.Windows.Shapes.Path)(target));
            return;
            case 146:
            this.ThemesHintText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 147:
            this.ThemesStatusText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 148:
            this.AutoBorderlessCheck = ((System.Windows.Controls.CheckBox)(target));
            // AutoBorderlessCheck sends both Checked and Unchecked to GeneralSettings_Changed, so
            // turning the option on and off both reach the same method, and an initial IsChecked
            // of true in markup would call it during loading.
            this.AutoBorderlessCheck.Checked += new System.Windows.RoutedEventHandler(this.GeneralSettings_Changed);
            this.AutoBorderlessCheck.Unchecked += new System.Windows.RoutedEventHandler(this.GeneralSettings_Changed);
            return;
            case 149:
            this.ThemesListPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 150:
            this.ThemesFontCombo = ((System.Windows.Controls.ComboBox)(target));
            // ThemesFontCombo is stored but gets no handler here, so changing its selection raises
            // nothing this method subscribes to.
            return;
            case 151:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.RefreshCaptureCards_Click);
            return;
            case 152:
            this.OpenCapturePlayerButton = ((System.Windows.Controls.Button)(target));
            this.OpenCapturePlayerButton.Click += new System.Windows.RoutedEventHandler(this.OpenCapturePlayer_Click);
            return;
            case 153:
            this.ThemesSizeCombo = ((System.Windows.Controls.ComboBox)(target));
            // Six combo boxes, ids 153 to 158, all report to CaptureCardSetting_Changed. The
            // handler cannot tell from the event type which one changed, since all six raise the
            // same SelectionChanged, so the sender is what distinguishes them.
            this.ThemesSizeCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.CaptureCardSetting_Changed);
            return;
            case 154:
            this.ThemesWeightCombo = ((System.Windows.Controls.ComboBox)(target));
            this.ThemesWeightCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.CaptureCardSetting_Changed);
            return;
            case 155:
            this.ThemesSpacingCombo = ((System.Windows.Controls.ComboBox)(target));
            this.ThemesSpacingCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.CaptureCardSetting_Changed);
            return;
            case 156:
            this.ThemesAlignCombo = ((System.Windows.Controls.ComboBox)(target));
            this.ThemesAlignCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.CaptureCardSetting_Changed);
            return;
            case 157:
            this.ThemesShadowCombo = ((System.Windows.Controls.ComboBox)(target));
            this.ThemesShadowCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.CaptureCardSetting_Changed);
            return;
            case 158:
            this.ThemesOutlineCombo = ((System.Windows.Controls.ComboBox)(target));
            this.ThemesOutlineCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.CaptureCardSetting_Changed);
            return;
            case 159:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CaptureCardReset_Click);
            return;
            case 160:
            this.CaptureCardApplyReconnectButton = ((System.Windows.Controls.Button)(target));
            this.CaptureCardApplyReconnectButton.Click += new System.Windows.RoutedEventHandler(this.CaptureCardApplyReconnect_Click);
            return;
            case 161:
            this.ThemesLabelText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 162:
            this.ThemesOptionsPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 163:
            this.LiveAudioSpeakCheck = ((System.Windows.Controls.CheckBox)(target));
            // LiveAudioSpeakCheck sends both state changes to LiveAudioSpeak_Changed, so the
            // handler runs for both directions of the toggle.
            this.LiveAudioSpeakCheck.Checked += new System.Windows.RoutedEventHandler(this.LiveAudioSpeak_Changed);
            this.LiveAudioSpeakCheck.Unchecked += new System.Windows.RoutedEventHandler(this.LiveAudioSpeak_Changed);
            return;
            case 164:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.JumpToModels_Click);
            return;
            case 165:
            this.ThemesPreviewBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 166:
            this.ThemesColorCombo = ((System.Windows.Controls.ComboBox)(target));
            // ThemesColorCombo reports through Ps5HeaderQuickCombo_SelectionChanged, which runs
            // for code-driven and load-time selections as well as user choices.
            this.ThemesColorCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.Ps5HeaderQuickCombo_SelectionChanged);
            return;
            case 167:
            this.OpenGamePlayerButton = ((System.Windows.Controls.Button)(target));
            // OpenGamePlayerButton, ProbePs5NowButton and TogglePs5WizardButton are named; the
            // wake button at id 169 is unnamed, so of these four only the wake button cannot be
            // reached through a field.
            this.OpenGamePlayerButton.Click += new System.Windows.RoutedEventHandler(this.OpenGamePlayer_Click);
            return;
            case 168:
            this.ProbePs5NowButton = ((System.Windows.Controls.Button)(target));
            this.ProbePs5NowButton.Click += new System.Windows.RoutedEventHandler(this.ProbePs5Now_Click);
            return;
            case 169:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.WakePs5_Click);
            return;
            case 170:
            this.TogglePs5WizardButton = ((System.Windows.Controls.Button)(target));
            this.TogglePs5WizardButton.Click += new System.Windows.RoutedEventHandler(this.TogglePs5Wizard_Click);
            return;
            case 171:
            this.ThemesTitleText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 172:
            this.ThemesTitleIcon = ((System.Windows.Shapes.Path)(target));
            return;
            case 173:
            this.ThemesBackgroundImage = ((System.Windows.Controls.Image)(target));
            return;
            case 174:
            this.ThemesSubtitleText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 175:
            this.ThemesDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 176:
            this.ThemesCountText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 177:
            this.ThemesFooterPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 178:
            this.ThemesHeaderPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 179:
            this.ThemesStatusDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 180:
            this.ThemesVersionText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 181:
            this.DiscoverPs5LanButton = ((System.Windows.Controls.Button)(target));
            // DiscoverPs5LanButton starts discovery through DiscoverPs5Lan_Click; the combo box at
            // id 185 receives the choice afterwards through its own SelectionChanged handler.
            this.DiscoverPs5LanButton.Click += new System.Windows.RoutedEventHandler(this.DiscoverPs5Lan_Click);
            return;
            case 182:
            this.ThemesModeRadioA = ((System.Windows.Controls.RadioButton)(target));
            // Three radio buttons, ids 182 to 184, share Ps5WizardSubTab_Checked on Checked only,
            // the same one-handler-per-group pattern as the other tab strips in this method.
            this.ThemesModeRadioA.Checked += new System.Windows.RoutedEventHandler(this.Ps5WizardSubTab_Checked);
            return;
            case 183:
            this.ThemesModeRadioB = ((System.Windows.Controls.RadioButton)(target));
            this.ThemesModeRadioB.Checked += new System.Windows.RoutedEventHandler(this.Ps5WizardSubTab_Checked);
            return;
            case 184:
            this.ThemesModeRadioC = ((System.Windows.Controls.RadioButton)(target));
            this.ThemesModeRadioC.Checked += new System.Windows.RoutedEventHandler(this.Ps5WizardSubTab_Checked);
            return;
            case 185:
            this.ThemesModeCombo = ((System.Windows.Controls.ComboBox)(target));
            // ThemesModeCombo reports through Ps5DiscoveredCombo_SelectionChanged. If code fills
            // or clears its items, SelectionChanged can fire then as well, for example when
            // clearing removes the selected item.
            this.ThemesModeCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.Ps5DiscoveredCombo_SelectionChanged);
            return;
            case 186:
            this.ThemesModePanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 187:
            this.ThemesColorPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 188:
            this.Ps5IpBox = ((System.Windows.Controls.TextBox)(target));
            // TextChanged runs on every character typed into the IP box and also when code assigns
            // Text. The box at id 201 has its own TextChanged handler; if either handler copies
            // text into the other box, that assignment raises the other box's TextChanged in turn.
            this.Ps5IpBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.Ps5IpBox_TextChanged);
            return;
            case 189:
            this.ThemesHexLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 190:
            this.Ps5ConsolePinBox = ((System.Windows.Controls.TextBox)(target));
            // The console PIN box reports every edit through Ps5ConsolePinBox_TextChanged, so the
            // handler sees partial input, such as one digit at a time, not only the finished
            // value.
            this.Ps5ConsolePinBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.Ps5ConsolePinBox_TextChanged);
            return;
            case 191:
            this.ThemesRgbLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 192:
            this.DiagnosePs5Button = ((System.Windows.Controls.Button)(target));
            // DiagnosePs5Button, ImportPs5PairingButton and ExportPs5PairingButton are kept as
            // fields; the import-configuration button at id 193 is unnamed and has a handler only.
            this.DiagnosePs5Button.Click += new System.Windows.RoutedEventHandler(this.DiagnosePs5_Click);
            return;
            case 193:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ImportChiakiConfig_Click);
            return;
            case 194:
            this.ImportPs5PairingButton = ((System.Windows.Controls.Button)(target));
            this.ImportPs5PairingButton.Click += new System.Windows.RoutedEventHandler(this.ImportPs5Pairing_Click);
            return;
            case 195:
            this.ExportPs5PairingButton = ((System.Windows.Controls.Button)(target));
            this.ExportPs5PairingButton.Click += new System.Windows.RoutedEventHandler(this.ExportPs5Pairing_Click);
            return;
            case 196:
            this.ThemesSwatchBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 197:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ClosePs5Diagnostic_Click);
            return;
            case 198:
            this.ThemesSwatchText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 199:
            this.ThemesSwatchPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 200:
            this.ThemesGradientPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 201:
            this.Ps5PairIpMirrorBox = ((System.Windows.Controls.TextBox)(target));
            // Ps5PairIpMirrorBox has its own TextChanged handler, separate from the IP box at id
            // 188; see that case for how programmatic writes raise TextChanged again.
            this.Ps5PairIpMirrorBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.Ps5PairIpMirrorBox_TextChanged);
            return;
            case 202:
            this.ThemesGradientLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 203:
            this.ThemesGradientDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 204:
            this.ThemesGradientText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 205:
            this.TogglePsnStepBodyButton = ((System.Windows.Controls.Button)(target));
            // TogglePsnStepBodyButton and ToggleManualPsnIdButton (ids 205 and 207) each toggle a
            // section through their own handler and are kept as fields, so their labels can follow
            // the toggled state.
            this.TogglePsnStepBodyButton.Click += new System.Windows.RoutedEventHandler(this.TogglePsnStepBody_Click);
            return;
            case 206:
            this.ThemesShadowText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 207:
            this.ToggleManualPsnIdButton = ((System.Windows.Controls.Button)(target));
            this.ToggleManualPsnIdButton.Click += new System.Windows.RoutedEventHandler(this.ToggleManualPsnId_Click);
            return;
            case 208:
            this.ThemesOutlineText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 209:
            this.ThemesOutlineDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 210:
            this.ThemesOpacityText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 211:
            this.ThemesOpacityPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 212:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenSonyOAuth_Click);
            return;
            case 213:
            this.PsnRedirectTextBox = ((System.Windows.Controls.TextBox)(target));
            // PsnRedirectTextBox reports every edit, including pasted text arriving in one change,
            // through PsnOAuthRedirectBox_TextChanged.
            this.PsnRedirectTextBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.PsnOAuthRedirectBox_TextChanged);
            return;
            case 214:
            this.PsnRedirectHintText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 215:
            this.ExchangeSonyOAuthButton = ((System.Windows.Controls.Button)(target));
            this.ExchangeSonyOAuthButton.Click += new System.Windows.RoutedEventHandler(this.ExchangeSonyOAuth_Click);
            return;
            case 216:
            this.ThemesBlurPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 217:
            this.PsnNumericIdTextBox = ((System.Windows.Controls.TextBox)(target));
            // The numeric-ID, account-ID and pairing-PIN boxes (ids 217, 220, 222) each have their
            // own TextChanged handler, paired with a hint TextBlock stored right after them.
            this.PsnNumericIdTextBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.PsnNumericIdBox_TextChanged);
            return;
            case 218:
            this.PsnNumericIdHintText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 219:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ConvertPsnId_Click);
            return;
            case 220:
            this.PsnAccountIdTextBox = ((System.Windows.Controls.TextBox)(target));
            this.PsnAccountIdTextBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.PsnAccountIdBox_TextChanged);
            return;
            case 221:
            this.PsnAccountIdHintText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 222:
            this.Ps5PairPinTextBox = ((System.Windows.Controls.TextBox)(target));
            this.Ps5PairPinTextBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.Ps5PairPinBox_TextChanged);
            return;
            case 223:
            this.Ps5PairPinHintText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 224:
            this.PairPs5PinButton = ((System.Windows.Controls.Button)(target));
            // PairPs5PinButton is kept as a field so code can change whether pairing can be
            // started; its click goes to PairPs5Pin_Click.
            this.PairPs5PinButton.Click += new System.Windows.RoutedEventHandler(this.PairPs5Pin_Click);
            return;
            case 225:
            this.ThemesEffectsPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 226:
            this.ThemesEffectCombo = ((System.Windows.Controls.ComboBox)(target));
            // ThemesEffectCombo, ThemesEffectTypeCombo, ThemesEffectSourceCombo,
            // ThemesEffectTargetCombo and ThemesEffectBlendCombo send SelectionChanged, and the
            // checkboxes at ids 236, 240 and 241 send Checked and Unchecked, all to
            // Ps5StreamSetting_Changed. A method subscribed as both SelectionChangedEventHandler
            // and RoutedEventHandler must take a parameter type both argument types convert to,
            // such as RoutedEventArgs.
            this.ThemesEffectCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.Ps5StreamSetting_Changed);
            return;
            case 227:
            this.ThemesEffectTypeCombo = ((System.Windows.Controls.ComboBox)(target));
            this.ThemesEffectTypeCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.Ps5StreamSetting_Changed);
            return;
            case 228:
            this.ThemesEffectSourceCombo = ((System.Windows.Controls.ComboBox)(target));
            this.ThemesEffectSourceCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.Ps5StreamSetting_Changed);
            return;
            case 229:
            this.ThemesEffectTargetCombo = ((System.Windows.Controls.ComboBox)(target));
            this.ThemesEffectTargetCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.Ps5StreamSetting_Changed);
            return;
            case 230:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Ps5StreamBitratePreset_Click);
            return;
            case 231:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Ps5StreamBitratePreset_Click);
            return;
            case 232:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Ps5StreamBitratePreset_Click);
            return;
            case 233:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Ps5StreamBitratePreset_Click);
            return;
            case 234:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Ps5StreamBitratePreset_Click);
            return;
            case 235:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Ps5StreamBitratePreset_Click);
            return;
            case 236:
            this.ThemesEffectEnabledCheck = ((System.Windows.Controls.CheckBox)(target));
            this.ThemesEffectEnabledCheck.Checked += new System.Windows.RoutedEventHandler(this.Ps5StreamSetting_Changed);
            this.ThemesEffectEnabledCheck.Unchecked += new System.Windows.RoutedEventHandler(this.Ps5StreamSetting_Changed);
            return;
            case 237:
            this.ThemesEffectSlider = ((System.Windows.Controls.Slider)(target));
            // ThemesEffectSlider has three subscriptions. ValueChanged fires for every
            // intermediate value while the thumb is dragged, and also if the value is coerced
            // during loading, for example when Minimum is set above the current value.
            // PreviewMouseLeftButtonUp tunnels through the slider when the button is released, and
            // LostMouseCapture fires when the thumb gives up its capture, so
            // Ps5StreamBitrateSlider_DragCompleted can run twice for one drag. Using it for both
            // MouseButtonEventHandler and MouseEventHandler requires a parameter type
            // MouseButtonEventArgs converts to, such as MouseEventArgs.
            this.ThemesEffectSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.Ps5StreamBitrateSlider_ValueChanged);
            this.ThemesEffectSlider.PreviewMouseLeftButtonUp += new System.Windows.Input.MouseButtonEventHandler(this.Ps5StreamBitrateSlider_DragCompleted);
            this.ThemesEffectSlider.LostMouseCapture += new System.Windows.Input.MouseEventHandler(this.Ps5StreamBitrateSlider_DragCompleted);
            return;
            case 238:
            this.ThemesEffectText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 239:
            this.ThemesEffectBlendCombo = ((System.Windows.Controls.ComboBox)(target));
            this.ThemesEffectBlendCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.Ps5StreamSetting_Changed);
            return;
            case 240:
            this.ThemesEffectInvertCheck = ((System.Windows.Controls.CheckBox)(target));
            this.ThemesEffectInvertCheck.Checked += new System.Windows.RoutedEventHandler(this.Ps5StreamSetting_Changed);
            this.ThemesEffectInvertCheck.Unchecked += new System.Windows.RoutedEventHandler(this.Ps5StreamSetting_Changed);
            return;
            case 241:
            this.ThemesEffectVisibleCheck = ((System.Windows.Controls.CheckBox)(target));
            this.ThemesEffectVisibleCheck.Checked += new System.Windows.RoutedEventHandler(this.Ps5StreamSetting_Changed);
            this.ThemesEffectVisibleCheck.Unchecked += new System.Windows.RoutedEventHandler(this.Ps5StreamSetting_Changed);
            return;
            case 242:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.Ps5StreamReset_Click);
            return;
            case 243:
            this.Ps5StreamApplyReconnectButton = ((System.Windows.Controls.Button)(target));
            this.Ps5StreamApplyReconnectButton.Click += new System.Windows.RoutedEventHandler(this.Ps5StreamApplyReconnect_Click);
            return;
            case 244:
            this.ThemesEffectLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 245:
            this.ThemesEffectBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 246:
            this.ThemesEffectAddButton = ((System.Windows.Controls.Button)(target));
            // ThemesEffectAddButton calls ToggleLanServer_Click, as do ThemesToolbarButton (290)
            // and ThemesToolbarEditButton (302), so three buttons toggle the same server.
            this.ThemesEffectAddButton.Click += new System.Windows.RoutedEventHandler(this.ToggleLanServer_Click);
            return;
            case 247:
            this.LaunchTvAppButton = ((System.Windows.Controls.Button)(target));
            // LaunchTvAppButton, OpenLanTvPickerButton and OpenTvInstallerButton each have one
            // handler; the text and image elements between them are display-only.
            this.LaunchTvAppButton.Click += new System.Windows.RoutedEventHandler(this.LaunchTvApp_Click);
            return;
            case 248:
            this.ThemesEffectNameText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 249:
            this.OpenLanTvPickerButton = ((System.Windows.Controls.Button)(target));
            this.OpenLanTvPickerButton.Click += new System.Windows.RoutedEventHandler(this.OpenLanTvPicker_Click);
            return;
            case 250:
            this.ThemesEffectInfoText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 251:
            this.OpenTvInstallerButton = ((System.Windows.Controls.Button)(target));
            this.OpenTvInstallerButton.Click += new System.Windows.RoutedEventHandler(this.OpenTvInstaller_Click);
            return;
            case 252:
            this.ThemesEffectImage = ((System.Windows.Controls.Image)(target));
            return;
            case 253:
            this.ThemesEffectDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 254:
            this.ThemesEffectTagText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 255:
            this.FixWindowsFirewallButton = ((System.Windows.Controls.Button)(target));
            // FixWindowsFirewallButton calls FixWindowsFirewall_Click; the unnamed button at id
            // 301 calls the same method.
            this.FixWindowsFirewallButton.Click += new System.Windows.RoutedEventHandler(this.FixWindowsFirewall_Click);
            return;
            case 256:
            this.ThemesEffectStateText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 257:
            this.ThemesEffectStateBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 258:
            this.ThemesEffectContentBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 259:
            this.ThemesEffectContentPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 260:
            this.ThemesEffectFrameBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 261:
            this.ThemesEffectGrid = ((System.Windows.Controls.Grid)(target));
            return;
            case 262:
            this.TvAutoLaunchOnStartCheck = ((System.Windows.Controls.CheckBox)(target));
            // TvAutoLaunchOnStartCheck sends both Checked and Unchecked to
            // TvAutoLaunchOnStart_Changed, so the handler reads IsChecked to learn the new state.
            this.TvAutoLaunchOnStartCheck.Checked += new System.Windows.RoutedEventHandler(this.TvAutoLaunchOnStart_Changed);
            this.TvAutoLaunchOnStartCheck.Unchecked += new System.Windows.RoutedEventHandler(this.TvAutoLaunchOnStart_Changed);
            return;
            case 263:
            this.ThemesEffectListPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 264:
            this.ThemesEffectDetailPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 265:
            this.ThemesEffectDetailCombo = ((System.Windows.Controls.ComboBox)(target));
            // ThemesEffectDetailCombo reports through TvSavedDeviceCombo_SelectionChanged; that
            // handler also runs when the item list is replaced in a way that changes the current
            // selection.
            this.ThemesEffectDetailCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.TvSavedDeviceCombo_SelectionChanged);
            return;
            case 266:
            this.ThemesEffectFooterPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 267:
            this.ThemesEffectFooterText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 268:
            this.ToggleTvOnboardingGuideButton = ((System.Windows.Controls.Button)(target));
            // ToggleTvOnboardingGuideButton is kept as a field so its text can match whether the
            // guide is shown.
            this.ToggleTvOnboardingGuideButton.Click += new System.Windows.RoutedEventHandler(this.ToggleTvOnboardingGuide_Click);
            return;
            case 269:
            this.ThemesEffectFooterLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 270:
            this.ThemesFooterGrid = ((System.Windows.Controls.Grid)(target));
            return;
            case 271:
            this.ThemesFooterRadioA = ((System.Windows.Controls.RadioButton)(target));
            // ThemesFooterRadioA to C (ids 271 to 273) share HomeSubTab_Checked on Checked only;
            // selecting one tab raises Checked once, on the new tab.
            this.ThemesFooterRadioA.Checked += new System.Windows.RoutedEventHandler(this.HomeSubTab_Checked);
            return;
            case 272:
            this.ThemesFooterRadioB = ((System.Windows.Controls.RadioButton)(target));
            this.ThemesFooterRadioB.Checked += new System.Windows.RoutedEventHandler(this.HomeSubTab_Checked);
            return;
            case 273:
            this.ThemesFooterRadioC = ((System.Windows.Controls.RadioButton)(target));
            this.ThemesFooterRadioC.Checked += new System.Windows.RoutedEventHandler(this.HomeSubTab_Checked);
            return;
            case 274:
            this.ThemesFooterBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 275:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenRemoteDictStoreFromPill_Click);
            return;
            case 276:
            this.ThemesFooterButtonA = ((System.Windows.Controls.Button)(target));
            // ThemesFooterButtonA and ThemesFooterButtonB call PsnPresenceLogin_Click and
            // PsnPresenceCheckNow_Click; the buttons at ids 362 and 363 call the same two methods,
            // so each action has two buttons.
            this.ThemesFooterButtonA.Click += new System.Windows.RoutedEventHandler(this.PsnPresenceLogin_Click);
            return;
            case 277:
            this.ThemesFooterButtonB = ((System.Windows.Controls.Button)(target));
            this.ThemesFooterButtonB.Click += new System.Windows.RoutedEventHandler(this.PsnPresenceCheckNow_Click);
            return;
            case 278:
            this.JumpToDictionaryPsnButton = ((System.Windows.Controls.Button)(target));
            // JumpToDictionaryPsnButton is named and calls JumpToDictionaryPsn_Click; the other
            // jump buttons at ids 281, 285 and 288 are unnamed.
            this.JumpToDictionaryPsnButton.Click += new System.Windows.RoutedEventHandler(this.JumpToDictionaryPsn_Click);
            return;
            case 279:
            this.ThemesFooterDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 280:
            this.ThemesFooterText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 281:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.JumpToAppearance_Click);
            return;
            case 282:
            this.ThemesFooterSubText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 283:
            this.ThemesBodyGrid = ((System.Windows.Controls.Grid)(target));
            return;
            case 284:
            this.ThemesToolbarGrid = ((System.Windows.Controls.Grid)(target));
            return;
            case 285:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.JumpToTts_Click);
            return;
            case 286:
            // ThemesToolbarCheck is stored without Checked or Unchecked handlers, so toggling it
            // raises nothing this method subscribes to.
            this.ThemesToolbarCheck = ((System.Windows.Controls.CheckBox)(target));
            return;
            case 287:
            this.ThemesToolbarText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 288:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.JumpToModels_Click);
            return;
            case 289:
            this.ThemesToolbarBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 290:
            this.ThemesToolbarButton = ((System.Windows.Controls.Button)(target));
            this.ThemesToolbarButton.Click += new System.Windows.RoutedEventHandler(this.ToggleLanServer_Click);
            return;
            case 291:
            this.ThemesToolbarImage = ((System.Windows.Controls.Image)(target));
            return;
            case 292:
            this.ThemesToolbarDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 293:
            this.ThemesToolbarLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 294:
            this.ThemesToolbarSubLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 295:
            this.ThemesToolbarPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 296:
            this.HideDesktopOverlayCheck = ((System.Windows.Controls.CheckBox)(target));
            // HideDesktopOverlayCheck sends both states to HideDesktopOverlay_Changed.
            this.HideDesktopOverlayCheck.Checked += new System.Windows.RoutedEventHandler(this.HideDesktopOverlay_Changed);
            this.HideDesktopOverlayCheck.Unchecked += new System.Windows.RoutedEventHandler(this.HideDesktopOverlay_Changed);
            return;
            case 297:
            this.ThemesToolbarItemsPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 298:
            this.ThemesToolbarItemBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 299:
            this.ThemesToolbarFooterPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 300:
            this.ThemesToolbarAddButton = ((System.Windows.Controls.Button)(target));
            // ThemesToolbarAddButton calls SendLanTestSubtitle_Click, the third button on that
            // handler after ids 83 and 584.
            this.ThemesToolbarAddButton.Click += new System.Windows.RoutedEventHandler(this.SendLanTestSubtitle_Click);
            return;
            case 301:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.FixWindowsFirewall_Click);
            return;
            case 302:
            this.ThemesToolbarEditButton = ((System.Windows.Controls.Button)(target));
            this.ThemesToolbarEditButton.Click += new System.Windows.RoutedEventHandler(this.ToggleLanServer_Click);
            return;
            case 303:
            this.ThemesToolbarIcon = ((System.Windows.Shapes.Path)(target));
            return;
            case 304:
            this.ThemesToolbarTitle = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 305:
            this.LanPortBox = ((System.Windows.Controls.TextBox)(target));
            // LanPortBox reports only on LostFocus, so its handler runs when the user leaves the
            // box, not per keystroke. LanPinBox has both TextChanged, which runs on every edit,
            // and LostFocus to the same LanConfig_LostFocus used by the port box, so leaving
            // either box runs one shared handler.
            this.LanPortBox.LostFocus += new System.Windows.RoutedEventHandler(this.LanConfig_LostFocus);
            return;
            case 306:
            this.LanPinBox = ((System.Windows.Controls.TextBox)(target));
            this.LanPinBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.LanPinBox_TextChanged);
            this.LanPinBox.LostFocus += new System.Windows.RoutedEventHandler(this.LanConfig_LostFocus);
            return;
            case 307:
            this.ThemesToolbarValueLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 308:
            this.CopyObsUrlButton = ((System.Windows.Controls.Button)(target));
            // CopyObsUrlButton and CopyLanUrlButton each have a field and a copy handler; the text
            // boxes at ids 309 and 311 are stored with no handlers.
            this.CopyObsUrlButton.Click += new System.Windows.RoutedEventHandler(this.CopyObsUrl_Click);
            return;
            case 309:
            this.ThemesToolbarSearchBox = ((System.Windows.Controls.TextBox)(target));
            return;
            case 310:
            this.CopyLanUrlButton = ((System.Windows.Controls.Button)(target));
            this.CopyLanUrlButton.Click += new System.Windows.RoutedEventHandler(this.CopyLanUrl_Click);
            return;
            case 311:
            this.ThemesToolbarUrlBox = ((System.Windows.Controls.TextBox)(target));
            return;
            case 312:
            this.ThemesToolbarFilterBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 313:
            this.ThemesToolbarFilterImage = ((System.Windows.Controls.Image)(target));
            return;
            case 314:
            this.ThemesToolbarFilterText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 315:
            this.ThemesToolbarHeaderBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 316:
            this.ThemesToolbarHeaderImage = ((System.Windows.Controls.Image)(target));
            return;
            case 317:
            this.ThemesToolbarHeaderGrid = ((System.Windows.Controls.Grid)(target));
            return;
            case 318:
            this.OcrBruteForceCheck = ((System.Windows.Controls.CheckBox)(target));
            // OcrBruteForceCheck sends both states to OcrBruteForce_Changed; the three radio
            // buttons after it, ids 320 to 322, share OcrBruteForceStep_Changed on Checked only.
            this.OcrBruteForceCheck.Checked += new System.Windows.RoutedEventHandler(this.OcrBruteForce_Changed);
            this.OcrBruteForceCheck.Unchecked += new System.Windows.RoutedEventHandler(this.OcrBruteForce_Changed);
            return;
            case 319:
            this.ThemesToolbarHeaderFrame = ((System.Windows.Controls.Border)(target));
            return;
            case 320:
            this.ThemesToolbarRadioA = ((System.Windows.Controls.RadioButton)(target));
            this.ThemesToolbarRadioA.Checked += new System.Windows.RoutedEventHandler(this.OcrBruteForceStep_Changed);
            return;
            case 321:
            this.ThemesToolbarRadioB = ((System.Windows.Controls.RadioButton)(target));
            this.ThemesToolbarRadioB.Checked += new System.Windows.RoutedEventHandler(this.OcrBruteForceStep_Changed);
            return;
            case 322:
            this.ThemesToolbarRadioC = ((System.Windows.Controls.RadioButton)(target));
            this.ThemesToolbarRadioC.Checked += new System.Windows.RoutedEventHandler(this.OcrBruteForceStep_Changed);
            return;
            case 323:
            this.ThemesToolbarHeaderDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 324:
            this.ThemesToolbarCaptionText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 325:
            this.OcrLayoutModeCombo = ((System.Windows.Controls.ComboBox)(target));
            // OcrLayoutModeCombo has a handler of its own, separate from the filter controls that
            // follow.
            this.OcrLayoutModeCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.OcrLayoutMode_Changed);
            return;
            case 326:
            this.OcrMinContrastSlider = ((System.Windows.Controls.Slider)(target));
            // The two sliders (326, 328) and five checkboxes (330 to 334) all feed
            // OcrFilterSettings_Changed. The slider delivers
            // RoutedPropertyChangedEventArgs<double> and the checkboxes RoutedEventArgs, so the
            // handler's parameter must accept both, such as RoutedEventArgs, and cannot read a
            // slider's old or new value without a type check. ValueChanged fires at each step
            // while a slider is dragged.
            this.OcrMinContrastSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.OcrFilterSettings_Changed);
            return;
            case 327:
            this.ThemesToolbarCaption = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 328:
            this.OcrDedupSlider = ((System.Windows.Controls.Slider)(target));
            this.OcrDedupSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.OcrFilterSettings_Changed);
            return;
            case 329:
            this.ThemesToolbarOpacityText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 330:
            this.OcrSmartCooldownCheck = ((System.Windows.Controls.CheckBox)(target));
            this.OcrSmartCooldownCheck.Checked += new System.Windows.RoutedEventHandler(this.OcrFilterSettings_Changed);
            this.OcrSmartCooldownCheck.Unchecked += new System.Windows.RoutedEventHandler(this.OcrFilterSettings_Changed);
            return;
            case 331:
            this.OcrIgnoreSfxCheck = ((System.Windows.Controls.CheckBox)(target));
            this.OcrIgnoreSfxCheck.Checked += new System.Windows.RoutedEventHandler(this.OcrFilterSettings_Changed);
            this.OcrIgnoreSfxCheck.Unchecked += new System.Windows.RoutedEventHandler(this.OcrFilterSettings_Changed);
            return;
            case 332:
            this.OcrIgnoreOutliersCheck = ((System.Windows.Controls.CheckBox)(target));
            this.OcrIgnoreOutliersCheck.Checked += new System.Windows.RoutedEventHandler(this.OcrFilterSettings_Changed);
            this.OcrIgnoreOutliersCheck.Unchecked += new System.Windows.RoutedEventHandler(this.OcrFilterSettings_Changed);
            return;
            case 333:
            this.OcrIgnoreSkewCheck = ((System.Windows.Controls.CheckBox)(target));
            this.OcrIgnoreSkewCheck.Checked += new System.Windows.RoutedEventHandler(this.OcrFilterSettings_Changed);
            this.OcrIgnoreSkewCheck.Unchecked += new System.Windows.RoutedEventHandler(this.OcrFilterSettings_Changed);
            return;
            case 334:
            this.OcrIgnoreMenuCheck = ((System.Windows.Controls.CheckBox)(target));
            this.OcrIgnoreMenuCheck.Checked += new System.Windows.RoutedEventHandler(this.OcrFilterSettings_Changed);
            this.OcrIgnoreMenuCheck.Unchecked += new System.Windows.RoutedEventHandler(this.OcrFilterSettings_Changed);
            return;
            case 335:
            this.ThemesToolbarLayoutGrid = ((System.Windows.Controls.Grid)(target));
            return;
            case 336:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenLogFolder_Click);
            return;
            case 337:
            this.ClearTmCacheButton = ((System.Windows.Controls.Button)(target));
            this.ClearTmCacheButton.Click += new System.Windows.RoutedEventHandler(this.ClearTmCache_Click);
            return;
            case 338:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ClearLiveLog_Click);
            return;
            case 339:
            this.ThemesToolbarLabelText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 340:
            // ThemesToolbarList is stored without handlers. The next case in this switch is 342,
            // so an id of 341 matches no case and takes the path after the switch.
            this.ThemesToolbarList = ((System.Windows.Controls.ListBox)(target));
            return;
            case 342:
            this.ThemesToolbarListPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 343:
            this.ThemesToolbarScroller = ((System.Windows.Controls.ScrollViewer)(target));
            return;
            case 344:
            this.ThemesToolbarSortCombo = ((System.Windows.Controls.ComboBox)(target));
            // ThemesToolbarSortCombo reports through GameDictCombo_SelectionChanged;
            // UnloadActiveDictionaryButton follows with its own handler.
            this.ThemesToolbarSortCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.GameDictCombo_SelectionChanged);
            return;
            case 345:
            this.UnloadActiveDictionaryButton = ((System.Windows.Controls.Button)(target));
            this.UnloadActiveDictionaryButton.Click += new System.Windows.RoutedEventHandler(this.UnloadActiveDictionary_Click);
            return;
            case 346:
            this.ThemesToolbarSortText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 347:
            this.ThemesToolbarSortDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 348:
            this.ThemesToolbarStatusText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 349:
            this.ThemesToolbarStatusPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 350:
            this.ThemesToolbarTagPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 351:
            this.ManualGameInputBox = ((System.Windows.Controls.TextBox)(target));
            // ManualGameInputBox repeats the five-handler set of PromptGameInputBox at id 108:
            // GotFocus, LostKeyboardFocus, tunnelling PreviewMouseLeftButtonDown, TextChanged and
            // tunnelling PreviewKeyDown, each to a ManualGameInputBox handler. Its popup (353) and
            // list (354) follow in the id order, the same arrangement as ids 110 and 111.
            this.ManualGameInputBox.GotFocus += new System.Windows.RoutedEventHandler(this.ManualGameInputBox_GotFocus);
            this.ManualGameInputBox.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.ManualGameInputBox_LostKeyboardFocus);
            this.ManualGameInputBox.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.ManualGameInputBox_PreviewMouseLeftButtonDown);
            this.ManualGameInputBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.ManualGameInputBox_TextChanged);
            this.ManualGameInputBox.PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.ManualGameInputBox_PreviewKeyDown);
            return;
            case 352:
            this.ThemesToolbarTagText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 353:
            this.ThemesToolbarPopup = ((System.Windows.Controls.Primitives.Popup)(target));
            return;
            case 354:
            this.ThemesToolbarPopupList = ((System.Windows.Controls.ListBox)(target));
            // Tunnelling PreviewMouseLeftButtonDown on ThemesToolbarPopupList lets
            // ManualGameAcList_PreviewMouseLeftButtonDown act on the press before the list item
            // under the pointer updates the selection, as with FilterList at id 111.
            this.ThemesToolbarPopupList.PreviewMouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.ManualGameAcList_PreviewMouseLeftButtonDown);
            return;
            case 355:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ApplyManualGame_Click);
            return;
            case 356:
            this.ThemesToolbarPopupText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 357:
            this.ThemesToolbarPopupPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 358:
            this.ThemesToolbarPopupDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 359:
            this.ThemesToolbarPopupLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 360:
            this.ClearManualGameButton = ((System.Windows.Controls.Button)(target));
            this.ClearManualGameButton.Click += new System.Windows.RoutedEventHandler(this.ClearManualGame_Click);
            return;
            case 361:
            this.ThemesToolbarPopupCheck = ((System.Windows.Controls.CheckBox)(target));
            // ThemesToolbarPopupCheck is the second checkbox on AutoStyleByGameCheck_Changed after
            // id 113; both send Checked and Unchecked, so a change in either box reaches the same
            // method.
            this.ThemesToolbarPopupCheck.Checked += new System.Windows.RoutedEventHandler(this.AutoStyleByGameCheck_Changed);
            this.ThemesToolbarPopupCheck.Unchecked += new System.Windows.RoutedEventHandler(this.AutoStyleByGameCheck_Changed);
            return;
            case 362:
            this.ThemesToolbarPopupOkButton = ((System.Windows.Controls.Button)(target));
            // ThemesToolbarPopupOkButton and ThemesToolbarPopupCancelButton call
            // PsnPresenceLogin_Click and PsnPresenceCheckNow_Click, the same pair used at ids 276
            // and 277.
            this.ThemesToolbarPopupOkButton.Click += new System.Windows.RoutedEventHandler(this.PsnPresenceLogin_Click);
            return;
            case 363:
            this.ThemesToolbarPopupCancelButton = ((System.Windows.Controls.Button)(target));
            this.ThemesToolbarPopupCancelButton.Click += new System.Windows.RoutedEventHandler(this.PsnPresenceCheckNow_Click);
            return;
            case 364:
            this.ThemesToolbarPopupStatusDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 365:
            this.ThemesToolbarPopupStatusText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 366:
            this.PsnPresenceLogoutButton = ((System.Windows.Controls.Button)(target));
            // PsnPresenceLogoutButton and PsnResetBothButton each have their own handler;
            // PsnPresenceAutoSwitchCheck sends both of its states to
            // PsnPresenceAutoSwitch_Changed.
            this.PsnPresenceLogoutButton.Click += new System.Windows.RoutedEventHandler(this.PsnPresenceLogout_Click);
            return;
            case 367:
            this.PsnResetBothButton = ((System.Windows.Controls.Button)(target));
            this.PsnResetBothButton.Click += new System.Windows.RoutedEventHandler(this.PsnResetBoth_Click);
            return;
            case 368:
            this.PsnPresenceAutoSwitchCheck = ((System.Windows.Controls.CheckBox)(target));
            this.PsnPresenceAutoSwitchCheck.Checked += new System.Windows.RoutedEventHandler(this.PsnPresenceAutoSwitch_Changed);
            this.PsnPresenceAutoSwitchCheck.Unchecked += new System.Windows.RoutedEventHandler(this.PsnPresenceAutoSwitch_Changed);
            return;
            case 369:
            this.ThemesToolbarPopupRadioA = ((System.Windows.Controls.RadioButton)(target));
            // Five radio buttons, ids 369 to 373, share GameRulesSubTab_Checked on Checked only,
            // the largest tab group after the nine navigation buttons of ids 52 to 60.
            this.ThemesToolbarPopupRadioA.Checked += new System.Windows.RoutedEventHandler(this.GameRulesSubTab_Checked);
            return;
            case 370:
            this.ThemesToolbarPopupRadioB = ((System.Windows.Controls.RadioButton)(target));
            this.ThemesToolbarPopupRadioB.Checked += new System.Windows.RoutedEventHandler(this.GameRulesSubTab_Checked);
            return;
            case 371:
            this.ThemesToolbarPopupRadioC = ((System.Windows.Controls.RadioButton)(target));
            this.ThemesToolbarPopupRadioC.Checked += new System.Windows.RoutedEventHandler(this.GameRulesSubTab_Checked);
            return;
            case 372:
            this.ThemesToolbarPopupRadioD = ((System.Windows.Controls.RadioButton)(target));
            this.ThemesToolbarPopupRadioD.Checked += new System.Windows.RoutedEventHandler(this.GameRulesSubTab_Checked);
            return;
            case 373:
            this.ThemesToolbarPopupRadioE = ((System.Windows.Controls.RadioButton)(target));
            this.ThemesToolbarPopupRadioE.Checked += new System.Windows.RoutedEventHandler(this.GameRulesSubTab_Checked);
            return;
            case 374:
            this.ThemesToolbarPopupListPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 375:
            this.CheckRemoteDictionariesButton = ((System.Windows.Controls.Button)(target));
            // CheckRemoteDictionariesButton and DeleteActiveDictionaryButton are named; the
            // folder, scan and load buttons (376, 377, 379) are unnamed.
            this.CheckRemoteDictionariesButton.Click += new System.Windows.RoutedEventHandler(this.CheckRemoteDictionaries_Click);
            return;
            case 376:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenUserDictionariesFolder_Click);
            return;
            case 377:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ScanDictionaries_Click);
            return;
            case 378:
            this.DeleteActiveDictionaryButton = ((System.Windows.Controls.Button)(target));
            this.DeleteActiveDictionaryButton.Click += new System.Windows.RoutedEventHandler(this.DeleteActiveDictionary_Click);
            return;
            case 379:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.LoadDictionary_Click);
            return;
            case 380:
            this.ThemesToolbarPopupAccentDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 381:
            this.ThemesToolbarPopupAccentText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 382:
            this.ThemesToolbarPopupFooterPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 383:
            this.ThemesToolbarPopupFooterText = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 384:
            this.ThemesToolbarPopupFooterList = ((System.Windows.Controls.ListBox)(target));
            return;
            case 388:
            this.SyncDeltaPacksButton = ((System.Windows.Controls.Button)(target));
            // SyncDeltaPacksButton is kept as a field and calls SyncDeltaPacks_Click; the ids
            // before it jump from 384 to 388, and 385 to 387 match no case here.
            this.SyncDeltaPacksButton.Click += new System.Windows.RoutedEventHandler(this.SyncDeltaPacks_Click);
            return;
            case 389:
            this.ThemesToolbarPopupFooterDot = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 390:
            this.ThemesToolbarPopupFooterLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 391:
            this.ShareCommunitySourceLinesCheck = ((System.Windows.Controls.CheckBox)(target));
            // ShareCommunitySourceLinesCheck sends both states to ShareCommunitySource_Changed.
            this.ShareCommunitySourceLinesCheck.Checked += new System.Windows.RoutedEventHandler(this.ShareCommunitySource_Changed);
            this.ShareCommunitySourceLinesCheck.Unchecked += new System.Windows.RoutedEventHandler(this.ShareCommunitySource_Changed);
            return;
            case 392:
            this.ThemesToolbarPopupFooterStack = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 393:
            this.ThemesToolbarPopupFooterCaption = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 394:
            this.ThemesToolbarPopupFooterCombo = ((System.Windows.Controls.ComboBox)(target));
            // ThemesToolbarPopupFooterCombo reports through
            // RulesStylePresetCombo_SelectionChanged. ClearStylePromptButton follows, then the
            // prompt box it clears.
            this.ThemesToolbarPopupFooterCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.RulesStylePresetCombo_SelectionChanged);
            return;
            case 395:
            this.ClearStylePromptButton = ((System.Windows.Controls.Button)(target));
            this.ClearStylePromptButton.Click += new System.Windows.RoutedEventHandler(this.ClearStylePrompt_Click);
            return;
            case 396:
            this.RulesStylePromptBox = ((System.Windows.Controls.TextBox)(target));
            // RulesStylePromptBox has TextChanged, which runs on every edit, and LostFocus, which
            // runs once when the user leaves the box, so one handler sees each keystroke and the
            // other only the finished text.
            this.RulesStylePromptBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.RulesStylePromptBox_TextChanged);
            this.RulesStylePromptBox.LostFocus += new System.Windows.RoutedEventHandler(this.RulesStylePromptBox_LostFocus);
            return;
            case 397:
            this.ThemesToolbarPopupFooterHint = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 398:
            this.ThemesToolbarPopupFooterNote = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 399:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenGameRulesPage_Click);
            return;
            case 400:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenLearnedPronounsFolder_Click);
            return;
            case 401:
            this.PronounCheck = ((System.Windows.Controls.CheckBox)(target));
            // Four checkboxes (401, 403, 404, 406) send both states to PronounSettings_Changed,
            // and the combo box at id 405 sends SelectionChanged there too. With
            // RoutedEventHandler and SelectionChangedEventHandler on one method, its parameter
            // must accept both argument types, such as RoutedEventArgs.
            this.PronounCheck.Checked += new System.Windows.RoutedEventHandler(this.PronounSettings_Changed);
            this.PronounCheck.Unchecked += new System.Windows.RoutedEventHandler(this.PronounSettings_Changed);
            return;
            case 402:
            this.ThemesToolbarPopupFooterRow = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 403:
            this.PronounRewriteCheck = ((System.Windows.Controls.CheckBox)(target));
            this.PronounRewriteCheck.Checked += new System.Windows.RoutedEventHandler(this.PronounSettings_Changed);
            this.PronounRewriteCheck.Unchecked += new System.Windows.RoutedEventHandler(this.PronounSettings_Changed);
            return;
            case 404:
            this.ProfanitySoftenCheck = ((System.Windows.Controls.CheckBox)(target));
            this.ProfanitySoftenCheck.Checked += new System.Windows.RoutedEventHandler(this.PronounSettings_Changed);
            this.ProfanitySoftenCheck.Unchecked += new System.Windows.RoutedEventHandler(this.PronounSettings_Changed);
            return;
            case 405:
            this.PronounSidecarProviderCombo = ((System.Windows.Controls.ComboBox)(target));
            this.PronounSidecarProviderCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.PronounSettings_Changed);
            return;
            case 406:
            this.PronounAiLearnCheck = ((System.Windows.Controls.CheckBox)(target));
            this.PronounAiLearnCheck.Checked += new System.Windows.RoutedEventHandler(this.PronounSettings_Changed);
            this.PronounAiLearnCheck.Unchecked += new System.Windows.RoutedEventHandler(this.PronounSettings_Changed);
            return;
            case 407:
            this.ToggleDictToolsButton = ((System.Windows.Controls.Button)(target));
            // ToggleDictToolsButton is named so its label can match whether the tools are shown.
            this.ToggleDictToolsButton.Click += new System.Windows.RoutedEventHandler(this.ToggleDictTools_Click);
            return;
            case 408:
            this.ThemesToolbarPopupFooterTitle = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 409:
            this.ThemesToolbarPopupFooterIcon = ((System.Windows.Shapes.Path)(target));
            return;
            case 410:
            this.ThemesToolbarPopupFooterStackB = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 411:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.TestDictLookup_Click);
            return;
            case 412:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ValidateDictionary_Click);
            return;
            case 413:
            this.ThemesToolbarPopupFooterFieldA = ((System.Windows.Controls.TextBox)(target));
            return;
            case 414:
            this.ThemesToolbarPopupFooterFieldB = ((System.Windows.Controls.TextBox)(target));
            return;
            case 415:
            this.ThemesToolbarPopupFooterStackC = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 416:
            this.ThemesToolbarPopupFooterDotB = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 417:
            this.ThemesToolbarPopupFooterMessage = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 418:
            this.ThemesToolbarPopupFooterComboC = ((System.Windows.Controls.ComboBox)(target));
            // ThemesToolbarPopupFooterComboC reports through RulesGameCombo_SelectionChanged; the
            // four unnamed buttons after it (419 to 422) reset, save, export and import rules, one
            // handler each.
            this.ThemesToolbarPopupFooterComboC.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.RulesGameCombo_SelectionChanged);
            return;
            case 419:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ResetGameRulesToTemplate_Click);
            return;
            case 420:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SaveGameRules_Click);
            return;
            case 421:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ExportGameRulesBundle_Click);
            return;
            case 422:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ImportGameRulesBundle_Click);
            return;
            case 423:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenLearnedPronounsFolder_Click);
            return;
            case 424:
            this.ThemesToolbarPopupFooterStackD = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 425:
            this.ThemesToolbarPopupFooterLabelB = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 426:
            this.ThemesToolbarPopupFooterBorder = ((System.Windows.Controls.Border)(target));
            return;
            case 427:
            this.ThemesToolbarPopupFooterTextB = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 428:
            this.LoadPronounPairsTableButton = ((System.Windows.Controls.Button)(target));
            // LoadPronounPairsTableButton is named; the add, bidirectional add, clear and collapse
            // buttons (430, 432 to 435) are unnamed, and ids 430 and 432 both call
            // AddPronounPair_Click.
            this.LoadPronounPairsTableButton.Click += new System.Windows.RoutedEventHandler(this.LoadPronounPairsTable_Click);
            return;
            case 429:
            this.ThemesToolbarPopupFooterLabelC = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 430:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.AddPronounPair_Click);
            return;
            case 431:
            this.ThemesToolbarPopupFooterStackE = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 432:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.AddPronounPair_Click);
            return;
            case 433:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.AddBidirectionalPronounPair_Click);
            return;
            case 434:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ClearLearnedPairs_Click);
            return;
            case 435:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CollapsePronounPairsTable_Click);
            return;
            case 436:
            this.PronounPairFilterBox = ((System.Windows.Controls.TextBox)(target));
            // PronounPairFilterBox, SpeakerFilterBox (452) and GlossaryFilterBox (459) each raise
            // TextChanged on every keystroke, so their filter handlers run once per character
            // typed; clearing the box raises it once more with empty text.
            this.PronounPairFilterBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.PronounPairFilterBox_TextChanged);
            return;
            case 437:
            this.ThemesToolbarPopupFooterTextC = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 438:
            this.ThemesToolbarPopupFooterListB = ((System.Windows.Controls.ListBox)(target));
            return;
            // The switch goes from 438 to 440, so an id of 439 matches no case and ends up at the
            // statement after the switch.
            case 440:
            this.ThemesToolbarPopupFooterStackF = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 441:
            this.ThemesToolbarPopupFooterLabelD = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 442:
            this.SpeakerNameInputBox = ((System.Windows.Controls.TextBox)(target));
            // SpeakerNameInputBox and SpeakerAliasesInputBox (448) report each edit through their
            // own TextChanged handlers; the three combo boxes at ids 444 to 446 are stored with no
            // handlers.
            this.SpeakerNameInputBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.SpeakerNameInputBox_TextChanged);
            return;
            case 443:
            this.ThemesToolbarPopupFooterTextD = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 444:
            this.ThemesToolbarPopupFooterComboD = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 445:
            this.ThemesToolbarPopupFooterComboE = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 446:
            this.ThemesToolbarPopupFooterComboF = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 447:
            this.PreviewSelectedSpeakerVoiceButton = ((System.Windows.Controls.Button)(target));
            // PreviewSelectedSpeakerVoiceButton is named and has its own handler; the add or
            // update and clear buttons at ids 450 and 451 are unnamed.
            this.PreviewSelectedSpeakerVoiceButton.Click += new System.Windows.RoutedEventHandler(this.PreviewSelectedSpeakerVoice_Click);
            return;
            case 448:
            this.SpeakerAliasesInputBox = ((System.Windows.Controls.TextBox)(target));
            this.SpeakerAliasesInputBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.SpeakerAliasesInputBox_TextChanged);
            return;
            case 449:
            this.ThemesToolbarPopupFooterLabelE = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 450:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.AddOrUpdateSpeaker_Click);
            return;
            case 451:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ClearLearnedSpeakers_Click);
            return;
            case 452:
            this.SpeakerFilterBox = ((System.Windows.Controls.TextBox)(target));
            this.SpeakerFilterBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.SpeakerFilterBox_TextChanged);
            return;
            case 453:
            this.ThemesToolbarPopupFooterTextE = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 454:
            this.ThemesToolbarPopupFooterItems = ((System.Windows.Controls.ItemsControl)(target));
            return;
            // The id jumps from 454 to 458 here, and 462 and 469 are also absent from the cases
            // below, so any of those ids reaches the statement after the switch.
            case 458:
            this.ThemesToolbarPopupFooterStackG = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 459:
            this.GlossaryFilterBox = ((System.Windows.Controls.TextBox)(target));
            this.GlossaryFilterBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.GlossaryFilterBox_TextChanged);
            return;
            case 460:
            this.ThemesToolbarPopupFooterLabelF = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 461:
            this.ThemesToolbarPopupFooterListC = ((System.Windows.Controls.ListBox)(target));
            return;
            case 463:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ImportGlossaryCsv_Click);
            return;
            case 464:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ExportGlossaryCsv_Click);
            return;
            case 465:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.AddGlossaryRow_Click);
            return;
            case 466:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ClearGlossaryRows_Click);
            return;
            case 467:
            this.ThemesToolbarPopupFooterTextF = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 468:
            this.ThemesToolbarPopupFooterScroller = ((System.Windows.Controls.ScrollViewer)(target));
            return;
            case 470:
            this.ThemesToolbarPopupFooterBorderB = ((System.Windows.Controls.Border)(target));
            return;
            case 471:
            this.ProviderRoutingCombo = ((System.Windows.Controls.ComboBox)(target));
            // ProviderRoutingCombo reports through PrimaryProvider_Changed; the five radio buttons
            // after it (472 to 476) share ModelsSubTab_Checked on Checked only.
            this.ProviderRoutingCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.PrimaryProvider_Changed);
            return;
            case 472:
            this.ThemesToolbarPopupFooterRadioA = ((System.Windows.Controls.RadioButton)(target));
            this.ThemesToolbarPopupFooterRadioA.Checked += new System.Windows.RoutedEventHandler(this.ModelsSubTab_Checked);
            return;
            case 473:
            this.ThemesToolbarPopupFooterRadioB = ((System.Windows.Controls.RadioButton)(target));
            this.ThemesToolbarPopupFooterRadioB.Checked += new System.Windows.RoutedEventHandler(this.ModelsSubTab_Checked);
            return;
            case 474:
            this.ThemesToolbarPopupFooterRadioC = ((System.Windows.Controls.RadioButton)(target));
            this.ThemesToolbarPopupFooterRadioC.Checked += new System.Windows.RoutedEventHandler(this.ModelsSubTab_Checked);
            return;
            case 475:
            this.ThemesToolbarPopupFooterRadioD = ((System.Windows.Controls.RadioButton)(target));
            this.ThemesToolbarPopupFooterRadioD.Checked += new System.Windows.RoutedEventHandler(this.ModelsSubTab_Checked);
            return;
            case 476:
            this.ThemesToolbarPopupFooterRadioE = ((System.Windows.Controls.RadioButton)(target));
            this.ThemesToolbarPopupFooterRadioE.Checked += new System.Windows.RoutedEventHandler(this.ModelsSubTab_Checked);
            return;
            case 477:
            this.ThemesToolbarPopupFooterStackH = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 478:
            this.ThemesToolbarPopupFooterBorderC = ((System.Windows.Controls.Border)(target));
            return;
            case 479:
            this.ThemesToolbarPopupFooterComboH = ((System.Windows.Controls.ComboBox)(target));
            // Two routes lead to AiField_Changed. SelectionChanged fires when an item is picked,
            // and AddHandler registers for TextBoxBase.TextChangedEvent, a bubbling routed event
            // that ComboBox does not expose as a CLR event; an editable combo box's inner text box
            // raises it on each typed character and it bubbles up to the combo box. AddHandler is
            // used without handledEventsToo, so the call does not request already-handled events.
            // The same two registrations repeat at ids 490, 491 and 502.
            this.ThemesToolbarPopupFooterComboH.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.AiField_Changed);
            this.ThemesToolbarPopupFooterComboH.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new System.Windows.Controls.TextChangedEventHandler(this.AiField_Changed));
            return;
            case 480:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenAiProviderPortal_Click);
            return;
            case 481:
            this.ThemesToolbarPopupFooterDotC = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 482:
            this.ThemesToolbarPopupFooterLabelG = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 483:
            this.ThemesToolbarPopupFooterBorderD = ((System.Windows.Controls.Border)(target));
            return;
            case 484:
            this.ThemesToolbarPopupFooterItemsB = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 485:
            this.ThemesToolbarPopupFooterFieldH = ((System.Windows.Controls.TextBox)(target));
            // ThemesToolbarPopupFooterFieldH gets KeyDown and TextChanged; fields I (497) and J
            // (508) repeat the pair with the same two handlers. Bubbling KeyDown does not receive
            // editing keys the TextBox already handled, such as arrows or Backspace, while Enter
            // still arrives on a single-line box.
            this.ThemesToolbarPopupFooterFieldH.KeyDown += new System.Windows.Input.KeyEventHandler(this.AddApiKeyBox_KeyDown);
            this.ThemesToolbarPopupFooterFieldH.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.AddApiKeyBox_TextChanged);
            return;
            case 486:
            this.StatusText2 = ((System.Windows.Controls.TextBlock)(target));
            // StatusText2 is a display-only field stored in the middle of the key entry controls.
            return;
            case 487:
            this.ThemesToolbarPopupFooterButtonD = ((System.Windows.Controls.Button)(target));
            // ThemesToolbarPopupFooterButtonD calls AddApiKey_Click; buttons E (499) and F (510)
            // call the same method, one for each of the three key entry areas.
            this.ThemesToolbarPopupFooterButtonD.Click += new System.Windows.RoutedEventHandler(this.AddApiKey_Click);
            return;
            case 488:
            this.ThemesToolbarPopupFooterLabelH = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 489:
            this.ThemesToolbarPopupFooterBorderE = ((System.Windows.Controls.Border)(target));
            return;
            case 490:
            this.ThemesToolbarPopupFooterComboI = ((System.Windows.Controls.ComboBox)(target));
            // ThemesToolbarPopupFooterComboI and ComboJ repeat the two AiField_Changed
            // registrations of id 479: one for picking an item, one for typed text bubbling up
            // from inside the combo box.
            this.ThemesToolbarPopupFooterComboI.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.AiField_Changed);
            this.ThemesToolbarPopupFooterComboI.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new System.Windows.Controls.TextChangedEventHandler(this.AiField_Changed));
            return;
            case 491:
            this.ThemesToolbarPopupFooterComboJ = ((System.Windows.Controls.ComboBox)(target));
            this.ThemesToolbarPopupFooterComboJ.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.AiField_Changed);
            this.ThemesToolbarPopupFooterComboJ.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new System.Windows.Controls.TextChangedEventHandler(this.AiField_Changed));
            return;
            case 492:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenAiProviderPortal_Click);
            return;
            case 493:
            this.ThemesToolbarPopupFooterDotD = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 494:
            this.ThemesToolbarPopupFooterTextH = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 495:
            this.ThemesToolbarPopupFooterBorderF = ((System.Windows.Controls.Border)(target));
            return;
            case 496:
            this.ThemesToolbarPopupFooterItemsC = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 497:
            this.ThemesToolbarPopupFooterFieldI = ((System.Windows.Controls.TextBox)(target));
            this.ThemesToolbarPopupFooterFieldI.KeyDown += new System.Windows.Input.KeyEventHandler(this.AddApiKeyBox_KeyDown);
            this.ThemesToolbarPopupFooterFieldI.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.AddApiKeyBox_TextChanged);
            return;
            case 498:
            this.ThemesToolbarPopupFooterLabelI = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 499:
            this.ThemesToolbarPopupFooterButtonE = ((System.Windows.Controls.Button)(target));
            this.ThemesToolbarPopupFooterButtonE.Click += new System.Windows.RoutedEventHandler(this.AddApiKey_Click);
            return;
            case 500:
            this.ThemesToolbarPopupFooterTextI = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 501:
            this.ThemesToolbarPopupFooterBorderG = ((System.Windows.Controls.Border)(target));
            return;
            case 502:
            this.ThemesToolbarPopupFooterComboK = ((System.Windows.Controls.ComboBox)(target));
            this.ThemesToolbarPopupFooterComboK.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.AiField_Changed);
            this.ThemesToolbarPopupFooterComboK.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new System.Windows.Controls.TextChangedEventHandler(this.AiField_Changed));
            return;
            case 503:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenAiProviderPortal_Click);
            return;
            case 504:
            this.ThemesToolbarPopupFooterDotE = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 505:
            this.ThemesToolbarPopupFooterLabelJ = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 506:
            this.ThemesToolbarPopupFooterBorderH = ((System.Windows.Controls.Border)(target));
            return;
            case 507:
            this.ThemesToolbarPopupFooterItemsD = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 508:
            this.ThemesToolbarPopupFooterFieldJ = ((System.Windows.Controls.TextBox)(target));
            this.ThemesToolbarPopupFooterFieldJ.KeyDown += new System.Windows.Input.KeyEventHandler(this.AddApiKeyBox_KeyDown);
            this.ThemesToolbarPopupFooterFieldJ.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.AddApiKeyBox_TextChanged);
            return;
            case 509:
            this.ThemesToolbarPopupFooterTextJ = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 510:
            this.ThemesToolbarPopupFooterButtonF = ((System.Windows.Controls.Button)(target));
            this.ThemesToolbarPopupFooterButtonF.Click += new System.Windows.RoutedEventHandler(this.AddApiKey_Click);
            return;
            case 511:
            this.ThemesToolbarPopupFooterLabelK = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 512:
            this.ThemesToolbarPopupFooterBorderI = ((System.Windows.Controls.Border)(target));
            return;
            case 513:
            this.ThemesToolbarPopupFooterFieldK = ((System.Windows.Controls.TextBox)(target));
            // ThemesToolbarPopupFooterFieldK and FieldL are plain TextBoxes, so their TextChanged
            // goes straight to AiField_Changed; the same method therefore receives selection
            // changes from four combo boxes and text changes from four combo boxes and these two
            // boxes.
            this.ThemesToolbarPopupFooterFieldK.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.AiField_Changed);
            return;
            case 514:
            this.ThemesToolbarPopupFooterFieldL = ((System.Windows.Controls.TextBox)(target));
            this.ThemesToolbarPopupFooterFieldL.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.AiField_Changed);
            return;
            case 515:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SaveAiKeys_Click);
            return;
            case 516:
            this.ThemesToolbarPopupFooterTextK = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 517:
            this.ThemesToolbarPopupFooterStackI = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 518:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ResetHotkeys_Click);
            return;
            case 519:
            this.ThemesToolbarPopupFooterButtonG = ((System.Windows.Controls.Button)(target));
            this.ThemesToolbarPopupFooterButtonG.Click += new System.Windows.RoutedEventHandler(this.HotkeyRecordBtn_Click);
            return;
            case 520:
            this.ThemesToolbarPopupFooterButtonH = ((System.Windows.Controls.Button)(target));
            this.ThemesToolbarPopupFooterButtonH.Click += new System.Windows.RoutedEventHandler(this.HotkeyClearBtn_Click);
            return;
            case 521:
            this.ThemesToolbarPopupFooterLabelL = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 522:
            this.ThemesToolbarPopupFooterButtonI = ((System.Windows.Controls.Button)(target));
            this.ThemesToolbarPopupFooterButtonI.Click += new System.Windows.RoutedEventHandler(this.HotkeyRecordBtn_Click);
            return;
            case 523:
            this.ThemesToolbarPopupFooterButtonJ = ((System.Windows.Controls.Button)(target));
            this.ThemesToolbarPopupFooterButtonJ.Click += new System.Windows.RoutedEventHandler(this.HotkeyClearBtn_Click);
            return;
            case 524:
            this.ThemesToolbarPopupFooterTextL = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 525:
            this.ThemesToolbarPopupFooterButtonK = ((System.Windows.Controls.Button)(target));
            this.ThemesToolbarPopupFooterButtonK.Click += new System.Windows.RoutedEventHandler(this.HotkeyRecordBtn_Click);
            return;
            case 526:
            this.ThemesToolbarPopupFooterButtonL = ((System.Windows.Controls.Button)(target));
            this.ThemesToolbarPopupFooterButtonL.Click += new System.Windows.RoutedEventHandler(this.HotkeyClearBtn_Click);
            return;
            case 527:
            this.ThemesToolbarPopupFooterLabelM = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 528:
            this.ThemesToolbarPopupFooterScrollerB = ((System.Windows.Controls.ScrollViewer)(target));
            return;
            case 529:
            this.ThemesToolbarPopupFooterRadioF = ((System.Windows.Controls.RadioButton)(target));
            // ThemesToolbarPopupFooterRadioF and RadioG share AppearanceSubTab_Checked on Checked
            // only.
            this.ThemesToolbarPopupFooterRadioF.Checked += new System.Windows.RoutedEventHandler(this.AppearanceSubTab_Checked);
            return;
            case 530:
            this.ThemesToolbarPopupFooterRadioG = ((System.Windows.Controls.RadioButton)(target));
            this.ThemesToolbarPopupFooterRadioG.Checked += new System.Windows.RoutedEventHandler(this.AppearanceSubTab_Checked);
            return;
            case 531:
            this.ThemesToolbarPopupFooterStackJ = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 532:
            // The same Border is cast twice: once to store it in ThemesToolbarPopupFooterBorderJ
            // and once to subscribe SizeChanged, so both refer to one object.
            // LivePreviewStage_SizeChanged runs on the first layout of the border and every time
            // its size changes afterwards. Id 583 uses the same pattern for a second stage.
            this.ThemesToolbarPopupFooterBorderJ = ((System.Windows.Controls.Border)(target));
            ((System.Windows.Controls.Border)(target)).SizeChanged += new System.Windows.SizeChangedEventHandler(this.LivePreviewStage_SizeChanged);
            return;
            case 533:
            this.TestOverlayButton = ((System.Windows.Controls.Button)(target));
            // TestOverlayButton calls TestOverlay_Click; the unnamed button at id 574 calls it as
            // well.
            this.TestOverlayButton.Click += new System.Windows.RoutedEventHandler(this.TestOverlay_Click);
            return;
            case 534:
            this.ThemesToolbarPopupFooterBorderK = ((System.Windows.Controls.Border)(target));
            return;
            case 535:
            // Ids 535, 536 and 540 to 542 are typed as OutlinedTextBlock from
            // PS5Translator.Windows.Controls, so those markup elements must be that control for
            // the casts to succeed.
            this.ThemesToolbarPopupFooterOutlineA = ((PS5Translator.Windows.Controls.OutlinedTextBlock)(target));
            return;
            case 536:
            this.ThemesToolbarPopupFooterOutlineB = ((PS5Translator.Windows.Controls.OutlinedTextBlock)(target));
            return;
            case 537:
            this.ThemesToolbarPopupFooterGrid = ((System.Windows.Controls.Grid)(target));
            return;
            case 538:
            this.ThemesToolbarPopupFooterTextM = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 539:
            this.ThemesToolbarPopupFooterBorderL = ((System.Windows.Controls.Border)(target));
            return;
            case 540:
            this.ThemesToolbarPopupFooterOutlineC = ((PS5Translator.Windows.Controls.OutlinedTextBlock)(target));
            return;
            case 541:
            this.ThemesToolbarPopupFooterOutlineD = ((PS5Translator.Windows.Controls.OutlinedTextBlock)(target));
            return;
            case 542:
            this.ThemesToolbarPopupFooterOutlineE = ((PS5Translator.Windows.Controls.OutlinedTextBlock)(target));
            return;
            case 543:
            this.OverlayVisualStyleCombo = ((System.Windows.Controls.ComboBox)(target));
            // Eleven controls feed OverlaySettings_Changed: combo boxes 543, 553, 554, 559 and
            // 576, sliders 544, 546, 549, 578 and 580, and checkboxes 555 and 556. The method is
            // attached as SelectionChangedEventHandler, RoutedPropertyChangedEventHandler<double>
            // and RoutedEventHandler, so its parameter must be a type all three argument types
            // convert to, such as RoutedEventArgs. Each slider raises it at every step while
            // dragged.
            this.OverlayVisualStyleCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.OverlaySettings_Changed);
            return;
            case 544:
            this.OverlayFontSizeSlider = ((System.Windows.Controls.Slider)(target));
            this.OverlayFontSizeSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.OverlaySettings_Changed);
            return;
            case 545:
            this.ThemesToolbarPopupFooterLabelN = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 546:
            this.OverlayMaxWidthSlider = ((System.Windows.Controls.Slider)(target));
            this.OverlayMaxWidthSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.OverlaySettings_Changed);
            return;
            case 547:
            this.ThemesToolbarPopupFooterTextN = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 548:
            this.ThemesToolbarPopupFooterStackK = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 549:
            this.OverlaySettingsSlider = ((System.Windows.Controls.Slider)(target));
            this.OverlaySettingsSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.OverlaySettings_Changed);
            return;
            case 550:
            this.ThemesToolbarPopupFooterLabelO = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 551:
            this.ThemesToolbarPopupFooterLabelP = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 552:
            this.ThemesToolbarPopupFooterLabelQ = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 553:
            this.SpeakerLayoutCombo = ((System.Windows.Controls.ComboBox)(target));
            this.SpeakerLayoutCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.OverlaySettings_Changed);
            return;
            case 554:
            this.SpeakerColorCombo = ((System.Windows.Controls.ComboBox)(target));
            this.SpeakerColorCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.OverlaySettings_Changed);
            return;
            case 555:
            this.ShowEnglishCheck = ((System.Windows.Controls.CheckBox)(target));
            this.ShowEnglishCheck.Checked += new System.Windows.RoutedEventHandler(this.OverlaySettings_Changed);
            this.ShowEnglishCheck.Unchecked += new System.Windows.RoutedEventHandler(this.OverlaySettings_Changed);
            return;
            case 556:
            this.RollingSubCheck = ((System.Windows.Controls.CheckBox)(target));
            this.RollingSubCheck.Checked += new System.Windows.RoutedEventHandler(this.OverlaySettings_Changed);
            this.RollingSubCheck.Unchecked += new System.Windows.RoutedEventHandler(this.OverlaySettings_Changed);
            return;
            case 557:
            this.OverlayDisplayModeCombo = ((System.Windows.Controls.ComboBox)(target));
            // OverlayDisplayModeCombo is left out of that shared group and reports through its own
            // OverlayModeCombo_SelectionChanged.
            this.OverlayDisplayModeCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.OverlayModeCombo_SelectionChanged);
            return;
            case 558:
            this.ThemesTailPanelA = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 559:
            this.SourceCoverStyleCombo = ((System.Windows.Controls.ComboBox)(target));
            this.SourceCoverStyleCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.OverlaySettings_Changed);
            return;
            case 560:
            this.ThemesTailPanelB = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 561:
            this.ThemesTailTextA = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 562:
            this.OverlayBottomMarginBox = ((System.Windows.Controls.TextBox)(target));
            // OverlayBottomMarginBox gets four handlers. PreviewTextInput runs before typed
            // characters are inserted and can block them by setting Handled; pasted text and
            // deletions do not pass through it and only show up in TextChanged. LostFocus runs
            // once when the user leaves the box, and bubbling KeyDown receives keys the TextBox
            // leaves unhandled, such as Enter. Input blocked in PreviewTextInput can still reach
            // the box through paste, so TextChanged is where every change arrives.
            this.OverlayBottomMarginBox.PreviewTextInput += new System.Windows.Input.TextCompositionEventHandler(this.OverlayBottomMarginBox_PreviewTextInput);
            this.OverlayBottomMarginBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.OverlayBottomMarginBox_TextChanged);
            this.OverlayBottomMarginBox.LostFocus += new System.Windows.RoutedEventHandler(this.OverlayBottomMarginBox_LostFocus);
            this.OverlayBottomMarginBox.KeyDown += new System.Windows.Input.KeyEventHandler(this.OverlayBottomMarginBox_KeyDown);
            return;
            case 563:
            this.ToggleAutoAlignOverlayButton = ((System.Windows.Controls.Button)(target));
            // ToggleAutoAlignOverlayButton and ToggleMoveOverlayButton are named toggles; the
            // reset button at id 566 between them is unnamed.
            this.ToggleAutoAlignOverlayButton.Click += new System.Windows.RoutedEventHandler(this.ToggleAutoAlignOverlay_Click);
            return;
            case 564:
            this.ThemesTailIconA = ((System.Windows.Shapes.Path)(target));
            return;
            case 565:
            this.ThemesTailTextB = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 566:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ResetOverlayPos_Click);
            return;
            case 567:
            this.ToggleMoveOverlayButton = ((System.Windows.Controls.Button)(target));
            this.ToggleMoveOverlayButton.Click += new System.Windows.RoutedEventHandler(this.ToggleMoveOverlay_Click);
            return;
            case 568:
            this.ThemesTailIconB = ((System.Windows.Shapes.Path)(target));
            return;
            case 569:
            this.ThemesTailTextC = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 570:
            this.ThemesTailPanelC = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 571:
            this.ThemesTailTextD = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 572:
            this.CalibrateCaptureViewportButton = ((System.Windows.Controls.Button)(target));
            // CalibrateCaptureViewportButton is named; ids 574 and 575 are unnamed buttons reusing
            // TestOverlay_Click and SelectRoi_Click.
            this.CalibrateCaptureViewportButton.Click += new System.Windows.RoutedEventHandler(this.CalibrateCaptureViewport_Click);
            return;
            case 573:
            this.ThemesTailTextE = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 574:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.TestOverlay_Click);
            return;
            case 575:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SelectRoi_Click);
            return;
            case 576:
            this.SubtitleScrollModeCombo = ((System.Windows.Controls.ComboBox)(target));
            this.SubtitleScrollModeCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.OverlaySettings_Changed);
            return;
            case 577:
            this.ThemesTailPanelD = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 578:
            this.HistoryScaleStepSlider = ((System.Windows.Controls.Slider)(target));
            // HistoryScaleStepSlider and HistoryFadeStepSlider both feed OverlaySettings_Changed,
            // so a drag of either one calls it once per value step.
            this.HistoryScaleStepSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.OverlaySettings_Changed);
            return;
            case 579:
            this.ThemesTailTextF = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 580:
            this.HistoryFadeStepSlider = ((System.Windows.Controls.Slider)(target));
            this.HistoryFadeStepSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.OverlaySettings_Changed);
            return;
            case 581:
            this.ThemesTailTextG = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 582:
            this.ThemesTailPanelE = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 583:
            this.ThemesTailBorderA = ((System.Windows.Controls.Border)(target));
            ((System.Windows.Controls.Border)(target)).SizeChanged += new System.Windows.SizeChangedEventHandler(this.TvLivePreviewStage_SizeChanged);
            return;
            case 584:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SendLanTestSubtitle_Click);
            return;
            case 585:
            this.ThemesTailBorderB = ((System.Windows.Controls.Border)(target));
            return;
            case 586:
            // Ids 586 to 590 are five more OutlinedTextBlock fields with no handlers; code sets
            // their content directly.
            this.ThemesTailOutlineA = ((PS5Translator.Windows.Controls.OutlinedTextBlock)(target));
            return;
            case 587:
            this.ThemesTailOutlineB = ((PS5Translator.Windows.Controls.OutlinedTextBlock)(target));
            return;
            case 588:
            this.ThemesTailOutlineC = ((PS5Translator.Windows.Controls.OutlinedTextBlock)(target));
            return;
            case 589:
            this.ThemesTailOutlineD = ((PS5Translator.Windows.Controls.OutlinedTextBlock)(target));
            return;
            case 590:
            this.ThemesTailOutlineE = ((PS5Translator.Windows.Controls.OutlinedTextBlock)(target));
            return;
            case 591:
            this.TvVisualStyleCombo = ((System.Windows.Controls.ComboBox)(target));
            // TvSettings_Changed collects combo boxes 591, 597 to 599, 601, 610 and 616, sliders
            // 595, 612, 614 and 631, and checkbox 600, so like the overlay handler it takes a
            // parameter common to selection, value and routed event arguments.
            this.TvVisualStyleCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.TvSettings_Changed);
            return;
            case 592:
            this.ThemesTailSliderC = ((System.Windows.Controls.Slider)(target));
            // ThemesTailSliderC and ThemesTailSliderE (605) report through TvLayoutSlider_Changed
            // instead of TvSettings_Changed, so they are handled apart from the rest of that
            // group.
            this.ThemesTailSliderC.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.TvLayoutSlider_Changed);
            return;
            case 593:
            this.ThemesTailTextH = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 594:
            this.ThemesTailPanelF = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 595:
            this.TvBgOpacitySlider = ((System.Windows.Controls.Slider)(target));
            this.TvBgOpacitySlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.TvSettings_Changed);
            return;
            case 596:
            this.ThemesTailTextI = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 597:
            this.TvSpeakerLayoutCombo = ((System.Windows.Controls.ComboBox)(target));
            this.TvSpeakerLayoutCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.TvSettings_Changed);
            return;
            case 598:
            this.TvSpeakerColorCombo = ((System.Windows.Controls.ComboBox)(target));
            this.TvSpeakerColorCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.TvSettings_Changed);
            return;
            case 599:
            this.TvSubWidthCombo = ((System.Windows.Controls.ComboBox)(target));
            this.TvSubWidthCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.TvSettings_Changed);
            return;
            case 600:
            this.TvShowSourceCheck = ((System.Windows.Controls.CheckBox)(target));
            this.TvShowSourceCheck.Checked += new System.Windows.RoutedEventHandler(this.TvSettings_Changed);
            this.TvShowSourceCheck.Unchecked += new System.Windows.RoutedEventHandler(this.TvSettings_Changed);
            return;
            case 601:
            this.TvSubModeCombo = ((System.Windows.Controls.ComboBox)(target));
            this.TvSubModeCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.TvSettings_Changed);
            return;
            case 602:
            this.ThemesTailTextJ = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 603:
            this.ThemesTailTextK = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 604:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ResetTvGameAlign_Click);
            return;
            case 605:
            this.ThemesTailSliderE = ((System.Windows.Controls.Slider)(target));
            this.ThemesTailSliderE.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.TvLayoutSlider_Changed);
            return;
            case 606:
            this.ThemesTailTextL = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 607:
            this.ThemesTailTextM = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 608:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SelectRoi_Click);
            return;
            case 609:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.ResetTvRoi_Click);
            return;
            case 610:
            this.TvScrollModeCombo = ((System.Windows.Controls.ComboBox)(target));
            this.TvScrollModeCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.TvSettings_Changed);
            return;
            case 611:
            this.ThemesTailPanelG = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 612:
            this.TvHistoryScaleStepSlider = ((System.Windows.Controls.Slider)(target));
            this.TvHistoryScaleStepSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.TvSettings_Changed);
            return;
            case 613:
            this.ThemesTailTextN = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 614:
            this.TvHistoryFadeStepSlider = ((System.Windows.Controls.Slider)(target));
            this.TvHistoryFadeStepSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.TvSettings_Changed);
            return;
            case 615:
            this.ThemesTailTextO = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 616:
            this.TvKeepLastCombo = ((System.Windows.Controls.ComboBox)(target));
            this.TvKeepLastCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.TvSettings_Changed);
            return;
            case 617:
            this.ThemesTailScroller = ((System.Windows.Controls.ScrollViewer)(target));
            return;
            case 618:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.TestTts_Click);
            return;
            case 619:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.StopTts_Click);
            return;
            case 620:
            this.TtsEnabledCheck = ((System.Windows.Controls.CheckBox)(target));
            // TtsSettings_Changed is fed by checkboxes 620 and 635 to 637 (both states), combo
            // boxes 621, 633 and 638, and sliders 625, 627 and 640, so it too must accept
            // selection, value and plain routed arguments through one parameter.
            this.TtsEnabledCheck.Checked += new System.Windows.RoutedEventHandler(this.TtsSettings_Changed);
            this.TtsEnabledCheck.Unchecked += new System.Windows.RoutedEventHandler(this.TtsSettings_Changed);
            return;
            case 621:
            this.TtsEngineCombo = ((System.Windows.Controls.ComboBox)(target));
            this.TtsEngineCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.TtsSettings_Changed);
            return;
            case 622:
            this.ThemesTailTextP = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 623:
            this.ThemesTailPanelH = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 624:
            this.ThemesTailTextQ = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 625:
            this.TtsSpeechRateSlider = ((System.Windows.Controls.Slider)(target));
            this.TtsSpeechRateSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.TtsSettings_Changed);
            return;
            case 626:
            this.ThemesTailTextR = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 627:
            this.TtsVolumeSlider = ((System.Windows.Controls.Slider)(target));
            this.TtsVolumeSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.TtsSettings_Changed);
            return;
            case 628:
            this.TtsRouteCombo = ((System.Windows.Controls.ComboBox)(target));
            // TtsRouteCombo reports through its own TtsRouteTv_Changed and not the shared settings
            // handler.
            this.TtsRouteCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.TtsRouteTv_Changed);
            return;
            case 629:
            this.ThemesTailPanelI = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 630:
            this.ThemesTailTextS = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 631:
            this.TvVoiceVolumeSlider = ((System.Windows.Controls.Slider)(target));
            // TvVoiceVolumeSlider sits among the TTS controls but feeds TvSettings_Changed, so
            // changing it runs that handler rather than TtsSettings_Changed.
            this.TvVoiceVolumeSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.TvSettings_Changed);
            return;
            case 632:
            this.ThemesTailPanelJ = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 633:
            this.TtsVoiceCombo = ((System.Windows.Controls.ComboBox)(target));
            this.TtsVoiceCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.TtsSettings_Changed);
            return;
            case 634:
            this.VoiceOnlyHideSubtitlesCheck = ((System.Windows.Controls.CheckBox)(target));
            // VoiceOnlyHideSubtitlesCheck sends both states to VoiceOnlyHideSubtitles_Changed.
            this.VoiceOnlyHideSubtitlesCheck.Checked += new System.Windows.RoutedEventHandler(this.VoiceOnlyHideSubtitles_Changed);
            this.VoiceOnlyHideSubtitlesCheck.Unchecked += new System.Windows.RoutedEventHandler(this.VoiceOnlyHideSubtitles_Changed);
            return;
            case 635:
            this.TtsMultiVoiceCheck = ((System.Windows.Controls.CheckBox)(target));
            this.TtsMultiVoiceCheck.Checked += new System.Windows.RoutedEventHandler(this.TtsSettings_Changed);
            this.TtsMultiVoiceCheck.Unchecked += new System.Windows.RoutedEventHandler(this.TtsSettings_Changed);
            return;
            case 636:
            this.TtsSpeakSpeakerCheck = ((System.Windows.Controls.CheckBox)(target));
            this.TtsSpeakSpeakerCheck.Checked += new System.Windows.RoutedEventHandler(this.TtsSettings_Changed);
            this.TtsSpeakSpeakerCheck.Unchecked += new System.Windows.RoutedEventHandler(this.TtsSettings_Changed);
            return;
            case 637:
            this.TtsAutoSpeedLongLinesCheck = ((System.Windows.Controls.CheckBox)(target));
            this.TtsAutoSpeedLongLinesCheck.Checked += new System.Windows.RoutedEventHandler(this.TtsSettings_Changed);
            this.TtsAutoSpeedLongLinesCheck.Unchecked += new System.Windows.RoutedEventHandler(this.TtsSettings_Changed);
            return;
            case 638:
            this.TtsOverlapModeCombo = ((System.Windows.Controls.ComboBox)(target));
            this.TtsOverlapModeCombo.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.TtsSettings_Changed);
            return;
            case 639:
            this.ThemesTailTextT = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 640:
            this.TtsQueueCatchUpSlider = ((System.Windows.Controls.Slider)(target));
            this.TtsQueueCatchUpSlider.ValueChanged += new System.Windows.RoutedPropertyChangedEventHandler<double>(this.TtsSettings_Changed);
            return;
            case 641:
            this.ThemesTailTextU = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 642:
            this.InstallVieNeuButton = ((System.Windows.Controls.Button)(target));
            // Install and uninstall buttons come in three named pairs (642 and 645, 650 and 653,
            // 657 and 660), each with its own handler, so each can be enabled or hidden separately
            // from code.
            this.InstallVieNeuButton.Click += new System.Windows.RoutedEventHandler(this.InstallVieNeu_Click);
            return;
            case 643:
            this.ThemesTailIconC = ((System.Windows.Shapes.Path)(target));
            return;
            case 644:
            this.ThemesTailTextV = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 645:
            this.UninstallVieNeuNanoButton = ((System.Windows.Controls.Button)(target));
            this.UninstallVieNeuNanoButton.Click += new System.Windows.RoutedEventHandler(this.UninstallVieNeuNano_Click);
            return;
            case 646:
            this.VieNeuStandardTierRadio = ((System.Windows.Controls.RadioButton)(target));
            // VieNeuStandardTierRadio and VieNeuHighTierRadio (654) share VieNeuTier_Changed on
            // Checked only, so the handler runs once per switch, for the tier being chosen.
            this.VieNeuStandardTierRadio.Checked += new System.Windows.RoutedEventHandler(this.VieNeuTier_Changed);
            return;
            case 647:
            this.ThemesTailDotA = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 648:
            this.ThemesTailTextW = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 649:
            this.ThemesTailPanelK = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 650:
            this.InstallVieNeuTurboButton = ((System.Windows.Controls.Button)(target));
            this.InstallVieNeuTurboButton.Click += new System.Windows.RoutedEventHandler(this.InstallVieNeuTurbo_Click);
            return;
            case 651:
            this.ThemesTailIconD = ((System.Windows.Shapes.Path)(target));
            return;
            case 652:
            this.ThemesTailTextX = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 653:
            this.UninstallVieNeuTurboButton = ((System.Windows.Controls.Button)(target));
            this.UninstallVieNeuTurboButton.Click += new System.Windows.RoutedEventHandler(this.UninstallVieNeuTurbo_Click);
            return;
            case 654:
            this.VieNeuHighTierRadio = ((System.Windows.Controls.RadioButton)(target));
            this.VieNeuHighTierRadio.Checked += new System.Windows.RoutedEventHandler(this.VieNeuTier_Changed);
            return;
            case 655:
            this.ThemesTailDotB = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 656:
            this.ThemesTailTextY = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 657:
            this.InstallPiperButton = ((System.Windows.Controls.Button)(target));
            this.InstallPiperButton.Click += new System.Windows.RoutedEventHandler(this.InstallPiper_Click);
            return;
            case 658:
            this.ThemesTailIconE = ((System.Windows.Shapes.Path)(target));
            return;
            case 659:
            this.ThemesTailTextZ = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 660:
            this.UninstallPiperButton = ((System.Windows.Controls.Button)(target));
            this.UninstallPiperButton.Click += new System.Windows.RoutedEventHandler(this.UninstallPiper_Click);
            return;
            case 661:
            this.ThemesTailDotC = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 662:
            this.ThemesTailTextAa = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 663:
            this.ThemesTailTextAb = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 664:
            this.ThemesTailTextAc = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 665:
            this.ThemesTailWrap = ((System.Windows.Controls.WrapPanel)(target));
            return;
            case 666:
            // ThemesTailItems is stored as an ItemsControl; the next case is 669, so ids 667 and
            // 668 match no case.
            this.ThemesTailItems = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 669:
            this.ThemesTailScrollerB = ((System.Windows.Controls.ScrollViewer)(target));
            return;
            case 670:
            this.OpenFeatureShowcaseButton = ((System.Windows.Controls.Button)(target));
            // OpenFeatureShowcaseButton and OpenStartupFaqButton each have one handler;
            // ThemesTailButtonL and ThemesTailButtonM after them reuse StartAppTour_Click and
            // OpenQuickSetup_Click from ids 125 and 126.
            this.OpenFeatureShowcaseButton.Click += new System.Windows.RoutedEventHandler(this.OpenFeatureShowcase_Click);
            return;
            case 671:
            this.OpenStartupFaqButton = ((System.Windows.Controls.Button)(target));
            this.OpenStartupFaqButton.Click += new System.Windows.RoutedEventHandler(this.OpenStartupFaq_Click);
            return;
            case 672:
            this.ThemesTailButtonL = ((System.Windows.Controls.Button)(target));
            this.ThemesTailButtonL.Click += new System.Windows.RoutedEventHandler(this.StartAppTour_Click);
            return;
            case 673:
            this.ThemesTailButtonM = ((System.Windows.Controls.Button)(target));
            this.ThemesTailButtonM.Click += new System.Windows.RoutedEventHandler(this.OpenQuickSetup_Click);
            return;
            case 674:
            this.ThemesTailTextAd = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 675:
            this.ThemesTailTextAe = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 676:
            this.ThemesTailTextAf = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 677:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenCommunityLink_Click);
            return;
            case 678:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenCommunityLink_Click);
            return;
            case 679:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenCommunityLink_Click);
            return;
            case 680:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenCommunityLink_Click);
            return;
            case 681:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenContactEmail_Click);
            return;
            case 682:
            this.ThemesTailScrollerC = ((System.Windows.Controls.ScrollViewer)(target));
            return;
            case 683:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenOfficialWebsite_Click);
            return;
            case 684:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenContactEmail_Click);
            return;
            case 685:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenProjectGithub_Click);
            return;
            case 686:
            this.ThemesTailTextAg = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 687:
            this.ViewCurrentChangelogButton = ((System.Windows.Controls.Button)(target));
            // ViewCurrentChangelogButton, ThemesTailButtonO and CheckUpdateButton are named;
            // ThemesTailButtonO reuses OpenUpdateDialog_Click from id 85.
            this.ViewCurrentChangelogButton.Click += new System.Windows.RoutedEventHandler(this.ViewCurrentChangelog_Click);
            return;
            case 688:
            this.ThemesTailButtonO = ((System.Windows.Controls.Button)(target));
            this.ThemesTailButtonO.Click += new System.Windows.RoutedEventHandler(this.OpenUpdateDialog_Click);
            return;
            case 689:
            this.CheckUpdateButton = ((System.Windows.Controls.Button)(target));
            this.CheckUpdateButton.Click += new System.Windows.RoutedEventHandler(this.CheckUpdate_Click);
            return;
            case 690:
            this.ThemesTailTextAh = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 691:
            this.ThemesTailTextAi = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 692:
            this.ThemesTailDotD = ((System.Windows.Shapes.Ellipse)(target));
            return;
            case 693:
            this.ThemesTailTextAj = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 694:
            this.AutoCheckUpdatesCheck = ((System.Windows.Controls.CheckBox)(target));
            // AutoCheckUpdatesCheck sends both states to AutoUpdateCheck_Changed, so an initial
            // IsChecked of true in markup calls it during loading.
            this.AutoCheckUpdatesCheck.Checked += new System.Windows.RoutedEventHandler(this.AutoUpdateCheck_Changed);
            this.AutoCheckUpdatesCheck.Unchecked += new System.Windows.RoutedEventHandler(this.AutoUpdateCheck_Changed);
            return;
            case 695:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenCommunityLink_Click);
            return;
            case 696:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenCommunityLink_Click);
            return;
            case 697:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenCommunityLink_Click);
            return;
            case 698:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OpenCommunityLink_Click);
            return;
            case 699:
            // ThemesTailBoxB and ThemesTailBoxC are text boxes with no handlers.
            this.ThemesTailBoxB = ((System.Windows.Controls.TextBox)(target));
            return;
            case 700:
            this.ThemesTailBoxC = ((System.Windows.Controls.TextBox)(target));
            return;
            case 701:
            this.ThemesTailGrid = ((System.Windows.Controls.Grid)(target));
            return;
            case 702:
            this.TourScrimPath = ((System.Windows.Shapes.Path)(target));
            ((System.Windows.Shapes.Path)(target)).MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(this.TourScrim_MouseLeftButtonDown);
            return;
            case 703:
            this.ThemesTailCanvas = ((System.Windows.Controls.Canvas)(target));
            return;
            case 704:
            this.ThemesTailBorderC = ((System.Windows.Controls.Border)(target));
            return;
            case 705:
            this.ThemesTailBorderD = ((System.Windows.Controls.Border)(target));
            return;
            case 706:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.TourSkip_Click);
            return;
            case 707:
            this.ThemesTailTextAk = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 708:
            this.ThemesTailPanelL = ((System.Windows.Controls.StackPanel)(target));
            return;
            case 709:
            this.ThemesTailIconG = ((System.Windows.Shapes.Path)(target));
            return;
            case 710:
            this.ThemesTailTextAl = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 711:
            this.ThemesTailTextAm = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 712:
            this.ThemesTailTextAn = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 713:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.TourSkip_Click);
            return;
            case 714:
            this.TourPrevButton = ((System.Windows.Controls.Button)(target));
            // TourPrevButton and TourNextButton are named so code can enable or relabel them as
            // the tour moves through its steps.
            this.TourPrevButton.Click += new System.Windows.RoutedEventHandler(this.TourPrev_Click);
            return;
            case 715:
            this.TourNextButton = ((System.Windows.Controls.Button)(target));
            this.TourNextButton.Click += new System.Windows.RoutedEventHandler(this.TourNext_Click);
            return;
            case 716:
            this.ThemesTailTextAo = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 717:
            // Id 717 is the last case; any higher id matches none and leaves the switch.
            this.ThemesTailIconH = ((System.Windows.Shapes.Path)(target));
            return;
            }
            // Reached only when the id matches no case, because every case returns first. For
            // example, a call with id 341 skips the switch and sets initialized to true, while a
            // call with id 340 stores ThemesToolbarList and returns without touching the flag.
            this.initialized = true;
        }
    }
}
