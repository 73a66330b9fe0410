/*
 * Stand-in for the game: its region menu page, which lists the regions of Photon's name server with
 * their pings, the settings menu page, the managers the plug-in reads, Steam lobby hosting and
 * joining, the platform manager and the game's and the voice client's connect. The game's stock
 * Photon AppIds are fixed here. Only what the plug-in, the other stand-ins and the example call.
 * Built optimized, so that GetRegions keeps the layout that the plug-in's transpiler checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using Steamworks;
using Steamworks.Data;
using TMPro;
using UnityEngine;
using UnityEngine.Localization;

public class MenuElementRegion : MonoBehaviour
{
    public MenuPageRegions parentPage;
    public TextMeshProUGUI textName, textPing;
    public string regionCode;

    /// <summary>What a click on the row does.</summary>
    public void OnClick() => parentPage.PickRegion(regionCode);
}

public class MenuScrollBox : MonoBehaviour
{
    public float scrollHeight;

    public void RecalculateScrollHeight(float rowHeight) => scrollHeight = transform.Children.Count() * rowHeight;
}

public class MenuLoadingGraphics : MonoBehaviour
{
    public bool done;
    public void SetDone() => done = true;
}

public class MenuPageRegions : MonoBehaviour
{
    public GameObject regionPrefab;
    public Transform transformStartPosition;
    public MenuScrollBox menuScrollBox;
    public MenuLoadingGraphics loadingGraphics;
    public LocalizedString localizedPingText = new("{ping} ms");

    void Awake()
    {
        menuScrollBox = new GameObject("Scroll Box", typeof(RectTransform), typeof(MenuScrollBox)).GetComponent<MenuScrollBox>();
        menuScrollBox.transform.parent = transform;
        transformStartPosition = new GameObject("Start Position", typeof(RectTransform)).transform;
        transformStartPosition.parent = menuScrollBox.transform;
        loadingGraphics = new GameObject("Loading", typeof(MenuLoadingGraphics)).GetComponent<MenuLoadingGraphics>();
        regionPrefab = new GameObject("Region", typeof(RectTransform));
        var row = regionPrefab.AddComponent<MenuElementRegion>();
        row.textName = regionPrefab.AddComponent<TextMeshProUGUI>();
        row.textPing = regionPrefab.AddComponent<TextMeshProUGUI>();
    }

    void Start() => StartCoroutine(GetRegions());

    /// <summary>Lists the regions that Photon's name server offers the game, with their pings.</summary>
    public IEnumerator GetRegions()
    {
        PhotonNetwork.Disconnect();
        PhotonNetwork.ConnectUsingSettings();
        PhotonNetwork.NetworkingClient.Service();
        var regions = PhotonNetwork.NetworkingClient.RegionHandler?.EnabledRegions ?? new List<Region>();
        var position = transformStartPosition.position;
        var rows = new List<MenuElementRegion>();
        int pinged = 0;
        foreach (var region in regions)
        {
            var row = Instantiate(regionPrefab, position, Quaternion.identity, transformStartPosition.parent)
                .GetComponent<MenuElementRegion>();
            row.parentPage = this;
            row.regionCode = region.Code;
            row.textName.text = region.Code;
            rows.Add(row);
            new RegionPinger(region, _ => Interlocked.Increment(ref pinged)).Start();
            position.y -= 32f;
        }
        while (Volatile.Read(ref pinged) < rows.Count) yield return null;
        for (int i = 0; i < rows.Count; i++)
            rows[i].textPing.text = localizedPingText.GetLocalizedString([new { ping = regions[i].Ping }], null);
        loadingGraphics.SetDone();
        PhotonNetwork.Disconnect();
        menuScrollBox.RecalculateScrollHeight(32f);
    }

    /// <summary>Stores the picked region as the game's network region.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickRegion(string _region) => DataDirector.instance.networkRegion = _region;
}

public class DataDirector : MonoBehaviour
{
    public static DataDirector instance;
    public string networkRegion = "";
    void Awake() => instance = this;
}

public class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public string lastHoverMenuID;
    /// <summary>The open menu pages, the top one last.</summary>
    public readonly List<Transform> pages = new();
    void Awake() => instance = this;
}

/// <summary>The game's settings page; other plug-ins add their elements when it opens.</summary>
public static class MenuPageSettings
{
    public static event Action<Transform> Opened;

    public static Transform Open()
    {
        var page = new GameObject("Menu Page Settings", typeof(RectTransform)).transform;
        MenuManager.instance.pages.Add(page);
        Opened?.Invoke(page);
        return page;
    }
}

public static class SemiFunc
{
    public static string LocaleGetCode() => LocalizationManager.instance ? LocalizationManager.instance.localeCode : "en";
    public static string MenuGetSelectableID(GameObject gameObject) => gameObject.name + "#" + RuntimeHelpers.GetHashCode(gameObject);
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;
    public string localeCode = "en";
    void Awake() => instance = this;
}

public class SteamLobbyManager : MonoBehaviour
{
    public static SteamLobbyManager instance;
    public Lobby currentLobby;
    void Awake() => instance = this;

    public Lobby HostLobby() => currentLobby = SteamMatchmaking.CreateLobby();
    public Lobby JoinLobby(ulong id) => currentLobby = new Lobby(id);
}

/// <summary>The game's Photon connections, with its stock server settings.</summary>
public class GameNetwork : MonoBehaviour
{
    public const string StockAppIdRealtime = "3f6d1a2e-8b4c-4e7f-a1d2-5c9b0e8f7a61";
    public const string StockAppIdVoice = "b2e4c6a8-1d3f-4a5b-8c7d-9e0f1a2b3c4d";

    void Awake() => PhotonNetwork.PhotonServerSettings = new ServerSettings
        { AppSettings = new AppSettings { AppIdRealtime = StockAppIdRealtime, AppIdVoice = StockAppIdVoice } };

    public bool Connect()
    {
        PhotonNetwork.Disconnect();
        return PhotonNetwork.ConnectUsingSettings();
    }

    public bool ConnectVoice() => PunVoiceClient.Instance.ConnectOrJoinVoice();
}

namespace Platforms
{
    public class PlatformManager : MonoBehaviour
    {
        public static PlatformManager instance;
        bool initialised;
        void Awake() => instance = this;

        public void Initialise() => initialised = SteamClient.IsValid;
        public bool IsInitialised() => initialised;
        public string GetPlatformUserId() => SteamClient.SteamId.ToString();
    }
}
