/*
 * Declares the choice between a windowed and a fullscreen player.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Controls;
using PS5Translator.Core.LanServer;
using PS5Translator.Core.Translation;
using PS5Translator.Windows.Services;
using WpfApp = System.Windows.Application;
using WpfButton = System.Windows.Controls.Button;
using WpfClipboard = System.Windows.Clipboard;
using WpfColor = System.Windows.Media.Color;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfListBox = System.Windows.Controls.ListBox;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;

namespace PS5Translator.Windows.Views;

/// <summary>
/// Windowed is 0, so an unassigned field reads as Windowed and Fullscreen is 1; stored numeric
/// values depend on this order, so new members go last.
/// </summary>
public enum GamePlayerMode
{
    Windowed,
    Fullscreen,
}
