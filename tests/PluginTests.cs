using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The plug-in is loaded once, as the example host loads it; its state is static, so the tests stay in
// this one class and run one at a time, each in a new world grown around the player at 0 0 (81 patches).
public class PluginTests
{
    /// <summary>
    /// Settings outlive each test along with the plug-in, so each one a test may change is put back
    /// here. With GrassDistance 0 the world keeps its own 40, the reach that gives the 81 patches.
    /// </summary>
    public PluginTests()
    {
        Host.Load();
        foreach (string setting in new[] { "General Enabled true", "General MaxCachedPatches 1500", "General GrassDistance 0", "Diagnostics LogStats false" })
            Host.Run("set " + setting);
        Host.Player = new Vector3(0f, 0f, 0f);
        Host.Run("world");
    }

    static int WorkedOut(string command)
    {
        int before = ClutterSystem.placementsRun;
        Host.Run(command);
        return ClutterSystem.placementsRun - before;
    }

    // Each grown patch's parts in order, with every plant's position.
    static Dictionary<Vector2Int, string> Grass() => ClutterSystem.instance.GrownParts().ToDictionary(patch => patch.Key,
        patch => string.Join(";", patch.Value.Select(part => part.name + part.transform.rotation
            + string.Join(",", Host.Plants(part)))));

    [Fact]
    public void LoadBindsTheSettingsAndPatchesTheClutterSystem()
    {
        ConfigFile config = Host.Plugin.Config;
        Assert.True(((ConfigEntry<bool>)config["General", "Enabled"]).DefaultValue);
        Assert.False(((ConfigEntry<bool>)config["Diagnostics", "LogStats"]).DefaultValue);
        var max = (ConfigEntry<int>)config["General", "MaxCachedPatches"];
        var maxRange = (AcceptableValueRange<int>)max.Description.AcceptableValues;
        Assert.Equal((1500, 100, 20000), (max.DefaultValue, maxRange.MinValue, maxRange.MaxValue));
        var distance = (ConfigEntry<float>)config["General", "GrassDistance"];
        var distanceRange = (AcceptableValueRange<float>)distance.Description.AcceptableValues;
        Assert.Equal((0f, 0f, 150f), (distance.DefaultValue, distanceRange.MinValue, distanceRange.MaxValue));

        Assert.Equal(6, Harmony.GetAllPatchedMethods().Count(method => method.DeclaringType == typeof(ClutterSystem)));
    }

    [Fact]
    public void APatchComingBackIsRebuiltFromMemoryWithoutUsingTheBudget()
    {
        Dictionary<Vector2Int, string> grass = Grass();
        Assert.Equal(81, WorkedOut("go 400 0"));

        Assert.Equal(0, WorkedOut("go 0 0"));
        Assert.Equal(grass, Grass());
        // Two frames: the first brings back all 81 patches, and the second grows nothing, which
        // ends the host's settle loop.
        Assert.Equal(2, Host.Frames);
    }

    [Fact]
    public void ARememberedPatchAlreadyThereLeavesTheBudgetOfOneNewPatchAFrame()
    {
        int workedOut = WorkedOut("go 40 0");
        // One frame per patch worked out, since only one grows a frame, plus the last frame that
        // grows nothing.
        Assert.Equal(workedOut + 1, Host.Frames);
    }

    [Fact]
    public void AChangedAmountScaleRetiresARememberedPatch()
    {
        Host.Run("go 400 0");
        Host.Run("amount 0.5");
        Assert.Equal(81, WorkedOut("go 0 0"));
    }

    [Fact]
    public void ResetDropsTheOverlappedPatchesOnly()
    {
        // The patch at 0 0 spans -4 to 4; its neighbours start at 4, outside the square of radius 3.
        Assert.Equal(1, WorkedOut("reset 0 0 3"));
        Host.Run("go 400 0");
        Assert.Equal(0, WorkedOut("go 0 0"));
    }

    [Fact]
    public void ApplySettingsAndANewClutterSystemForgetEverything()
    {
        // Quality is already High, yet ApplySettings clears every patch, and all 81 are worked out
        // again.
        Assert.Equal(81, WorkedOut("quality High"));
        Host.Run("go 400 0");
        Host.Run("world");
        Assert.Equal(81, WorkedOut("go 0 0"));
    }

    [Fact]
    public void APartWhosePrefabCannotBeFoundKeepsItsPatchFromBeingRemembered()
    {
        // Bushes grown from here on are named Shrub(Clone), and the patches holding them around
        // 400 0 are expected to be worked out again on the return.
        ClutterSystem.instance.m_clutter[1].m_prefab.name = "Shrub";
        Host.Run("go 400 0");
        Host.Run("go 0 0");
        Assert.Equal(81, WorkedOut("go 400 0"));
    }

    [Fact]
    public void NoMoreThanMaxCachedPatchesAreRememberedTheLeastRecentlyUsedDroppedFirst()
    {
        Host.Run("set General MaxCachedPatches 100");
        Host.Run("go 400 0");
        // 162 worked out, 100 kept: 19 of these. The first patch worked out again here drops the
        // oldest of them before its turn to be rebuilt comes.
        Assert.Equal(63, WorkedOut("go 0 0"));
        // The 18 rebuilt count as used last, so it is the other area that loses all but 18.
        Assert.Equal(63, WorkedOut("go 400 0"));
    }

    [Fact]
    public void DisabledNothingIsRememberedOrRebuilt()
    {
        double checksum = Host.Checksum();
        Host.Run("set General Enabled false");
        Host.Run("go 400 0");
        Assert.Equal(81, WorkedOut("go 0 0"));
        // 82 frames: one new patch a frame, then one frame that grows nothing.
        Assert.Equal(82, Host.Frames);
        Assert.Equal(checksum, Host.Checksum());

        Host.Run("set General Enabled true");
        Assert.Equal(81, WorkedOut("go 400 0"));
    }

    [Fact]
    public void GrassDistanceIsAppliedAtOnceWithScaledLodAndAtWake()
    {
        int grown = ClutterSystem.patchesGrown;
        Host.Run("set General GrassDistance 80");
        Assert.Equal(80f, ClutterSystem.instance.m_distance);
        // 317 centers lie within ten patches of 0 0 (x² + z² ≤ 100 in patch units), so the 81
        // already standing were freed and grown anew along with the rest.
        Assert.Equal(317, ClutterSystem.patchesGrown - grown);
        InstanceRenderer renderer = ClutterSystem.instance.GrownParts()[new Vector2Int(0, 0)][0].GetComponent<InstanceRenderer>();
        // The near LOD scales with the distance, 20 to 40 as 40 becomes 80; the far cut is 76,
        // four short of the distance, as the 10 meter test below gets 6.
        Assert.Equal((40f, 76f), (renderer.m_lodMinDistance, renderer.m_lodMaxDistance));
        Assert.Equal(76f, Host.FarCut());

        Host.Run("world");
        Assert.Equal(80f, ClutterSystem.instance.m_distance);
    }

    [Fact]
    public void GrassDistanceIsNeverUnderTenMetersAndAnUnchangedOneKeepsTheGrass()
    {
        Host.Run("set General GrassDistance 5");
        // 5 lies inside the setting's 0 to 150 range, so the rise to 10 is the plug-in's doing.
        Assert.Equal(10f, ClutterSystem.instance.m_distance);
        Assert.Equal(6f, Host.FarCut());

        int grown = ClutterSystem.patchesGrown;
        Host.Run("set General GrassDistance 10");
        Assert.Equal(grown, ClutterSystem.patchesGrown);
    }

    [Fact]
    public void LogStatsWritesOneLineEveryThirtySecondsThenCountsAgain()
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            Host.Run("set Diagnostics LogStats true");
            log.GetStringBuilder().Clear();
            Host.Run("go 400 0");
            Host.Run("go 0 0");
            // The stub logger writes to Console, which is redirected here, so thirty seconds of
            // frames must give exactly the one line below.
            Host.Run("wait 30");
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Equal("[Info   :Performant Grass] Grass patches in the last 30 s: 81 rebuilt from memory, 81 worked out from scratch. "
            + "Patches remembered: 162." + Environment.NewLine, log.ToString());
    }

    [Fact]
    public void MenuModeIsLeftAlone()
    {
        Host.Run("menu");
        Host.Run("set General GrassDistance 80");
        Assert.Equal(40f, ClutterSystem.instance.m_distance);
        Assert.Equal(40f, Host.FarCut());
        Host.Run("go 400 0");
        Assert.Equal(81, WorkedOut("go 0 0"));
    }
}
