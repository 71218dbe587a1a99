/*
 * Choice between a stacked and an inline speaker layout.
 */
using System.Net.Http;
using System.Windows;
using PS5Translator.Core.Translation;
using PS5Translator.Windows.Services;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfGrid = System.Windows.Controls.Grid;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfSaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace PS5Translator.Windows.Views;

/// <summary>
/// Stacked is 0 and so the default; without a Flags attribute the two values are exclusive rather
/// than combinable.
/// </summary>
public enum SpeakerDisplayLayout
{
    Stacked,
    Inline,
}
