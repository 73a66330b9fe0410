using System;
using System.IO;
using BepInEx;
using Platforms;
using Xunit;
using Plugin = BetterCustomServer.BetterCustomServer;

// The plug-in's state is static and the game is started once: every test runs in one collection.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Starts the game as the example does, once, and puts its state back before each test.</summary>
internal static class Game
{
    internal const string GlobalId = "0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0";
    internal const string VoiceId = "11111111-2222-3333-4444-555555555555";
    internal static readonly string ConfigPath;
    /// <summary>The config file as Awake left it.</summary>
    internal static readonly string StartConfig;

    static Game()
    {
        string root = Path.Combine(Path.GetTempPath(), "bcs-tests-" + Guid.NewGuid().ToString("N"));
        ConfigPath = Path.Combine(root, "BepInEx", "config", "velvira.repo.customserver.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, "[Server]\nUse China Server = true\nKept By Nobody = 5\n\n[Debug]\nLog Output = false\n");
        Host.Start(root);
        StartConfig = File.ReadAllText(ConfigPath);
    }

    internal static void Reset()
    {
        Plugin.EnableMod.Value = true;
        Plugin.UseVoice.Value = true;
        Plugin.GlobalId.Value = Plugin.ChinaId.Value = Plugin.VoiceId.Value = "";
        foreach (var region in Plugin.Regions) region.Value.Value = region.Key is "hk" or "cn";
        foreach (var file in Directory.GetFiles(Paths.PluginPath)) File.Delete(file);
        File.WriteAllText(Path.Combine(Paths.PluginPath, "PhotonPunGlobal.txt"), GlobalId);
        Run("regions hk=10 eu=60 us=150 jp=2000 cn=20");
        Run("user 1");
        PlatformManager.instance.Initialise();
        SteamLobbyManager.instance.currentLobby = default;
        LocalizationManager.instance.localeCode = "en";
        DataDirector.instance.networkRegion = "eu";
        BetterCustomServer.RegionMenu.ResetSelection();
    }

    /// <summary>Runs one of the example's commands; returns the plug-in's log lines, then what it printed.</summary>
    internal static string Run(string command)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            string printed = Host.Run(command);
            return log + printed;
        }
        finally { Console.SetOut(console); }
    }

    /// <summary>The menu line of one row: name, ping text, colour.</summary>
    internal static string Row(string menu, string name) =>
        Array.Find(menu.Split('\n'), line => line.StartsWith(name + " "));

    internal const string Green = "RGBA(0.200, 0.800, 0.200", Yellow = "RGBA(0.800, 0.800, 0.200",
        Orange = "RGBA(0.800, 0.400, 0.200", Red = "RGBA(0.800, 0.200, 0.200";
}
