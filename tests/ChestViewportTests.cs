using System;
using System.Collections.Generic;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Hearthkeeper.Tests;

/// <summary>
/// Chest viewport: a chest grid larger than its panel scrolls inside a masked viewport
/// with a horizontal and a vertical bar. The stand-in's chest grid shows 8 x 4 cells of 70 units
/// (560 x 280). Chests stand at x 500-560, z 500.
/// </summary>
public class ChestViewportTests : IDisposable
{
    private readonly List<Container> _spawned = new List<Container>();
    private readonly Action _restoreConfig;

    public ChestViewportTests()
    {
        TestHost.Start();
        _restoreConfig = TestWorld.Remember(HearthkeeperPlugin.Enabled);
    }

    public void Dispose()
    {
        _restoreConfig();
        Gui.CloseInventory();
        foreach (Container chest in _spawned) TestWorld.Despawn(chest);
        Engine.Step();
    }

    private static InventoryGrid Grid => InventoryGui.instance.m_containerGrid;

    private Container Open(float x, int width, int height)
    {
        Container chest = World.SpawnChest(new Vector3(x, 0f, 500f), width: width, height: height);
        _spawned.Add(chest);
        Gui.OpenInventory(chest);
        Engine.Step();
        return chest;
    }

    private static GameObject HorizontalBar => Grid.transform.Find("Hearthkeeper_ChestHorizontalScroll")?.gameObject;

    [Fact]
    public void LargeChestScrollsInItsViewportAndTheNextChestStartsAtTheTopLeft()
    {
        Open(500f, 10, 6);

        RectTransform content = Grid.m_gridRoot;
        var viewport = (RectTransform)content.parent;
        Assert.Equal("Hearthkeeper_ChestViewport", viewport.name);
        Assert.NotNull(viewport.GetComponent<RectMask2D>());
        Assert.True(HorizontalBar.activeSelf);
        Assert.True(Grid.m_scrollbar.gameObject.activeSelf);

        // Selecting the last cell scrolls just far enough to show it whole: with both bars the view
        // is 540 x 260 of 700 x 420, and the 64-unit cell sits 3 units inside its 70-unit slot.
        Gui.Select(Grid, 9, 5);
        Engine.Step();
        Assert.Equal(-157f, content.anchoredPosition.x, 3);
        Assert.Equal(157f, content.anchoredPosition.y, 3);

        Open(510f, 10, 6);
        Assert.Equal(Vector2.zero, content.anchoredPosition);

        Open(520f, 5, 2);
        Assert.Same(viewport, content.parent);
        Assert.False(HorizontalBar.activeSelf);
        Assert.False(Grid.m_scrollbar.gameObject.activeSelf);
    }

    [Fact]
    public void TurningTheModOffRestoresTheOriginalChestLayout()
    {
        HearthkeeperPlugin.Enabled.Value = false;
        Open(530f, 10, 6);
        RectTransform content = Grid.m_gridRoot;
        var lastCell = (RectTransform)Grid.GetElement(9, 5).transform;
        var bar = (RectTransform)Grid.m_scrollbar.transform;
        ScrollRect scroll = Grid.GetComponent<ScrollRect>();
        object Layout() => (content.parent, content.sizeDelta, content.anchoredPosition, content.pivot,
            lastCell.anchoredPosition, bar.offsetMin, bar.offsetMax, bar.gameObject.activeSelf,
            scroll.viewport, scroll.horizontal, scroll.vertical, scroll.horizontalScrollbar);
        object original = Layout();

        HearthkeeperPlugin.Enabled.Value = true;
        Engine.Step();
        Assert.NotEqual(original, Layout());

        HearthkeeperPlugin.Enabled.Value = false;
        Engine.Step();
        Assert.Equal(original, Layout());
        Assert.Null(HorizontalBar);
    }

    [Theory]
    [InlineData(100f, 100f, 95f, 105f, true, true, -5f, 15f)] // the vertical bar's gutter forces the horizontal one
    [InlineData(100f, 100f, 105f, 95f, true, true, -15f, 5f)] // and the reverse
    [InlineData(100f, 100f, 100f, 100f, false, false, 0f, 0f)] // content that fits exactly needs no bar
    [InlineData(200f, 100f, 300f, 50f, true, false, -100f, 0f)]
    public void GeometryShowsABarPerOverflowingAxisAndClampsTheScrollToTheOverflow(
        float width, float height, float contentWidth, float contentHeight,
        bool horizontal, bool vertical, float leftmostX, float lowestY)
    {
        var geometry = new ChestViewportGeometry(width, height, contentWidth, contentHeight, 10f);

        Assert.Equal(horizontal, geometry.Horizontal);
        Assert.Equal(vertical, geometry.Vertical);
        Assert.Equal(leftmostX, geometry.ClampX(-1000f));
        Assert.Equal(0f, geometry.ClampX(50f));
        Assert.Equal(lowestY, geometry.ClampY(1000f));
        Assert.Equal(0f, geometry.ClampY(-50f));
    }
}
