/*
 * Reads "surveyAction" and "surveyUrl" from the dictionary it gets on navigation and points its
 * web view at that address. Its close button goes back a page when the frame can, then calls the
 * action's close callback with null.
 */
using System;
using System.Collections.Generic;
using GalriLix.Video.FollowUpActions;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace GalriLix.UI
{
    /// <summary>
    /// Shows the survey at "surveyUrl"; the close button leaves the page, then tells the "surveyAction".
    /// </summary>
    sealed class DorvilioSurveyWindow : Page
    {
        private readonly WebView _webView = new WebView();
        private readonly Button _closeButton = new Button { Content = "Close" };
        private IFollowUpAction _surveyAction;

        public DorvilioSurveyWindow()
        {
            Content = new Grid { Children = { _webView, _closeButton } };
            _closeButton.Click += (sender, e) =>
            {
                if (Frame.CanGoBack) Frame.GoBack();
                _surveyAction.OnCloseCallback(null);
            };
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            var param = (Dictionary<string, object>)e.Parameter;
            _surveyAction = (IFollowUpAction)param["surveyAction"];
            // A surveyUrl that is null or not an absolute address makes new Uri throw here.
            _webView.Source = new Uri((string)param["surveyUrl"]);
        }
    }
}
