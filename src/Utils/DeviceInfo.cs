/*
 * Gathers device, app, network and screen facts as strings, most read from Windows APIs at call
 * time and some returned as fixed values. Screen size and DPI are not queried here:
 * InitDeviceValues must store them first, or the screen getters report 0.
 */
using System.Globalization;
using Windows.ApplicationModel;
using Windows.Networking.Connectivity;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Security.ExchangeActiveSyncProvisioning;
using Windows.Storage.Streams;
using Windows.System.Profile;

namespace GalriLix.Utils
{
    static class DeviceInfo
    {
        public static string GetDeviceId()
        {
            // The package-specific hardware token is hashed with MD5 and hex-encoded, giving a
            // 32-character id that stays within this app package.
            HardwareToken packageSpecificToken = HardwareIdentification.GetPackageSpecificToken(null);
            IBuffer id = packageSpecificToken.Id;
            var hasher = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5);
            var hashedMessage = hasher.HashData(id);
            return CryptographicBuffer.EncodeToHexString(hashedMessage);
        }

        public static string GetAppBundleName()
        {
            Package package = Package.Current;
            PackageId packageId = package.Id;
            return packageId.Name;
        }

        public static string GetOsVersion()
        {
            EasClientDeviceInformation deviceInformation = new EasClientDeviceInformation();
            return deviceInformation.OperatingSystem;
        }

        public static string GetAppVersion()
        {
            PackageVersion version = Package.Current.Id.Version;
            return version.Major + "." + version.Minor + "." + version.Build + "." + version.Revision;
        }

        public static string GetSdkVersion()
        {
            try
            {
                var qualifiedName = typeof(DorvilioConfig).AssemblyQualifiedName;
                var versionStr = qualifiedName.Split(',')[2];
                var versionStrToks = versionStr.Split('=');
                return versionStrToks[1];
            }
            catch (System.Exception e)
            {
                Logger.Log("Exception: " + e);
            }

            // Reached only when the parsing above threw, for example on a name with fewer than
            // three comma-separated parts.
            return "1.0";
        }

        public static string GetMacAddress()
        {
            // not readily accessible on WP
            return "";
        }

        public static string GetDeviceType()
        {
            return "Mobile";
        }


        public static string GetNetworkClass()
        {
            ConnectionProfile connectionProfile = NetworkInformation.GetInternetConnectionProfile();
            if (connectionProfile == null)
                return "Unknown";
            // WLAN is tested before WWAN, so a profile flagged as both reports "WiFi".
            if (connectionProfile.IsWlanConnectionProfile)
                return "WiFi";
            if (connectionProfile.IsWwanConnectionProfile)
                return "Mobile";
            return "Unknown";
        }


        /// <summary>
        /// These stay at 0 until InitDeviceValues runs, and nothing else in the class writes them.
        /// </summary>
        private static double _width;
        private static double _height;
        private static double _rawDpiX;
        private static double _rawDpiY;

        public static void InitDeviceValues(double width, double height, double rawDpiX, double rawDpiY)
        {
            _width = width;
            _height = height;
            _rawDpiX = rawDpiX;
            _rawDpiY = rawDpiY;
        }

        public static string GetScreenDensityCategory()
        {
            //not readily accessible on WP
            return "";
        }

        public static string GetScreenDensityX()
        {
            // Invariant culture keeps '.' as the decimal separator, so 2.5 prints "2.5" even on a
            // locale that writes "2,5".
            return _rawDpiX.ToString(CultureInfo.InvariantCulture);
        }

        public static string GetScreenDensityY()
        {
            return _rawDpiY.ToString(CultureInfo.InvariantCulture);
        }

        public static string GetScreenWidth()
        {
            return _width.ToString(CultureInfo.InvariantCulture);
        }

        public static string GetScreenHeight()
        {
            return _height.ToString(CultureInfo.InvariantCulture);
        }

        public static string GetCarrierName()
        {
            ConnectionProfile connectionProfile = NetworkInformation.GetInternetConnectionProfile();
            // No internet profile, as in airplane mode, leaves the carrier name empty.
            return connectionProfile != null ? connectionProfile.ProfileName : "";
        }

        public static string GetMobileNumber()
        {
            //not readily accessible on WP
            return "";
        }

        public static string GetDeviceModel()
        {
            EasClientDeviceInformation deviceInfo = new EasClientDeviceInformation();
            return deviceInfo.SystemSku;
        }

        public static string GetLanguage()
        {
            return "en";
        }

        public static string GetPage()
        {
            return "1";
        }

    }
}
