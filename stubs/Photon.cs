/*
 * Stand-in for Photon PUN, Realtime and Voice and for Photon's cloud: PhotonCloud.NameServers holds
 * what each name server offers (region code to round-trip milliseconds). A client connects with
 * the settings it is given and keeps them; ConnectToNameServer and Service read the region list of
 * the name server named by NameServerHost; RegionPinger waits the region's round-trip time and
 * reports what it measured. Only what the plug-in, the other stand-ins and the example call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public enum ConnectionProtocol { Udp, Tcp, WebSocket, WebSocketSecure }

    public enum PeerStateValue { Disconnected, Connecting, Connected, Disconnecting }
}

namespace Photon.Realtime
{
    public static class PhotonCloud
    {
        public static readonly Dictionary<string, Dictionary<string, int>> NameServers = new()
        {
            ["ns.photonengine.io"] = new(), ["ns.photonengine.cn"] = new()
        };
    }

    public enum AuthModeOption { Auth, AuthOnce, AuthOnceWss }

    public enum CustomAuthenticationType : byte { Custom, None = byte.MaxValue }

    public enum ClientAppType { Realtime, Voice }

    public enum ClientState { Disconnected, ConnectedToNameServer }

    public class AppSettings
    {
        public string AppIdRealtime, AppIdVoice, FixedRegion, Server, ProxyServer;
        public int Port;
        public bool UseNameServer = true;
        public AuthModeOption AuthMode;
        public ConnectionProtocol Protocol;

        public AppSettings CopyTo(AppSettings target)
        {
            foreach (var field in typeof(AppSettings).GetFields()) field.SetValue(target, field.GetValue(this));
            return target;
        }
    }

    public class AuthenticationValues(string userId)
    {
        public string UserId { get; } = userId;
        public CustomAuthenticationType AuthType { get; set; } = CustomAuthenticationType.None;
        public string AuthGetParameters { get; set; }
        public object AuthPostData { get; set; }
    }

    public class LoadBalancingPeer
    {
        public PeerStateValue PeerState { get; internal set; }
        public void StopThread() => PeerState = PeerStateValue.Disconnected;
    }

    public class Region(string code, int roundTrip)
    {
        public string Code { get; } = code;
        internal int RoundTrip { get; } = roundTrip;
        public int Ping { get; set; }
    }

    public class RegionHandler
    {
        public List<Region> EnabledRegions { get; internal set; }
    }

    public class RegionPinger(Region region, Action<Region> onDone)
    {
        public const int MaxMillisecondsPerPing = 800;
        public const int PingWhenFailed = 9999;
        /// <summary>An aborted pinger still reports, with the failure value.</summary>
        public bool Aborted { get; internal set; }

        /// <summary>
        /// Sends nothing: the thread sleeps the region's table round-trip, capped at 800 ms, then
        /// reports the elapsed time or PingWhenFailed. Photon's pinger sends real pings to the
        /// region's server.
        /// </summary>
        public bool Start()
        {
            var clock = Stopwatch.StartNew();
            new Thread(() =>
            {
                Thread.Sleep(Math.Min(region.RoundTrip, MaxMillisecondsPerPing));
                region.Ping = Aborted || region.RoundTrip >= MaxMillisecondsPerPing
                    ? PingWhenFailed : (int)clock.ElapsedMilliseconds;
                onDone(region);
            }) { IsBackground = true }.Start();
            return true;
        }
    }

    public class LoadBalancingClient(ConnectionProtocol protocol = ConnectionProtocol.Udp)
    {
        public string AppId { get; set; }
        public string NameServerHost { get; set; } = "ns.photonengine.io";
        public string ProxyServerAddress { get; set; }
        public string CloudRegion { get; private set; }
        public ConnectionProtocol TransportProtocol { get; } = protocol;
        public AuthenticationValues AuthValues { get; set; }
        public ClientAppType ClientType { get; protected set; }
        public ClientState State { get; private set; }
        public RegionHandler RegionHandler { get; private set; }
        public LoadBalancingPeer LoadBalancingPeer { get; } = new();

        /// <summary>Voice clients take the voice AppId; a name server set in the settings replaces NameServerHost.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ConnectUsingSettings(AppSettings appSettings)
        {
            // Port, Protocol, AuthMode and ProxyServer are ignored here, and UseNameServer false
            // does not connect straight to a master server as Photon does.
            AppId = ClientType == ClientAppType.Voice ? appSettings.AppIdVoice : appSettings.AppIdRealtime;
            if (appSettings.UseNameServer && !string.IsNullOrEmpty(appSettings.Server)) NameServerHost = appSettings.Server;
            CloudRegion = appSettings.FixedRegion;
            return ConnectToNameServer();
        }

        /// <summary>
        /// Succeeds at once, with no network traffic, when an AppId is set and the host is in
        /// PhotonCloud's table; Photon connects asynchronously and reports the outcome through
        /// callbacks.
        /// </summary>
        public bool ConnectToNameServer()
        {
            RegionHandler = null;
            bool known = !string.IsNullOrEmpty(AppId) && PhotonCloud.NameServers.ContainsKey(NameServerHost);
            State = known ? ClientState.ConnectedToNameServer : ClientState.Disconnected;
            LoadBalancingPeer.PeerState = known ? PeerStateValue.Connected : PeerStateValue.Disconnected;
            return known;
        }

        public void Service()
        {
            // Fills the region list in a single call, whereas in Photon the list arrives in the
            // name server's reply during later Service calls.
            if (State == ClientState.ConnectedToNameServer && RegionHandler == null)
                RegionHandler = new RegionHandler { EnabledRegions = PhotonCloud.NameServers[NameServerHost]
                    .Select(region => new Region(region.Key, region.Value)).ToList() };
        }

        public void Disconnect()
        {
            State = ClientState.Disconnected;
            LoadBalancingPeer.PeerState = PeerStateValue.Disconnected;
        }
    }
}

namespace Photon.Pun
{
    public class ServerSettings : UnityEngine.ScriptableObject
    {
        public AppSettings AppSettings = new();
    }

    public static class PhotonNetwork
    {
        public static LoadBalancingClient NetworkingClient { get; } = new();
        public static ServerSettings PhotonServerSettings { get; set; }
        public static bool ConnectUsingSettings() => NetworkingClient.ConnectUsingSettings(PhotonServerSettings.AppSettings);
        public static void Disconnect() => NetworkingClient.Disconnect();
    }
}

namespace Photon.Voice
{
    public class LoadBalancingTransport : LoadBalancingClient
    {
        public LoadBalancingTransport() => ClientType = ClientAppType.Voice;
    }
}

namespace Photon.Voice.PUN
{
    public class VoiceFollowClient
    {
        public Voice.LoadBalancingTransport Client { get; } = new();

        /// <summary>Connects the voice client with the game's server settings, in the game client's region.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ConnectOrJoinVoice()
        {
            var settings = PhotonNetwork.PhotonServerSettings.AppSettings.CopyTo(new AppSettings());
            settings.FixedRegion = PhotonNetwork.NetworkingClient.CloudRegion;
            Client.Disconnect();
            return Client.ConnectUsingSettings(settings);
        }
    }

    public class PunVoiceClient : VoiceFollowClient
    {
        public static PunVoiceClient Instance { get; } = new();
    }
}
