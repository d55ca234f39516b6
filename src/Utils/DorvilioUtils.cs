using System;
using GalriLix.Storage.Model;
using GalriLix.Enums;
using GalriLix.Video;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Text;
using Windows.Security.Cryptography;
using System.Collections.Generic;
using System.Globalization;
using Windows.Security.Cryptography.Core;
using GalriLix.Storage;
using Windows.Data.Json;

namespace GalriLix.Utils
{
    /// <summary>
    /// Static helpers shared by the SDK for the stored access key, user registration, request
    /// parameter building and signing, and video URL checks.
    /// </summary>
    static class DorvilioUtils
    {
        #region Accesskey

        /// <summary>
        /// Retrieves the access key stored in isolated storage
        /// </summary>
        /// <returns>Access key stored in isolated storage</returns>
        public static string GetAccessKey()
        {
            // check to see if the string data is already present in storage
            if (ApplicationData.Current.LocalSettings.Values.ContainsKey("accessKey"))
            {
                // The value is stored as an object in local settings, so ToString turns it back
                // into the key text.
                return ApplicationData.Current.LocalSettings.Values["accessKey"].ToString();
            }
            // An empty string means no key is stored; IsUserRegistered relies on this to report an
            // unregistered user.
            return "";
        }

        /// <summary>
        /// Sets access key.
        /// </summary>
        /// <param name="accessKey">access key.</param>
        public static void SetAccessKey(string accessKey)
        {
            // Overwrites any earlier key; the value lasts across app restarts because it lives in
            // local settings.
            ApplicationData.Current.LocalSettings.Values["accessKey"] = accessKey;
        }

        #endregion

        /// <summary>
        /// Registers the user and calls the delegate with the config object
        /// </summary>
        /// <param name="config">DorvilioConfig object</param>
        public static void RegisterUser(DorvilioConfig config, Action<DorvilioConfig> onRegisterCallback)
        {
            // The flag is set before the task starts, so other code sees a request in flight for
            // the whole duration of registration.
            VideoCampaignManager.I.IsNetworkTaskPending = true;
            new GalriLix.Tasks.SendUserInfoTask(DorvilioConstants.UrlVideoRestApiRegister, config, onRegisterCallback).Execute();
        }

        /// <summary>
        /// Returns time in Unix timestamp
        /// </summary>
        public static long GetUnixTimestamp()
        {
            // Whole seconds since 1970-01-01 UTC, with the fraction truncated by the cast; for
            // example 1.9 seconds past the epoch gives 1. This value is also part of the token
            // input, so both must come from the same call.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
        }

        /// <summary>
        /// Retrieves the parameters as string (url string) to be sent to the server to notify the server 
        /// about the video status
        /// </summary>
        /// <param name="config">Dorvilio config object</param>
        /// <param name="campaign">Currently playing video campaign</param>
        /// <param name="videoStatus">video status</param>
        /// <param name="watchTime">the amount of time in milliseconds for which the video was watched</param>
        public static string NotifyServerParameters(DorvilioConfig config, VideoCampaign campaign, VideoStatus videoStatus, double watchTime)
        {
            // The server expects the flag as the digits "1" or "0" rather than true or false.
            string isIncentivised = config.Incentivised ? "1" : "0";
            // Callers pass milliseconds but the request sends seconds; for example 2500 becomes
            // 2.5.
            watchTime /= 1000;

            // A missing screen name is sent as the fixed marker NO_SCREEN so the parameter is
            // never empty.
            string screenName = string.IsNullOrEmpty(config.ScreenName) ? "NO_SCREEN" : config.ScreenName;

            // Only this builder starts with "?", and the first parameter has no leading "&"; every
            // later key must keep its "&" prefix.
            var sb = new StringBuilder("?");

            sb.AppendRequestParam("appId=", config.ApplicationId);
            sb.AppendRequestParam("&key=", GetAccessKey());
            sb.AppendRequestParam("&app_bundle_name=", DeviceInfo.GetAppBundleName());
            sb.AppendRequestParam("&campaign_id=", campaign.CampaignId);
            sb.AppendRequestParam("&offer_id=", campaign.OfferId);
            sb.AppendRequestParam("&status=", videoStatus.ToString());
            // Written with a dot in any culture, so 2.5 never goes out as "2,5".
            sb.AppendRequestParam("&watch_time=", watchTime.ToString(CultureInfo.InvariantCulture));
            sb.AppendRequestParam("&track_id=", campaign.TrackId);
            sb.AppendRequestParam("&incent=", isIncentivised);
            sb.AppendRequestParam("&sdk_version=", DeviceInfo.GetSdkVersion());
            sb.AppendRequestParam("&opt_userid=", config.ThirdPartyUserId);
            sb.AppendRequestParam("&vc=", campaign.Vc.ToString());
            sb.AppendRequestParam("&ad_id=", campaign.AdId);
            sb.AppendRequestParam("&duration=", campaign.VideoTime);
            sb.AppendRequestParam("&screen=", screenName);
            sb.AppendRequestParam("&ctid=", campaign.ContentTargetingId);

            // Appends the shared device and user parameters, including a fresh timestamp and
            // token. Because of this, appId, app_bundle_name, sdk_version and opt_userid can
            // appear twice in the query.
            sb.Append(DorvilioUtils.GetAsRequestString(config));

            return sb.ToString();
        }

        /// <summary>
        /// Calculates the md5 hash for the input string
        /// </summary>
        /// <param name="input">Input string for which hash is to be calculated</param>
        /// <returns>MD5 Hash of the input string</returns>
        public static string CalculateMd5Hash(string input)
        {
            // step 1, calculate MD5 hash from input 
            IBuffer inputBuffer = CryptographicBuffer.ConvertStringToBinary(input, BinaryStringEncoding.Utf8);
            // MD5 is opened here because the server checks the token against this hash; changing
            // the algorithm would break the token.
            HashAlgorithmProvider md5 = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5);
            IBuffer hashBuffer = md5.HashData(inputBuffer);

            //step 2, convert byte array to hex string
            // Returns lowercase hex with 32 characters for a 16-byte hash.
            return CryptographicBuffer.EncodeToHexString(hashBuffer);
        }

        /// <summary>
        /// Returns the config object as request string
        /// </summary>
        /// <param name="config">Dorvilio configuration object</param>
        /// <returns>config object as request string</returns>
        public static string GetAsRequestString(DorvilioConfig config)
        {
            // The token is built as MD5(deviceId + timestamp + securityKey), and the same
            // timestamp is sent next to it. If the two values differ, the server cannot rebuild
            // the token.
            string timeStamp = GetUnixTimestamp().ToString();
            string tokenInput = DeviceInfo.GetDeviceId() + timeStamp + config.SecurityKey;
            string token = CalculateMd5Hash(tokenInput);

            Logger.Log("MD5 Token generated");
            Logger.Log("app version: " + DeviceInfo.GetAppVersion());

            // The fields in this builder are always sent, even when their value is empty.
            StringBuilder mainSb = new StringBuilder();

            mainSb.AppendRequestParam("&appId=", config.ApplicationId);
            mainSb.AppendRequestParam("&os_version=", DeviceInfo.GetOsVersion());
            // The Android-named field is filled with a fixed platform label so the server receives
            // the same parameter set as from other platforms.
            mainSb.AppendRequestParam("&androidID=", "windows_phone");
            mainSb.AppendRequestParam("&app_version=", DeviceInfo.GetAppVersion());
            mainSb.AppendRequestParam("&device_id=", DeviceInfo.GetDeviceId());
            mainSb.AppendRequestParam("&Page=", DeviceInfo.GetPage());
            mainSb.AppendRequestParam("&timestamp=", timeStamp);
            mainSb.AppendRequestParam("&app_bundle_name=", DeviceInfo.GetAppBundleName());
            mainSb.AppendRequestParam("&sdk_version=", DeviceInfo.GetSdkVersion());
            mainSb.AppendRequestParam("&token=", token);
            mainSb.AppendRequestParam("&advertisingID=", "");
            mainSb.AppendRequestParam("&limitedTracking=", "false");

            // The optional fields are collected separately and added after the required ones; each
            // is written only when it has a value.
            var sb = new StringBuilder();

            sb.AppendRequestParamNotEmpty("&mac_address=", DeviceInfo.GetMacAddress());  
            sb.AppendRequestParamNotEmpty("&device_type=", DeviceInfo.GetDeviceType());
            sb.AppendRequestParamNotEmpty("&mobile_no=", config.MobileNo);
            sb.AppendRequestParamNotEmpty("&email_address=", config.EmailAddress);
            sb.AppendRequestParamNotEmpty("&connection_type=", DeviceInfo.GetNetworkClass());
            sb.AppendRequestParamNotEmpty("&screen_density_x=", DeviceInfo.GetScreenDensityX());
            sb.AppendRequestParamNotEmpty("&screen_density_y=", DeviceInfo.GetScreenDensityY());
            sb.AppendRequestParamNotEmpty("&swidth=", DeviceInfo.GetScreenWidth());
            sb.AppendRequestParamNotEmpty("&sheight=", DeviceInfo.GetScreenHeight());
            sb.AppendRequestParamNotEmpty("&screen_density_category=", DeviceInfo.GetScreenDensityCategory());
            sb.AppendRequestParamNotEmpty("&carrier_name=", DeviceInfo.GetCarrierName());
            sb.AppendRequestParamNotEmpty("&device_model=", DeviceInfo.GetDeviceModel());
            sb.AppendRequestParamNotEmpty("&language=", DeviceInfo.GetLanguage());
            sb.AppendRequestParamNotEmpty("&maturity_rating=", config.MaturityRating);
            sb.AppendRequestParamNotEmpty("&pub_meta=", "");
            sb.AppendRequestParamNotEmpty("&opt_userid=", config.ThirdPartyUserId);
            sb.AppendRequestParamNotEmpty("&source=", "");
            sb.AppendRequestParamNotEmpty("&name=", config.Name);
            sb.AppendRequestParamNotEmpty("&age=", config.Age);
            sb.AppendRequestParamNotEmpty("&sex=", config.Sex);
            sb.AppendRequestParamNotEmpty("&location=", config.Location);
            sb.AppendRequestParamNotEmpty("&marital_status=", config.MaritalStatus);
            sb.AppendRequestParamNotEmpty("&birthday=", config.Birthday);
            sb.AppendRequestParamNotEmpty("&facebook_id=", config.FacebookId);
            sb.AppendRequestParamNotEmpty("&twitter_handle=", config.TwitterHandle);
            sb.AppendRequestParamNotEmpty("&education=", config.Education);
            sb.AppendRequestParamNotEmpty("&nationality=", config.Nationality);

            return mainSb.Append(sb).ToString();
        }

        /// <summary>
        /// Holds the same fields as GetAsRequestString, as key/value pairs without "&amp;" or "=".
        /// Dictionary.Add throws if a key is repeated, so each key must appear only once.
        /// </summary>
        public static Dictionary<string, string> GetAsRequestStringDictionary(DorvilioConfig config)
        {
            // This computes its own timestamp and token, so two calls in different seconds give
            // different tokens.
            string timeStamp = GetUnixTimestamp().ToString();
            string tokenInput = DeviceInfo.GetDeviceId() + timeStamp + config.SecurityKey;
            string token = CalculateMd5Hash(tokenInput);

            Logger.Log("MD5 Token generated");
            Logger.Log("app version: " + DeviceInfo.GetAppVersion());

            Dictionary<string, string> dict = new Dictionary<string, string>();

            dict.Add("appId", config.ApplicationId);
            dict.Add("os_version", DeviceInfo.GetOsVersion());
            dict.Add("androidID", "windows_phone");
            dict.Add("app_version", DeviceInfo.GetAppVersion());
            dict.Add("device_id", DeviceInfo.GetDeviceId());
            dict.Add("Page", DeviceInfo.GetPage());
            dict.Add("timestamp", timeStamp);
            dict.Add("app_bundle_name", DeviceInfo.GetAppBundleName());
            dict.Add("sdk_version", DeviceInfo.GetSdkVersion());
            dict.Add("token", token);
            dict.Add("advertisingID", "");
            dict.Add("limitedTracking", "false");

            dict.AddWithNotEmptyValue("mac_address", DeviceInfo.GetMacAddress());
            dict.AddWithNotEmptyValue("device_type", DeviceInfo.GetDeviceType());
            dict.AddWithNotEmptyValue("mobile_no", config.MobileNo);
            dict.AddWithNotEmptyValue("email_address", config.EmailAddress);
            dict.AddWithNotEmptyValue("connection_type", DeviceInfo.GetNetworkClass());
            dict.AddWithNotEmptyValue("screen_density_x", DeviceInfo.GetScreenDensityX());
            dict.AddWithNotEmptyValue("screen_density_y", DeviceInfo.GetScreenDensityY());
            dict.AddWithNotEmptyValue("swidth", DeviceInfo.GetScreenWidth());
            dict.AddWithNotEmptyValue("sheight", DeviceInfo.GetScreenHeight());
            dict.AddWithNotEmptyValue("screen_density_category", DeviceInfo.GetScreenDensityCategory());
            dict.AddWithNotEmptyValue("carrier_name", DeviceInfo.GetCarrierName());
            dict.AddWithNotEmptyValue("device_model", DeviceInfo.GetDeviceModel());
            dict.AddWithNotEmptyValue("language", DeviceInfo.GetLanguage());
            dict.AddWithNotEmptyValue("maturity_rating", config.MaturityRating);
            dict.AddWithNotEmptyValue("pub_meta", "");
            dict.AddWithNotEmptyValue("opt_userid", config.ThirdPartyUserId);
            dict.AddWithNotEmptyValue("source", "");
            dict.AddWithNotEmptyValue("name", config.Name);
            dict.AddWithNotEmptyValue("age", config.Age);
            dict.AddWithNotEmptyValue("sex", config.Sex);
            dict.AddWithNotEmptyValue("location", config.Location);
            dict.AddWithNotEmptyValue("marital_status", config.MaritalStatus);
            dict.AddWithNotEmptyValue("birthday", config.Birthday);
            dict.AddWithNotEmptyValue("facebook_id", config.FacebookId);
            dict.AddWithNotEmptyValue("twitter_handle", config.TwitterHandle);
            dict.AddWithNotEmptyValue("education", config.Education);
            dict.AddWithNotEmptyValue("nationality", config.Nationality);

            return dict;
        }

        /// <summary>
        /// Checks if the url string points to either a 3gp or mp4 file
        /// </summary>
        /// <param name="url">url string to validate</param>
        /// <returns>true if the url points to a .3gp or .mp4 file</returns>
        public static bool CheckValidVideoUrl(string url)
        {
            // The check is case-sensitive and looks only at the end of the whole string, so ".MP4"
            // or a URL ending in a query string is rejected.
            return (!String.IsNullOrEmpty(url)) &&
                (url.EndsWith(DorvilioConstants.Extension3Gp) || url.EndsWith(DorvilioConstants.ExtensionMp4));
        }

        /// <summary>
        /// Checks whether the current user is registered with Dorvilio already or not
        /// </summary>
        /// <returns>true if the user is already registered</returns>
        public static bool IsUserRegistered
        {
            // The user counts as registered as soon as any non-empty access key is stored.
            get
            {
                // check if the registration already exists.
                return (!String.IsNullOrEmpty(GetAccessKey()));
            }
        }
    }
}
