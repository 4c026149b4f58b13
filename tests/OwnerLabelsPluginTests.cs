/*
 * Runs OwnerLabelsPlugin through the Scene helpers and checks its overlay: which allied units get
 * labels, their captions, colours and screen positions, when the overlay hides, how often captions
 * refresh, and what unloading leaves behind. Each test starts with no settings file, a fresh
 * plug-in, two players and a camera rig viewing the first player. Dispose destroys every body,
 * every rig and the host, so the static instance lists start empty again. Frame drives one Update
 * and LateUpdate on the host and returns the labels that are still active.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using AllyClarityOwnerLabels;
using RoR2;
using RoR2.UI;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// One class, so the tests run one at a time: the instance lists and the settings file are shared.
public sealed class OwnerLabelsPluginTests : IDisposable
{
    const string ConfigPath = "BepInEx/config/local.allyclarity.ownerlabels.cfg";
    GameObject host;
    OwnerLabelsPlugin plugin;
    readonly CharacterMaster viewer, teammate;
    readonly CameraRigController rig;

    public OwnerLabelsPluginTests()
    {
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        Load();
        viewer = Scene.Player("Ana", new(0, 0, 0));
        teammate = Scene.Player("Bo", new(3, 0, 8));
        rig = Scene.Rig(viewer);
    }

    void Load()
    {
        if (host) Object.Destroy(host);
        host = new GameObject("BepInEx_Manager");
        plugin = host.AddComponent<OwnerLabelsPlugin>();
    }

    /// <summary>
    /// Binding a key that already exists returns the plug-in's own entry, so only its in-memory
    /// Value changes and the file keeps the old value for the next Load. T must match the plug-in's
    /// type, or ConfigFile.Bind adds a separate entry that the plug-in never reads.
    /// </summary>
    void Set<T>(string section, string key, T value) => plugin.Config.Bind(section, key, value, "").Value = value;

    bool Shown => plugin.GetComponentsInChildren<Canvas>()[0].enabled;

    HGTextMeshProUGUI[] Frame()
    {
        Scene.Frame(host);
        return plugin.GetComponentsInChildren<HGTextMeshProUGUI>();
    }

    string[] Captions() => Frame().Select(l => l.text).ToArray();

    public void Dispose()
    {
        // The lists are copied first, because each destruction runs OnDestroy, which removes that
        // body or rig from the list being walked.
        foreach (var body in CharacterBody.readOnlyInstancesList.ToArray()) Object.Destroy(body.gameObject);
        foreach (var cameraRig in CameraRigController.readOnlyInstancesList.ToArray()) Object.Destroy(cameraRig.gameObject);
        Object.Destroy(host);
    }

    [Fact]
    public void Loading_WritesEverySettingAndReadsSavedOnes()
    {
        var file = File.ReadAllText(ConfigPath);
        Assert.Equal(12, file.Split('\n').Count(line => line.Contains(" = ")));
        Assert.Contains("MaxLabels = 20", file);
        // Colours are saved as RRGGBBAA. For the own colour (1, .87, .28, 1), .87 × 255 = 221.85
        // rounds to DE and .28 × 255 = 71.4 rounds to 47.
        Assert.Contains("OwnLabel = FFDE47FF", file);
        Assert.False(Shown);
        Scene.Unit("Drone", viewer, new(0, 0, 10));
        Assert.Single(Frame());
        Assert.True(Shown);

        File.WriteAllText(ConfigPath, "[Labels]\nShowUnitName = false\n[Display]\nMaxLabels = 500\nFontSize = big\n");
        Load();
        var label = Assert.Single(Frame());
        Assert.Equal("Ana", label.text);
        // The value 'big' does not parse, so the default 18 stays. The saved 500 comes back
        // clamped to 100, and this same-typed Bind hands back the plug-in's entry.
        Assert.Equal(18, label.fontSize);
        Assert.Equal(100, plugin.Config.Bind("Display", "MaxLabels", 0, "").Value);
    }

    [Fact]
    public void Captions_NameTheOwnerInTheOwnersColour()
    {
        Scene.Unit("Drone", viewer, new(-4, 0, 10));
        var turret = Scene.Unit("Turret", teammate, new(0, 0, 10));
        var golem = Scene.Unit("", null, new(4, 0, 10));
        // With an empty name token, the caption falls back to the object name without '(Clone)'.
        golem.gameObject.name = "Golem(Clone)";
        var labels = Frame();
        Assert.Equal(new[] { "Ana's Drone", "Bo's Turret", "Golem" }, labels.Select(l => l.text));
        Assert.Equal(new Color[] { new(1f, .87f, .28f, 1f), new(.45f, .8f, 1f, 1f), new(.95f, .95f, .85f, 1f) }, labels.Select(l => l.color));

        Load();
        Set("Labels", "ShowUnitName", false);
        // A blank owner name leaves the turret captioned by its unit name alone, cut to 100
        // characters and coloured like an unowned unit.
        teammate.playerCharacterMasterController.networkUser.userName = " ";
        turret.baseNameToken = new string('T', 120);
        labels = Frame();
        Assert.Equal(new[] { "Ana", new string('T', 100), "Golem" }, labels.Select(l => l.text));
        Assert.Equal(labels[2].color, labels[1].color);

        Load();
        Set("Labels", "IncludeUnowned", false);
        // The turret drops out as well: its owner's name is still blank, so it counts as unowned.
        Assert.Equal(new[] { "Ana's Drone" }, Captions());
    }

    [Fact]
    public void Units_OnlyLivingVisibleAlliesInRangeAndTheNearestAreLabelled()
    {
        Scene.Unit("Far", null, new(0, 0, 30));
        Scene.Unit("Enemy", null, new(0, 0, 5)).teamComponent.teamIndex = TeamIndex.Monster;
        Scene.Unit("Dead", null, new(0, 0, 5)).healthComponent.health = 0;
        Scene.Unit("Cloaked", null, new(0, 0, 5)).GetComponent<CharacterModel>().visibility = VisibilityLevel.Cloaked;
        Scene.Unit("Beyond", null, new(0, 0, 70));
        Scene.Unit("Mid", null, new(0, 0, 20));
        Scene.Unit("Near", null, new(0, 0, 10));
        // Enemy, dead and cloaked units are skipped, as is the unit at 70 and both players' own
        // bodies; under the limit, labels follow the body list order.
        Assert.Equal(new[] { "Far", "Mid", "Near" }, Captions());
        Load();
        Set("Display", "MaxLabels", 2);
        // With a limit of 2 the nearest units win: Near at 10, then Mid at 20.
        Assert.Equal(new[] { "Near", "Mid" }, Captions());
    }

    [Fact]
    public void Placement_FollowsTheUnitOnScreen()
    {
        var drone = Scene.Unit("Drone", viewer, new(2, 0, 10));
        Scene.Unit("Behind", viewer, new(0, 0, -10));
        var label = Assert.Single(Frame());
        // For a point 10 ahead, the 60° camera gives 540 / tan 30° / 10 ≈ 93.53 pixels per unit.
        // That puts x = 2 × 93.53 ≈ 187.06 from the screen centre and y = (radius 1 + 1.25) ×
        // 93.53 − 17 ≈ 193.4.
        float scale = 540 / MathF.Tan(MathF.PI / 6) / 10;
        Assert.Equal(2 * scale, label.rectTransform.anchoredPosition.x, 2);
        Assert.Equal((1.25f + 1) * scale - 17, label.rectTransform.anchoredPosition.y, 2);
        Set("Display", "FontSize", 24);
        Assert.Equal(24, Assert.Single(Frame()).fontSize);

        Object.Destroy(drone.gameObject);
        Assert.Empty(Frame());
        Assert.False(Shown);
        // The label object survives, only deactivated rather than destroyed.
        Assert.True(label && !label.gameObject.activeSelf);
    }

    [Fact]
    public void Hiding_ForDisabledPausedOrNoViewer()
    {
        Scene.Unit("Drone", viewer, new(0, 0, 10));
        Set("Labels", "Enable", false);
        Frame();
        Assert.False(Shown);
        Set("Labels", "Enable", true);
        Frame();
        Assert.True(Shown);

        var pause = new GameObject("Pause", typeof(PauseScreenController));
        Frame();
        Assert.False(Shown);
        Object.Destroy(pause);
        Frame();
        Assert.True(Shown);

        rig.localUserViewer = null;
        Load();
        Assert.Empty(Frame());
        Assert.False(Shown);
    }

    [Fact]
    public void Refresh_WaitsForTheInterval()
    {
        Scene.Unit("Turret", teammate, new(0, 0, 10));
        Assert.Equal(new[] { "Bo's Turret" }, Captions());
        teammate.playerCharacterMasterController.networkUser.userName = "Cy";
        Assert.Equal(new[] { "Bo's Turret" }, Captions());
        // Time.unscaledTime follows a real stopwatch, so only sleeping lets the refresh interval
        // pass.
        Thread.Sleep(500);
        Assert.Equal(new[] { "Cy's Turret" }, Captions());
    }

    [Fact]
    public void Unloading_DestroysTheOverlay()
    {
        var canvas = plugin.GetComponentsInChildren<Canvas>()[0];
        Object.Destroy(plugin);
        Assert.False(canvas);
    }
}
