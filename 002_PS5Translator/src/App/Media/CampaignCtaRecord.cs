/*
 * Immutable record that pairs a campaign id, a video id and a CTA action string. All three are set
 * once in the constructor, exposed read-only and stored without checks.
 */
namespace App.Media
{
    public sealed class CampaignCtaRecord
    {
        private readonly string campaignId;
        private readonly string videoId;
        private readonly string ctaAction;

        public CampaignCtaRecord(string campaignId, string videoId, string ctaAction)
        {
            this.campaignId = campaignId;
            this.videoId = videoId;
            this.ctaAction = ctaAction;
        }

        public string CampaignId => campaignId;
        public string VideoId => videoId;
        public string CtaAction => ctaAction;
    }
}
