using System.ComponentModel;
using PS5Translator.Core.Dictionary;

namespace PS5Translator.Windows.Modules.CatalogAndUpdates;

/// <summary>
/// One row of the remote dictionary store: the remote pack compared with what is installed, plus
/// the row's download state.
/// </summary>
public sealed class RemoteDictPackRowVm : INotifyPropertyChanged
{
    private bool _isDownloading;
    private string _downloadProgressLabel = string.Empty;

    private readonly RemoteDictionaryPackComparison _comparison;

    public RemoteDictPackRowVm(RemoteDictionaryPackComparison comparison)
    {
        _comparison = comparison;
    }

    public RemoteDictionaryPack Remote => _comparison.Remote;

    public string GameId => Remote.GameId;

    public string DisplayName => Remote.DisplayName;

    public string FileName => Remote.FileName;

    /// <summary>The installed file: the install record's path, else the catalog entry's; empty when not installed.</summary>
    public string LocalFilePath => _comparison.InstalledRecord?.FilePath ?? _comparison.LocalEntry?.FilePath ?? string.Empty;

    public bool IsDownloading
    {
        get => _isDownloading;
        set
        {
            if (_isDownloading == value)
            {
                return;
            }

            _isDownloading = value;
            OnPropertyChanged(nameof(IsDownloading));
        }
    }

    public string DownloadProgressLabel
    {
        get => _downloadProgressLabel;
        set
        {
            value ??= string.Empty;
            if (_downloadProgressLabel == value)
            {
                return;
            }

            _downloadProgressLabel = value;
            OnPropertyChanged(nameof(DownloadProgressLabel));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public override string ToString() => $"{DisplayName} {Remote.Version} ({DictionaryCatalogEntry.FormatBytes(Remote.SizeBytes)})";

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
