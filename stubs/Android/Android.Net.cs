// Stand-in for Mono.Android's Android.Net connectivity and Android.Net.Wifi (requests kept and answered by Stubs.Host).
using System;
using System.Collections.Generic;

namespace Android.Net
{
    public enum NetCapability { Internet = 12 }
    public enum TransportType { Wifi = 1 }

    public partial class Network : Java.Lang.Object
    {
        static int lastId = 100;
        internal Network() { Id = System.Threading.Interlocked.Increment(ref lastId); }
        internal int Id { get; }
        public override string ToString() => Id.ToString();
    }

    public sealed partial class NetworkCapabilities : Java.Lang.Object { }
    public sealed partial class LinkProperties : Java.Lang.Object { }
    public abstract partial class NetworkSpecifier : Java.Lang.Object { }

    public partial class NetworkRequest : Java.Lang.Object
    {
        // What the app asked for, read by the host deciding which network to offer.
        public IReadOnlyList<TransportType> Transports { get; private set; }
        public IReadOnlyList<NetCapability> Capabilities { get; private set; }
        public NetworkSpecifier NetworkSpecifier { get; private set; }

        public partial class Builder : Java.Lang.Object
        {
            readonly List<TransportType> transports = new List<TransportType>();
            // A new request asks for an internet route unless it is removed.
            readonly List<NetCapability> capabilities = new List<NetCapability> { NetCapability.Internet };
            NetworkSpecifier specifier;

            public virtual Builder AddTransportType(TransportType transportType) { transports.Add(transportType); return this; }
            /// <summary>
            /// By default only Internet is listed here. Android's builder also starts with
            /// capabilities such as not-restricted, trusted and not-VPN.
            /// </summary>
            public virtual Builder RemoveCapability(NetCapability capability) { capabilities.Remove(capability); return this; }
            public virtual Builder SetNetworkSpecifier(NetworkSpecifier networkSpecifier) { specifier = networkSpecifier; return this; }
            public virtual NetworkRequest Build() => new NetworkRequest { Transports = transports.ToArray(), Capabilities = capabilities.ToArray(), NetworkSpecifier = specifier };
        }
    }

    public partial class ConnectivityManager : Java.Lang.Object
    {
        public virtual bool IsActiveNetworkMetered => Stubs.Host.ActiveNetworkMetered;

        public virtual bool BindProcessToNetwork(Network network)
        {
            Stubs.Host.BoundNetwork = network;
            // This is a fixed value. Android returns false when the network is no longer valid.
            return true;
        }

        public virtual void RequestNetwork(NetworkRequest request, NetworkCallback networkCallback)
        {
            // Registering the same callback twice adds a second entry here. Android throws
            // IllegalArgumentException for a callback that is already registered.
            lock (Stubs.Host.NetworkRequests) Stubs.Host.NetworkRequests.Add((request, networkCallback));
        }

        public virtual void UnregisterNetworkCallback(NetworkCallback networkCallback)
        {
            lock (Stubs.Host.NetworkRequests)
                if (Stubs.Host.NetworkRequests.RemoveAll(r => r.Callback == networkCallback) == 0)
                    throw new Java.Lang.IllegalArgumentException("NetworkCallback was not registered");
        }

        public partial class NetworkCallback : Java.Lang.Object
        {
            public virtual void OnAvailable(Network network) { }
            public virtual void OnUnavailable() { }
            public virtual void OnLost(Network network) { }
            public virtual void OnCapabilitiesChanged(Network network, NetworkCapabilities networkCapabilities) { }
            public virtual void OnBlockedStatusChanged(Network network, bool blocked) { }
            public virtual void OnLinkPropertiesChanged(Network network, LinkProperties linkProperties) { }
        }
    }
}

namespace Android.Net.Wifi
{
    public partial class WifiManager : Java.Lang.Object
    {
        public virtual bool IsWifiEnabled => Stubs.Host.WifiEnabled;
    }

    public sealed partial class WifiNetworkSpecifier : NetworkSpecifier
    {
        public string Ssid { get; private set; }
        public string Wpa2Passphrase { get; private set; }

        public sealed partial class Builder : Java.Lang.Object
        {
            readonly WifiNetworkSpecifier specifier = new WifiNetworkSpecifier();
            public Builder SetSsid(string ssid) { specifier.Ssid = ssid; return this; }
            public Builder SetWpa2Passphrase(string passphrase) { specifier.Wpa2Passphrase = passphrase; return this; }
            /// <summary>
            /// Each call returns the same instance, with no check that an SSID was set. Android
            /// builds a new specifier and throws IllegalStateException when no SSID or pattern is
            /// set.
            /// </summary>
            public WifiNetworkSpecifier Build() => specifier;
        }
    }
}
