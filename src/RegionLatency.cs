/*
 * Measures and shows latency for the custom region rows. Start launches up to two discovery
 * coroutines, one for "cn" and one for every other code. Each connects its own LoadBalancingClient
 * to a name server with a local AppId, reads the enabled region list and queues the regions that
 * have a row. The Start loop then runs the queued pings, at most four at a time, and SetResult
 * writes each outcome into its row. Everything stops after 45 seconds or when the mod is switched
 * off. Rows must be filled before Start runs, because Start reads them to decide which discoveries
 * to launch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using ExitGames.Client.Photon;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Localization;
using Photon.Pun;
using Photon.Realtime;

namespace BetterCustomServer;

internal sealed class RegionLatency : MonoBehaviour
{
    /// <summary>
    /// Keyed by bare region code. A row object can be destroyed while probing goes on, so every use
    /// checks it with Unity's boolean test first.
    /// </summary>
    internal readonly Dictionary<string, MenuElementRegion> Rows = new();
    /// <summary>
    /// Discovery clients still in use. Discover's finally block removes each one, and while any
    /// remain the Start loop keeps running.
    /// </summary>
    private readonly List<LoadBalancingClient> clients = new(2);
    private readonly Queue<Region> pending = new();
    /// <summary>
    /// Probes whose pinger has started; UpdatePings polls them every frame.
    /// </summary>
    private readonly List<Probe> active = new(ParallelPings);

    /// <summary>
    /// Placeholder ping text. Any row still showing it when probing ends is given the unreachable
    /// result.
    /// </summary>
    internal const string Probing = "…";
    private const int ParallelPings = 4;
    private const float DiscoverySeconds = 8f;
    private const float PingSeconds = 8f;
    private const float MenuBudgetSeconds = 45f;

    /// <summary>
    /// Shared by all instances and changed only through Interlocked, because OnDone writes to it as
    /// well as the main loop.
    /// </summary>
    private static int runningPings;

    private sealed class Probe
    {
        internal readonly Region Region;
        private readonly RegionPinger pinger;
        /// <summary>
        /// Set by OnDone and read by UpdatePings; volatile so the main thread sees the write.
        /// </summary>
        internal volatile bool Complete;
        /// <summary>
        /// Fixed when the probe is built, so each probe gets 8 seconds from its creation.
        /// </summary>
        internal readonly float Deadline = Time.realtimeSinceStartup + PingSeconds;

        internal Probe(Region region)
        {
            Region = region;
            pinger = new RegionPinger(region, OnDone);
        }

        internal bool Start()
        {
            return pinger.Start();
        }

        internal void Cancel()
        {
            // A pinger that has already finished is not aborted.
            if (!Complete)
                SetAborted(pinger, true);
        }

        private void OnDone(Region region)
        {
            Complete = true;
            Interlocked.Decrement(ref runningPings);
        }

        /// <summary>
        /// The Aborted setter is reached through a delegate built once by reflection and shared by
        /// all probes.
        /// </summary>
        private static readonly System.Action<RegionPinger, bool> SetAborted =
            AccessTools.MethodDelegate<System.Action<RegionPinger, bool>>(AccessTools.PropertySetter(typeof(RegionPinger), nameof(RegionPinger.Aborted)), null, true);
    }

    private IEnumerator Start()
    {
        // With the mod off, no probing happens and the rows keep the placeholder text.
        if (!BetterCustomServer.EnableMod.Value) yield break;
        var serverSettings = PhotonNetwork.PhotonServerSettings;
        AppSettings settings = serverSettings ? serverSettings.AppSettings : null;
        float deadline = Time.realtimeSinceStartup + MenuBudgetSeconds;
        if (settings != null)
        {
            // The global discovery starts only if there is a row other than "cn". Example: Rows
            // {cn, eu} gives Count 2 > 1, so both start; Rows {cn} gives 1 > 1, which is false, so
            // only the China discovery starts.
            bool hasChina = Rows.ContainsKey("cn");
            if (Rows.Count > (hasChina ? 1 : 0))
                StartCoroutine(Discover(false, settings));
            if (hasChina)
                StartCoroutine(Discover(true, settings));
        }
        // Runs while any discovery, queued region or probe is left, bounded by the menu budget and
        // the mod toggle.
        while (BetterCustomServer.EnableMod.Value && Time.realtimeSinceStartup < deadline &&
               (clients.Count > 0 || pending.Count > 0 || active.Count > 0))
        {
            // Finished probes are collected first, so their slots are free before new pings start
            // in the same frame.
            UpdatePings();
            while (pending.Count > 0 && Volatile.Read(ref runningPings) < ParallelPings)
                StartPing(pending.Dequeue());
            yield return null;
        }
        // Rows that never got a result end up as ">999" in red.
        ReleaseResources();
        foreach (var row in Rows)
            if (row.Value && row.Value.textPing.text == Probing)
                SetResult(row.Key, int.MaxValue);
    }

    private void UpdatePings()
    {
        // Walks backwards so that RemoveAt does not skip the next probe.
        for (int i = active.Count - 1; i >= 0; i--)
        {
            var probe = active[i];
            bool complete = probe.Complete;
            if (!complete && Time.realtimeSinceStartup < probe.Deadline)
                continue;
            // A probe that ran out of time is aborted and reported as int.MaxValue.
            if (!complete)
                probe.Cancel();
            SetResult(probe.Region.Code, complete ? probe.Region.Ping : int.MaxValue);
            active.RemoveAt(i);
        }
    }

    private void StartPing(Region region)
    {
        // Counted before Start, so a completion callback that arrives at once decrements a count
        // that already includes this probe.
        Interlocked.Increment(ref runningPings);
        try
        {
            var probe = new Probe(region);
            if (probe.Start())
            {
                active.Add(probe);
                return;
            }
        }
        catch (Exception exception)
        {
            BetterCustomServer.Log.LogDebug(exception.GetType().Name);
        }
        // A failed start or an exception undoes the count and marks the row unreachable.
        Interlocked.Decrement(ref runningPings);
        SetResult(region.Code, int.MaxValue);
    }

    private IEnumerator Discover(bool china, AppSettings settings)
    {
        // Codes already queued by this discovery. Repeated codes in the region list are ignored,
        // and any code never offered is marked unreachable.
        var offered = new HashSet<string>();
        string appId = ServerConfig.LocalGameId(BepInEx.Paths.PluginPath, china, false);
        // With no local AppId, or one equal to the stock AppId, every row of this group is marked
        // unreachable.
        if (appId == null || PhotonRoute.IsStockId(appId, settings))
        {
            MarkUnavailable(china, offered);
            yield break;
        }
        // Takes the game's protocol and proxy, but uses its own AppId and name server.
        var client = new LoadBalancingClient(settings.Protocol)
            { AppId = appId, NameServerHost = PhotonRoute.NameServer(china), ProxyServerAddress = settings.ProxyServer };
        clients.Add(client);
        try
        {
            float deadline = Time.realtimeSinceStartup + DiscoverySeconds;
            bool connected = TryConnect(client);
            // Polls until a region list arrives, the client disconnects, polling throws, or the 8
            // seconds run out.
            while (BetterCustomServer.EnableMod.Value && connected &&
                   client.State != ClientState.Disconnected &&
                   Time.realtimeSinceStartup < deadline)
            {
                if (!TryPoll(client, out var regions))
                    break;
                if (regions != null)
                {
                    foreach (var region in regions)
                        if (region?.Code is { } code && (code == "cn") == china && Rows.ContainsKey(code) && offered.Add(code))
                            pending.Enqueue(region);
                    // Only the first region list received is used.
                    break;
                }
                yield return null;
            }
        }
        finally
        {
            // Remove returns false if ReleaseResources has already disconnected the client, which
            // avoids disconnecting it twice.
            if (clients.Remove(client))
                Disconnect(client);
        }
        MarkUnavailable(china, offered);
    }

    private static bool TryConnect(LoadBalancingClient client)
    {
        try { return client.ConnectToNameServer(); }
        catch (Exception exception) { BetterCustomServer.Log.LogDebug(exception.GetType().Name); return false; }
    }

    private static bool TryPoll(LoadBalancingClient client, out List<Region> regions)
    {
        try { client.Service(); regions = client.RegionHandler?.EnabledRegions; return true; }
        catch (Exception exception) { BetterCustomServer.Log.LogDebug(exception.GetType().Name); regions = null; return false; }
    }

    private static void Disconnect(LoadBalancingClient client)
    {
        try { client.Disconnect(); }
        catch (Exception exception) { BetterCustomServer.Log.LogDebug(exception.GetType().Name); }
        // Separate try blocks, so a Disconnect that throws still lets the peer thread be stopped.
        try
        {
            var peer = client.LoadBalancingPeer;
            if (peer is { PeerState: not PeerStateValue.Disconnected }) peer.StopThread();
        }
        catch (Exception exception) { BetterCustomServer.Log.LogDebug(exception.GetType().Name); }
    }

    private void MarkUnavailable(bool china, HashSet<string> offered)
    {
        foreach (var code in Rows.Keys)
            if ((code == "cn") == china && !offered.Contains(code)) SetResult(code, int.MaxValue);
    }

    private void SetResult(string code, int latency)
    {
        var row = Rows[code];
        if (!row) return;
        // Example: 42 shows green, 75 yellow and 180 orange. int.MaxValue, the failure value or
        // anything over 999 shows ">999" in red.
        bool unavailable = latency >= RegionPinger.MaxMillisecondsPerPing || latency == RegionPinger.PingWhenFailed || latency > 999;
        string value = unavailable ? ">999" : latency.ToString();
        // The number goes into the game's localized ping string as its named "ping" argument.
        row.textPing.text = row.parentPage.localizedPingText.GetLocalizedString(new object[] { new { ping = value } }, (Locale)null);
        row.textPing.color = unavailable ? new Color(0.8f, 0.2f, 0.2f) : latency < 50 ? new Color(0.2f, 0.8f, 0.2f) : latency < 100 ? new Color(0.8f, 0.8f, 0.2f) : new Color(0.8f, 0.4f, 0.2f);
    }

    private void OnDisable()
    {
        // Coroutines stop first, so no discovery can add a client after the release.
        StopAllCoroutines();
        ReleaseResources();
    }

    private void ReleaseResources()
    {
        foreach (var client in clients) Disconnect(client);
        clients.Clear();
        pending.Clear();
        foreach (var probe in active) probe.Cancel();
        active.Clear();
    }
}
