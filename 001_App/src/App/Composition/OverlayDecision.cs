/*
 * Two immutable holders: OverlayDecision carries the result of one overlay display, and
 * OverlayDependencies bundles the host's values and callbacks. They connect through the
 * showShowcase callback, which returns an OverlayDecision to whoever invokes it.
 */
using System;
using System.Net.Http;
using System.Windows.Threading;
using App.Media;

namespace App.Composition
{
    /// <summary>
    /// Outcome of showing a campaign overlay: the user's "don't show again"
    /// choice and an optional call-to-action that was triggered.
    /// </summary>
    public sealed class OverlayDecision
    {
        /// <summary>
        /// Parameters share their names with the properties, so the body needs the this. prefix to
        /// assign the property and not the parameter itself.
        /// </summary>
        public OverlayDecision(bool DontShowAgain, string? TriggeredVideoId, string? TriggeredCtaAction)
        {
            this.DontShowAgain = DontShowAgain;
            this.TriggeredVideoId = TriggeredVideoId;
            this.TriggeredCtaAction = TriggeredCtaAction;
        }

        /// <summary>
        /// The properties are get-only, so a decision cannot change once built. The two nullable
        /// strings may be null.
        /// </summary>
        public bool DontShowAgain { get; }
        public string? TriggeredVideoId { get; }
        public string? TriggeredCtaAction { get; }
    }

    /// <summary>
    /// Everything the campaign controller needs from its host, passed in as
    /// values and closures.
    /// </summary>
    public sealed class OverlayDependencies
    {
        /// <summary>
        /// The fields are readonly, so each reference is fixed at construction. The objects they
        /// point to, such as the Dispatcher and HttpClient, are not copied and stay shared with the
        /// host.
        /// </summary>
        public readonly Dispatcher dispatcher;
        public readonly HttpClient httpClient;
        public readonly string appVersion;
        public readonly string cacheFilePath;
        public readonly string platform;
        public readonly Func<bool> canShowOverlay;
        public readonly Func<bool> isWindowVisible;
        public readonly Func<bool> canRetry;
        public readonly Action saveUiSettings;
        public readonly Action<string, int> setStatus;
        /// <summary>
        /// The callback receives a ShowcaseCampaign plus a bool and a string, and hands back an
        /// OverlayDecision.
        /// </summary>
        public readonly Func<ShowcaseCampaign, bool, string, OverlayDecision> showShowcase;
        public readonly Action<string> runCtaAction;

        /// <summary>
        /// No argument is checked, so a null passed here is stored as-is and only surfaces when
        /// that member is used.
        /// </summary>
        public OverlayDependencies(
            Dispatcher dispatcher,
            HttpClient httpClient,
            string appVersion,
            string cacheFilePath,
            string platform,
            Func<bool> canShowOverlay,
            Func<bool> isWindowVisible,
            Func<bool> canRetry,
            Action saveUiSettings,
            Action<string, int> setStatus,
            Func<ShowcaseCampaign, bool, string, OverlayDecision> showShowcase,
            Action<string> runCtaAction)
        {
            this.dispatcher = dispatcher;
            this.httpClient = httpClient;
            this.appVersion = appVersion;
            this.cacheFilePath = cacheFilePath;
            this.platform = platform;
            this.canShowOverlay = canShowOverlay;
            this.isWindowVisible = isWindowVisible;
            this.canRetry = canRetry;
            this.saveUiSettings = saveUiSettings;
            this.setStatus = setStatus;
            this.showShowcase = showShowcase;
            this.runCtaAction = runCtaAction;
        }
    }
}
