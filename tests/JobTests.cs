/*
 * Drives the plug-in end to end through the example's text commands, one test for each job:
 * binding the config at start, building and colouring the region menu, picking a row, publishing
 * the route as lobby data, connecting the game and voice transports, switching the mod off, and
 * the settings page. Every test begins from the state Game.Reset rebuilds, so pings, the signed-in
 * user, the AppId files and the region toggles are the same on entry. Assertions check either the
 * text a command prints or the plug-in's static settings and the game singletons.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Voice.PUN;
using Xunit;
using Plugin = BetterCustomServer.BetterCustomServer;

namespace Tests;

/// <summary>One test a job of the plug-in, each driven through the example's commands.</summary>
public class JobTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so this reset runs before every test in the
    /// class.
    /// </summary>
    public JobTests() => Game.Reset();

    /// <summary>
    /// Takes the digits after "lobby " in the host command's output; a missing match gives an empty
    /// string, so a later "join" gets no id.
    /// </summary>
    static string LobbyId(string hosted) => Regex.Match(hosted, @"lobby (\d+)").Groups[1].Value;

    [Fact]
    public void StartBindsTheSettingsDropsLegacyKeysAndPatchesTheGame()
    {
        // StartConfig is read right after Host.Start, so these checks see the file as the
        // plug-in's Awake rewrote the seeded one: new keys bound with their defaults, the seeded
        // legacy keys dropped, and an unrelated key left in place.
        Assert.Matches("(?m)^Enable Mod = true$", Game.StartConfig);
        Assert.Matches("(?m)^Use Voice Server = true$", Game.StartConfig);
        foreach (string code in Plugin.RegionCodes)
            Assert.Matches($"(?m)^{code} = {(code is "hk" or "cn" ? "true" : "false")}$", Game.StartConfig);
        Assert.DoesNotContain("Use China Server", Game.StartConfig);
        Assert.DoesNotContain("Log Output", Game.StartConfig);
        Assert.Contains("Kept By Nobody = 5", Game.StartConfig);
        // Counts every method patched through Harmony in the process, so adding or removing a
        // patch breaks this number.
        Assert.Equal(4, Harmony.GetAllPatchedMethods().Count());
    }

    [Fact]
    public void RegionMenuShowsOneCustomRowPerEnabledRegionWithAUsableAppId()
    {
        Plugin.Regions["eu"].Value = true;
        // Lines starting with "hk " are kept too, so the expected list also fails if a native hk
        // row shows beside the custom rows.
        var rows = Game.Run("menu").Split('\n').Where(line => line.StartsWith("custom.") || line.StartsWith("hk "));
        // cn is enabled but has no China AppId.
        Assert.Equal(["custom.eu", "custom.hk"], rows.Select(row => row.Split(' ')[0]));
    }

    [Fact]
    public void LatencyColoursEachRowAndMarksUnreachableRegions()
    {
        // With Reset's simulated pings (hk 10, cn 20, eu 60, us 150, jp 2000 ms), the expected
        // colours run green for two digits up to cn, yellow for eu at 60, orange for us at 150,
        // and red with ">999" for jp.
        foreach (string code in new[] { "eu", "us", "jp", "asia" }) Plugin.Regions[code].Value = true;
        // Gives cn a China AppId so it gets a custom row at all; without this file it is left out,
        // as the menu test above shows.
        File.WriteAllText(Path.Combine(Paths.PluginPath, "PhotonPunChina.txt"), "22222222-3333-4444-5555-666666666666");
        string menu = Game.Run("menu");
        Assert.Matches(@"^custom\.hk +\d\d ms +" + Regex.Escape(Game.Green), Game.Row(menu, "custom.hk"));
        Assert.Matches(@"^custom\.cn +\d\d ms +" + Regex.Escape(Game.Green), Game.Row(menu, "custom.cn"));
        Assert.Matches(@"^custom\.eu +\d\d ms +" + Regex.Escape(Game.Yellow), Game.Row(menu, "custom.eu"));
        Assert.Matches(@"^custom\.us +\d\d\d ms +" + Regex.Escape(Game.Orange), Game.Row(menu, "custom.us"));
        // jp does not answer within a ping; asia is not offered.
        Assert.Matches(@"^custom\.jp +>999 ms +" + Regex.Escape(Game.Red), Game.Row(menu, "custom.jp"));
        Assert.Matches(@"^custom\.asia +>999 ms +" + Regex.Escape(Game.Red), Game.Row(menu, "custom.asia"));
    }

    [Fact]
    public void PickingACustomRowStoresTheBareCodeAndANativeRowClearsIt()
    {
        Game.Run("menu");
        Assert.Equal("stored region: hk", Game.Run("pick custom.hk"));
        Assert.Equal("hk", BetterCustomServer.RegionMenu.LocalCustomRegion);
        // With no Global AppId file the rebuilt menu offers only the native rows, so "pick hk"
        // takes the native path.
        File.Delete(Path.Combine(Paths.PluginPath, "PhotonPunGlobal.txt"));
        Game.Run("menu");
        Assert.Equal("stored region: hk", Game.Run("pick hk"));
        Assert.Null(BetterCustomServer.RegionMenu.LocalCustomRegion);
    }

    [Fact]
    public void HostingPublishesTheRouteAsLobbyData()
    {
        Game.Run("menu");
        Game.Run("pick custom.hk");
        // voiceAppId is empty because Reset clears the Voice AppId setting.
        Assert.EndsWith($"BCS.Config = {{\"mode\":\"Custom\",\"region\":\"hk\",\"gameAppId\":\"{Game.GlobalId}\",\"voiceAppId\":\"\"}}",
            Game.Run("host"));
    }

    [Fact]
    public void GameConnectTakesTheOwnRouteAndAGuestFollowsTheHost()
    {
        Game.Run("menu");
        Game.Run("pick custom.hk");
        string lobby = LobbyId(Game.Run("host"));
        Assert.Equal($"connected: AppId {Game.GlobalId}, region hk, name server ns.photonengine.io, auth user 1", Game.Run("connect"));
        // The second user joins the first user's lobby and, with no custom row picked, still
        // connects on the host's AppId and region.
        Game.Run("user 2");
        Game.Run("join " + lobby);
        Assert.Equal($"connected: AppId {Game.GlobalId}, region hk, name server ns.photonengine.io, auth user 2", Game.Run("connect"));
    }

    [Fact]
    public void VoiceTakesTheVoiceAppIdAndIsBlockedWhenSwitchedOff()
    {
        Plugin.VoiceId.Value = Game.VoiceId;
        Game.Run("menu");
        Game.Run("pick custom.hk");
        Game.Run("connect");
        Assert.Equal($"connected: AppId {Game.VoiceId}, region hk, name server ns.photonengine.io, auth user 1", Game.Run("voice"));
        // With voice switched off the same voice command is blocked, even though the game connect
        // before it succeeds.
        Plugin.UseVoice.Value = false;
        Game.Run("connect");
        Assert.Equal("blocked", Game.Run("voice"));
        // A voice transport outside the PUN voice client is refused by the connect itself.
        Assert.False(PunVoiceClient.Instance.Client.ConnectUsingSettings(PhotonNetwork.PhotonServerSettings.AppSettings));
    }

    [Fact]
    public void SwitchingTheModOffRestoresTheNativeRegionAndWithdrawsTheLobbyData()
    {
        Game.Run("menu");
        Game.Run("pick custom.hk");
        Game.Run("host");
        Game.Run("set Enable Mod false");
        // Reset set the native region to eu before "pick custom.hk", so this checks that the
        // game's own choice comes back.
        Assert.Equal("eu", DataDirector.instance.networkRegion);
        Assert.Equal("", SteamLobbyManager.instance.currentLobby.GetData("BCS.Config"));
        // Lobby data written while the mod is off still reads back empty afterwards.
        Assert.EndsWith("BCS.Config = ", Game.Run("data {\"mode\":\"Official\"}"));
        Assert.StartsWith("connected: AppId " + GameNetwork.StockAppIdRealtime, Game.Run("connect"));
    }

    [Fact]
    public void SettingsPageTogglesWriteStraightToTheConfig()
    {
        Assert.Equal("Menu Page Settings: Custom Regions", Game.Run("settings"));
        string popup = Game.Run("click Custom Regions");
        // One entry for each region code plus the Back button.
        Assert.Equal(Plugin.RegionCodes.Length + 1, popup.Split(", ").Length);
        Assert.Contains("custom.eu [OFF], custom.hk [ON]", popup);
        Assert.EndsWith("custom.cn [ON], Back", popup);
        Assert.Contains("custom.eu [ON]", Game.Run("click custom.eu"));
        // The click is written to the config file on disk at once, with no separate save step.
        Assert.Matches("(?m)^eu = true$", File.ReadAllText(Game.ConfigPath));
        Assert.Equal("Menu Page Settings: Custom Regions", Game.Run("click Back"));
    }
}
