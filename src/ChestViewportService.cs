/*
 * Reshapes the game's chest panel into a clipped view that can scroll on both axes while a chest
 * is open, and puts the native panel back when the feature is off or the screen changes. The
 * Harmony patches keep HearthkeeperPlugin.OpenContainer current and send the grid's CenterOnItem
 * calls to EnsureVisible. Update builds one Layout per InventoryGui and re-applies it on each
 * call. A Layout records each native setting it changes, in RectState snapshots and plain fields,
 * so Dispose can restore them, and it takes sizes and scroll limits from ChestViewportGeometry.
 * All state here is static and shared, so only one layout, one dock and one failed screen are held
 * at a time.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Hearthkeeper;

internal static class ChestViewportService
{
    /// <summary>
    /// The single live layout, replaced when Update sees a different InventoryGui and null after
    /// Clear.
    /// </summary>
    private static Layout _layout;
    /// <summary>
    /// The dock's width is kept clear at the right of the chest area. Apply reads it on every pass,
    /// so moving the dock takes effect on the next Update.
    /// </summary>
    private static RectTransform _actionDock;
    /// <summary>
    /// Screen whose install threw. Update ignores that same instance from then on, so a failing
    /// layout is tried once rather than on every call.
    /// </summary>
    private static InventoryGui _failedGui;

    internal static void SetActionDock(RectTransform dock)
    {
        _actionDock = dock;
    }

    /// <summary>
    /// Turning the feature off undoes the layout at once. A missing screen, open container or
    /// inactive chest grid returns early and leaves any existing layout in place. An exception
    /// while building or applying restores the native panel and marks that screen as failed.
    /// </summary>
    internal static void Update(InventoryGui gui)
    {
        if (!HearthkeeperPlugin.Enabled.Value)
        {
            Clear();
            return;
        }

        if (gui == null || gui == _failedGui
            || HearthkeeperPlugin.OpenContainer == null
            || !gui.m_container.gameObject.activeInHierarchy)
        {
            return;
        }

        try
        {
            // A new screen instance needs a fresh snapshot of its own native settings, so the old
            // layout is restored first.
            if (_layout == null || _layout.Gui != gui)
            {
                Clear();
                _layout = new Layout(gui);
            }

            _layout.Apply();
        }
        catch (System.Exception e)
        {
            Clear();
            _failedGui = gui;
            HearthkeeperPlugin.Log.LogWarning("Chest viewport could not be installed: " + e);
        }
    }

    internal static void Clear()
    {
        _layout?.Dispose();
        _layout = null;
    }

    /// <summary>
    /// Returns true only when the call comes from the chest grid's own ScrollRectEnsureVisible and
    /// the layout did the scrolling. Other grids, or no layout, fall through to native behaviour.
    /// </summary>
    internal static bool EnsureVisible(ScrollRectEnsureVisible helper, RectTransform target)
    {
        if (_layout == null || helper != _layout.Grid.m_ensureVisible || target == null)
        {
            return false;
        }

        _layout.Reveal(target);
        return true;
    }

    /// <summary>
    /// Owns the changed hierarchy for one InventoryGui. The constructor validates and snapshots,
    /// Apply builds once and then resizes on each call, and Dispose undoes everything.
    /// </summary>
    private sealed class Layout : System.IDisposable
    {
        /// <summary>
        /// Reflection handle to the grid's private cell list. If the field is not found it is null,
        /// and the constructor throws.
        /// </summary>
        private static readonly FieldInfo Elements = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        /// <summary>
        /// Thickness in pixels reserved beside the viewport for each visible scrollbar.
        /// </summary>
        private const float Gutter = 20f;

        internal readonly InventoryGui Gui;
        internal readonly InventoryGrid Grid;
        private readonly ScrollRect _scroll;
        private readonly RectTransform _host;
        private readonly RectTransform _originalViewport;
        private readonly RectTransform _content;
        private readonly Scrollbar _originalHorizontal;
        private readonly Scrollbar _originalVertical;
        /// <summary>
        /// Original layout of each cell, recorded before Apply re-anchors it so Dispose can put the
        /// cells back.
        /// </summary>
        private readonly List<RectState> _cellStates = new List<RectState>();
        private readonly RectState _contentState;
        private readonly RectState _verticalState;
        private readonly Scrollbar _vertical;
        private readonly ScrollRect.ScrollbarVisibility _horizontalVisibility;
        private readonly ScrollRect.ScrollbarVisibility _verticalVisibility;
        private readonly ScrollRect.MovementType _movement;
        private readonly bool _horizontalEnabled;
        private readonly bool _verticalEnabled;
        private readonly bool _verticalActive;
        /// <summary>
        /// Stays null until the first Apply, and doubles as the built-once flag.
        /// </summary>
        private RectTransform _viewport;
        private Scrollbar _horizontal;
        /// <summary>
        /// Identity of the cell list that the current cell positions were computed for.
        /// </summary>
        private InventoryElement _firstElement;
        /// <summary>
        /// Inventory applied last time; a change resets the scroll position.
        /// </summary>
        private Inventory _inventory;
        private ChestViewportGeometry _geometry;
        /// <summary>
        /// Scratch buffer for GetWorldCorners, reused so no array is allocated per call.
        /// </summary>
        private readonly Vector3[] _corners = new Vector3[4];

        internal Layout(InventoryGui gui)
        {
            Gui = gui;
            Grid = gui.ContainerGrid;
            _content = Grid.m_gridRoot;
            _scroll = Grid.m_ensureVisible != null
                ? Grid.m_ensureVisible.GetComponent<ScrollRect>()
                : Grid.GetComponent<ScrollRect>();
            // The ScrollRect must already scroll the grid root. Otherwise the hierarchy is not the
            // expected one, and the constructor throws before anything is touched.
            if (_scroll == null || _scroll.content != _content || Elements == null)
            {
                throw new System.InvalidOperationException(
                    "Native chest ScrollRect/content was not found.");
            }

            _originalViewport = _scroll.viewport;
            // Without a native viewport, the ScrollRect's own transform hosts the new viewport and
            // the bars.
            _host = _originalViewport != null
                ? _originalViewport
                : (RectTransform)_scroll.transform;
            _originalHorizontal = _scroll.horizontalScrollbar;
            _originalVertical = _scroll.verticalScrollbar;
            // Falls back to the grid's own scrollbar when the ScrollRect has none bound.
            _vertical = _originalVertical != null
                ? _originalVertical
                : Grid.m_scrollbar;
            // Apply moves the content under a child of the host, so the host must lie outside the
            // content or the content would be reparented into itself.
            if (_vertical == null || _host == _content || _host.IsChildOf(_content))
            {
                throw new System.InvalidOperationException(
                    "Native chest viewport or scrollbar was not found.");
            }

            // Snapshots are taken before any change so that Dispose sees the native values.
            _contentState = new RectState(_content);
            _verticalState = new RectState((RectTransform)_vertical.transform);
            _verticalActive = _vertical.gameObject.activeSelf;
            _horizontalVisibility = _scroll.horizontalScrollbarVisibility;
            _verticalVisibility = _scroll.verticalScrollbarVisibility;
            _horizontalEnabled = _scroll.horizontal;
            _verticalEnabled = _scroll.vertical;
            _movement = _scroll.movementType;
        }

        internal void Apply()
        {
            // First pass only: insert a RectMask2D viewport between host and content, stretched
            // over the host with a top-left pivot, and take over the scroll settings. Later passes
            // only resize.
            if (_viewport == null)
            {
                var viewportObject = new GameObject(
                    "Hearthkeeper_ChestViewport",
                    typeof(RectTransform),
                    typeof(RectMask2D));
                _viewport = (RectTransform)viewportObject.transform;
                _viewport.SetParent(_host, false);
                _viewport.anchorMin = Vector2.zero;
                _viewport.anchorMax = Vector2.one;
                _viewport.pivot = new Vector2(0f, 1f);
                // Moving the content under the mask is what clips cells lying outside the view.
                _content.SetParent(_viewport, false);
                _scroll.viewport = _viewport;
                // Permanent stops the ScrollRect from hiding or resizing the bars itself, so their
                // visibility is left to SetActive below.
                _scroll.horizontalScrollbarVisibility =
                    ScrollRect.ScrollbarVisibility.Permanent;
                _scroll.verticalScrollbarVisibility =
                    ScrollRect.ScrollbarVisibility.Permanent;
                _scroll.movementType = ScrollRect.MovementType.Clamped;

                // Cloning the vertical bar gives the horizontal one the same look. The clone gets
                // a fresh event so the copied listeners are dropped. Its rect layout is flipped to
                // run left to right, and zero steps makes it continuous.
                _horizontal = Object.Instantiate(_vertical, _host);
                _horizontal.name = "Hearthkeeper_ChestHorizontalScroll";
                _horizontal.onValueChanged = new Scrollbar.ScrollEvent();
                _horizontal.SetDirection(Scrollbar.Direction.LeftToRight, true);
                _horizontal.numberOfSteps = 0;
                // The vertical bar moves under the host so PlaceBar offsets are measured against
                // the same rect as the viewport.
                _vertical.transform.SetParent(_host, false);
                _scroll.horizontalScrollbar = _horizontal;
                _scroll.verticalScrollbar = _vertical;
            }

            // An unreadable chest inventory leaves the previous sizing as it was.
            var inventory = ContainerRegistry.SafeInventory(HearthkeeperPlugin.OpenContainer);
            if (inventory == null)
            {
                return;
            }

            var space = Grid.m_elementSpace;
            // Reserve the width covered by the action dock so the viewport
            // stops beside it and scrolls independently.
            var reserved = 0f;
            // The dock's left edge in host space is subtracted from the host's right edge, plus 6
            // of spacing. For a host xMax of 400 and a dock left edge at 300, reserved is 106. The
            // clamp keeps the value between 0 and the host width when the dock lies past either
            // side.
            if (ChestViewportService._actionDock != null)
            {
                ChestViewportService._actionDock.GetWorldCorners(_corners);
                var dockLeft = _host.InverseTransformPoint(_corners[0]).x;
                reserved = Mathf.Clamp(
                    _host.rect.xMax - dockLeft + 6f,
                    0f,
                    _host.rect.width);
            }

            var wasHorizontal = _scroll.horizontal;
            var wasVertical = _scroll.vertical;
            // Viewport size is the host minus the dock, and content size is the inventory's cell
            // counts times the grid's element spacing. Which bars show, and the scroll limits,
            // come from ChestViewportGeometry.
            _geometry = new ChestViewportGeometry(
                _host.rect.width - reserved,
                _host.rect.height,
                inventory.GetWidth() * space,
                inventory.GetHeight() * space,
                Gutter);
            // The bottom and right edges pull in by Gutter only for bars that are shown.
            _viewport.offsetMin = new Vector2(0f, _geometry.Horizontal ? Gutter : 0f);
            _viewport.offsetMax = new Vector2(
                -reserved - (_geometry.Vertical ? Gutter : 0f),
                0f);

            // The vertical bar fills a strip at the right of the viewport, inset 4 on each side,
            // so a gutter of 20 gives a bar 12 wide. It starts above the horizontal gutter when
            // that bar shows.
            PlaceBar(
                (RectTransform)_vertical.transform,
                new Vector2(1f, 0f),
                Vector2.one,
                new Vector2(
                    -reserved - Gutter + 4f,
                    _geometry.Horizontal ? Gutter : 0f),
                new Vector2(-reserved - 4f, 0f));
            // The horizontal bar runs along the bottom from 4 to 16, stopping short of the dock
            // and the vertical gutter.
            PlaceBar(
                (RectTransform)_horizontal.transform,
                Vector2.zero,
                new Vector2(1f, 0f),
                new Vector2(0f, 4f),
                new Vector2(-reserved - (_geometry.Vertical ? Gutter : 0f), 16f));

            _scroll.horizontal = _geometry.Horizontal;
            _scroll.vertical = _geometry.Vertical;
            if (wasHorizontal != _scroll.horizontal
                || wasVertical != _scroll.vertical
                || _inventory != inventory)
            {
                // Reassign the bars so the ScrollRect rebinds them after the
                // scroll axes or inventory changed.
                _scroll.horizontalScrollbar = null;
                _scroll.verticalScrollbar = null;
                _scroll.horizontalScrollbar = _horizontal;
                _scroll.verticalScrollbar = _vertical;
            }

            _horizontal.gameObject.SetActive(_geometry.Horizontal);
            _vertical.gameObject.SetActive(_geometry.Vertical);

            // A top-left anchor and pivot make anchoredPosition (0,0) show the grid's top-left
            // corner, so ClampPosition works in plain offsets.
            _content.anchorMin = _content.anchorMax = _content.pivot = new Vector2(0f, 1f);
            _content.sizeDelta = new Vector2(
                _geometry.ContentWidth,
                _geometry.ContentHeight);

            // Cells are re-anchored only when the grid's list starts with a different element than
            // last time, as after the grid recreates its cells. Otherwise their positions are kept
            // from the earlier pass.
            var elements = (List<InventoryElement>)Elements.GetValue(Grid);
            if (elements.Count > 0 && _firstElement != elements[0])
            {
                _cellStates.Clear();
                _firstElement = elements[0];
                foreach (var element in elements)
                {
                    var rect = (RectTransform)element.transform;
                    _cellStates.Add(new RectState(rect));
                    var size = rect.rect.size;
                    rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
                    rect.sizeDelta = size;
                    // Each cell is centred in its slot, measured from the top-left. With space 70,
                    // size 64, pivot 0.5 and Position (2,1), x is 140 + 3 + 32 = 175 and y is -70
                    // - 3 - 32 = -105.
                    rect.anchoredPosition = new Vector2(
                        element.Position.x * space + (space - size.x) / 2f + size.x * rect.pivot.x,
                        -element.Position.y * space - (space - size.y) / 2f
                            - size.y * (1f - rect.pivot.y));
                }
            }

            // A different chest opens scrolled to the top-left, with no leftover momentum.
            if (_inventory != inventory)
            {
                _inventory = inventory;
                _scroll.StopMovement();
                _content.anchoredPosition = Vector2.zero;
            }

            // Clamping last keeps the position within limits after the viewport or content size
            // changed.
            ClampPosition();
        }

        /// <summary>
        /// Scrolls by the smallest shift that brings the target's edges inside the viewport, and
        /// the left and top edges win when the target is larger than the view. For example, a cell
        /// whose left edge is 10 past the view's left edge moves the content 10 to the right.
        /// Targets outside the content are ignored.
        /// </summary>
        internal void Reveal(RectTransform target)
        {
            if (_viewport == null || !target.IsChildOf(_content))
            {
                return;
            }

            target.GetWorldCorners(_corners);
            var bottomLeft = _viewport.InverseTransformPoint(_corners[0]);
            var topRight = _viewport.InverseTransformPoint(_corners[2]);
            var view = _viewport.rect;
            var delta = new Vector2(
                bottomLeft.x < view.xMin ? view.xMin - bottomLeft.x
                    : topRight.x > view.xMax ? view.xMax - topRight.x : 0f,
                topRight.y > view.yMax ? view.yMax - topRight.y
                    : bottomLeft.y < view.yMin ? view.yMin - bottomLeft.y : 0f);
            // Stopping inertia keeps the ScrollRect from carrying the content away again after the
            // jump.
            _scroll.StopMovement();
            _content.anchoredPosition += delta;
            ClampPosition();
        }

        /// <summary>
        /// Relies on _geometry, which Apply sets before it first calls this.
        /// </summary>
        private void ClampPosition()
        {
            var p = _content.anchoredPosition;
            _content.anchoredPosition = new Vector2(
                _geometry.ClampX(p.x),
                _geometry.ClampY(p.y));
        }

        /// <summary>
        /// Sets anchors and edge offsets together, since offsetMin and offsetMax are measured from
        /// the anchor corners.
        /// </summary>
        private static void PlaceBar(
            RectTransform rect,
            Vector2 min,
            Vector2 max,
            Vector2 start,
            Vector2 end)
        {
            rect.anchorMin = min;
            rect.anchorMax = max;
            rect.offsetMin = start;
            rect.offsetMax = end;
        }

        /// <summary>
        /// Restores the ScrollRect first, then the cells, then the content. The content must go
        /// back under its native parent before the viewport is destroyed, or Destroy would take it
        /// along as a child.
        /// </summary>
        public void Dispose()
        {
            if (_scroll == null)
            {
                return;
            }

            _scroll.StopMovement();
            _scroll.horizontalScrollbar = _originalHorizontal;
            _scroll.verticalScrollbar = _originalVertical;
            _scroll.viewport = _originalViewport;
            _scroll.horizontalScrollbarVisibility = _horizontalVisibility;
            _scroll.verticalScrollbarVisibility = _verticalVisibility;
            _scroll.horizontal = _horizontalEnabled;
            _scroll.vertical = _verticalEnabled;
            _scroll.movementType = _movement;
            foreach (var state in _cellStates)
            {
                state.Restore();
            }

            _contentState.Restore();
            _verticalState.Restore();
            if (_vertical != null)
            {
                _vertical.gameObject.SetActive(_verticalActive);
            }

            if (_horizontal != null)
            {
                Object.Destroy(_horizontal.gameObject);
            }

            if (_viewport != null)
            {
                Object.Destroy(_viewport.gameObject);
            }
        }
    }

    /// <summary>
    /// Snapshot of one RectTransform's parent, sibling order, anchors, pivot, size and position.
    /// </summary>
    private sealed class RectState
    {
        private readonly RectTransform _rect;
        private readonly Transform _parent;
        private readonly int _index;
        private readonly Vector2 _min;
        private readonly Vector2 _max;
        private readonly Vector2 _pivot;
        private readonly Vector2 _size;
        private readonly Vector2 _position;

        internal RectState(RectTransform rect)
        {
            _rect = rect;
            _parent = rect.parent;
            _index = rect.GetSiblingIndex();
            _min = rect.anchorMin;
            _max = rect.anchorMax;
            _pivot = rect.pivot;
            _size = rect.sizeDelta;
            _position = rect.anchoredPosition;
        }

        internal void Restore()
        {
            // Skipped when the rect or its old parent has been destroyed.
            if (_rect == null || _parent == null)
            {
                return;
            }

            // The parent is restored first because SetParent with false keeps local values, which
            // the lines after it then overwrite.
            _rect.SetParent(_parent, false);
            _rect.SetSiblingIndex(_index);
            _rect.anchorMin = _min;
            _rect.anchorMax = _max;
            _rect.pivot = _pivot;
            _rect.sizeDelta = _size;
            _rect.anchoredPosition = _position;
        }
    }
}

/// <summary>
/// Keeps HearthkeeperPlugin.OpenContainer on the chest the inventory screen shows (and hands the
/// chest panel's state to the diagnostics), and lets the chest viewport scroll a selected chest
/// cell into view instead of the grid's own centring.
/// </summary>
[HarmonyPatch]
internal static class ChestViewportPatches
{
    // The screen refreshes its chest panel each frame while it is open, and drops the chest when it
    // goes out of reach; closing the screen ends it too.
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    [HarmonyPostfix]
    private static void Shown(InventoryGui __instance, Container ___m_currentContainer)
    {
        HearthkeeperPlugin.OpenContainer = ___m_currentContainer;
        Squirrel.ObserveChestPanel(__instance, "UpdateContainer", ___m_currentContainer);
    }

    // The closing state is logged while OpenContainer still names the chest the screen showed.
    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    [HarmonyPostfix]
    private static void Closed(InventoryGui __instance)
    {
        Squirrel.ObserveChestPanel(__instance, "Hide");
        HearthkeeperPlugin.OpenContainer = null;
    }

    [HarmonyPatch(typeof(ScrollRectEnsureVisible), "CenterOnItem")]
    [HarmonyPrefix]
    private static bool CenterOnItem(ScrollRectEnsureVisible __instance, RectTransform item)
    {
        // A Harmony prefix that returns false skips the native CenterOnItem, so the native
        // centring runs only when EnsureVisible declined.
        return !ChestViewportService.EnsureVisible(__instance, item);
    }
}
