/*
 * Tests the diagnostic categories and developer tools by pressing keys through Engine and reading
 * the lines the plug-in appends to PluginHost.Log. Before acting, a test takes a mark, the log's
 * current count, and afterwards reads only the lines past it. The constructor remembers five
 * config entries, the hovered object and the camera pose. Dispose restores the config first, then
 * releases Ctrl, restores the hover and camera, and despawns the spawned chests. Chests stand
 * along z 1000 at different x values so one test's chests never sit where another looks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;

namespace Hearthkeeper.Tests;

/// <summary>
/// Diagnostics and the developer tools: the category gate, Ctrl+F11's visual dump of the hovered
/// object, the chest colour audition (U, arrows), the one-time compatibility snapshot and upgrade
/// tracing. World area x 1000-1060, z 1000.
/// </summary>
public class DiagnosticsTests : IDisposable
{
    /// <summary>
    /// Every chest made by Chest, despawned in Dispose.
    /// </summary>
    private readonly List<Container> _spawned = new List<Container>();
    private readonly Action _restoreConfig;
    /// <summary>
    /// Saved because the tests point m_hovering at their own objects.
    /// </summary>
    private readonly GameObject _hovering;
    /// <summary>
    /// The camera pose is saved because the audition test moves the camera.
    /// </summary>
    private readonly Vector3 _cameraPosition;
    private readonly Quaternion _cameraRotation;

    public DiagnosticsTests()
    {
        TestHost.Start();
        // The inspector first: turning it off ends an audition still running.
        _restoreConfig = TestWorld.Remember(HearthkeeperPlugin.DiagnosticVisualInspector, HearthkeeperPlugin.DebugLogging,
            HearthkeeperPlugin.HostedMultiplayerTestDiagnostics, HearthkeeperPlugin.DiagnosticUpgradeTracing,
            HearthkeeperPlugin.DiagnosticContainers);
        _hovering = Player.m_localPlayer.m_hovering;
        _cameraPosition = Camera.main.transform.position;
        _cameraRotation = Camera.main.transform.rotation;
    }

    public void Dispose()
    {
        _restoreConfig();
        // A test that fails between KeyDown and KeyUp would leave Ctrl held for the next one; it
        // is released here.
        Engine.KeyUp(KeyCode.LeftControl);
        Player.m_localPlayer.m_hovering = _hovering;
        Camera.main.transform.SetPositionAndRotation(_cameraPosition, _cameraRotation);
        // Frames run before and after the despawn so restored state and removals settle before the
        // next test.
        Engine.Step(2);
        foreach (Container chest in _spawned) TestWorld.Despawn(chest);
        Engine.Step(2);
    }

    private Container Chest(float x, string name = null)
    {
        Container chest = World.SpawnChest(new Vector3(x, 0f, 1000f));
        _spawned.Add(chest);
        // The audition only starts on a named chest, so a name that fails to stick fails here.
        if (name != null) Assert.True(ContainerNameService.SetCustomName(chest, name));
        return chest;
    }

    /// <summary>
    /// The inspector's keys need both DebugLogging and the inspector category, so both switch
    /// together.
    /// </summary>
    private static void Inspector(bool on)
    {
        HearthkeeperPlugin.DebugLogging.Value = on;
        HearthkeeperPlugin.DiagnosticVisualInspector.Value = on;
    }

    private static void Press(KeyCode key, int frames = 10)
    {
        // After the tap, frames run so the key handlers have acted before the test reads messages
        // or the log.
        Engine.Tap(key);
        Engine.Step(frames);
    }

    /// <summary>Log lines written since <paramref name="mark"/> (a count of PluginHost.Log).</summary>
    private static List<string> LogSince(int mark) => PluginHost.Log.Skip(mark).ToList();

    /// <summary>
    /// Returns an empty string when there are no messages, so the assertions compare text rather
    /// than throwing on an index.
    /// </summary>
    private static string Last(List<string> messages) => messages.Count > 0 ? messages[messages.Count - 1] : "";

    [Fact]
    public void CtrlF11DumpsTheHoveredChestsRenderersMaterialsAndLights()
    {
        Container chest = Chest(1005f);
        // The hovered object is a child lid, so the dump must climb to the chest as its inspection
        // root.
        GameObject lid = new GameObject("lid");
        lid.transform.SetParent(chest.transform, false);
        Material wood = new Material(Shader.Find("Standard")) { name = "chest_wood_mat" };
        wood.SetColor("_Color", new Color(1f, 0.5f, 0f, 1f));
        // The same material used twice on one renderer is listed only once in the dump.
        lid.AddComponent<MeshRenderer>().sharedMaterials = new[] { wood, wood };
        GameObject lamp = new GameObject("lamp");
        lamp.transform.SetParent(chest.transform, false);
        // A light added without setting a type is a point light, as the dump line below expects.
        Light light = lamp.AddComponent<Light>();
        light.color = Color.red;
        light.intensity = 2f;
        Player.m_localPlayer.m_hovering = lid;
        Inspector(true);

        int mark = PluginHost.Log.Count;
        // Ctrl is held for exactly the one frame in which F11 is tapped.
        Engine.KeyDown(KeyCode.LeftControl);
        Press(KeyCode.F11, 1);
        Engine.KeyUp(KeyCode.LeftControl);
        string dump = string.Join("\n", LogSince(mark));

        Assert.Contains("LIVE VISUAL PALETTE DUMP", dump);
        Assert.Contains("Target: piece_chest_wood/lid", dump);
        Assert.Contains("Inspection root: piece_chest_wood", dump);
        Assert.Contains("RENDERERS: 1", dump);
        // A material the renderer uses twice is dumped once.
        Assert.Single(LogSince(mark), line => line.Contains("Material: chest_wood_mat | Shader: Standard"));
        // 0.5 of 255 is 127.5, which shows as 80 hex (128) in the dump.
        Assert.Contains("_Color = #FF8000FF | RGBA(1.000, 0.500, 0.000, 1.000)", dump);
        Assert.Contains("LIGHTS: 1", dump);
        Assert.Contains("Light: piece_chest_wood/lamp | Type: Point | Intensity: 2.000", dump);
        Assert.Contains("color = #FF0000FF", dump);

        // F11 without Ctrl dumps nothing.
        mark = PluginHost.Log.Count;
        Press(KeyCode.F11, 1);
        Assert.DoesNotContain(LogSince(mark), line => line.Contains("VISUAL PALETTE"));
    }

    /// <summary>A category's lines need DebugLogging and the category both on; upgrade tracing's
    /// ADDED line for an item put into the player's bag shows it, and Containers' chest panel
    /// lines for a chest opened, left open and closed.</summary>
    [Theory]
    [InlineData(true, true, true)]
    [InlineData(true, false, false)]
    [InlineData(false, true, false)]
    public void ACategoryLogsOnlyWithDebugLoggingAndItsSwitchOn(bool debugLogging, bool category, bool logged)
    {
        HearthkeeperPlugin.DebugLogging.Value = debugLogging;
        HearthkeeperPlugin.DiagnosticUpgradeTracing.Value = category;
        // Both categories follow the same switch, so each case tests the gate on both.
        HearthkeeperPlugin.DiagnosticContainers.Value = category;
        // One frame lets the switches take effect before the chest opens.
        Engine.Step();
        Container chest = Chest(1010f);
        int panelMark = PluginHost.Log.Count;
        Gui.OpenInventory(chest);
        Engine.Step(5);
        Gui.CloseInventory();
        // Captures the chest-panel lines from a chest kept open for five frames and then closed.
        List<string> panel = LogSince(panelMark).Where(line => line.Contains("CHEST PANEL STATE: event=")).ToList();

        Inventory bag = Player.m_localPlayer.GetInventory();
        ItemDrop.ItemData bronze = World.NewItem("Bronze", 2);

        int mark = PluginHost.Log.Count;
        Assert.True(bag.AddItem(bronze));
        // The ADDED line identifies the item by its identity hash, so only this exact object
        // matches.
        bool added = LogSince(mark).Any(line => line.Contains("[UpgradeDiag] ADDED/NEW OBJECT PLAYER: ref=" +
            RuntimeHelpers.GetHashCode(bronze) + ", prefab=Bronze") && line.Contains("stack=2"));
        // Removed again so the bag ends as it started.
        bag.RemoveItem(bronze);

        Assert.Equal(logged, added);
        // When logged, there are exactly two events: one UpdateContainer while the chest is open,
        // despite the five frames, and one Hide on close. Each line is cut to the text after
        // "event=", six characters, and before ", localOwner".
        Assert.Equal(logged ? new[] { "UpdateContainer, panelActive=True, chest=piece_chest_wood", "Hide, panelActive=False, chest=piece_chest_wood" } : new string[0],
            panel.Select(line => line.Substring(line.IndexOf("event=") + 6).Split(", localOwner")[0]));
    }

    [Fact]
    public void TheHostedMultiplayerTestSwitchAloneTurnsOnContainersAndTheSnapshotIsLoggedOnce()
    {
        const string Heading = "SQUIRREL: MULTIPLAYER COMPATIBILITY SNAPSHOT";
        // DebugLogging is off, so any chest-panel line must come from the hosted switch alone.
        HearthkeeperPlugin.DebugLogging.Value = false;
        int mark = PluginHost.Log.Count;
        HearthkeeperPlugin.HostedMultiplayerTestDiagnostics.Value = true;
        Gui.OpenInventory(Chest(1020f));
        Engine.Step(5);
        Gui.CloseInventory();

        Assert.Contains(LogSince(mark), line => line.Contains("CHEST PANEL STATE: event=UpdateContainer"));
        // Written once a session: here, or already by the category test's Containers.
        Assert.Single(PluginHost.Log, line => line.Contains(Heading));
        Assert.Contains(PluginHost.Log, line => line.Contains("Equipment and Quick Slots: <not loaded>"));
        // Harmony's real patch info names the plug-in as an owner of the methods it patches.
        Assert.Contains(PluginHost.Log, line => line.Contains("Harmony owners Inventory.AddItem: ") && line.Contains("ZaldeDor365.Hearthkeeper"));
    }

    [Fact]
    public void UStartsTheAuditionArrowsStepTheLabelColourUpAndDownVoteAndUFinishesWithTheVotes()
    {
        Container chest = Chest(1020f, "Audition");
        // The camera is put 3 up and 2.5 along z from the chest, looking back and down at it.
        Camera.main.transform.SetPositionAndRotation(new Vector3(1020f, 3f, 1002.5f), Quaternion.LookRotation(Vector3.back + Vector3.down));
        Player.m_localPlayer.m_hovering = chest.gameObject;
        List<string> messages = Player.m_localPlayer.m_messages;
        Inspector(true);
        int mark = PluginHost.Log.Count;

        // The first U starts the audition at entry 1 of 19 and paints that colour on the chest's
        // label.
        Press(KeyCode.U);
        Assert.True(Squirrel.ColourAuditionActive);
        Assert.Contains(LogSince(mark), line => line.Contains("Test chest: Audition"));
        Assert.StartsWith("Center: 🐿 1 / 19 — Mistlands Fog Bright", Last(messages));
        Assert.Equal(new Color(0.541f, 0.404f, 0.796f, 1f), LabelColour(chest));

        // The right arrow moves from 1 to 2. The two left presses that follow go from 2 to 1 and
        // then wrap round to 19.
        Press(KeyCode.RightArrow);
        Assert.StartsWith("Center: 🐿 2 / 19 — Campfire", Last(messages));
        Assert.Equal(new Color(1f, 0.66f, 0f, 1f), LabelColour(chest));

        Press(KeyCode.LeftArrow);
        Press(KeyCode.LeftArrow);
        Assert.StartsWith("Center: 🐿 19 / 19 — Charred Cross Dark Red", Last(messages));
        Assert.Equal(new Color(0.528f, 0.102f, 0.136f, 1f), LabelColour(chest));
        // The up arrow votes YES for the current entry, 19.
        Press(KeyCode.UpArrow);
        Assert.EndsWith("Vote: YES   ←/→ Cycle   ↑ YES   ↓ NO", Last(messages));

        // The right arrow wraps from 19 back to 1, and the down arrow votes NO for entry 1.
        Press(KeyCode.RightArrow);
        Press(KeyCode.DownArrow);
        Assert.EndsWith("Vote: NO   ←/→ Cycle   ↑ YES   ↓ NO", Last(messages));

        // The second U ends the audition and writes the grouped results to the log.
        Press(KeyCode.U);
        Assert.False(Squirrel.ColourAuditionActive);
        Assert.Equal("Center: 🐿 Colour audition finished — results written to LogOutput.", Last(messages));
        List<string> log = LogSince(mark);
        int results = log.FindIndex(line => line.Contains("COLOUR AUDITION RESULTS"));
        Assert.True(results >= 0);
        // Drops the log prefix up to "] ", leaving each result line as the plug-in wrote it.
        List<string> body = log.Skip(results).Select(line => line.Substring(line.IndexOf(']') + 2)).ToList();
        int yes = body.IndexOf("🐿 YES:"), no = body.IndexOf("🐿 NO:"), unvoted = body.IndexOf("🐿 UNVOTED:");
        Assert.StartsWith("🐿   Charred Cross Dark Red | RGBA(0.528, 0.102, 0.136, 1.000)", body[yes + 1]);
        // Each header sits two lines after the previous one, which proves YES and NO each hold
        // exactly one entry. Campfire heads the unvoted list.
        Assert.Equal(no, yes + 2);
        Assert.StartsWith("🐿   Mistlands Fog Bright", body[no + 1]);
        Assert.Equal(unvoted, no + 2);
        Assert.StartsWith("🐿   Campfire", body[unvoted + 1]);
        // Back to the chest's own label colour.
        Assert.NotEqual(new Color(0.541f, 0.404f, 0.796f, 1f), LabelColour(chest));
    }

    [Theory]
    [InlineData(false, "Center: 🐿 Look directly at a chest and press U.")]
    [InlineData(true, "Center: 🐿 Name this test chest first, then press U.")]
    public void UWithoutAHoveredNamedChestTellsThePlayerToPressUAndStartsNothing(bool hoverUnnamedChest, string prompt)
    {
        Container chest = Chest(1040f);
        // The false case hovers nothing; the true case hovers a chest without a name.
        Player.m_localPlayer.m_hovering = hoverUnnamedChest ? chest.gameObject : null;
        Inspector(true);

        Press(KeyCode.U, 1);

        Assert.False(Squirrel.ColourAuditionActive);
        Assert.Equal(prompt, Last(Player.m_localPlayer.m_messages));
    }

    [Fact]
    public void SwitchingTheInspectorOffEndsARunningAuditionWithItsResults()
    {
        Container chest = Chest(1050f, "Switch");
        Player.m_localPlayer.m_hovering = chest.gameObject;
        Inspector(true);
        Press(KeyCode.U, 1);
        Assert.True(Squirrel.ColourAuditionActive);

        int mark = PluginHost.Log.Count;
        // Turning the inspector category off during an audition ends it and still writes its
        // results.
        HearthkeeperPlugin.DiagnosticVisualInspector.Value = false;
        Engine.Step();

        Assert.False(Squirrel.ColourAuditionActive);
        Assert.Contains(LogSince(mark), line => line.Contains("COLOUR AUDITION RESULTS"));
        // U does nothing while the category is off.
        Press(KeyCode.U, 1);
        Assert.False(Squirrel.ColourAuditionActive);
    }

    /// <summary>The face colour of the chest's front inscription.</summary>
    private static Color LabelColour(Container chest)
    {
        // Includes inactive children, so a hidden inscription is still found. If no child has the
        // name, the method throws instead of returning a colour.
        foreach (Transform child in chest.GetComponentsInChildren<Transform>(true))
            if (child.name == "Hearthkeeper_FrontName")
                return child.GetComponent<TextMeshPro>().fontSharedMaterial.GetColor("_FaceColor");
        throw new InvalidOperationException("The chest has no front inscription.");
    }
}
