/*
 * Shows the banner, using a dictionary from navigation that holds the follow-up action under
 * "bannerAction" and the campaign under "campaign". The image is loaded from the campaign's folder
 * under the hashed name of its banner source. If loading fails, the failure is only logged and the
 * image stays empty. Releasing the pointer on the image, or pressing close, goes back a page and
 * then calls the action's click or close callback with null.
 */
using System;
using System.Collections.Generic;
using GalriLix.Storage.Model;
using GalriLix.Utils;
using GalriLix.Video.FollowUpActions;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;

namespace GalriLix.UI
{
    /// <summary>
    /// Shows the campaign's cached banner. A tap on it or on the close button leaves the page, then
    /// tells the "bannerAction" it was given.
    /// </summary>
    sealed class DorvilioBannerWindow : Page
    {
        private readonly Image _banner = new Image();
        private readonly Button _closeButton = new Button { Content = "Close" };
        private IFollowUpAction _bannerAction;

        public DorvilioBannerWindow()
        {
            Content = new Grid { Children = { _banner, _closeButton } };
            // The handlers read _bannerAction only when they fire, so OnNavigatedTo must have set
            // it before a tap.
            _banner.PointerReleased += (sender, e) => Leave(_bannerAction.OnClickCallback);
            _closeButton.Click += (sender, e) => Leave(_bannerAction.OnCloseCallback);
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            var param = (Dictionary<string, object>)e.Parameter;
            _bannerAction = (IFollowUpAction)param["bannerAction"];
            var campaign = (VideoCampaign)param["campaign"];
            try
            {
                var folder = await CampaignFileUtils.GetCampaignFolderAsync(campaign.OfferId);
                var file = await folder.GetFileAsync(CampaignFileUtils.GetHashedFileName(campaign.BannerSource));
                _banner.Source = new BitmapImage(new Uri(file.Path));
            }
            catch (Exception ex)
            {
                Logger.Log("banner not shown: " + ex, "DorvilioBannerWindow");
            }
        }

        private void Leave(Action<object> callback)
        {
            // Going back first means the callback runs with the earlier page already restored; a
            // frame with no history still gets the callback.
            if (Frame.CanGoBack) Frame.GoBack();
            callback(null);
        }
    }
}
