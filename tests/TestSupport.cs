/*
 * Sets up what every test shares. A module initializer runs once before any test: it picks a free
 * loopback port, publishes the API URL in DORVILIO_API_URL for the SDK, starts the AdServer, and
 * records the SDK's delegate callbacks into Events. The helpers build the standard config, poll
 * for conditions, run a full caching cycle, and filter the server's request log from a snapshot
 * index onward.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using GalriLix.Delegates;
using GalriLix.Video;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalriLix.Tests
{
    /// <summary>
    /// Starts the ad server stand-in on a free port of this machine and points the SDK at it before
    /// any test touches the SDK.
    /// </summary>
    static class TestSupport
    {
        public static AdServer Server { get; private set; }

        /// <summary>
        /// Read once when the type initializes; tests derive variants from it with Replace or by
        /// editing the parsed JSON.
        /// </summary>
        public static readonly string DefaultCampaign = File.ReadAllText(AdServer.DefaultCampaignFile);

        /// <summary>What VideoCampaignDelegate told the host app, in order.</summary>
        public static readonly List<string> Events = new List<string>();

        [ModuleInitializer]
        internal static void StartServer()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped right away so the
            // AdServer can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var apiUrl = "http://127.0.0.1:" + port + "/index.php/api/";
            // Set inside the module initializer, so the URL is in place before any test touches
            // the SDK.
            Environment.SetEnvironmentVariable("DORVILIO_API_URL", apiUrl);
            Server = new AdServer(apiUrl, DefaultCampaign);
            Server.Start();
            VideoCampaignDelegate.VideoDisplayed += () => Events.Add("displayed");
            VideoCampaignDelegate.VideoCompleted += () => Events.Add("completed");
            VideoCampaignDelegate.VideoSkipped += () => Events.Add("skipped");
            // The bool tells whether hardware back closed the player; it is recorded as "closed by
            // back" or "closed".
            VideoCampaignDelegate.VideoClosed += back => Events.Add(back ? "closed by back" : "closed");
        }

        public static string ServerAddress
        {
            get { return Environment.GetEnvironmentVariable("DORVILIO_API_URL").Replace("/index.php/api/", ""); }
        }

        public static DorvilioConfig Config()
        {
            // AutoCacheVideo is off, so a finished playback starts no new caching run unless a
            // test turns it on.
            return new DorvilioConfig { ApplicationId = "app-42", SecurityKey = "s3cret", AutoCacheVideo = false };
        }

        public static async Task WaitFor(Func<bool> condition)
        {
            // Polls up to 200 times, 50 ms apart (10 s in all). The condition is checked once more
            // after the loop for the assert.
            for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
            Assert.True(condition(), "waited 10 s in vain");
        }

        /// <summary>Has the SDK cache the campaign as the host app does, and waits until it is done.</summary>
        public static async Task CacheAsync(string campaign, DorvilioConfig config)
        {
            await WaitFor(() => !VideoCampaignManager.I.IsNetworkTaskPending);
            Server.Campaign = campaign;
            var before = Server.Requests.Count;
            // Resetting availability makes IsVideoAvailable reflect this run only.
            VideoCampaignManager.I.IsVideoAvailable = false;
            VideoCampaignManager.I.StartVideoCaching(config);
            // Requiring a status request since the snapshot keeps the wait from ending before this
            // run has reached the server.
            await WaitFor(() => !VideoCampaignManager.I.IsNetworkTaskPending && RequestsSince(before, "/getVideoStatus").Any());
        }

        public static List<Request> RequestsSince(int count, string pathEnd)
        {
            // Skip(count) drops requests from before the snapshot; matching on the end of the path
            // ignores the API prefix.
            return Server.Requests.Skip(count).Where(r => r.Path.EndsWith(pathEnd)).ToList();
        }
    }
}
