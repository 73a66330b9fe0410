/*
 * Tests the rules beneath the jobs one call at a time: lobby data parsing, AppId reading and
 * normalizing, choosing settings by lobby role, rewriting Photon settings for each route, the
 * connect guards, the menu's fallback reasons, ping concurrency, language choice and the optional
 * MenuLib page. Most calls take the warnings list's Add as their warning sink, so a test can count
 * exactly which warnings a call raised. Every test begins from the state Game.Reset rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BetterCustomServer;
using Photon.Pun;
using Photon.Realtime;
using Platforms;
using UnityEngine;
using Xunit;
using Plugin = BetterCustomServer.BetterCustomServer;
using Role = BetterCustomServer.LobbyConfigSync.Role;

namespace Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Filled only through the Add callbacks handed to the plug-in, and new for each test because
    /// xUnit makes a new instance per test.
    /// </summary>
    readonly List<string> warnings = new();

    public RuleTests() => Game.Reset();

    [Fact]
    public void LobbyDataRoundTripsAndRefusesWhatARouteCannotUse()
    {
        // A config that sets no voice ID comes back from the round trip with VoiceId null, not an
        // empty string.
        var parsed = ServerConfig.Parse(new ServerConfig { Region = "cn", GameId = Game.GlobalId }.Serialize(), warnings.Add);
        Assert.Equal(("cn", Game.GlobalId, (string)null), (parsed.Region, parsed.GameId, parsed.VoiceId));
        // Blank text, an over-long document, truncated JSON, a duplicate key, a non-string mode,
        // an unknown or non-string region, Custom without a region and an unknown mode are each
        // refused with null, and the check at the end shows none of them raises a warning.
        Assert.Null(ServerConfig.Parse(" ", warnings.Add));
        Assert.Null(ServerConfig.Parse("{\"mode\":\"Official\",\"x\":\"" + new string('a', 2048) + "\"}", warnings.Add));
        Assert.Null(ServerConfig.Parse("{\"mode\":", warnings.Add));
        Assert.Null(ServerConfig.Parse("{\"mode\":\"Official\",\"mode\":\"Custom\"}", warnings.Add));
        Assert.Null(ServerConfig.Parse("{\"mode\":1}", warnings.Add));
        Assert.Null(ServerConfig.Parse("{\"mode\":\"Official\",\"region\":\"mars\"}", warnings.Add));
        Assert.Null(ServerConfig.Parse("{\"mode\":\"Official\",\"region\":5}", warnings.Add));
        Assert.Null(ServerConfig.Parse("{\"mode\":\"Custom\",\"gameAppId\":\"" + Game.GlobalId + "\"}", warnings.Add));
        Assert.Null(ServerConfig.Parse("{\"mode\":\"Other\",\"region\":\"eu\"}", warnings.Add));
        Assert.False(ServerConfig.Parse("{\"mode\":\"Official\"}", warnings.Add).Custom);
        Assert.Empty(warnings);
        // A braced ID is not the form Serialize writes: the host's region stays, on native Photon.
        var fallback = ServerConfig.Parse("{\"mode\":\"Custom\",\"region\":\"eu\",\"gameAppId\":\"{" + Game.GlobalId + "}\"}", warnings.Add);
        Assert.Equal(("eu", false), (fallback.Region, fallback.Custom));
        Assert.Contains("Photon Pun Global AppId", Assert.Single(warnings));
    }

    [Fact]
    public void AppIdsAreReadFromTheConfigThenTheFileAndNormalized()
    {
        string directory = Directory.CreateTempSubdirectory().FullName;
        // No config value and no file gives null, not an exception.
        Assert.Null(Plugin.ReadId(Plugin.ChinaId, directory, "PhotonPunChina.txt"));
        // Surrounding whitespace, upper case and missing hyphens are all accepted from the file
        // and normalized to the lowercase hyphenated form in GlobalId.
        File.WriteAllText(Path.Combine(directory, "PhotonPunChina.txt"), " 0F1E2D3C4B5A69788796A5B4C3D2E1F0\n");
        Assert.Equal(Game.GlobalId, Plugin.ReadId(Plugin.ChinaId, directory, "PhotonPunChina.txt"));
        // A config value wins over the file, and its braces are stripped.
        Plugin.ChinaId.Value = "{22222222-3333-4444-5555-666666666666}";
        Assert.Equal("22222222-3333-4444-5555-666666666666", ServerConfig.LocalGameId(directory, true));
        Plugin.ChinaId.Value = "00000000-0000-0000-0000-000000000000";
        // ReadId throws for the config value set here, with the setting's display name as the
        // message, while LocalGameId turns the same failure into null.
        Assert.Equal("Photon Pun China AppId", Assert.Throws<FormatException>(
            () => Plugin.ReadId(Plugin.ChinaId, directory, "PhotonPunChina.txt")).Message);
        Assert.Null(ServerConfig.LocalGameId(directory, true));
    }

    [Fact]
    public void RolesDecideWhetherSettingsComeFromTheHost()
    {
        // A zero first argument gives None; otherwise equal second and third arguments give Owner,
        // and different ones give Member.
        Assert.Equal(Role.None, LobbyConfigSync.Classify(0, 5, 5));
        Assert.Equal(Role.Owner, LobbyConfigSync.Classify(9, 5, 5));
        Assert.Equal(Role.Member, LobbyConfigSync.Classify(9, 5, 7));
        var local = new ServerConfig { Region = "eu", GameId = Game.GlobalId };
        ServerConfig published = null;
        // The reader throws if called, so this proves None never reads lobby data and never
        // publishes.
        Assert.Same(local, LobbyConfigSync.Select(Role.None, () => throw new InvalidOperationException(), () => local,
            settings => published = settings, warnings.Add));
        Assert.Null(published);
        Assert.Same(local, LobbyConfigSync.Select(Role.Owner, () => "", () => local, settings => published = settings, warnings.Add));
        Assert.Same(local, published);
        // A member with empty lobby data gets a non-custom config with no region and one warning,
        // and never uses the local settings.
        var guest = LobbyConfigSync.Select(Role.Member, () => "", () => local, null, warnings.Add);
        Assert.Equal((null, false), (guest.Region, guest.Custom));
        Assert.Contains("Missing or invalid BCS.Config", Assert.Single(warnings));
        Plugin.EnableMod.Value = false;
        // With the mod off, even the owner ends up on native Photon.
        Assert.False(LobbyConfigSync.Select(Role.Owner, () => "", () => local, null, warnings.Add).Custom);
    }

    [Fact]
    public void RoutesRewriteOnlyWhatTheyChange()
    {
        var stock = PhotonNetwork.PhotonServerSettings.AppSettings;
        var native = stock.CopyTo(new AppSettings());
        native.FixedRegion = "eu";
        // A native route with the same region returns the very same AppSettings instance, so
        // nothing is copied or rewritten.
        Assert.Same(native, PhotonRoute.FromConfig(false, new ServerConfig { Region = "eu" }).Apply(native, false));
        var china = new ServerConfig { Region = "cn", GameId = Game.GlobalId, VoiceId = Game.VoiceId };
        var game = PhotonRoute.FromConfig(false, china).Apply(native, false);
        // The cn game route swaps in the region, the game AppId, the Chinese name server, port 0
        // and AuthOnce, but keeps the stock voice AppId; the next check shows native itself is
        // left unchanged.
        Assert.Equal(("cn", Game.GlobalId, stock.AppIdVoice, "ns.photonengine.cn", 0, AuthModeOption.AuthOnce),
            (game.FixedRegion, game.AppIdRealtime, game.AppIdVoice, game.Server, game.Port, game.AuthMode));
        Assert.Equal("eu", native.FixedRegion);
        var voice = PhotonRoute.FromConfig(true, china).Apply(native, true);
        // For the same cn config the voice route goes to hk on the global name server, with only
        // the voice AppId replaced.
        Assert.Equal(("hk", stock.AppIdRealtime, Game.VoiceId, "ns.photonengine.io"),
            (voice.FixedRegion, voice.AppIdRealtime, voice.AppIdVoice, voice.Server));
        // A config with no voice ID disables the voice route.
        Assert.True(PhotonRoute.FromConfig(true, new ServerConfig { Region = "eu", GameId = Game.GlobalId }).Disabled);
        // The stock-ID check ignores case.
        Assert.True(PhotonRoute.IsStockId(stock.AppIdVoice.ToUpperInvariant(), stock));
    }

    [Fact]
    public void GameConnectRefusesTheStockAppIdAndWaitsForThePlatform()
    {
        Game.Run("menu");
        Game.Run("pick custom.hk");
        // Upper case does not get the stock AppId past the guard.
        Plugin.GlobalId.Value = GameNetwork.StockAppIdRealtime.ToUpperInvariant();
        Assert.Equal("[Error  :BetterCustomServer] Use your own Photon AppId.\nblocked", Game.Run("connect"));
        Game.Run("locale zh_CN");
        Assert.Contains("请使用自己的 Photon AppId。", Game.Run("connect"));
        Plugin.GlobalId.Value = "";
        // With no signed-in user the connect is blocked silently, with no error line.
        Game.Run("user 0");
        PlatformManager.instance.Initialise();
        Assert.Equal("blocked", Game.Run("connect"));
    }

    [Fact]
    public void GuestsWithMissingOrBadLobbyDataUseNativePhoton()
    {
        string lobby = System.Text.RegularExpressions.Regex.Match(Game.Run("host"), @"lobby (\d+)").Groups[1].Value;
        Game.Run("data {\"mode\":\"Custom\",\"region\":\"mars\"}");
        Game.Run("user 2");
        Game.Run("join " + lobby);
        string connected = Game.Run("connect");
        Assert.Contains("Missing or invalid BCS.Config", connected);
        // The guest falls back to the stock AppId with no fixed region and no auth user.
        Assert.EndsWith($"AppId {GameNetwork.StockAppIdRealtime}, region (best), name server ns.photonengine.io, auth user (none)", connected);
    }

    [Fact]
    public void MenuFallsBackToTheNativeListWithTheReason()
    {
        var stock = PhotonNetwork.PhotonServerSettings.AppSettings;
        // cn is enabled but has no China AppId, so only hk is offered.
        Assert.Equal(["hk"], RegionMenu.CustomCodes(Paths.PluginPath, stock, warnings.Add));
        Plugin.VoiceId.Value = "voice";
        // Each null below comes with one reason: a bad voice ID, then the stock ID as the only
        // game AppId once voice is off, then all regions disabled.
        Assert.Null(RegionMenu.CustomCodes(Paths.PluginPath, stock, warnings.Add));
        Plugin.UseVoice.Value = false;
        Plugin.GlobalId.Value = stock.AppIdRealtime;
        Assert.Null(RegionMenu.CustomCodes(Paths.PluginPath, stock, warnings.Add));
        foreach (var region in Plugin.Regions.Values) region.Value = false;
        Assert.Null(RegionMenu.CustomCodes(Paths.PluginPath, stock, warnings.Add));
        Assert.Equal([
            "Using the native region list: invalid Photon Voice AppId.",
            "Using the native region list: no usable PUN AppId for the enabled regions.",
            "Using the native region list: all 18 Custom Regions are disabled."], warnings);
        Plugin.EnableMod.Value = false;
        Assert.Null(RegionMenu.CustomCodes(Paths.PluginPath, stock, warnings.Add));
        // With the mod off the menu falls back without adding a warning.
        Assert.Equal(3, warnings.Count);
    }

    [Fact]
    public void AtMostFourPingsRunAtOnce()
    {
        Game.Run("regions hk=300 eu=300 us=300 jp=300 au=300");
        foreach (string code in new[] { "eu", "us", "jp", "au" }) Plugin.Regions[code].Value = true;
        var clock = Stopwatch.StartNew();
        string menu = Game.Run("menu");
        // Five pings of 300 ms with at most four at once take at least two rounds, so at least 600
        // ms.
        Assert.InRange(clock.ElapsedMilliseconds, 600, 5000);
        // The fifth region still gets a three-digit result instead of timing out.
        Assert.Matches(@"^custom\.au +\d{3} ms", Game.Row(menu, "custom.au"));
    }

    [Fact]
    public void TextFollowsTheGameLocaleThenTheSystemLanguage()
    {
        Assert.Equal("en", Plugin.Text("zh", "en"));
        // Case and the separator in the game locale code do not matter, but "zhx" below is not
        // taken as Chinese.
        foreach (string code in new[] { "ZH", "zh-TW", "zh_CN" })
        {
            Game.Run("locale " + code);
            Assert.Equal("zh", Plugin.Text("zh", "en"));
        }
        Game.Run("locale zhx");
        Assert.Equal("en", Plugin.Text("zh", "en"));
        // With no LocalizationManager left, the text follows the current culture instead.
        UnityEngine.Object.Destroy(LocalizationManager.instance);
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("zh-CN");
        try { Assert.Equal("zh", Plugin.Text("zh", "en")); }
        finally
        {
            CultureInfo.CurrentCulture = culture;
            // Puts back a LocalizationManager for the tests that follow.
            new GameObject("Localization", typeof(LocalizationManager));
        }
    }

    [Fact]
    public void MenuLibPageIsSkippedWhenMenuLibCannotBeBound()
    {
        // The plug-in's own assembly holds no MenuLib.MenuAPI: nothing is registered and nothing throws.
        MenuLibSettings.TryRegister(Chainloader.PluginInfos["velvira.repo.customserver"].Instance);
        // A null instance must not throw either.
        MenuLibSettings.TryRegister(null);
        Assert.Equal("Menu Page Settings: Custom Regions", Game.Run("settings"));
    }
}
