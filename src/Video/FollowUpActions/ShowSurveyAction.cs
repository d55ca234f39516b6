/*
 * Runs a campaign's follow-up: a banner when the campaign has a banner source, otherwise a survey
 * page whose URL comes from the follow-up JSON. The banner is created with this object as parent,
 * so a banner click comes back through OnClickCallback, which then tries the survey. The shared
 * IsAdBeingDisplayed flag is set when a page is shown and cleared by either callback.
 */
using GalriLix.Storage.Model;
using GalriLix.UI;
using GalriLix.Utils;
using System.Collections.Generic;
using Windows.Data.Json;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace GalriLix.Video.FollowUpActions
{
    class ShowSurveyAction : IFollowUpAction
    {
        readonly VideoCampaign _campaign;
        private IFollowUpAction _followUpAction;

        public ShowSurveyAction(Dictionary<string, object> param)
        {
            _campaign = (VideoCampaign)param["campaign"];
        }
        public void Execute()
        {
            CheckAndShowBanner();
            // A banner action was created, so the survey waits for its click.
            if(_followUpAction == null) TryShowSurvey();
        }

        private void CheckAndShowBanner()
        {
            if (!_campaign.BannerSource.HasAnyValue()) return;
            _followUpAction = DorvilioActionFactory.CreateShowBannerAction(new Dictionary<string, object>
            {
                {"campaign", _campaign},
                {"parentAction", this}
            });
            if(_followUpAction != null) _followUpAction.Execute();
            VideoCampaignManager.I.IsAdBeingDisplayed = true;
        }

        private void TryShowSurvey()
        {
            string surveyUrl = null;
            JsonObject result;
            if (JsonObject.TryParse(_campaign.FollowUpJson, out result))
            {
                surveyUrl = result.GetStringValueOrEmpty("survey_url");
            }
            // Unparsable JSON or an empty survey_url means nothing is shown and the flag stays as
            // it was.
            if (!surveyUrl.HasAnyValue()) return;
            "attempting to display the survey...".Log();
            var navParam = new Dictionary<string, object>
            {
                {"surveyAction",    this},
                {"surveyUrl", surveyUrl}
            };
            var frame = Window.Current.Content as Frame;
            if (frame != null) frame.Navigate(typeof(DorvilioSurveyWindow), navParam);            
            VideoCampaignManager.I.IsAdBeingDisplayed = true;
        }

        public void OnClickCallback(object optionalParams)
        {
            VideoCampaignManager.I.IsAdBeingDisplayed = false;
            // Clearing the field first means a later click, from the survey page, only resets the
            // flag.
            if (_followUpAction != null)
            {
                _followUpAction = null;
                TryShowSurvey();
            }
        }

        public void OnCloseCallback(object optionalParams)
        {
            VideoCampaignManager.I.IsAdBeingDisplayed = false;
        }
    }
}
