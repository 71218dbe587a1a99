/*
 * Two theme choices; Light is 0, so it is the default.
 */
using System.Text.Json;
using System.Windows;
using WpfApp = System.Windows.Application;

namespace PS5Translator.Windows.Services;

public enum AppThemeMode
{
    Light,
    Dark,
}
