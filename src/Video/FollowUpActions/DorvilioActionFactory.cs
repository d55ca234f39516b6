/*
 * Chooses which follow-up action to build for the campaign stored under the "campaign" key of the
 * parameter dictionary, and hands that same dictionary to the chosen action's constructor.
 */
using System.Collections.Generic;
using GalriLix.Utils;

using GalriLix.Storage.Model;
using Windows.Data.Json;

namespace GalriLix.Video.FollowUpActions
{
    static class DorvilioActionFactory
    {
        public static IFollowUpAction CreateFollowUpAction(Dictionary<string, object> param)
        {
            // A missing "campaign" key throws KeyNotFoundException and a value of another type
            // throws InvalidCastException; only an explicit null reaches the check below.
            var campaign = (VideoCampaign)param["campaign"];

            if (campaign == null)
            {
                return null;
            }
            else if (campaign.BannerSource.HasAnyValue() && !campaign.FollowUpJson.HasAnyValue())
            {
                return CreateShowBannerAction(param);
            }
            else if (!campaign.FollowUpJson.HasAnyValue())
            {
                return null;
            }

            // Parse throws on malformed JSON and nothing here catches it. Only the types survey
            // and calendar give an action; any other or missing type returns null.
            var followUp = JsonObject.Parse(campaign.FollowUpJson);

            var followUpType = followUp.GetStringValueOrEmpty("type");

            if (followUpType == "survey")
            {
                return new ShowSurveyAction(param);
            }
            else if (followUpType == "calendar")
            {
                return new AddCalendarEventAction(param);
            }

            return null;
        }

        public static IFollowUpAction CreateShowBannerAction(Dictionary<string, object> param)
        {
            return new ShowBannerAction(param);
        }

        public static IFollowUpAction CreatePlayVideoAction(Dictionary<string, object> param)
        {
            return new PlayVideoAction(param);
        }
    }
}
