/*
 * Routes WPF button and selection events for dictionary packs, console discovery, the stream
 * connection, the speech engine and update downloads to the modules the window holds. Each handler
 * except the cleanup one returns early when its target module is still null, so events raised
 * before the window is wired do nothing. Row handlers find their pack row through the clicked
 * element's DataContext. Some work is moved to the thread pool with Task.Run so the UI thread is
 * not held while it runs. Handlers are async void, so an exception from an awaited call is raised
 * on the dispatcher rather than returned to a caller.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PS5Translator.Windows.Modules.CatalogAndUpdates;

namespace PS5Translator.Windows.Views;

public partial class MainWindow : Window
{
	private async void OnDeleteRemoteDictRowClick(object sender, RoutedEventArgs e)
	{
		if (CatalogPresenter == null)
		{
			return;
		}
		// Only senders whose DataContext is a RemoteDictPackRowVm act; a click from any other
		// element is ignored.
		if (sender is FrameworkElement element && element.DataContext is RemoteDictPackRowVm row)
		{
			await CatalogPresenter.DeletePackFileAsync(row);
		}
	}

	private async void OnDiagnosePs5Click(object sender, RoutedEventArgs e)
	{
		if (ConnectionPage == null)
		{
			return;
		}
		await ConnectionPage.RemotePlay.RefreshDiscoveryAsync();
	}

	private async void OnDiscoverPs5LanClick(object sender, RoutedEventArgs e)
	{
		if (ConnectionPage == null)
		{
			return;
		}
		await ConnectionPage.PairingPanel.DiscoverConsolesAsync();
	}

	private async void OnDownloadRemoteDictClick(object sender, RoutedEventArgs e)
	{
		if (CatalogPresenter == null)
		{
			return;
		}
		if (sender is FrameworkElement element && element.DataContext is RemoteDictPackRowVm row)
		{
			await CatalogPresenter.DownloadPackAsync(row);
		}
	}

	private async void OnChiakiLaunchClick(object sender, RoutedEventArgs e)
	{
		if (ConnectionPage == null)
		{
			return;
		}
		await ConnectionPage.RemotePlay.RunConnectFlowAsync();
	}

	private async void OnChiakiStopClick(object sender, RoutedEventArgs e)
	{
		if (Overlay == null)
		{
			return;
		}
		await Overlay.PipelineAndLogs.StopAsync();
	}

	private async void OnResumeDownloadsClick(object sender, RoutedEventArgs e)
	{
		if (Updates == null)
		{
			return;
		}
		await Updates.CheckForUpdatesAsync(true, true);
	}

	/// <summary>
	/// SelectionChanged also fires when the selection is set from code or by binding, so this can
	/// run before Overlay is assigned.
	/// </summary>
	private async void OnGameDictComboSelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (Overlay == null)
		{
			return;
		}
		await Overlay.PipelineAndLogs.ApplySelectedDictionaryAsync();
	}

	private async Task<(bool, string, string?)> ImportChiakiConfigAsync(string key)
	{
		if (ConnectionPage == null)
		{
			// Returns a failure result with a message and a null third item instead of throwing,
			// so callers handle a missing ConnectionPage like any failed import.
			return (false, global::App.Composition.EmbeddedResourceStore.Lookup(206, 6518, 39, -864587021), null);
		}
		// The tuple from RegisterFirstAsync is passed through unchanged, so both branches give
		// callers the same shape.
		return await ConnectionPage.PairingPanel.RegisterFirstAsync(key);
	}

	private async void OnChiakiReconnectClick(object sender, RoutedEventArgs e)
	{
		if (Overlay == null)
		{
			return;
		}
		await Overlay.RoiAndMenu.ReconnectStreamAsync();
	}

	private async void OnChiakiResetClick(object sender, RoutedEventArgs e)
	{
		if (Overlay == null)
		{
			return;
		}
		await Overlay.RoiAndMenu.RestartStreamAsync();
	}

	private async void OnTranslatorStartClick(object sender, RoutedEventArgs e)
	{
		if (Speech == null)
		{
			return;
		}
		await Speech.Panel.LoadEngineAsync();
	}

	private async void OnTranslatorStopClick(object sender, RoutedEventArgs e)
	{
		if (Speech == null)
		{
			return;
		}
		await Task.Run(SubtitleSpeaker.StopServerProcessSafely);
	}

	private async void OnTranslatorRestartClick(object sender, RoutedEventArgs e)
	{
		if (Speech == null)
		{
			return;
		}
		// The stop task must finish before the load starts, so the new engine does not start while
		// the old server process is still stopping.
		await Task.Run(SubtitleSpeaker.StopServerProcessSafely);
		await Speech.Panel.LoadEngineAsync();
	}

	private async void OnPauseDownloadsClick(object sender, RoutedEventArgs e)
	{
		if (Updates == null)
		{
			return;
		}
		Updates.StopMonitoring();
		// StopMonitoring runs synchronously; awaiting a completed task only keeps this handler in
		// the same async form as the others.
		await Task.CompletedTask;
	}

	private async void OnCleanupDownloadsClick(object sender, RoutedEventArgs e)
	{
		// This handler needs no module, so it has no null check and can run at any time.
		await Task.Run(global::App.Composition.AppUpdater.DiscardStagedUpdate);
	}

	private async void OnLoadDictionaryClick(object sender, RoutedEventArgs e)
	{
		if (Overlay == null)
		{
			return;
		}
		await Overlay.PipelineAndLogs.LoadDictionaryAsync();
	}
}
