/*
 * Tests chest renaming through simulated input. Each test spawns chests on the line z 200, opens
 * the rename dialog with Use while Left Alt is held, and types into it. It then checks the name
 * stored on the chest's ZDO, the hover text, the inventory title and the TextMeshPro inscriptions.
 * Spawned chests are kept in a list for Dispose to despawn. CameraAt remembers the camera's first
 * pose so Dispose can put it back. Dispose also releases Alt and closes any dialog or inventory,
 * so the next test starts from a clean screen.
 */
using System;
using System.Collections.Generic;
using StandIn;
using TMPro;
using UnityEngine;
using Xunit;

namespace Hearthkeeper.Tests;

/// <summary>
/// Chest names: Left Alt + Use opens the rename dialog; the name shows on hover, as the open
/// chest's title and as inscriptions on named chests near the camera. World area x 200-260, z 200.
/// </summary>
public class ChestNameTests : IDisposable
{
    /// <summary>
    /// The ZDO key the name is stored under. Stored reads it with an empty default, so an unnamed
    /// or cleared chest compares equal to the blank-name row's expected value.
    /// </summary>
    private const string NameKey = "ZallaTra.Hearthkeeper.name";
    private readonly List<Container> _spawned = new List<Container>();
    /// <summary>
    /// Stays null until CameraAt first moves the camera. It keeps only the pose from before any
    /// move, so Dispose restores the starting view rather than an intermediate one.
    /// </summary>
    private (Vector3 Position, Quaternion Rotation)? _cameraHome;

    public ChestNameTests() => TestHost.Start();

    public void Dispose()
    {
        // Released first in case a test failed between KeyDown and KeyUp inside Use, which would
        // otherwise leave Alt held for later tests.
        Engine.KeyUp(KeyCode.LeftAlt);
        if (TextInput.IsVisible()) TextInput.instance.Hide();
        Gui.CloseInventory();
        if (_cameraHome is var (position, rotation))
            Camera.main.transform.SetPositionAndRotation(position, rotation);
        foreach (Container chest in _spawned) TestWorld.Despawn(chest);
        // Steps two frames after the despawns and closed UI before the next test builds its own
        // chests.
        Engine.Step(2);
    }

    private Container Chest(float x)
    {
        // Every chest sits at z 200. Each test uses distinct x values so chests from different
        // tests never share a spot.
        Container chest = World.SpawnChest(new Vector3(x, 0f, 200f));
        _spawned.Add(chest);
        return chest;
    }

    /// <summary>The player hovers the chest and taps Use (E), holding Left Alt when asked.</summary>
    private static void Use(Container chest, bool alt = true)
    {
        // The hover target is set directly instead of aiming the camera, so Use reaches this chest
        // wherever the player looks.
        Player.m_localPlayer.m_hovering = chest.gameObject;
        if (alt) Engine.KeyDown(KeyCode.LeftAlt);
        Engine.Tap(KeyCode.E);
        // The tap is handled on this step, and Alt is still down at that moment. Releasing Alt
        // after the step keeps it held for exactly the frame that processes Use.
        Engine.Step();
        Engine.KeyUp(KeyCode.LeftAlt);
        Player.m_localPlayer.m_hovering = null;
    }

    private static void Type(string text, bool confirm = true)
    {
        Gui.EnterText(text, confirm);
        // Two frames let the confirm or cancel take effect before the caller asserts.
        Engine.Step(2);
    }

    private static string Stored(Container chest) =>
        chest.GetComponent<ZNetView>().GetZDO().GetString(NameKey, "");

    [Fact]
    public void AltUseRenamesTheChestAndItsHoverTitleAndInscriptionsShowTheName()
    {
        Container chest = Chest(210f);

        Use(chest);
        Assert.True(TextInput.IsVisible());
        Assert.False(InventoryGui.IsVisible());
        // The bold tags are expected to be stripped: the stored name below is "Ore box".
        Type("Ore <b>box</b>");

        Assert.False(TextInput.IsVisible());
        Assert.Equal("Ore box", Stored(chest));
        Assert.Equal("Ore box", chest.GetHoverName());
        // The hover text combines the name, an empty-contents note and the open prompt.
        Assert.Equal("Ore box ( Empty )\n[E] Open", chest.GetHoverText());

        Gui.OpenInventory(chest);
        Assert.Equal("Ore box", InventoryGui.instance.m_containerName.text);
        Gui.CloseInventory();

        // Puts the camera 2.5 units in front of the chest at x 210, near enough for inscriptions
        // to be built.
        CameraAt(new Vector3(210f, 3f, 202.5f));
        Engine.Step(10);
        foreach (string label in new[] { "Hearthkeeper_FrontName", "Hearthkeeper_LidName" })
            Assert.Equal("Ore box", Child(chest, label).GetComponent<TextMeshPro>().text);
    }

    [Fact]
    public void AltUseWithoutTheModOnOrWithoutAltOpensTheChest()
    {
        Container chest = Chest(215f);
        // The finally block re-enables the mod even if Use throws, so no later test runs with it
        // off.
        HearthkeeperPlugin.Enabled.Value = false;
        try { Use(chest); }
        finally { HearthkeeperPlugin.Enabled.Value = true; }
        Assert.False(TextInput.IsVisible());
        Assert.Same(chest, InventoryGui.instance.m_currentContainer);
        Gui.CloseInventory();

        // Second case: the mod is on, but Use is pressed without Alt.
        Use(chest, alt: false);
        Assert.False(TextInput.IsVisible());
        Assert.Same(chest, InventoryGui.instance.m_currentContainer);
    }

    [Theory]
    [InlineData("   ", false, "", "Chest")]
    [InlineData("Other", true, "Kept", "Kept")]
    [InlineData("\tA\u0007b  ", false, "Ab", "Ab")]
    public void BlankRestoresTheDefaultEscapeKeepsTheNameAndControlCharactersGo(string typed, bool escape, string stored, string hoverName)
    {
        Container chest = Chest(220f);
        Use(chest);
        Type("Kept");
        // Reopening an already named chest must prefill the field with the current name, as the
        // next line checks.
        Use(chest);
        Assert.Equal("Kept", TextInput.instance.m_inputField.text);

        // Escape rows pass confirm false, so the typed text is discarded instead of saved.
        Type(typed, confirm: !escape);

        Assert.False(TextInput.IsVisible());
        Assert.Equal(stored, Stored(chest));
        Assert.Equal(hoverName, chest.GetHoverName());
    }

    [Fact]
    public void OnlyNamedChestsInRangeCarryInscriptionsBuiltOnce()
    {
        // Named at x 240 and unnamed at x 243 are each 1.5 units from the camera's x 241.5. Far,
        // at x 259, is 17.5 away and must stay without a label, even though it is named.
        Container named = Chest(240f);
        Container unnamed = Chest(243f);
        Container far = Chest(259f);
        Use(named);
        Type("Tools");
        Use(far);
        Type("Far");
        CameraAt(new Vector3(241.5f, 3f, 202.5f));
        Engine.Step(10);

        GameObject front = Child(named, "Hearthkeeper_FrontName");
        Assert.NotNull(front);
        Assert.Null(Child(far, "Hearthkeeper_FrontName"));
        // Pass after pass (one each 0.15 s) the named chest keeps its label and the unnamed one
        // never gets one.
        for (int frame = 0; frame < 40; frame++)
        {
            Engine.Step();
            Assert.Null(Child(unnamed, "Hearthkeeper_FrontName"));
            Assert.Null(Child(unnamed, "Hearthkeeper_LidName"));
        }
        // The same instance after 40 more frames shows the label was built once and never rebuilt.
        Assert.Same(front, Child(named, "Hearthkeeper_FrontName"));
    }

    /// <summary>The chest's child object of that name (active or not), or null.</summary>
    private static GameObject Child(Container chest, string name)
    {
        // includeInactive is true, so a label that exists but is hidden still counts.
        foreach (Transform child in chest.GetComponentsInChildren<Transform>(true))
            if (child.name == name) return child.gameObject;
        return null;
    }

    /// <summary>Moves the game's camera to look at the chests from in front and above.</summary>
    private void CameraAt(Vector3 position)
    {
        Transform camera = Camera.main.transform;
        // The ??= keeps only the pose from before the first call.
        _cameraHome ??= (camera.position, camera.rotation);
        camera.position = position;
        // Looks along negative z and downward, toward chests at z 200 from a camera at z 202.5.
        camera.rotation = Quaternion.LookRotation(Vector3.back + Vector3.down);
    }
}
