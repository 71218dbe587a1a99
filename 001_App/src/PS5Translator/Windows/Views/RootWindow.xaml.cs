using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PS5Translator.Windows.Modules.CatalogAndUpdates;

namespace PS5Translator.Windows.Views;

public partial class MainWindow : Window
{
	/// <summary>
	/// Event handlers must be async void, so an exception from the awaited call has no caller to
	/// catch it and surfaces on the WPF dispatcher.
	/// </summary>
	private async void OnDeleteRemoteDictRowClick(object sender, RoutedEventArgs e)
	{
		// While this module is null the click does nothing, with no message to the user.
		if (Profile == null)
		{
			return;
		}
		// The clicked button's DataContext is its templated row; clicks from anything else are
		// ignored.
		if (sender is FrameworkElement element && element.DataContext is RemoteDictPackRowVm row)
		{
			await Profile.RemoteDictionaries.DeleteAsync(row);
		}
	}

	private async void OnDiagnosePs5Click(object sender, RoutedEventArgs e)
	{
		if (Host == null)
		{
			return;
		}
		await Host.Ps5Link.DiagnoseAsync();
	}

	private async void OnDiscoverPs5LanClick(object sender, RoutedEventArgs e)
	{
		if (Host == null)
		{
			return;
		}
		await Host.Ps5Link.DiscoverAsync();
	}

	private async void OnDownloadRemoteDictClick(object sender, RoutedEventArgs e)
	{
		if (Profile == null)
		{
			return;
		}
		if (sender is FrameworkElement element && element.DataContext is RemoteDictPackRowVm row)
		{
			await Profile.RemoteDictionaries.DownloadAsync(row);
		}
	}

	private async void OnChiakiLaunchClick(object sender, RoutedEventArgs e)
	{
		if (Host == null)
		{
			return;
		}
		await Host.Chiaki.LaunchAsync();
	}

	private async void OnChiakiStopClick(object sender, RoutedEventArgs e)
	{
		if (Host == null)
		{
			return;
		}
		await Host.Chiaki.StopAsync();
	}

	private async void OnResumeDownloadsClick(object sender, RoutedEventArgs e)
	{
		if (DownloadQueue == null)
		{
			return;
		}
		await DownloadQueue.Downloads.ResumeAsync();
	}

	/// <summary>
	/// SelectionChanged also fires when the selection is set from code or by binding, so this can
	/// run before Catalog is assigned.
	/// </summary>
	private async void OnGameDictComboSelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (Catalog == null)
		{
			return;
		}
		await Catalog.PipelineAndLogs.ApplyGameDictionaryAsync();
	}

	private async Task<(bool, string, string?)> ImportChiakiConfigAsync(string key)
	{
		if (Host == null)
		{
			// Returns a failure result with a message and a null third item instead of throwing,
			// so callers handle a missing Host like any failed import.
			return (false, global::App.Composition.EmbeddedResourceStore.Lookup(206, 6518, 39, -864587021), null);
		}
		return await Host.Chiaki.ImportConfigAsync(key);
	}

	private async void OnChiakiReconnectClick(object sender, RoutedEventArgs e)
	{
		if (Host == null)
		{
			return;
		}
		await Host.Chiaki.ReconnectAsync();
	}

	private async void OnChiakiResetClick(object sender, RoutedEventArgs e)
	{
		if (Host == null)
		{
			return;
		}
		await Host.Chiaki.ResetAsync();
	}

	private async void OnTranslatorStartClick(object sender, RoutedEventArgs e)
	{
		if (Translator == null)
		{
			return;
		}
		await Translator.Engine.StartAsync();
	}

	private async void OnTranslatorStopClick(object sender, RoutedEventArgs e)
	{
		if (Translator == null)
		{
			return;
		}
		await Translator.Engine.StopAsync();
	}

	private async void OnTranslatorRestartClick(object sender, RoutedEventArgs e)
	{
		if (Translator == null)
		{
			return;
		}
		await Translator.Engine.RestartAsync();
	}

	private async void OnPauseDownloadsClick(object sender, RoutedEventArgs e)
	{
		if (DownloadQueue == null)
		{
			return;
		}
		await DownloadQueue.Downloads.PauseAsync();
	}

	private async void OnCleanupDownloadsClick(object sender, RoutedEventArgs e)
	{
		if (DownloadQueue == null)
		{
			return;
		}
		await DownloadQueue.Cleanup.RunAsync();
	}

	private async void OnLoadDictionaryClick(object sender, RoutedEventArgs e)
	{
		if (Catalog == null)
		{
			return;
		}
		await Catalog.PipelineAndLogs.LoadDictionaryAsync();
	}
}
