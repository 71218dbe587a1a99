using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.Composition;
using App.Media;
using Messaging;

namespace App.LiveSession
{
    /// <summary>
    /// Coordinates campaign overlays for a live session: loads campaigns in the
    /// background, picks an eligible campaign, shows the overlay through the
    /// injected dependencies and keeps track of campaigns the user asked not to
    /// see again.
    /// </summary>
    public sealed class CampaignController
    {
        /// <summary>
        /// The same surface name is sent to the API and used when selecting a campaign.
        /// </summary>
        private const string CampaignSurface = "campaign_surface";
        private const string NoCampaignState = "BLOQUEADO";

        private readonly EventBus _eventBus;
        private readonly OverlayDependencies _deps;
        private readonly ShowcaseFeedClient _apiClient;
        private Task<ShowcaseFeed>? _fetchTask;
        private bool _overlayShown;
        private bool _overlayActive;
        private bool _activationInFlight;
        private List<string> _dismissedIds = new();
        private ShowcaseFeed _response = ShowcaseFeed.Empty;

        public CampaignController(EventBus eventBus, OverlayDependencies deps)
        {
            _eventBus = eventBus;
            _deps = deps;
            _apiClient = new ShowcaseFeedClient(deps.httpClient);
        }

        public void SetDismissedIds(IReadOnlyList<string>? ids)
        {
            // Null gives an empty list. Blank IDs are dropped, the rest are trimmed, and
            // case-insensitive duplicates keep only the first, so " A" followed by "a" leaves just
            // "A".
            _dismissedIds = ids == null
                ? new List<string>()
                : ids.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns a copy of the dismissed campaign IDs, not the live list.
        /// </summary>
        public List<string> GetDismissedIds()
        {
            return new List<string>(_dismissedIds);
        }

        /// <summary>
        /// Seeds the campaigns from the cache file and starts the background
        /// campaign load. Only the first call has an effect.
        /// </summary>
        public void EnsureLoaded()
        {
            if (_fetchTask != null)
            {
                return;
            }

            // The cache is read before the fetch starts, so a slow or failed fetch still has a
            // fallback.
            _response = ShowcaseFeedClient.LoadFromCache(_deps.cacheFilePath);
            _fetchTask = LoadCampaignsAsync();
        }

        /// <summary>
        /// Shows the overlay automatically once, when the window is visible and
        /// loaded, canRetry allows it and a campaign that was not dismissed is available.
        /// </summary>
        public async Task RunOverlayLoopAsync()
        {
            if (_overlayShown)
            {
                return;
            }

            if (!_deps.isWindowVisible())
            {
                return;
            }

            if (_overlayActive || !_deps.canRetry())
            {
                return;
            }

            // This waits at most 2600 ms. On timeout the cached or last good response is used
            // while the fetch keeps running.
            var response = await LoadWithTimeoutAsync().ConfigureAwait(true);
            // These are checked again because the host's state may have changed during the wait.
            if (!_deps.canRetry() || !_deps.canShowOverlay())
            {
                return;
            }

            var campaign = RemotePlayUtilities.FindApplicableCampaign(response.Campaigns, _deps.platform, AppUpdater.GetVersionString(), _dismissedIds);
            if (campaign == null)
            {
                return;
            }

            // This is set before showing, so later loop runs return at the start.
            _overlayShown = true;
            ShowOverlay(campaign, false);
        }

        /// <summary>
        /// Shows the overlay on request, reporting when no campaign is available.
        /// </summary>
        public async Task TryActivateAsync()
        {
            if (_overlayActive || _activationInFlight)
            {
                return;
            }

            // This blocks overlapping requests while the fetch is awaited. It is cleared in
            // finally, so a throw cannot lock activation out.
            _activationInFlight = true;
            ShowcaseFeed response;
            try
            {
                // Unlike the automatic path, this is a fresh fetch with no timeout.
                response = await LoadCampaignsAsync().ConfigureAwait(true);
            }
            finally
            {
                _activationInFlight = false;
            }

            // Dismissed IDs are not passed here, so a requested overlay can show a campaign the
            // user chose not to see again.
            var campaign = RemotePlayUtilities.FindCampaign(response.Campaigns, _deps.platform, AppUpdater.GetVersionString());
            if (campaign == null)
            {
                _deps.setStatus(NoCampaignState, 1);
                return;
            }

            ShowOverlay(campaign, true);
        }

        private async Task<ShowcaseFeed> LoadWithTimeoutAsync()
        {
            // This reuses the load started by EnsureLoaded, or starts and stores one. Once that
            // task completes, every later call gets the same result without refetching.
            var fetchTask = _fetchTask ??= LoadCampaignsAsync();
            try
            {
                var completed = await Task.WhenAny(fetchTask, Task.Delay(TimeSpan.FromMilliseconds(2600))).ConfigureAwait(true);
                if (completed == fetchTask)
                {
                    return await fetchTask.ConfigureAwait(true);
                }
            }
            catch
            {
            }

            return _response;
        }

        private async Task<ShowcaseFeed> LoadCampaignsAsync()
        {
            try
            {
                var response = await _apiClient.FetchAsync(_deps.platform, AppUpdater.GetVersionString(), _deps.cacheFilePath, default).ConfigureAwait(false);
                // An empty result replaces the stored one only when the stored one is also empty,
                // so a non-empty last good set is never overwritten by an empty one.
                if (response.Campaigns.Count > 0 || _response.Campaigns.Count == 0)
                {
                    _response = response;
                }

                return _response;
            }
            catch
            {
                // Any failure returns the last good response.
                return _response;
            }
        }

        private void ShowOverlay(ShowcaseCampaign campaign, bool requested)
        {
            if (_overlayActive || !_deps.canShowOverlay() || !_deps.isWindowVisible())
            {
                return;
            }

            // This stays set for the whole decision and CTA, so both entry points return early
            // meanwhile. It is cleared in finally, so an exception cannot leave it set.
            _overlayActive = true;
            try
            {
                _eventBus.Publish(new OverlayShownEvent(campaign.Id, requested));
                // This is read before the decision is built, so the user's choice is compared with
                // the state they were shown.
                var wasDismissed = RemotePlayUtilities.IsCampaignDismissed(campaign.Id, _dismissedIds);
                var decision = _deps.showShowcase(campaign, wasDismissed, _deps.platform);
                // This is applied before the CTA runs, so the choice is kept even if the action
                // throws.
                ApplyDontShowAgain(campaign.Id, wasDismissed, decision.DontShowAgain);
                if (!string.IsNullOrWhiteSpace(decision.TriggeredCtaAction))
                {
                    _eventBus.Publish(new CtaTriggeredEvent(campaign.Id, decision.TriggeredVideoId ?? string.Empty, decision.TriggeredCtaAction));
                    _deps.runCtaAction(decision.TriggeredCtaAction);
                }
            }
            finally
            {
                _overlayActive = false;
            }
        }

        private void ApplyDontShowAgain(string campaignId, bool wasDismissed, bool dontShowAgain)
        {
            // Nothing is updated, notified or published unless the choice differs from the current
            // dismissed state.
            if (wasDismissed == dontShowAgain)
            {
                return;
            }

            _dismissedIds = RemotePlayUtilities.MergeRecentItems(_dismissedIds, campaignId, dontShowAgain);
            _deps.saveUiSettings();
            _eventBus.Publish(new DontShowAgainChangedEvent(campaignId, dontShowAgain));
        }
    }

    public sealed class ControllerHost
    {
        private readonly CampaignController _controller;

        public ControllerHost(EventBus eventBus, OverlayDependencies deps)
        {
            _controller = new CampaignController(eventBus, deps);
        }

        public CampaignController Controller => _controller;
    }
}
