/*
 * Immutable video entry of a showcase campaign: source data (url, r2Key, YouTube id), display
 * text, size and call-to-action settings, all stored as received. ShowcaseFeedClient.ParseVideo
 * creates these only after checking the source. Demo entries always have a non-empty YouTube id,
 * and Intro entries have a url starting with "http".
 */
namespace App.Media
{
    public sealed class ShowcaseVideo
    {
        private readonly string id;
        private readonly PS5Translator.Core.Modules.ReleaseShowcase.ShowcaseVideoKind kind;
        private readonly string title;
        /// <summary>
        /// ParseVideo fills this from the JSON "reviewNote" field, or an empty string if that field
        /// is absent.
        /// </summary>
        private readonly string description;
        private readonly string url;
        private readonly string r2Key;
        private readonly string youTubeId;
        /// <summary>
        /// ParseVideo fills this from the JSON "format" field, or 0 if that field is absent or not
        /// an Int32.
        /// </summary>
        private readonly int durationSec;
        private readonly long sizeBytes;
        /// <summary>
        /// This flag alone does not show a CTA; HasActiveCta also requires both the label and the
        /// action text.
        /// </summary>
        private readonly bool ctaEnabled;
        private readonly string ctaLabel;
        private readonly string ctaAction;

        public ShowcaseVideo(string id, PS5Translator.Core.Modules.ReleaseShowcase.ShowcaseVideoKind kind, string title, string description, string url, string r2Key, string youTubeId, int durationSec, long sizeBytes, bool ctaEnabled, string ctaLabel, string ctaAction)
        {
            this.id = id;
            this.kind = kind;
            this.title = title;
            this.description = description;
            this.url = url;
            this.r2Key = r2Key;
            this.youTubeId = youTubeId;
            this.durationSec = durationSec;
            this.sizeBytes = sizeBytes;
            this.ctaEnabled = ctaEnabled;
            this.ctaLabel = ctaLabel;
            this.ctaAction = ctaAction;
        }

        public string Id => id;
        public PS5Translator.Core.Modules.ReleaseShowcase.ShowcaseVideoKind Kind => kind;
        public string Title => title;
        public string Description => description;
        public string Url => url;
        public string R2Key => r2Key;
        public string YouTubeId => youTubeId;
        public int DurationSec => durationSec;
        public long SizeBytes => sizeBytes;
        public bool CtaEnabled => ctaEnabled;
        public string CtaLabel => ctaLabel;
        public string CtaAction => ctaAction;
        /// <summary>
        /// True only when all three conditions hold. For example, ctaEnabled true with an empty or
        /// whitespace label gives false, and so does a blank action.
        /// </summary>
        public bool HasActiveCta => CtaEnabled && !string.IsNullOrWhiteSpace(CtaLabel) && !string.IsNullOrWhiteSpace(CtaAction);
    }
}
