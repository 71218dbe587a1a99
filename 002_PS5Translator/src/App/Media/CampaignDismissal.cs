/*
 * Immutable record of a campaign id and a DontShowAgain flag, both fixed at construction and
 * stored exactly as given.
 */
namespace App.Media
{
    public sealed class CampaignDismissal
    {
        private readonly string campaignId;
        private readonly bool dontShowAgain;

        public CampaignDismissal(string campaignId, bool dontShowAgain)
        {
            this.campaignId = campaignId;
            this.dontShowAgain = dontShowAgain;
        }

        public string CampaignId => campaignId;
        public bool DontShowAgain => dontShowAgain;
    }
}
