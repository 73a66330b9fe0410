/*
 * Patches the game's region menu so that, when the mod is on and at least one enabled custom
 * region has a usable local AppId, custom rows replace the native list. A transpiler rewrites the
 * region-listing enumerator in two ways. Every ConnectUsingSettings call goes through
 * ConnectForDiscovery, which raises Discovering for the length of the call. A TryShowCustomRows
 * check is inserted before the first Disconnect; when it returns true, the code up to the last
 * Disconnect is skipped. Custom rows carry "custom."-prefixed codes. The Pick prefix turns them
 * back into bare codes and remembers the native region they replaced, and ResetSelection restores
 * that region.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Photon.Pun;
using Photon.Realtime;
using TMPro;

namespace BetterCustomServer;

[HarmonyPatch]
internal static class RegionMenu
{
    /// <summary>
    /// Marks the codes of custom rows so that Pick can tell them from native rows.
    /// </summary>
    private const string CustomPrefix = "custom.";
    private const float RowSpacing = 32f;

    private static string selectedCustom;
    private static string previousNativeRegion;

    internal static bool Discovering { get; private set; }

    /// <summary>
    /// Example: "custom.cn" returns "cn" when "cn" is in RegionCodes. Text without the prefix, or a
    /// suffix not in RegionCodes, returns null.
    /// </summary>
    internal static string CustomCode(string selection)
    {
        if (selection == null || !selection.StartsWith(CustomPrefix, StringComparison.Ordinal)) return null;
        string code = selection.Substring(CustomPrefix.Length);
        return Array.IndexOf(BetterCustomServer.RegionCodes, code) < 0 ? null : code;
    }

    private static bool IsEnabled(string code) =>
        BetterCustomServer.EnableMod.Value && code != null && BetterCustomServer.Regions[code].Value;

    /// <summary>
    /// Becomes null once the game's stored region no longer equals the custom choice, for example
    /// after another region was set.
    /// </summary>
    internal static string LocalCustomRegion =>
        IsEnabled(selectedCustom) && DataDirector.instance && Native.NativeSelection(DataDirector.instance) == selectedCustom
            ? selectedCustom
            : null;

    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyBefore("example.lobbyplugin")]
    [HarmonyPatch(typeof(MenuPageRegions), nameof(MenuPageRegions.PickRegion))]
    private static void Pick(ref string _region)
    {
        string code = CustomCode(_region);
        // The native region is saved only when the stored value is not already the current custom
        // code. Picking custom A and then custom B keeps the region that was set before A.
        if (IsEnabled(code) && DataDirector.instance)
        {
            string current = Native.NativeSelection(DataDirector.instance);
            if (selectedCustom == null || current != selectedCustom)
                previousNativeRegion = current;
        }
        // A pick of a native row, or of a disabled custom region, clears the custom selection.
        selectedCustom = IsEnabled(code) ? code : null;
        // A custom row must never reach another plugin's region pick handler.
        if (code != null) _region = BetterCustomServer.EnableMod.Value ? code : "";
    }

    internal static void ResetSelection()
    {
        // Restores only while the game still holds the custom code, so a region chosen since then
        // is not overwritten.
        if (selectedCustom != null && DataDirector.instance &&
            Native.NativeSelection(DataDirector.instance) == selectedCustom)
            Native.NativeSelection(DataDirector.instance) = previousNativeRegion;
        selectedCustom = null;
        previousNativeRegion = null;
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(MenuPageRegions), nameof(MenuPageRegions.GetRegions), MethodType.Enumerator)]
    private static IEnumerable<CodeInstruction> List(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod, ILGenerator generator)
    {
        var connect = AccessTools.DeclaredMethod(typeof(PhotonNetwork), nameof(PhotonNetwork.ConnectUsingSettings),
            Type.EmptyTypes);
        var connectForDiscovery = AccessTools.DeclaredMethod(typeof(RegionMenu), nameof(ConnectForDiscovery));
        var disconnect = AccessTools.DeclaredMethod(typeof(PhotonNetwork), nameof(PhotonNetwork.Disconnect), Type.EmptyTypes);
        var recalculate = AccessTools.DeclaredMethod(typeof(MenuScrollBox), nameof(MenuScrollBox.RecalculateScrollHeight));
        // The enumerator keeps its MenuPageRegions instance in this field; the check below
        // requires that type.
        var self = AccessTools.Field(__originalMethod.DeclaringType, "<>4__this");
        var patched = new List<CodeInstruction>(instructions.MethodReplacer(connect, connectForDiscovery));
        int first = patched.FindIndex(instruction => instruction.Calls(disconnect));
        int last = patched.FindLastIndex(instruction => instruction.Calls(disconnect));
        int connected = patched.FindIndex(instruction => instruction.Calls(connectForDiscovery));
        int recalculated = patched.FindIndex(instruction => instruction.Calls(recalculate));
        var scroll = AccessTools.Field(typeof(MenuPageRegions), nameof(MenuPageRegions.menuScrollBox));
        // The layout checks require a first Disconnect, then the connect call, then a later last
        // Disconnect. RecalculateScrollHeight must sit four instructions after the last
        // Disconnect, and the instruction two after it must load menuScrollBox. On any mismatch,
        // only the connect replacement is applied.
        if (self?.FieldType != typeof(MenuPageRegions) || first < 0 || connected <= first ||
            last <= connected || recalculated != last + 4 || !patched[last + 2].LoadsField(scroll))
        {
            BetterCustomServer.Log.LogWarning("Region menu layout changed. Using the native region list.");
            return patched;
        }
        var usable = generator.DefineLabel();
        // The jump target is the instruction right after the last Disconnect, so the scroll height
        // is still recalculated after custom rows are shown.
        patched[last + 1].labels.Add(usable);
        // Moving the labels makes jumps that targeted the first Disconnect run the inserted check
        // too.
        var loadPage = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(patched[first]);
        patched.InsertRange(first, new[]
        {
            loadPage,
            new CodeInstruction(OpCodes.Ldfld, self),
            CodeInstruction.Call(typeof(RegionMenu), nameof(TryShowCustomRows)),
            new CodeInstruction(OpCodes.Brtrue, usable)
        });
        return patched;
    }

    private static bool ConnectForDiscovery()
    {
        if (!BetterCustomServer.EnableMod.Value) return PhotonNetwork.ConnectUsingSettings();
        Discovering = true;
        // The finally block clears Discovering even when the connect call throws.
        try { return PhotonNetwork.ConnectUsingSettings(); }
        finally { Discovering = false; }
    }

    private static bool TryShowCustomRows(MenuPageRegions page)
    {
        var serverSettings = PhotonNetwork.PhotonServerSettings;
        var codes = CustomCodes(BepInEx.Paths.PluginPath, serverSettings ? serverSettings.AppSettings : null,
            BetterCustomServer.Log.LogWarning);
        // Returning false lets the native list run unchanged.
        if (codes == null) return false;

        var position = page.transformStartPosition.position;
        var parent = page.transformStartPosition.parent;
        // Unity runs the component's Start later, so the rows added below are in Rows before
        // probing begins.
        var latency = page.gameObject.AddComponent<RegionLatency>();
        foreach (string code in codes)
        {
            latency.Rows.Add(code, CreateCustomRow(page, position, parent, code));
            // Each row is placed 32 units below the one before it.
            position.y -= RowSpacing;
        }
        // Hover selection moves to the first custom row, which belongs to the first enabled code.
        Native.HoverSelection(MenuManager.instance) = SemiFunc.MenuGetSelectableID(latency.Rows[codes[0]].gameObject);
        // The loading graphic is finished here because the native list code that would finish it
        // is skipped.
        page.loadingGraphics.SetDone();
        BetterCustomServer.Log.LogDebug($"Showing {codes.Count} custom regions.");
        return true;
    }

    /// <summary>
    /// Returns the enabled codes whose group has a usable AppId. Otherwise it warns and returns
    /// null so that the native list is used.
    /// </summary>
    internal static List<string> CustomCodes(string directory, AppSettings stock, Action<string> warn)
    {
        if (!BetterCustomServer.EnableMod.Value) return null;
        var enabled = new List<string>(EnabledCodes());
        // Invalid local metadata must not make the game menu/connect fail or hide the working native list.
        string failure = "all 18 Custom Regions are disabled";
        if (enabled.Count > 0)
        {
            try
            {
                // Only an AppId that differs from the stock one is an independent per-region version.
                string global = ServerConfig.LocalGameId(directory, false, true);
                string china = ServerConfig.LocalGameId(directory, true, true);
                // Any exception from reading the voice id is caught by the same handlers below.
                if (BetterCustomServer.UseVoice.Value)
                    ServerConfig.LocalVoiceId(directory, true);
                // With no stock settings, any local AppId counts as usable.
                bool hasGlobal = global != null && (stock == null || !PhotonRoute.IsStockId(global, stock));
                bool hasChina = china != null && (stock == null || !PhotonRoute.IsStockId(china, stock));
                // Example: enabled {cn, eu} with only a usable global AppId leaves {eu}.
                enabled.RemoveAll(code => code == "cn" ? !hasChina : !hasGlobal);
                if (enabled.Count > 0) return enabled;
                failure = "no usable PUN AppId for the enabled regions";
            }
            catch (FormatException exception) { failure = "invalid " + exception.Message; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                failure = "could not read a local AppId (" + exception.GetType().Name + ")";
            }
        }
        warn("Using the native region list: " + failure + ".");
        return null;
    }

    private static MenuElementRegion CreateCustomRow(MenuPageRegions page, UnityEngine.Vector3 position,
        UnityEngine.Transform parent, string code)
    {
        // Clone the game's own row prefab.
        var row = UnityEngine.Object.Instantiate(page.regionPrefab, position, UnityEngine.Quaternion.identity,
            parent).GetComponent<MenuElementRegion>();
        row.parentPage = page;
        // The same prefixed string is the row's regionCode and its displayed name.
        Native.RowCode(row) = CustomPrefix + code;
        row.textName.text = Native.RowCode(row);
        // Forces left-to-right text with name and ping at opposite ends, whatever the cloned
        // prefab used.
        row.textName.isRightToLeftText = false;
        row.textName.alignment = TextAlignmentOptions.MidlineLeft;
        row.textPing.alignment = TextAlignmentOptions.MidlineRight;
        row.textPing.text = RegionLatency.Probing;
        return row;
    }

    internal static IEnumerable<string> EnabledCodes()
    {
        // Yields in RegionCodes order, which sets the order of the rows.
        foreach (string code in BetterCustomServer.RegionCodes) if (IsEnabled(code)) yield return code;
    }

    /// <summary>
    /// Access to non-public game fields by name: the row's region code, the stored network region
    /// and the last hovered menu id.
    /// </summary>
    private static class Native
    {
        internal static readonly AccessTools.FieldRef<MenuElementRegion, string> RowCode =
            AccessTools.FieldRefAccess<MenuElementRegion, string>("regionCode");
        internal static readonly AccessTools.FieldRef<DataDirector, string> NativeSelection =
            AccessTools.FieldRefAccess<DataDirector, string>("networkRegion");
        internal static readonly AccessTools.FieldRef<MenuManager, string> HoverSelection =
            AccessTools.FieldRefAccess<MenuManager, string>("lastHoverMenuID");
    }
}
