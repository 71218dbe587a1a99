namespace PS5Translator.Windows.Views {
    using System.Windows;

    /// <summary>
    /// The rest of what the markup compiler writes for MainWindow.xaml: InitializeComponent, which
    /// loads the compiled view into this window (the loader then calls Connect in
    /// MainWindow.Generated.cs for ids 1-717), and the connector for the ids that sit inside item
    /// templates. The compiler's own MainWindow.g.cs is left out of the build because
    /// MainWindow.Generated.cs and the fields in MainWindow.xaml.cs already are that file.
    /// </summary>
    public partial class MainWindow {

        private bool _contentLoaded;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/PS5Translator.App;component/src/ps5translator/windows/views/mainwindow.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        /// <summary>
        /// Called once for each templated element as its row is built, so each row's buttons get
        /// their handlers; the handlers read the row from the sender's DataContext.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            // Live log row (list id 340).
            case 341:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CopyLogItem_Click);
            break;
            // Remote dictionary pack row (list id 384): download, delete, update.
            case 385:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnDownloadRemoteDictClick);
            break;
            case 386:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnDeleteRemoteDictRowClick);
            break;
            case 387:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnDownloadRemoteDictClick);
            break;
            // Pronoun pair row (list id 438).
            case 439:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.RemovePronounPairRow_Click);
            break;
            // Speaker chip (items id 454).
            case 455:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.SelectSpeakerChip_Click);
            break;
            case 456:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.PreviewSpeakerChipVoice_Click);
            break;
            case 457:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.RemoveSpeakerChip_Click);
            break;
            // Glossary row (list id 461).
            case 462:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.RemoveGlossaryRow_Click);
            break;
            // API key row (in scroller id 468).
            case 469:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.RemoveApiKey_Click);
            break;
            // Voice row (items id 666).
            case 667:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.PreviewSpecificVoice_Click);
            break;
            case 668:
            ((System.Windows.Controls.CheckBox)(target)).Checked += new System.Windows.RoutedEventHandler(this.VoiceEnableToggle_Changed);
            ((System.Windows.Controls.CheckBox)(target)).Unchecked += new System.Windows.RoutedEventHandler(this.VoiceEnableToggle_Changed);
            break;
            }
        }
    }
}
