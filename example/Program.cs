/*
 * The start: does the host's part and no more. Loads MenuLib's stand-in and the plug-in through
 * the BepInEx stand-in, starts the game's managers, signs Steam user 1 in and marks the platform
 * ready, then runs one command a line from standard input and prints what came back.
 * Usage: dotnet run --project example -- GAME_DIR
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using MenuLib;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using Platforms;
using Steamworks;
using UnityEngine;

/// <summary>
/// Start must run once before Run, because every command reads static instances that Start creates.
/// </summary>
public static class Host
{
    const string Usage = "usage: regions <code>=<ms> ... | menu | pick <row name> | user <steam id> | host | join <lobby id>"
        + " | data <text> | connect | voice | set <key> <value> | locale <code> | settings | click <label>";

    /// <summary>
    /// Holds the page built by the latest menu command; until then Rows is empty.
    /// </summary>
    static MenuPageRegions regionPage;

    public static void Main(string[] args)
    {
        Start(args.Length > 0 ? args[0] : "game");
        for (string line; (line = Console.ReadLine()) != null;)
            if (line.Trim().Length > 0) Console.WriteLine(Run(line.Trim()));
    }

    public static void Start(string gameDirectory)
    {
        // Set before any plug-in loads, because each plug-in's constructor puts its config file
        // under Paths.ConfigPath, which is derived from this root.
        Paths.GameRootPath = Path.GetFullPath(gameDirectory);
        Directory.CreateDirectory(Paths.PluginPath);
        // MenuLib loads first, so it is already in Chainloader.PluginInfos and has hooked the
        // settings page when the plug-in's Awake runs.
        Chainloader.Load(typeof(MenuAPI).Assembly);
        Chainloader.Load(typeof(BetterCustomServer.BetterCustomServer).Assembly);
        // Each Awake stores its manager's static instance, and GameNetwork's Awake installs the
        // stock server settings. FindGame reaches GameNetwork through DataDirector because both
        // sit on this one object.
        new GameObject("Game", typeof(DataDirector), typeof(MenuManager), typeof(LocalizationManager),
            typeof(SteamLobbyManager), typeof(PlatformManager), typeof(GameNetwork));
        // The user is signed in before Initialise, which records SteamClient.IsValid as the
        // platform's ready state.
        SteamClient.SteamId = 1;
        PlatformManager.instance.Initialise();
    }

    /// <summary>Runs one command and returns what it printed.</summary>
    public static string Run(string line)
    {
        // An empty line leaves no words, so words[0] throws IndexOutOfRangeException and the usage
        // text comes back.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = line[words[0].Length..].Trim();
        try
        {
            // For set, the value is the last word and the key is everything before it: "set Fixed
            // Region eu" splits into key "Fixed Region" and value "eu". With no space, LastIndexOf
            // gives -1 and the slice throws.
            return words[0] switch
            {
                "regions" => Regions(words.Skip(1)),
                "menu" => Menu(),
                "pick" => Rows().First(row => row.textName.text == rest).Pick(),
                "user" => $"steam user {SteamClient.SteamId = ulong.Parse(rest)}",
                "host" => Lobby(SteamLobbyManager.instance.HostLobby()),
                "join" => Lobby(SteamLobbyManager.instance.JoinLobby(ulong.Parse(rest))),
                "data" => Data(rest),
                "connect" => Connected(PhotonNetwork.NetworkingClient, FindGame().Connect()),
                "voice" => Connected(PunVoiceClient.Instance.Client, FindGame().ConnectVoice()),
                "set" => Set(rest[..rest.LastIndexOf(' ')], words[^1]),
                "locale" => $"locale {LocalizationManager.instance.localeCode = rest}",
                "settings" => Labels(MenuPageSettings.Open()),
                "click" => Click(rest),
                _ => Usage
            };
        }
        catch (Exception exception) when (exception is FormatException or InvalidOperationException
            or ArgumentException or OverflowException or IndexOutOfRangeException) { return Usage; }
    }

    /// <summary>
    /// Clears both name servers, then files "cn" under the .cn server and every other code under
    /// the .io one, so "eu=30 cn=120" lands eu=30 and cn=120 on different servers. A bad offer
    /// stops the command after the clearing and after any earlier offers were stored.
    /// </summary>
    static string Regions(IEnumerable<string> offers)
    {
        foreach (var servers in PhotonCloud.NameServers.Values) servers.Clear();
        foreach (var offer in offers.Select(offer => offer.Split('=')))
            PhotonCloud.NameServers[NameServer(offer[0] == "cn")][offer[0]] = int.Parse(offer[1]);
        return string.Join("\n", PhotonCloud.NameServers.Select(server => $"{server.Key}: "
            + string.Join(" ", server.Value.Select(region => $"{region.Key}={region.Value}"))));
    }

    static string NameServer(bool china) => china ? "ns.photonengine.cn" : "ns.photonengine.io";

    static string Menu()
    {
        if (regionPage) UnityEngine.Object.Destroy(regionPage.gameObject);
        // GetRegions fills the rows and yields until every ping has reported. The loop below runs
        // frames until RunFrame returns false, and only then are the rows read.
        regionPage = new GameObject("Menu Page Regions", typeof(RectTransform), typeof(MenuPageRegions))
            .GetComponent<MenuPageRegions>();
        while (MonoBehaviour.RunFrame()) Thread.Sleep(5);
        return string.Join("\n", Rows().Select(row => $"{row.textName.text,-14} {row.textPing.text,-8} {row.textPing.color}"));
    }

    /// <summary>
    /// Drops scroll-box children that are not region rows, such as the start-position marker.
    /// </summary>
    static IEnumerable<MenuElementRegion> Rows() => regionPage
        ? regionPage.menuScrollBox.transform.Children.Select(child => child.GetComponent<MenuElementRegion>()).Where(row => row)
        : [];

    /// <summary>
    /// Clicks the row as a player would, then reports what the game stored.
    /// </summary>
    static string Pick(this MenuElementRegion row)
    {
        row.OnClick();
        return $"stored region: {DataDirector.instance.networkRegion}";
    }

    static string Lobby(Steamworks.Data.Lobby lobby) => $"lobby {lobby.Id} owner {lobby.Owner.Id}: BCS.Config = {lobby.GetData("BCS.Config")}";

    /// <summary>
    /// SetData runs while the signed-in user is switched to the lobby's owner; the previous user is
    /// restored afterwards.
    /// </summary>
    static string Data(string text)
    {
        var lobby = SteamLobbyManager.instance.currentLobby;
        var self = SteamClient.SteamId;
        SteamClient.SteamId = lobby.Owner.Id;
        lobby.SetData("BCS.Config", text);
        SteamClient.SteamId = self;
        return Lobby(lobby);
    }

    static GameNetwork FindGame() => DataDirector.instance.GetComponent<GameNetwork>();

    static string Connected(LoadBalancingClient client, bool connected) => connected
        ? $"connected: AppId {client.AppId}, region {client.CloudRegion ?? "(best)"}, name server {client.NameServerHost}, auth user {client.AuthValues?.UserId ?? "(none)"}"
        : "blocked";

    /// <summary>
    /// Matches the key in any section and takes the first match; no match gives the usage text. The
    /// reply reads the value back, so it shows how the entry stored it.
    /// </summary>
    static string Set(string key, string value)
    {
        var entry = Chainloader.PluginInfos["velvira.repo.customserver"].Instance.Config.Entries
            .First(entry => entry.Definition.Key == key);
        entry.SetSerializedValue(value);
        return $"{key} = {entry.GetSerializedValue()}";
    }

    static string Click(string label)
    {
        // The reply lists whichever page is on top after the click, so a button that opens a popup
        // shows the popup.
        var element = Elements(MenuManager.instance.pages[^1]).First(element => element.labelText == label);
        element.Click();
        return Labels(MenuManager.instance.pages[^1]);
    }

    /// <summary>
    /// Works depth first: each child's element comes before its descendants' elements, and children
    /// without one are dropped.
    /// </summary>
    static IEnumerable<REPOElement> Elements(Transform page) => page.Children
        .SelectMany(child => Elements(child).Prepend(child.GetComponent<REPOElement>())).Where(element => element);

    static string Labels(Transform page) => $"{page.gameObject.name}: " + string.Join(", ", Elements(page));
}
