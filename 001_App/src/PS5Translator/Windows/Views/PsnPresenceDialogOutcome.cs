/*
 * Saved, Discarded or Cancelled; Saved is 0, the default value.
 */
using System.Net.Http;
using System.Windows;
using PS5Translator.Core.LanServer;
using PS5Translator.Windows.Services;

namespace PS5Translator.Windows.Views;

public enum PsnPresenceDialogOutcome
{
    Saved,
    Discarded,
    Cancelled,
}
