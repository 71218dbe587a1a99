/*
 * Runs the app's self-update and license cycle on the UI thread. A one-minute DispatcherTimer,
 * power-resume events and entitlement events drive license unlocks, telemetry heartbeats and
 * update checks against AppUpdater. A check result goes through HandleCheckResultAsync into
 * PresentReleaseAsync, which either reuses an update already staged on disk or downloads one, and
 * then passes the release to ScheduleRelease or StageRelease. The shared flags isDownloading,
 * isStaging, isLockModalOpen and isShuttingDown stop a second download, staging attempt or lock
 * modal from starting while one is running, and once isShuttingDown is set, staging, scheduling
 * and the lock modal are refused. StartMonitoring must be called before timer-driven work begins,
 * and StopMonitoring detaches it again.
 */
#nullable enable
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using PS5Translator.Core.Updates;
using PS5Translator.Windows.Services;
using PS5Translator.Core.Modules.Catalog;
using PS5Translator.Core.Security;
using PS5Translator.Windows.Modules.CatalogAndUpdates;
using App.Composition;
using App;
using App.Media;
using Messaging;
using PronounGuides;

namespace App.LiveSession
{
    public sealed partial class UpdateManager
    {
        private readonly EventBus eventBus;
        private readonly UpdateCheckState settings;
        private readonly CatalogViewContext context;
        private readonly ControlPanelView view;
        /// <summary>
        /// Invoked with true once during the startup cycle, at the same time as the first update
        /// check.
        /// </summary>
        private readonly Func<bool, Task> refreshAsync;
        /// <summary>
        /// Newest known release not yet installed. It is set by check results, a restored staged
        /// update, a successful download or RefreshPendingReleaseAsync, and cleared only by
        /// ShowUpToDate.
        /// </summary>
        private AppReleaseInfo? pendingRelease;
        /// <summary>
        /// Last non-null release returned by any check, kept even when that check found no update,
        /// so the changelog view can still show it.
        /// </summary>
        private AppReleaseInfo? lastCheckedRelease;
        /// <summary>
        /// A release that ScheduleRelease could not present yet; ApplyDeferredRelease retries it
        /// later. A newer blocked release replaces it.
        /// </summary>
        private AppReleaseInfo? deferredRelease;
        /// <summary>
        /// Set by DeferStagedRestart and exposed through DeferredStagedRestartUpdate for the
        /// restart that follows.
        /// </summary>
        private StagedWindowsUpdate? deferredStagedUpdate;
        private bool isDownloading;
        /// <summary>
        /// Last rounded download percentage, read by ReportStatus to describe an active download.
        /// </summary>
        private int downloadPercent;
        private bool isStaging;
        private bool isLockModalOpen;
        private bool isShuttingDown;
        private DispatcherTimer? updateTimer;
        /// <summary>
        /// Counts one-minute ticks and drives the 15-tick cycle in OnTimerTick.
        /// </summary>
        private int timerTicks;
        public string LatestReleaseUrl => settings.LatestReleaseUrl;
        public string LastNotifiedAppVersion => settings.LastNotifiedAppVersion;
        public StagedWindowsUpdate? DeferredStagedRestartUpdate => deferredStagedUpdate;
        public bool IsBackgroundUpdateDownloading => isDownloading;
        public bool IsMandatoryLockModalOpen => isLockModalOpen;
        public bool IsShuttingDownForSelfUpdate => isShuttingDown;
        /// <summary>
        /// Only stores its dependencies; no timer or event subscription exists until
        /// StartMonitoring runs.
        /// </summary>
        public UpdateManager(EventBus eventBus, UpdateCheckState settings, CatalogViewContext context, ControlPanelView view, Func<bool, Task> refreshAsync) { this.eventBus = eventBus; this.settings = settings; this.context = context; this.view = view; this.refreshAsync = refreshAsync; }
        public void RecordNotifiedVersion(string version) => settings.SetNotifiedVersion(version);
        public void StartMonitoring()
        {
            // Resetting the counter means the full unlock-and-check path first runs 15 ticks after
            // each start.
            timerTicks = 0;
            // The timer is created on the first call and reused afterwards, so StopMonitoring
            // followed by StartMonitoring restarts the same instance.
            if (updateTimer == null) { updateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) }; }
            // Removing each handler before adding it keeps repeated StartMonitoring calls from
            // attaching duplicates; calling it twice still leaves exactly one handler per event.
            updateTimer.Tick -= OnTimerTick;
            updateTimer.Tick += OnTimerTick;
            EntitlementManager.EntitlementStateChanged -= OnEntitlementStateChanged;
            EntitlementManager.EntitlementStateChanged += OnEntitlementStateChanged;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            updateTimer.Start();
        }
        public void StopMonitoring()
        {
            // The timer instance is kept and only stopped, so monitoring can be resumed without
            // reallocating it.
            if (updateTimer != null) { updateTimer.Stop(); updateTimer.Tick -= OnTimerTick; }
            EntitlementManager.EntitlementStateChanged -= OnEntitlementStateChanged;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        }
        private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
        {
            // Other power modes, such as suspend, are ignored.
            if (e.Mode != PowerModes.Resume) return;
            // The resume work touches view controls, so it is queued onto the UI dispatcher
            // instead of running on the thread that raised the event.
            context.UiDispatcher.BeginInvoke(new Func<Task>(OnResumeAsync));
        }
        /// <summary>
        /// Ticks 1 to 14 only send a lightweight heartbeat, and only when the license client
        /// reports that a sync is due. Tick 15 resets the counter and does the full work. With the
        /// one-minute interval that is every 15 minutes: e.g. tick 14 returns early, tick 15
        /// unlocks, maybe checks, and heartbeats.
        /// </summary>
        private async void OnTimerTick(object? sender, EventArgs e)
        {
            timerTicks++;
            if (timerTicks < 15)
            {
                // Passes false here, but true on the 15th tick; the flag is forwarded to
                // ResolveHeartbeatFollowUp and can change which follow-up is chosen.
                if (LicenseUnlockClient.IsSyncDue()) _ = SubmitHeartbeatAsync(false);
                return;
            }
            timerTicks = 0;
            // The silent license unlock finishes before the due check runs; the update check and
            // heartbeat after it are started without awaiting.
            await UnlockLicenseAsync(false, true);
            if (settings.IsFourHourCheckDue(DateTimeOffset.UtcNow, IsAutoInstallEnabled(), isDownloading))
            {
                _ = CheckForUpdatesAsync(true, false, true);
            }
            _ = SubmitHeartbeatAsync(true);
        }
        /// <summary>
        /// Reports the running and latest-known versions through a new LicenseUnlockClient and
        /// applies the returned hint. ConfigureAwait(false) lets ApplyHeartbeatHint run off the UI
        /// thread, which is why its follow-ups go through UiDispatcher.BeginInvoke. Any exception,
        /// including one from ApplyHeartbeatHint, is swallowed, because callers start this without
        /// awaiting.
        /// </summary>
        public async Task SubmitHeartbeatAsync(bool isEnabled = true)
        {
            try
            {
                string version = AppUpdater.GetVersionString();
                string latestVersion = context.GetLatestVersion();
                TelemetryVersionHint hint = await new LicenseUnlockClient(context.Http, null, null, null, null, null).ReportTelemetryAsync(version, latestVersion, default).ConfigureAwait(false);
                ApplyHeartbeatHint(hint, version, isEnabled);
            }
            catch { }
        }
        /// <summary>
        /// Settings choose the follow-up from the hint, the running and staged versions, and the
        /// download and shutdown flags. Reconnect queues a forced license unlock, Retry queues a
        /// visible update check, and any other kind does nothing.
        /// </summary>
        private void ApplyHeartbeatHint(TelemetryVersionHint hint, string version, bool isEnabled)
        {
            StagedWindowsUpdate? staged = AppUpdater.GetStagedUpdate();
            HeartbeatFollowUpKind followUp = settings.ResolveHeartbeatFollowUp(hint, version, staged?.Version, isEnabled, true, isDownloading, isShuttingDown);
            if (followUp == HeartbeatFollowUpKind.Reconnect)
            {
                context.UiDispatcher.BeginInvoke(new Func<Task>(SendHeartbeatAsync));
                return;
            }
            if (followUp == HeartbeatFollowUpKind.Retry)
            {
                context.UiDispatcher.BeginInvoke(new Func<Task>(() => SendFollowUpAsync(hint)));
            }
        }
        /// <summary>
        /// The heartbeat announced a newer version: runs a visible update check that prompts when
        /// the release is ready.
        /// </summary>
        private Task SendFollowUpAsync(TelemetryVersionHint hint) => CheckForUpdatesAsync(false, false, true);
        /// <summary>
        /// Performs a forced silent unlock only while not shutting down and while the context
        /// reports an update installing; otherwise it returns immediately.
        /// </summary>
        private async Task SendHeartbeatAsync()
        {
            if (isShuttingDown || !context.IsUpdateInstalling()) return;
            await UnlockLicenseAsync(true, true);
        }
        /// <summary>
        /// Entitlement events are queued onto the UI dispatcher because the handling may open the
        /// lock modal.
        /// </summary>
        private void OnEntitlementStateChanged() => context.UiDispatcher.BeginInvoke(new Func<Task>(HandleEntitlementChangedAsync));
        /// <summary>
        /// Returns true at once when unlocked. Otherwise it starts lock handling without awaiting
        /// it and returns false, so the caller can abandon the gated action.
        /// </summary>
        public bool CheckEntitlementOrPrompt()
        {
            RuntimeEntitlementStatus status = EntitlementManager.GetEntitlementStatus(null);
            if (status.IsUnlocked) return true; _ = HandleEntitlementStatusAsync(status); return false;
        }
        public async Task UnlockLicenseAsync(bool forceRefresh, bool silent)
        {
            // Unlock state is captured before the request so ApplyUnlockOutcomeAsync can compare
            // before and after; the status is read again once the request completes.
            bool wasUnlocked = EntitlementManager.GetEntitlementStatus(null).IsUnlocked;
            string version = AppUpdater.GetVersionString();
            LicenseUnlockResult result = await new LicenseUnlockClient(context.Http, null, null, null, null, null).UnlockWithRequestAsync(context.Updater, version, default, forceRefresh);
            RuntimeEntitlementStatus status = EntitlementManager.GetEntitlementStatus(null);
            await ApplyUnlockOutcomeAsync(wasUnlocked, status, result, version, silent);
        }
        /// <summary>
        /// BuildUnlockPolicy decides every step here. Dictionaries are reloaded first, then
        /// EntitlementChangedMessage is always published, with a missing LatestVersion sent as an
        /// empty string. A mandatory lock returns early, so the background staging check only runs
        /// when no lock is enforced.
        /// </summary>
        private async Task ApplyUnlockOutcomeAsync(bool wasUnlocked, RuntimeEntitlementStatus status, LicenseUnlockResult result, string version, bool silent)
        {
            UnlockPolicy outcome = settings.BuildUnlockPolicy(wasUnlocked, status, result, version, silent, IsAutoInstallEnabled(), isDownloading, AppUpdater.GetStagedUpdate() != null);
            if (outcome.ReloadDictionariesAfterUnlock) { await context.RefreshDictionaryCatalogAndLoadAsync(context.GetSelectedDictionaryPath(), false); }
            eventBus.Publish(new EntitlementChangedMessage(status.IsUnlocked, result.ForceUpdateRequired, status.LatestVersion ?? string.Empty, outcome.ResolvedStoreUrl));
            if (outcome.EnforceMandatoryLock) { await HandleEntitlementStatusAsync(status); return; }
            if (outcome.TriggerSilentUpdateStaging) { _ = CheckForUpdatesAsync(true, false, true); }
        }
        /// <summary>
        /// isLockModalOpen is a reentrancy guard: a second call while the first is still awaiting
        /// returns immediately. The finally block clears it even if catalog refresh or verification
        /// throws. Catalog and pending release are refreshed before VerifyRelease so it sees the
        /// newest release.
        /// </summary>
        public async Task HandleEntitlementStatusAsync(RuntimeEntitlementStatus status)
        {
            if (isLockModalOpen || isShuttingDown) return; isLockModalOpen = true;
            try
            {
                await context.RefreshCatalogAsync();
                await RefreshPendingReleaseAsync();
                string version = AppUpdater.GetVersionString();
                // Item1 gates all handling; Item2 is the staged update, and Item3 and Item4 are
                // flags consumed in ApplyStagedOutcomeAsync.
                System.ValueTuple<bool, StagedWindowsUpdate?, bool, bool> outcome = context.VerifyRelease(version, pendingRelease, status);
                await ApplyStagedOutcomeAsync(outcome, version);
            }
            finally { isLockModalOpen = false; }
        }
        /// <summary>
        /// Keeps an existing pendingRelease and only queries when none is known. A failed or empty
        /// check leaves it null.
        /// </summary>
        private async Task RefreshPendingReleaseAsync()
        {
            if (pendingRelease != null) return;
            try
            {
                AppUpdateCheckResult result = await AppUpdater.CheckForUpdateAsync(context.Http, default);
                if (result.HasUpdate && result.Release != null) { pendingRelease = result.Release; }
            }
            catch { }
        }
        /// <summary>
        /// If Item1 is false, nothing happens. With Item3 set while entitlement is unlocked, a
        /// success status is shown and dictionaries are reloaded. If Item4 is false, only
        /// visibility is refreshed. Otherwise shutdown starts with Item2 asserted non-null,
        /// announcing the pending release's version, or the running version when none is pending.
        /// </summary>
        private async Task ApplyStagedOutcomeAsync(System.ValueTuple<bool, StagedWindowsUpdate?, bool, bool> outcome, string fallbackVersion)
        {
            if (!outcome.Item1) return;
            if (outcome.Item3 && EntitlementManager.GetEntitlementStatus(null).IsUnlocked)
            {
                context.ShowModuleStatus(EmbeddedResourceStore.Lookup(2739, 87018, 55, -1049208485), ModuleStatusTone.Success);
                await context.RefreshDictionaryCatalogAndLoadAsync(context.GetSelectedDictionaryPath(), false);
            }
            if (!outcome.Item4) { context.UpdateContextualVisibility(); return; }
            isShuttingDown = true;
            DeferStagedRestart(outcome.Item2!, pendingRelease?.Version ?? fallbackVersion);
        }
        /// <summary>
        /// Restores a staged update first so its indicators appear at once. After a fixed 2200 ms
        /// delay, the silent check and the view refresh run concurrently. After both finish, a
        /// prompt is scheduled if the staged file matches the pending release.
        /// </summary>
        public async Task RunStartupUpdateCycleAsync()
        {
            RestoreStagedUpdate();
            await Task.Delay(2200);
            Task check = CheckForUpdatesAsync(true, false, true);
            Task refresh = refreshAsync(true);
            await Task.WhenAll(check, refresh);
            SchedulePendingRelease();
        }
        /// <summary>
        /// Shows the ready indicators for an update already on disk. It fills pendingRelease from
        /// it only when no release is known yet, so it never overwrites one.
        /// </summary>
        private void RestoreStagedUpdate()
        {
            StagedWindowsUpdate? staged = AppUpdater.GetStagedUpdate();
            if (staged == null) return;
            if (view.SeventhButton != null) view.SeventhButton.Visibility = Visibility.Visible;
            ShowUpdateAvailableTooltip(staged.Version);
            if (staged.Release != null && pendingRelease == null) { pendingRelease = staged.Release; }
        }
        /// <summary>
        /// Prompts only when the staged version equals pendingRelease. The comparison ignores case,
        /// so "V2.1" and "v2.1" match.
        /// </summary>
        private void SchedulePendingRelease()
        {
            if (pendingRelease == null) return;
            StagedWindowsUpdate? staged = AppUpdater.GetStagedUpdate();
            if (staged != null && string.Equals(staged.Version, pendingRelease.Version, StringComparison.OrdinalIgnoreCase))
            {
                ScheduleRelease(pendingRelease);
            }
        }
        /// <summary>
        /// The changelog button is disabled while the check runs and re-enabled in finally, even
        /// when the check throws and the exception propagates.
        /// </summary>
        public async Task CheckForUpdateAndNotifyAsync()
        {
            if (view.ViewCurrentChangelogButton != null) view.ViewCurrentChangelogButton.IsEnabled = false;
            try
            {
                string version = AppUpdater.GetVersionString();
                AppUpdateCheckResult result = await AppUpdater.CheckForUpdateAsync(context.Http, default);
                if (result.Release != null) lastCheckedRelease = result.Release;
                // After the assignment above, this yields the new release when the check returned
                // one, otherwise one kept from an earlier check, otherwise null.
                AppReleaseInfo? release = lastCheckedRelease ?? result.Release;
                AppReleaseInfo? info = settings.ResolveReleaseInfo(release, version, EmbeddedResourceStore.Lookup(11, 360, 57, -1590264851));
                context.ShowReleaseInfo(version, info);
            }
            finally
            {
                if (view.ViewCurrentChangelogButton != null) view.ViewCurrentChangelogButton.IsEnabled = true;
            }
        }
        /// <summary>
        /// silent suppresses status messages, autoStage downloads and stages immediately, and
        /// promptWhenReady schedules a prompt once the update is ready. The checking state is reset
        /// in finally so the button comes back even if the check throws.
        /// </summary>
        public async Task CheckForUpdatesAsync(bool silent, bool autoStage, bool promptWhenReady = false)
        {
            SetCheckingState(true);
            try
            {
                AppUpdateCheckResult result = await AppUpdater.CheckForUpdateAsync(context.Http, default);
                await HandleCheckResultAsync(result, silent, autoStage, promptWhenReady);
            }
            finally { SetCheckingState(false); }
        }
        /// <summary>
        /// The button and the label are set on both transitions. The ellipse and status line change
        /// only when a check starts; at the end they keep whatever HandleCheckResultAsync set.
        /// </summary>
        private void SetCheckingState(bool isChecking)
        {
            if (view.CheckUpdateButton != null) view.CheckUpdateButton.IsEnabled = !isChecking;
            if (view.EighthTextBlock != null)
            {
                view.EighthTextBlock.Text = isChecking ? EmbeddedResourceStore.Lookup(293, 10064, 19, -820917469) : EmbeddedResourceStore.Lookup(2726, 86561, 23, -202316901);
            }
            if (!isChecking) return;
            view.FourthEllipse?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(14, 482, 11, -1430735729));
            if (view.NinthTextBlock != null) view.NinthTextBlock.Text = EmbeddedResourceStore.Lookup(2725, 86511, 50, -916146859);
        }
        private async Task HandleCheckResultAsync(AppUpdateCheckResult result, bool silent, bool autoStage, bool promptWhenReady)
        {
            // A failed check is not recorded, and its message always reaches the status line even
            // when silent suppresses the warning popup.
            if (!result.Success)
            {
                if (!silent) context.ShowModuleStatus(result.Message, ModuleStatusTone.Warning);
                if (view.NinthTextBlock != null) view.NinthTextBlock.Text = result.Message;
                return;
            }
            // Only successful checks reach this point, so only their time is recorded.
            settings.RecordCheck(DateTimeOffset.UtcNow, result.ReleaseUrl, EmbeddedResourceStore.Lookup(11, 360, 57, -1590264851));
            if (result.Release != null) lastCheckedRelease = result.Release;
            // An update is presented only when a release object came with it; HasUpdate alone
            // falls through to the up-to-date path.
            if (result.HasUpdate && result.Release != null)
            {
                settings.SetReleaseUrl(result.ReleaseUrl);
                view.FourthEllipse?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(38, 1115, 11, -1509443303));
                await PresentReleaseAsync(result.Release, result.Message, autoStage, promptWhenReady);
                return;
            }
            ShowUpToDate(result.Message, silent);
        }
        /// <summary>
        /// If the staged file already matches this version, it shows the ready state and optionally
        /// stages or prompts without downloading. Otherwise it announces the release and, when a
        /// downloadable asset exists, downloads it. A release with no PreferredAsset stops after
        /// the indicators.
        /// </summary>
        private async Task PresentReleaseAsync(AppReleaseInfo release, string message, bool autoStage, bool promptWhenReady)
        {
            pendingRelease = release;
            StagedWindowsUpdate? staged = AppUpdater.GetStagedUpdate();
            if (staged != null && string.Equals(staged.Version, release.Version, StringComparison.OrdinalIgnoreCase))
            {
                if (view.SeventhButton != null) view.SeventhButton.Visibility = Visibility.Visible;
                ShowUpdateAvailableTooltip(release.Version);
                view.FourthEllipse?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291));
                if (view.NinthTextBlock != null)
                {
                    view.NinthTextBlock.Text = EmbeddedResourceStore.Lookup(2740, 87073, 37, -1387378591) + release.Version + EmbeddedResourceStore.Lookup(696, 23006, 40, -657153325);
                }
                if (autoStage) StageRelease(release);
                if (promptWhenReady) ScheduleRelease(release);
                return;
            }
            context.ShowModuleStatus(message, ModuleStatusTone.Info);
            if (view.FifthButton != null && view.SeventhTextBlock != null)
            {
                view.SeventhTextBlock.Text = EmbeddedResourceStore.Lookup(2534, 79772, 14, -1256732479) + release.Version;
                view.FifthButton.Visibility = Visibility.Visible;
            }
            view.ThirdEllipse?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057));
            view.FourthEllipse?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057));
            if (release.PreferredAsset == null) return;
            if (autoStage)
            {
                // Awaited with errors shown, so a foreground staging request sees download
                // failures.
                await DownloadReleaseAsync(release, true);
                StageRelease(release);
                return;
            }
            // Started without awaiting and with errors hidden; on success HandleDownloadResult
            // routes it to ScheduleRelease rather than staging at once.
            if (promptWhenReady) { _ = DownloadReleaseAsync(release, false); }
        }
        /// <summary>
        /// Clears both pending and deferred releases so later ReportStatus or ApplyDeferredRelease
        /// calls do not act on a release that is no longer newer.
        /// </summary>
        private void ShowUpToDate(string message, bool silent)
        {
            pendingRelease = null;
            deferredRelease = null;
            if (view.SeventhButton != null) view.SeventhButton.Visibility = Visibility.Collapsed;
            if (view.FifthButton != null) view.FifthButton.Visibility = Visibility.Collapsed;
            view.FourthEllipse?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291));
            if (!silent) context.ShowModuleStatus(message, ModuleStatusTone.Success);
        }
        /// <summary>
        /// A call made while another download runs returns immediately without waiting for it. The
        /// flag is cleared in finally. showErrors controls both whether warnings appear and how a
        /// successful download continues.
        /// </summary>
        private async Task DownloadReleaseAsync(AppReleaseInfo release, bool showErrors)
        {
            if (isDownloading) return;
            isDownloading = true; downloadPercent = 0;
            ShowDownloadStarted(release.Version);
            try
            {
                try
                {
                    IProgress<FileDownloadProgress> progress = CreateDownloadProgress(release.Version, showErrors);
                    (bool success, string message, StagedWindowsUpdate? staged) = await AppUpdater.DownloadUpdateAsync(context.Http, release, progress, default);
                    HandleDownloadResult(success, message, staged, release, showErrors);
                }
                catch (Exception exception)
                {
                    ShowDownloadFailed(release.Version);
                    if (showErrors) context.ShowModuleStatus(EmbeddedResourceStore.Lookup(2741, 87110, 41, -1097885107) + exception.Message, ModuleStatusTone.Warning);
                }
            }
            finally { isDownloading = false; }
        }
        private void ShowDownloadStarted(string version)
        {
            view.ThirdEllipse?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(14, 482, 11, -1430735729));
            if (view.FifthButton == null || view.SeventhTextBlock == null) return;
            view.SeventhTextBlock.Text = EmbeddedResourceStore.Lookup(2728, 86633, 13, -1433398617) + version + EmbeddedResourceStore.Lookup(2729, 86646, 6, -658834609);
            view.FifthButton.ToolTip = EmbeddedResourceStore.Lookup(2727, 86584, 49, -1243456639) + version + EmbeddedResourceStore.Lookup(191, 6314, 3, -1985006851);
            view.FifthButton.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Progress&lt;T&gt; posts to the synchronization context captured here, so calls from the
        /// UI thread update controls on that thread. lastPercent is captured per download. An
        /// unknown or zero total shows the text without a percentage.
        /// </summary>
        private IProgress<FileDownloadProgress> CreateDownloadProgress(string version, bool showPercentText)
        {
            int lastPercent = -1;
            return new Progress<FileDownloadProgress>(data =>
            {
                long? totalBytes = data.TotalBytes;
                if (!totalBytes.HasValue || totalBytes.GetValueOrDefault() <= 0)
                {
                    if (view.SeventhTextBlock != null) view.SeventhTextBlock.Text = EmbeddedResourceStore.Lookup(2728, 86633, 13, -1433398617) + version + EmbeddedResourceStore.Lookup(191, 6314, 3, -1985006851);
                    return;
                }
                // Math.Round rounds to even at halves, and repeated values skip redrawing. For
                // example, 41.6 and 42.4 both become 42, so the second update is skipped.
                // downloadPercent is stored before that skip so ReportStatus always sees the
                // latest value.
                int percent = (int)Math.Round(data.Percent);
                downloadPercent = percent;
                if (percent == lastPercent) return;
                lastPercent = percent;
                if (view.SeventhTextBlock != null) view.SeventhTextBlock.Text = EmbeddedResourceStore.Lookup(2728, 86633, 13, -1433398617) + version + EmbeddedResourceStore.Lookup(104, 2869, 4, -1957639057) + percent + EmbeddedResourceStore.Lookup(78, 2218, 1, -738528763);
                if (showPercentText && view.EighthTextBlock != null) view.EighthTextBlock.Text = EmbeddedResourceStore.Lookup(690, 22766, 12, -1872551749) + percent + EmbeddedResourceStore.Lookup(2738, 87014, 4, -899495943);
            });
        }
        private void HandleDownloadResult(bool success, string message, StagedWindowsUpdate? staged, AppReleaseInfo release, bool showErrors)
        {
            // A success flag without a staged update counts as a failure.
            if (!success || staged == null)
            {
                ShowDownloadFailed(release.Version);
                if (showErrors) context.ShowModuleStatus(message, ModuleStatusTone.Warning);
                if (view.NinthTextBlock != null) view.NinthTextBlock.Text = message;
                return;
            }
            // The release stored with the staged update is preferred over the one requested.
            AppReleaseInfo installedRelease = staged.Release ?? release;
            pendingRelease = installedRelease;
            ShowUpdateAvailableTooltip(staged.Version);
            view.FourthEllipse?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291));
            string suffix = IsAutoInstallEnabled()
                ? EmbeddedResourceStore.Lookup(2731, 86696, 50, -983188327)
                : EmbeddedResourceStore.Lookup(266, 8646, 1, -1987535527);
            context.ShowModuleStatus(EmbeddedResourceStore.Lookup(695, 22970, 36, -1733318799) + staged.Version + EmbeddedResourceStore.Lookup(2730, 86652, 44, -2074943651) + suffix, ModuleStatusTone.Success);
            eventBus.Publish(new UpdateReadyMessage(staged.Version, settings.LatestReleaseUrl, true));
            // A background download goes through ScheduleRelease, which prompts once per version
            // or defers. A foreground one marks the version prompted, saves, and stages
            // immediately without the CanScheduleRelease checks.
            if (!showErrors) { ScheduleRelease(installedRelease); return; }
            settings.MarkPromptedVersion(installedRelease.Version);
            context.SaveUiSettings();
            StageRelease(installedRelease);
        }
        private void ShowDownloadFailed(string version)
        {
            view.ThirdEllipse?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(215, 7002, 12, -1645574057));
            if (view.SeventhTextBlock == null) return;
            view.SeventhTextBlock.Text = EmbeddedResourceStore.Lookup(2534, 79772, 14, -1256732479) + version;
        }
        private bool CanScheduleRelease()
        {
            // Scheduling also requires that the window can present the auto-update modal.
            if (isShuttingDown || isLockModalOpen || isStaging) return false; return context.CanPresentAutoUpdateModal();
        }
        /// <summary>
        /// Each version is prompted at most once: it is marked and saved before staging. When
        /// presentation is blocked, the release is kept in deferredRelease. An already-prompted
        /// version returns without touching deferredRelease.
        /// </summary>
        public void ScheduleRelease(AppReleaseInfo release)
        {
            if (settings.IsPromptedVersion(release.Version)) return;
            if (!CanScheduleRelease()) { deferredRelease = release; return; }
            deferredRelease = null; settings.MarkPromptedVersion(release.Version);
            context.SaveUiSettings();
            StageRelease(release);
        }
        /// <summary>
        /// deferredRelease is cleared before the prompted check, so the deferred entry is used up
        /// even if that version was prompted elsewhere in the meantime.
        /// </summary>
        public void ApplyDeferredRelease()
        {
            if (deferredRelease == null || !CanScheduleRelease()) return;
            AppReleaseInfo release = deferredRelease; deferredRelease = null;
            if (settings.IsPromptedVersion(release.Version)) return;
            settings.MarkPromptedVersion(release.Version);
            context.SaveUiSettings();
            StageRelease(release);
        }
        /// <summary>
        /// The ellipse is always updated; the text and tooltip only when both controls exist.
        /// </summary>
        public void ShowUpdateAvailableTooltip(string version)
        {
            view.ThirdEllipse?.SetResourceReference(Shape.FillProperty, EmbeddedResourceStore.Lookup(27, 825, 12, -1435930291));
            if (view.FifthButton == null || view.SeventhTextBlock == null) return;
            view.SeventhTextBlock.Text = EmbeddedResourceStore.Lookup(2732, 86746, 18, -1356989295) + version + EmbeddedResourceStore.Lookup(2733, 86764, 12, -494230807);
            view.FifthButton.ToolTip = EmbeddedResourceStore.Lookup(687, 22622, 20, -2017730645) + version + EmbeddedResourceStore.Lookup(2734, 86776, 74, -2547381);
            view.FifthButton.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// In order of priority: report an active download with its percentage, stage the release
        /// saved with an update already on disk, stage the pending release, or else open the latest
        /// release URL.
        /// </summary>
        public void ReportStatus()
        {
            if (isDownloading && pendingRelease != null)
            {
                context.ShowModuleStatus(EmbeddedResourceStore.Lookup(2735, 86850, 32, -195443671) + pendingRelease.Version + EmbeddedResourceStore.Lookup(79, 2219, 2, -1620639653) + downloadPercent + EmbeddedResourceStore.Lookup(2736, 86882, 63, -1994509681), ModuleStatusTone.Info);
                return;
            }
            StagedWindowsUpdate? staged = AppUpdater.GetStagedUpdate();
            if (staged?.Release != null) { StageRelease(staged.Release); return; }
            if (pendingRelease != null) { StageRelease(pendingRelease); return; }
            context.OpenExternalUrl(settings.LatestReleaseUrl);
        }
        /// <summary>
        /// isStaging blocks reentry and is cleared in finally even if StageWindowsUpdate throws;
        /// the exception still propagates. On success the staged update is asserted non-null.
        /// </summary>
        public void StageRelease(AppReleaseInfo release)
        {
            if (isStaging || isLockModalOpen || isShuttingDown) return;
            isStaging = true;
            bool success; StagedWindowsUpdate? staged;
            try { string version = AppUpdater.GetVersionString(); var result = context.StageWindowsUpdate(version, release); success = result.Item1; staged = result.Item2; } finally { isStaging = false; }
            if (success) { DeferStagedRestart(staged!, release.Version); }
        }
        /// <summary>
        /// Setting isShuttingDown makes StageRelease, CanScheduleRelease and
        /// HandleEntitlementStatusAsync refuse further work, and it is passed to
        /// ResolveHeartbeatFollowUp.
        /// </summary>
        private void DeferStagedRestart(StagedWindowsUpdate deferredStaged, string notifiedVersion)
        {
            deferredStagedUpdate = deferredStaged; isShuttingDown = true;
            context.ShowModuleStatus(EmbeddedResourceStore.Lookup(2737, 86945, 69, -486908873) + notifiedVersion + EmbeddedResourceStore.Lookup(191, 6314, 3, -1985006851), ModuleStatusTone.Info);
            context.UpdateContextualVisibility();
        }
        /// <summary>
        /// A missing checkbox counts as enabled, and so does an indeterminate null IsChecked; only
        /// an explicit false disables auto-install.
        /// </summary>
        private bool IsAutoInstallEnabled()
        {
            CheckBox? checkBox = view.AutoCheckUpdatesCheck;
            if (checkBox == null) return true; return checkBox.IsChecked != false;
        }
        /// <summary>
        /// After resume, a forced unlock runs first, then a check on the two-hour rule. Unlike the
        /// timer path, the check is awaited.
        /// </summary>
        private async Task OnResumeAsync()
        {
            await UnlockLicenseAsync(true, true);
            if (settings.IsTwoHourCheckDue(DateTimeOffset.UtcNow, IsAutoInstallEnabled(), isDownloading))
            {
                await CheckForUpdatesAsync(true, false, true);
            }
        }
        /// <summary>
        /// Only a status that is not unlocked starts lock handling; gaining the entitlement does
        /// nothing here.
        /// </summary>
        private async Task HandleEntitlementChangedAsync()
        {
            RuntimeEntitlementStatus status = EntitlementManager.GetEntitlementStatus(null);
            if (!status.IsUnlocked) { await HandleEntitlementStatusAsync(status); }
        }
    }
}
