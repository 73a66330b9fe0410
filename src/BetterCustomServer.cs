/*
 * Sends the game's Photon connections to a custom region chosen by the host, using the player's
 * own app IDs, and keeps guests on the same route as the host. BetterCustomServer binds the
 * settings and hooks Steam lobby events. On lobby creation, LobbyConfigSync builds a ServerConfig
 * from local settings and stores it as lobby data. When the game client connects, the Connect
 * prefix calls LobbyConfigSync.Resolve (owners use local settings, guests parse lobby data), turns
 * the result into a PhotonRoute and rewrites the AppSettings. The voice client reuses the last
 * game config kept in PhotonPatches, so voice must connect after the game. MenuLibSettings adds a
 * toggle page through reflection when that menu plugin is loaded.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Platforms;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice;
using Photon.Voice.PUN;
using Steamworks.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BetterCustomServer;

/// <summary>
/// The menu plugin is a soft dependency: this plugin still loads without it, and Awake registers
/// the settings page only when it is found.
/// </summary>
[BepInPlugin("velvira.repo.customserver", "BetterCustomServer", "0.5.11")]
[BepInDependency(MenuLibSettings.Guid, DependencyFlags.SoftDependency)]
public class BetterCustomServer : BaseUnityPlugin
{
    internal const string DefaultRegion = "hk";
    /// <summary>
    /// Both the config entries and Parse use this as the whitelist, so lobby data naming any region
    /// outside this array is rejected.
    /// </summary>
    internal static readonly string[] RegionCodes = ["asia", "au", "cae", "eu", DefaultRegion,
        "in", "jp", "ru", "rue", "za", "sa", "kr", "tr", "uae", "us", "usw", "ussc", "cn"];
    /// <summary>
    /// Keyed by region code; Bind fills one entry per RegionCodes element, so indexing with any
    /// listed code succeeds.
    /// </summary>
    internal static readonly Dictionary<string, ConfigEntry<bool>> Regions = new();
    internal static ConfigEntry<string> GlobalId, ChinaId, VoiceId;
    internal static ConfigEntry<bool> UseVoice, EnableMod;

    internal static ManualLogSource Log;

    /// <summary>
    /// The Steam event handlers read EnableMod, so Bind must run before they are subscribed.
    /// </summary>
    void Awake()
    {
        Log = Logger;
        Bind(Config);
        var harmony = new Harmony(Info.Metadata.GUID);
        // If any patch fails, the ones already applied are removed before rethrowing, so the game
        // is never left half patched.
        try { harmony.PatchAll(typeof(BetterCustomServer).Assembly); }
        catch { harmony.UnpatchSelf(); throw; }
        Steamworks.SteamMatchmaking.OnLobbyCreated += LobbyConfigSync.OnCreated;
        Steamworks.SteamMatchmaking.OnLobbyDataChanged += LobbyConfigSync.OnDataChanged;
        EnableMod.SettingChanged += OnEnableModChanged;
        // menuLib is the loaded plugin info; TryRegister returns at once when it has no live
        // instance.
        if (Chainloader.PluginInfos.TryGetValue(MenuLibSettings.Guid, out var menuLib))
            MenuLibSettings.TryRegister(menuLib?.Instance);
    }

    void OnDestroy()
    {
        Steamworks.SteamMatchmaking.OnLobbyCreated -= LobbyConfigSync.OnCreated;
        Steamworks.SteamMatchmaking.OnLobbyDataChanged -= LobbyConfigSync.OnDataChanged;
        EnableMod.SettingChanged -= OnEnableModChanged;
    }

    /// <summary>
    /// Only a switch to off does anything: the region selection and cached route are reset, and
    /// published lobby data is withdrawn so guests stop following the custom route.
    /// </summary>
    static void OnEnableModChanged(object sender, EventArgs args)
    {
        if (EnableMod.Value) return;
        RegionMenu.ResetSelection();
        PhotonPatches.ResetRoute();
        LobbyConfigSync.ClearPublished();
    }

    /// <summary>
    /// Auto-save is turned off while binding so the many Bind calls cause at most one write; the
    /// finally block restores the caller's setting even if binding throws.
    /// </summary>
    static void Bind(ConfigFile config)
    {
        bool save = config.SaveOnConfigSet;
        config.SaveOnConfigSet = false;
        try
        {
            // Binding and then removing each of these keys drops leftover entries from the loaded
            // config, so the next save no longer writes them.
            config.Remove(config.Bind("Server", "Use China Server", false, "").Definition);
            config.Remove(config.Bind("Debug", "Language", "", "").Definition);
            config.Remove(config.Bind("Server", "Max Player Count", 8, "").Definition);
            config.Remove(config.Bind("Debug", "Log Output", true, "").Definition);
            EnableMod = config.Bind("Server", "Enable Mod", true,
                "Enable custom regions, Photon routing and lobby sync. Reopen the region menu after changing this setting.");
            GlobalId = config.Bind("Server", "Photon Pun Global AppId", "",
                "Your global Photon PUN application ID.");
            ChinaId = config.Bind("Server", "Photon Pun China AppId", "",
                "Your China PUN application ID for custom.cn.");
            VoiceId = config.Bind("Server", "Photon Voice AppId", "",
                "Optional global Photon Voice application ID.");
            UseVoice = config.Bind("Server", "Use Voice Server", true, "Allow custom Photon Voice connections.");
            // Only hk and cn are on by default; every other region starts hidden in the menu.
            foreach (string region in RegionCodes)
                Regions[region] = config.Bind("Custom Regions", region, region == DefaultRegion || region == "cn",
                    "Show custom." + region + " in the region menu.");
            if (save) config.Save();
        }
        finally { config.SaveOnConfigSet = save; }
    }

    /// <summary>
    /// Returns a normalized GUID string, or null when neither the config value nor the file next to
    /// it holds text. Any other non-empty text, or the all-zero GUID, throws FormatException
    /// carrying the config key. Example: " ABCDEF01-2345-6789-ABCD-EF0123456789 " trims and parses,
    /// and comes back lower-case and hyphenated.
    /// </summary>
    internal static string ReadId(ConfigEntry<string> entry, string directory, string filename)
    {
        string id = entry.Value?.Trim();
        if (string.IsNullOrEmpty(id))
        {
            string path = Path.Combine(directory, filename);
            if (File.Exists(path)) id = File.ReadAllText(path).Trim();
        }
        if (string.IsNullOrEmpty(id)) return null;
        // Guid.TryParse also accepts braced or unhyphenated forms, and ToString rewrites all of
        // them into the hyphenated form.
        if (Guid.TryParse(id, out var guid) && guid != Guid.Empty) return guid.ToString();
        throw new FormatException(entry.Definition.Key);
    }

    /// <summary>
    /// Picks the Chinese string for locale codes "zh", "zh-…" and "zh_…" (case-insensitive) while
    /// the game's localization manager exists. Before it exists, Unity's system language decides
    /// instead.
    /// </summary>
    internal static string Text(string chinese, string english)
    {
        if (LocalizationManager.instance)
        {
            string lang = SemiFunc.LocaleGetCode();
            return string.Equals(lang, "zh", StringComparison.OrdinalIgnoreCase)
                || (lang?.StartsWith("zh-", StringComparison.OrdinalIgnoreCase) ?? false)
                || (lang?.StartsWith("zh_", StringComparison.OrdinalIgnoreCase) ?? false)
                    ? chinese : english;
        }
        return Application.systemLanguage is SystemLanguage.Chinese or SystemLanguage.ChineseSimplified
            or SystemLanguage.ChineseTraditional ? chinese : english;
    }
}

/// <summary>
/// Shares the host's ServerConfig through the Steam lobby data key and decides, per lobby role,
/// whether settings come from local config or from the host.
/// </summary>
internal static class LobbyConfigSync
{
    internal const string Key = "BCS.Config";

    internal enum Role { None, Owner, Member }

    /// <summary>
    /// Reads the lobby manager's non-public currentLobby field without reflection on every call.
    /// </summary>
    static readonly AccessTools.FieldRef<SteamLobbyManager, Lobby> CurrentLobby =
        AccessTools.FieldRefAccess<SteamLobbyManager, Lobby>("currentLobby");

    /// <summary>
    /// Remembers the last lobby data was successfully written to, so it can be withdrawn later even
    /// if the current lobby has changed.
    /// </summary>
    static Lobby publishedLobby;

    /// <summary>
    /// Any zero ID means there is no usable lobby context. Example: owner 5 and self 5 gives Owner;
    /// owner 5 and self 7 gives Member.
    /// </summary>
    internal static Role Classify(ulong lobby, ulong owner, ulong self)
    {
        if (lobby == 0 || owner == 0 || self == 0) return Role.None;
        return owner == self ? Role.Owner : Role.Member;
    }

    /// <summary>
    /// Falls back to None when Steam is not running or the lobby ID is invalid, so Classify never
    /// sees an unset lobby.
    /// </summary>
    static Role GetRole(Lobby lobby)
        => Steamworks.SteamClient.IsValid && lobby.Id.IsValid
            ? Classify(lobby.Id, lobby.Owner.Id, Steamworks.SteamClient.SteamId) : Role.None;

    /// <summary>
    /// Publishes only for a successfully created lobby that this user owns.
    /// </summary>
    internal static void OnCreated(Steamworks.Result result, Lobby lobby)
    {
        if (!BetterCustomServer.EnableMod.Value) return;
        if (result == Steamworks.Result.OK && GetRole(lobby) == Role.Owner)
            Publish(lobby, Local());
    }

    static ServerConfig Local()
        => ServerConfig.Local(Paths.PluginPath, RegionMenu.LocalCustomRegion,
            BetterCustomServer.Log.LogWarning);

    /// <summary>
    /// SetData returning false leaves publishedLobby unchanged, so ClearPublished will not target a
    /// lobby that never received the key.
    /// </summary>
    static void Publish(Lobby lobby, ServerConfig settings)
    {
        if (lobby.SetData(Key, settings.Serialize())) publishedLobby = lobby;
        else BetterCustomServer.Log.LogWarning(
            "Steam rejected BCS.Config. Guests may not reach this server.");
    }

    /// <summary>
    /// Deletes only while still the owner of the published lobby; a member cannot change lobby
    /// data, and a default lobby yields None.
    /// </summary>
    internal static void ClearPublished()
    {
        if (GetRole(publishedLobby) == Role.Owner && !publishedLobby.DeleteData(Key))
            BetterCustomServer.Log.LogWarning(
                "Steam could not remove BCS.Config from the current lobby.");
    }

    /// <summary>
    /// If the data reappears on the lobby this client published to while the mod is off, it is
    /// deleted again.
    /// </summary>
    internal static void OnDataChanged(Lobby lobby)
    {
        if (!BetterCustomServer.EnableMod.Value
            && lobby.Id == publishedLobby.Id
            && !string.IsNullOrEmpty(Read(lobby))) ClearPublished();
    }

    static string Read(Lobby lobby) => lobby.GetData(Key);

    /// <summary>
    /// With no current lobby the role is None, so Select uses local settings without publishing. A
    /// valid lobby whose role can't be worked out gets the default config instead.
    /// </summary>
    internal static ServerConfig Resolve()
    {
        Lobby lobby = SteamLobbyManager.instance && Steamworks.SteamClient.IsValid
            ? CurrentLobby(SteamLobbyManager.instance) : default;
        var role = GetRole(lobby);
        if (lobby.Id.IsValid && role == Role.None) return new ServerConfig();
        return Select(role, () => Read(lobby), Local,
            settings => Publish(lobby, settings), BetterCustomServer.Log.LogWarning);
    }

    /// <summary>
    /// The readers and the publisher are passed in as delegates, so the role logic does not itself
    /// touch Steam. Disabled mode and guest failures both return an empty ServerConfig, which means
    /// native Photon with no region override.
    /// </summary>
    internal static ServerConfig Select(Role role, Func<string> readMetadata,
        Func<ServerConfig> readLocal, Action<ServerConfig> publish, Action<string> warn)
    {
        if (!BetterCustomServer.EnableMod.Value) return new ServerConfig();
        if (role == Role.Member)
        {
            // Parse returns null for missing or malformed data; a config with only a region
            // (official or fallback) is still accepted here.
            var remote = ServerConfig.Parse(readMetadata(), warn);
            if (remote != null) return remote;
            warn("Missing or invalid BCS.Config. Using native Photon lobby settings.");
            return new ServerConfig();
        }
        // Both owners and the no-lobby case read local settings, but only owners write them back
        // to the lobby.
        var settings = readLocal();
        if (role == Role.Owner) publish(settings);
        return settings;
    }
}

/// <summary>
/// Describes one route. A null GameId means native Photon with an optional fixed Region; a non-null
/// GameId means the player's own app ID.
/// </summary>
internal sealed class ServerConfig
{
    internal string Region, GameId, VoiceId;
    internal bool Custom => GameId != null;

    /// <summary>
    /// A null region yields the empty config. A missing or invalid ID yields a region-only fallback
    /// instead of failing. The voice ID is looked up only when UseVoice is on.
    /// </summary>
    internal static ServerConfig Local(string directory, string customRegion, Action<string> warn)
    {
        if (customRegion == null) return new ServerConfig();
        bool cn = customRegion == "cn";
        string gameId = LocalGameId(directory, cn);
        if (gameId == null) return Fallback(customRegion, warn);
        return new ServerConfig { Region = customRegion, GameId = gameId,
            VoiceId = BetterCustomServer.UseVoice.Value ? LocalVoiceId(directory) : null };
    }

    /// <summary>
    /// cn reads the China entry and file; every other region reads the global ones.
    /// </summary>
    internal static string LocalGameId(string directory, bool china, bool throwOnError = false)
        => ReadLocalId(china ? BetterCustomServer.ChinaId : BetterCustomServer.GlobalId,
            directory, china ? "PhotonPunChina.txt" : "PhotonPunGlobal.txt", throwOnError);

    internal static string LocalVoiceId(string directory, bool throwOnError = false)
        => ReadLocalId(BetterCustomServer.VoiceId, directory, "PhotonVoice.txt", throwOnError);

    /// <summary>
    /// Warns with the name of the config key that was looked up, then keeps only the region so
    /// native Photon still connects there.
    /// </summary>
    static ServerConfig Fallback(string region, Action<string> warn)
    {
        string key = (region == "cn" ? BetterCustomServer.ChinaId : BetterCustomServer.GlobalId).Definition.Key;
        warn("custom." + region + ": missing, invalid or unreadable " + key
            + ". Using native Photon in " + region + ".");
        return new ServerConfig { Region = region };
    }

    /// <summary>
    /// Unless throwOnError is set, read, permission and format errors all become null, which
    /// callers treat as an absent ID.
    /// </summary>
    static string ReadLocalId(ConfigEntry<string> entry, string directory, string file, bool throwOnError)
    {
        try { return BetterCustomServer.ReadId(entry, directory, file); }
        catch (Exception ex) when (!throwOnError && ex is IOException
            or UnauthorizedAccessException or FormatException) { return null; }
    }

    /// <summary>
    /// Example: {"mode":"Custom","region":"hk","gameAppId":"…","voiceAppId":""}. Official configs
    /// leave out both ID fields.
    /// </summary>
    internal string Serialize()
    {
        var json = new Newtonsoft.Json.Linq.JObject { ["mode"] = Custom ? "Custom" : "Official" };
        if (Region != null) json["region"] = Region;
        if (Custom)
        {
            json["gameAppId"] = GameId;
            // A missing voice ID is written as an empty string; on parse it fails ParseId and
            // becomes null again.
            json["voiceAppId"] = VoiceId ?? "";
        }
        return json.ToString(Newtonsoft.Json.Formatting.None);
    }

    /// <summary>
    /// Returns null for anything unusable, so Select can tell invalid data apart from a valid
    /// config.
    /// </summary>
    internal static ServerConfig Parse(string json, Action<string> warn)
    {
        // Strings over 2048 characters are refused before any parsing.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 2048) return null;
        try
        {
            // Duplicate keys throw, and the catch below turns that into null, so a payload cannot
            // give two conflicting values for one field.
            var root = Newtonsoft.Json.Linq.JObject.Parse(json,
                new Newtonsoft.Json.Linq.JsonLoadSettings { DuplicatePropertyNameHandling =
                    Newtonsoft.Json.Linq.DuplicatePropertyNameHandling.Error });
            if (root["mode"] is not { Type: Newtonsoft.Json.Linq.JTokenType.String }) return null;
            string mode = (string)root["mode"];
            var regionToken = root["region"];
            // region may be absent, but if present it must be a string listed in RegionCodes.
            if (regionToken != null && (regionToken.Type != Newtonsoft.Json.Linq.JTokenType.String
                || Array.IndexOf(BetterCustomServer.RegionCodes, (string)regionToken) < 0)) return null;
            string region = (string)regionToken;
            // An Official config needs no region. A Custom config without a region is rejected,
            // because the route needs one.
            if (mode == "Official") return new ServerConfig { Region = region };
            if (mode != "Custom" || region == null) return null;
            string gameId = ParseId(root["gameAppId"]);
            // A custom mode whose game ID fails validation still uses the host's region, on native
            // Photon.
            if (gameId == null) return Fallback(region, warn);
            string voiceId = ParseId(root["voiceAppId"]);
            return new ServerConfig { Region = region, GameId = gameId, VoiceId = voiceId };
        }
        catch (Newtonsoft.Json.JsonException) { return null; }
    }

    /// <summary>
    /// Stricter than ReadId: only the hyphenated "D" form that Serialize writes is accepted, and
    /// the all-zero GUID is rejected.
    /// </summary>
    static string ParseId(Newtonsoft.Json.Linq.JToken token) =>
        token is { Type: Newtonsoft.Json.Linq.JTokenType.String }
            && Guid.TryParseExact((string)token, "D", out var id) && id != Guid.Empty ? id.ToString() : null;
}

/// <summary>
/// Binds to the settings-menu plugin purely through reflection, so this assembly has no
/// compile-time reference to it.
/// </summary>
internal sealed class MenuLibSettings
{
    internal const string Guid = "nickklmao.menulib";
    const string Title = "Custom Regions";
    /// <summary>
    /// All resolved once in the constructor; if any signature does not match, the constructor
    /// throws and nothing is registered.
    /// </summary>
    readonly MethodInfo register, button, popup, toggle, addRow, open, close;

    /// <summary>
    /// The popup's return type supplies the type on which the scroll-view, open and close instance
    /// methods are looked up.
    /// </summary>
    MenuLibSettings(Assembly assembly)
    {
        var menu = assembly.GetType("MenuLib.MenuAPI", true);
        var builderType = menu.GetNestedType("BuilderDelegate");
        if (builderType == null) throw new MissingMemberException(menu.FullName, "BuilderDelegate");
        register = Require(menu, "AddElementToSettingsMenu", true, typeof(void), builderType);
        button = Require(menu, "CreateREPOButton", true, typeof(Component), typeof(string),
            typeof(System.Action), typeof(Transform), typeof(Vector2));
        popup = Require(menu, "CreateREPOPopupPage", true, typeof(Component), typeof(string),
            typeof(bool), typeof(bool), typeof(float), typeof(Vector2?));
        toggle = Require(menu, "CreateREPOToggle", true, typeof(Component), typeof(string),
            typeof(Action<bool>), typeof(Transform), typeof(Vector2), typeof(string), typeof(string), typeof(bool));
        var popupType = popup.ReturnType;
        addRow = Require(popupType, "AddElementToScrollView", false, typeof(void), typeof(RectTransform),
            typeof(Vector2), typeof(float), typeof(float));
        open = Require(popupType, "OpenPage", false, typeof(void), typeof(bool));
        close = Require(popupType, "ClosePage", false, typeof(void), typeof(bool));
    }

    /// <summary>
    /// ExactBinding with an explicit parameter list requires exactly these parameter types. Generic
    /// methods, and return types not assignable to the expected type, are refused as missing.
    /// </summary>
    static MethodInfo Require(Type type, string name, bool isStatic, Type returnType, params Type[] parameters)
    {
        var flags = BindingFlags.Public | BindingFlags.ExactBinding | (isStatic
            ? BindingFlags.Static : BindingFlags.Instance);
        var method = type.GetMethod(name, flags, null, parameters, null);
        if (method == null || method.ContainsGenericParameters || !returnType.IsAssignableFrom(method.ReturnType))
            throw new MissingMethodException(type.FullName, name);
        return method;
    }

    /// <summary>
    /// Any failure while resolving or registering is swallowed, so the plugin runs without the
    /// settings page.
    /// </summary>
    internal static void TryRegister(Component plugin)
    {
        if (!plugin) return;
        try { new MenuLibSettings(plugin.GetType().Assembly).Register(); }
        catch (Exception) { }
    }

    /// <summary>
    /// Builds a delegate of the menu's own BuilderDelegate type bound to this instance, because the
    /// method is not known at compile time.
    /// </summary>
    void Register()
    {
        var paramType = register.GetParameters()[0].ParameterType;
        var build = Delegate.CreateDelegate(paramType, this, nameof(BuildSettings));
        register.Invoke(null, [build]);
    }

    /// <summary>
    /// Called by the menu with the settings page parent; an invalid parent is skipped.
    /// </summary>
    void BuildSettings(Transform parent)
    {
        if (!parent) return;
        TryRun(() => CreateButton(Title, Open, parent, new Vector2(240f, 18f)));
    }

    void CreateButton(string label, System.Action action, Transform parent, Vector2 position)
        => button.Invoke(null, [label, action, parent, position]);

    /// <summary>
    /// If building or opening fails after the page exists, the partly built page object is
    /// destroyed.
    /// </summary>
    void Open()
    {
        Component page = null;
        if (!TryRun(() =>
        {
            page = popup.Invoke(null, [Title, false, true, 2f, null]) as Component;
            if (!page) throw new InvalidOperationException();
            Populate(page);
            open.Invoke(page, [false]);
        }) && page) UnityEngine.Object.Destroy(page.gameObject);
    }

    /// <summary>
    /// Each toggle writes straight to its region's config entry. A row without a RectTransform
    /// throws, which makes the Open call fail.
    /// </summary>
    void Populate(Component page)
    {
        foreach (string region in BetterCustomServer.RegionCodes)
        {
            var entry = BetterCustomServer.Regions[region];
            // The lambda captures this iteration's entry, so each toggle updates only its own
            // region.
            Action<bool> save = enabled => entry.Value = enabled;
            var row = toggle.Invoke(null, ["custom." + region, save, page.transform,
                Vector2.zero, "ON", "OFF", entry.Value]) as Component;
            var rect = row ? row.transform as RectTransform : null;
            if (!rect) throw new InvalidOperationException();
            addRow.Invoke(page, [rect, Vector2.zero, 0f, 0f]);
        }
        CreateButton("Back", () => Close(page), page.transform, new Vector2(66f, 18f));
    }

    /// <summary>
    /// When closing fails, or TryRun has already stopped calls, the page object is destroyed
    /// instead.
    /// </summary>
    void Close(Component page)
    {
        if (page && !TryRun(() => close.Invoke(page, [false]))) UnityEngine.Object.Destroy(page.gameObject);
    }

    /// <summary>
    /// Once any wrapped call throws, available stays false for this instance, and every later
    /// TryRun skips its action and returns false.
    /// </summary>
    bool available = true;
    bool TryRun(System.Action action)
    {
        if (!available) return false;
        try { action(); }
        catch (Exception) { available = false; }
        return available;
    }
}

/// <summary>
/// The connection changes for one client. AppId null means region only; Disabled blocks the
/// connection.
/// </summary>
internal sealed class PhotonRoute
{
    internal string AppId, Region;
    internal bool China, Disabled;

    internal static string NameServer(bool china) => china ? "ns.photonengine.cn" : "ns.photonengine.io";

    /// <summary>
    /// Case-insensitive match against either stock ID from the game's server settings.
    /// </summary>
    internal static bool IsStockId(string id, AppSettings stock) =>
        string.Equals(id, stock.AppIdRealtime, StringComparison.OrdinalIgnoreCase)
        || string.Equals(id, stock.AppIdVoice, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Voice never uses the China route: for region cn, voice goes to DefaultRegion on the global
    /// name server. Example: Region cn, GameId g, VoiceId v gives game {g, cn, China} and voice {v,
    /// hk, global}.
    /// </summary>
    internal static PhotonRoute FromConfig(bool voice, ServerConfig config)
    {
        if (!config.Custom) return new PhotonRoute { Region = config.Region };
        bool cn = config.Region == "cn";
        return new PhotonRoute
        {
            AppId = voice ? config.VoiceId : config.GameId,
            Region = voice && cn ? BetterCustomServer.DefaultRegion : config.Region,
            China = !voice && cn,
            Disabled = voice && (config.VoiceId == null || !BetterCustomServer.UseVoice.Value)
        };
    }

    /// <summary>
    /// Returns the original instance when nothing would change; otherwise every change is made on
    /// the copy from CopyTo.
    /// </summary>
    internal AppSettings Apply(AppSettings original, bool voice)
    {
        // Example: no app ID and FixedRegion already "eu" with Region "eu" returns original as it
        // is.
        if (AppId == null && (Region == null || original.FixedRegion == Region)) return original;
        var route = original.CopyTo(new AppSettings());
        route.FixedRegion = Region;
        if (AppId == null) return route;
        if (voice) route.AppIdVoice = AppId; else route.AppIdRealtime = AppId;
        // Port 0 and UseNameServer force a connection through the selected name server, and the ID
        // set above goes to the voice or realtime field depending on voice.
        route.Server = NameServer(China);
        route.Port = 0;
        route.UseNameServer = true;
        route.AuthMode = AuthModeOption.AuthOnce;
        return route;
    }
}

/// <summary>
/// Harmony prefixes that rewrite Photon connection settings; returning false skips the game's
/// original method.
/// </summary>
[HarmonyPatch]
internal static class PhotonPatches
{
    internal static void ResetRoute() => gameSettings = new ServerConfig();
    static ServerConfig gameSettings = new();
    /// <summary>
    /// Records what was replaced and what was applied, so a restore reverts only values nobody has
    /// changed since.
    /// </summary>
    sealed class ClientOverride
    {
        internal string OriginalHost, AppliedHost;
        internal AuthenticationValues OriginalAuth, AppliedAuth;
    }
    /// <summary>
    /// The weak table does not keep clients alive, and an entry disappears along with its client.
    /// </summary>
    static readonly ConditionalWeakTable<LoadBalancingClient, ClientOverride> Overrides = new();

    /// <summary>
    /// Host and auth values are reverted only while they still hold what this code set, and the
    /// auth only if it still has no custom auth data attached.
    /// </summary>
    static void RestoreClient(LoadBalancingClient client)
    {
        if (!Overrides.TryGetValue(client, out var ownership)) return;
        if (client.NameServerHost == ownership.AppliedHost) client.NameServerHost = ownership.OriginalHost;
        if (ReferenceEquals(client.AuthValues, ownership.AppliedAuth)
            && client.AuthValues.AuthType == CustomAuthenticationType.None
            && client.AuthValues.AuthGetParameters == null && client.AuthValues.AuthPostData == null)
            client.AuthValues = ownership.OriginalAuth;
        Overrides.Remove(client);
    }

    /// <summary>
    /// Handles the PUN game client and Photon Voice transports; any other client, or null settings,
    /// passes through unchanged.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(LoadBalancingClient), nameof(LoadBalancingClient.ConnectUsingSettings))]
    static bool Connect(LoadBalancingClient __instance, ref AppSettings appSettings)
    {
        bool voice = __instance is LoadBalancingTransport && __instance.ClientType == ClientAppType.Voice;
        if (!voice && !ReferenceEquals(__instance, PhotonNetwork.NetworkingClient) || appSettings == null)
            return true;
        // Restoring first removes the previous entry, so a reconnect starts from the original
        // values and Overrides.Add below never hits an existing key.
        RestoreClient(__instance);
        if (!BetterCustomServer.EnableMod.Value) return true;
        if (!voice && RegionMenu.Discovering) return true;
        // Only the game connection resolves lobby settings; voice reuses this stored result, so it
        // must connect after the game.
        if (!voice) gameSettings = LobbyConfigSync.Resolve();
        var route = PhotonRoute.FromConfig(voice, gameSettings);
        if (route.Disabled) return false;
        // Region-only routes need no custom auth and can connect before the platform is ready.
        if (route.AppId == null) { appSettings = route.Apply(appSettings, voice); return true; }
        var stock = PhotonNetwork.PhotonServerSettings.AppSettings;
        // Connecting with the game's own stock ID is refused, and a localized error is logged.
        if (PhotonRoute.IsStockId(route.AppId, stock))
        {
            BetterCustomServer.Log.LogError(BetterCustomServer.Text(
                "请使用自己的 Photon AppId。", "Use your own Photon AppId."));
            return false;
        }
        // The platform user ID is needed for the auth values, so the connection is skipped until
        // the platform manager is initialised.
        if (!PlatformManager.instance || !PlatformManager.instance.IsInitialised()) return false;
        appSettings = route.Apply(appSettings, voice);
        var auth = new AuthenticationValues(PlatformManager.instance.GetPlatformUserId());
        // Entries are added only after the settings are applied, so RestoreClient never reverts a
        // connection that was blocked earlier.
        Overrides.Add(__instance, new ClientOverride
        {
            OriginalHost = __instance.NameServerHost, AppliedHost = appSettings.Server,
            OriginalAuth = __instance.AuthValues, AppliedAuth = auth
        });
        __instance.AuthValues = auth;
        return true;
    }

    /// <summary>
    /// Stops the PUN voice client from joining when the current route disables voice; other voice
    /// clients and disabled-mod cases go ahead.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(VoiceFollowClient), nameof(VoiceFollowClient.ConnectOrJoinVoice))]
    static bool AllowVoice(VoiceFollowClient __instance)
        => !BetterCustomServer.EnableMod.Value || __instance is not PunVoiceClient
           || !PhotonRoute.FromConfig(true, gameSettings).Disabled;
}
