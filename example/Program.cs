// The host app's part: starts the ad server stand-in, puts a Frame in the window, has the SDK cache
// and play a video ad, and acts as the user on the follow-up page that opens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using GalriLix;
using GalriLix.Delegates;
using GalriLix.Video;
using Stubs;
using Windows.ApplicationModel.Appointments;
using Windows.System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

// AdServer listens on the scheme, host and port of this URL and treats its path as the API root.
// Without the variable, the run stops here with exit code 1.
var apiUrl = Environment.GetEnvironmentVariable("DORVILIO_API_URL");
if (string.IsNullOrEmpty(apiUrl))
{
    Console.WriteLine("Set DORVILIO_API_URL to this machine, e.g. http://127.0.0.1:8765/index.php/api/");
    return 1;
}
// An optional first argument names the campaign JSON file. Otherwise campaign.json next to the
// program is read, and a missing file throws before the server starts.
var campaignFile = args.Length > 0 ? args[0] : AdServer.DefaultCampaignFile;
using var server = new AdServer(apiUrl, File.ReadAllText(campaignFile));
server.Start();
Console.WriteLine("ad server stand-in at " + apiUrl + ", serving " + campaignFile);

var frame = new Frame();
frame.Navigate(typeof(Page));
Window.Current.Content = frame;
// Holds the page WaitFor printed last; starting at null makes the first WaitFor call print the
// frame's current page.
Page shown = null;

var closed = false;
VideoCampaignDelegate.VideoDisplayed += () => Console.WriteLine("event: VideoDisplayed");
VideoCampaignDelegate.VideoCompleted += () => Console.WriteLine("event: VideoCompleted");
VideoCampaignDelegate.VideoSkipped += () => Console.WriteLine("event: VideoSkipped");
VideoCampaignDelegate.VideoClosed += backPressed =>
{
    Console.WriteLine("event: VideoClosed" + (backPressed ? " (back key)" : ""));
    closed = true;
};

var config = new DorvilioConfig { ApplicationId = "example-app", SecurityKey = "example-secret", AutoCacheVideo = false };
VideoCampaignManager.I.StartVideoCaching(config);
var exitCode = 0;
// StartVideoCaching returns before the download finishes, so IsVideoAvailable is polled for up to
// 5 seconds.
if (!WaitFor(() => VideoCampaignManager.I.IsVideoAvailable, 5))
{
    Console.WriteLine("No video to play: the campaign was not cached. Its video URL must end in .mp4 or .3gp "
        + "and its files must download.");
    exitCode = 1;
}
else
{
    VideoCampaignManager.I.PlayVideo(config);
    // The result is ignored: a video that has not closed after 10 seconds still goes on to the
    // banner check.
    WaitFor(() => closed, 10);
    // A condition that never holds turns WaitFor into a half-second pause that still prints page
    // changes.
    WaitFor(() => false, 0.5);

    // The first Image on the page now shown is taken as the banner, such as the one
    // DorvilioBannerWindow puts in its grid.
    var banner = Controls().OfType<Image>().FirstOrDefault();
    if (banner != null)
    {
        Console.WriteLine("user: taps the banner");
        banner.Tap();
        WaitFor(() => false, 1);
    }
    foreach (var survey in Controls().OfType<WebView>()) Console.WriteLine("survey page shows " + survey.Source);
}

foreach (var uri in Launcher.Opened) Console.WriteLine("launcher opened " + uri);
foreach (var appointment in AppointmentManager.Shown)
{
    Console.WriteLine("appointment offered: " + appointment.Subject + ", from " + appointment.StartTime + ", every "
        + appointment.Recurrence.Interval + " " + appointment.Recurrence.Unit + " until " + appointment.Recurrence.Until);
}
Console.WriteLine("requests the ad server stand-in got:");
foreach (var request in server.Requests) Console.WriteLine("  " + request.Method + " " + request.Path);
return exitCode;

List<UIElement> Controls()
{
    // Only a page whose content is a Grid gives controls; any other page gives an empty list.
    return frame.Content.Content is Grid grid ? grid.Children : new List<UIElement>();
}

// Waits until the condition holds or the time runs out, printing each page the frame shows.
bool WaitFor(Func<bool> condition, double seconds)
{
    var end = DateTime.UtcNow.AddSeconds(seconds);
    while (true)
    {
        if (frame.Content != shown)
        {
            shown = frame.Content;
            Console.WriteLine("page: " + (shown.GetType() == typeof(Page) ? "the app's own page" : shown.GetType().Name));
        }
        // The condition is checked before the deadline, so a zero wait still tests it once. A
        // false condition with 0.5 seconds loops about ten times at 50 ms each.
        if (condition()) return true;
        if (DateTime.UtcNow >= end) return false;
        Thread.Sleep(50);
    }
}
