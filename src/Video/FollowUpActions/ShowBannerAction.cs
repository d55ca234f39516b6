/*
 * Shows the banner page for a campaign by navigating the app's root frame to it, passing itself
 * and the campaign so the page can report back. Click and close callbacks are forwarded to the
 * optional parent action; without a parent they do nothing.
 */
using GalriLix.Storage.Model;
using GalriLix.UI;
using GalriLix.Utils;
using System.Collections.Generic;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace GalriLix.Video.FollowUpActions
{
    class ShowBannerAction : IFollowUpAction
    {
        private readonly VideoCampaign _campaign;
        private readonly IFollowUpAction _parentAction;
        public ShowBannerAction(Dictionary<string, object> param)
        {
            // Both keys must be present or the indexer throws; a wrong-typed campaign fails the
            // cast, while a wrong-typed parentAction just becomes null.
            _campaign = (VideoCampaign)param["campaign"];
            _parentAction = param["parentAction"] as IFollowUpAction;
        }

        public void Execute()
        {
            "attempting to show the banner...".Log();
            var navParam = new Dictionary<string, object>
            {
                {"bannerAction",    this},
                {"campaign", _campaign}
            };
            var frame = Window.Current.Content as Frame;
            if (frame != null) frame.Navigate(typeof(DorvilioBannerWindow), navParam);
        }

        public void OnClickCallback(object optionalParams)
        {
            if (_parentAction != null) _parentAction.OnClickCallback(optionalParams);
        }

        public void OnCloseCallback(object optionalParams)
        {
            if (_parentAction != null) _parentAction.OnCloseCallback(optionalParams);
        }
    }
}
