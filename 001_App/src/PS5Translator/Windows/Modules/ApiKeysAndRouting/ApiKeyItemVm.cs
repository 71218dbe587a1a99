using System.ComponentModel;
using App;

namespace PS5Translator.Windows.Modules.ApiKeysAndRouting;

/// <summary>
/// One stored API key of a provider's list. The raw key stays in memory for saving; lists show
/// only its masked form with its 1-based position.
/// </summary>
public sealed class ApiKeyItemVm : INotifyPropertyChanged
{
    private int _index;

    public ApiKeyItemVm(string providerId, string rawKey, int index)
    {
        ProviderId = providerId;
        RawKey = rawKey;
        _index = index;
    }

    public string ProviderId { get; }

    public string RawKey { get; }

    /// <summary>Renumbered by the page after every change, so it is raised as a change.</summary>
    public int Index
    {
        get => _index;
        set
        {
            if (_index == value)
            {
                return;
            }

            _index = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Index)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public override string ToString() => $"{Index}. {SecretRedactor.MaskApiKey(RawKey)}";
}
