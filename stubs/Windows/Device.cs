// Stand-ins for the phone's package, device, crypto, network and display APIs. Package, OS, hardware
// token and network come from this machine; hashing is handed on to System.Security.Cryptography;
// window bounds and DPI are fixed phone-like values.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Md5 = System.Security.Cryptography.MD5;
using Windows.Storage.Streams;

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public sealed class PackageId
    {
        public string Name { get; internal set; }
        public PackageVersion Version { get; internal set; }
    }

    public sealed class Package
    {
        public static Package Current { get; } = new Package();

        /// <summary>
        /// Name and version come from the entry assembly in this stub, unlike Windows, where
        /// Package.Current.Id reads them from the app's package manifest.
        /// </summary>
        private Package()
        {
            var name = (Assembly.GetEntryAssembly() ?? typeof(Package).Assembly).GetName();
            var version = name.Version ?? new Version(1, 0, 0, 0);
            Id = new PackageId
            {
                Name = name.Name,
                Version = new PackageVersion
                {
                    Major = (ushort)version.Major,
                    Minor = (ushort)version.Minor,
                    Build = (ushort)Math.Max(0, version.Build),
                    Revision = (ushort)Math.Max(0, version.Revision)
                }
            };
        }

        public PackageId Id { get; }
    }
}

namespace Windows.System.Profile
{
    public sealed class HardwareToken
    {
        public IBuffer Id { get; internal set; }
    }

    public static class HardwareIdentification
    {
        /// <summary>
        /// The nonce is ignored and the token Id is the UTF-8 text of the machine name and package
        /// name, unlike Windows, which builds the Id from the device's hardware.
        /// </summary>
        public static HardwareToken GetPackageSpecificToken(IBuffer nonce)
        {
            var machine = Environment.MachineName + "/" + Windows.ApplicationModel.Package.Current.Id.Name;
            return new HardwareToken { Id = new Windows.Storage.Streams.Buffer(Encoding.UTF8.GetBytes(machine)) };
        }
    }
}

namespace Windows.Security.ExchangeActiveSyncProvisioning
{
    public sealed class EasClientDeviceInformation
    {
        public string OperatingSystem
        {
            get { return RuntimeInformation.OSDescription; }
        }

        public string SystemSku
        {
            // Gives the machine name, where Windows gives the system's SKU string.
            get { return Environment.MachineName; }
        }
    }
}

namespace Windows.Security.Cryptography
{
    public enum BinaryStringEncoding { Utf8 }

    public static class CryptographicBuffer
    {
        public static IBuffer ConvertStringToBinary(string value, BinaryStringEncoding encoding)
        {
            return new Windows.Storage.Streams.Buffer(Encoding.UTF8.GetBytes(value));
        }

        public static string EncodeToHexString(IBuffer buffer)
        {
            return Convert.ToHexStringLower(((Windows.Storage.Streams.Buffer)buffer).Bytes);
        }
    }
}

namespace Windows.Security.Cryptography.Core
{
    public static class HashAlgorithmNames
    {
        public static string Md5 { get { return "MD5"; } }
    }

    public sealed class HashAlgorithmProvider
    {
        private HashAlgorithmProvider()
        {
        }

        public static HashAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            // Only MD5 opens in this stub; Windows also opens the SHA and other named algorithms.
            if (algorithm != HashAlgorithmNames.Md5) throw new ArgumentException("unsupported algorithm " + algorithm);
            return new HashAlgorithmProvider();
        }

        public IBuffer HashData(IBuffer data)
        {
            return new Windows.Storage.Streams.Buffer(
                Md5.HashData(((Windows.Storage.Streams.Buffer)data).Bytes));
        }
    }
}

namespace Windows.Networking.Connectivity
{
    public sealed class ConnectionProfile
    {
        public string ProfileName { get; internal set; }
        public bool IsWlanConnectionProfile { get; internal set; }
        public bool IsWwanConnectionProfile { get; internal set; }
    }

    public static class NetworkInformation
    {
        /// <summary>A person turns the phone's airplane mode on or off.</summary>
        public static bool AirplaneMode { get; set; }

        /// <summary>
        /// The profile of this machine's first up, non-loopback network interface; null when there is
        /// none or in airplane mode.
        /// </summary>
        public static ConnectionProfile GetInternetConnectionProfile()
        {
            if (AirplaneMode) return null;
            var nic = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n =>
                n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            if (nic == null) return null;
            return new ConnectionProfile
            {
                ProfileName = nic.Name,
                IsWlanConnectionProfile = nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211,
                IsWwanConnectionProfile = nic.NetworkInterfaceType == NetworkInterfaceType.Wwanpp
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Wwanpp2
            };
        }
    }
}

namespace Windows.Foundation
{
    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
    }
}

namespace Windows.Graphics.Display
{
    public sealed class DisplayInformation
    {
        private static readonly DisplayInformation Current = new DisplayInformation();

        public static DisplayInformation GetForCurrentView()
        {
            return Current;
        }

        public float RawDpiX { get { return 332; } }
        public float RawDpiY { get { return 332; } }
    }
}
