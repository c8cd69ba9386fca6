/*
 * Draws a cargo bay as a top-down grid: one empty rectangle per slot, then each placed box as a
 * coloured footprint, then one label per footprint stack. While a contract and box size are active
 * in Manual mode, the mouse shows a dashed ghost that previews the auto-stack result. Clicks raise
 * BoxPlaceRequested or BoxRemoveRequested instead of changing the placements, so the list only
 * changes through SetPlacements. Initialize must run first, because every other step returns early
 * while _bay is null. Refresh rebuilds the whole canvas, and several setters only store state that
 * the next Refresh or mouse move reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using DallaDex.Core.Models;
using DallaDex.Core.Services;

namespace DallaDex.Panel;

public partial class CargoBayControl : UserControl
{
    /// <summary>
    /// Each slot takes CellPixels plus one CellGap, so the stride is 28 px; cell x=3 starts at 2 +
    /// 3*28 = 86 px.
    /// </summary>
    private const double CellPixels = 26;
    private const double CellGap = 2;
    private CargoBayDefinition? _bay;
    /// <summary>
    /// Callbacks from the host that map a contract id to a box colour and tooltip text; either may
    /// be missing, and drawing then falls back to a default.
    /// </summary>
    private Func<Guid, Color>? _contractColor;
    private Func<Guid, string>? _contractTooltip;
    /// <summary>
    /// Holds only boxes on this bay's hardpoint, already filtered by SetPlacements; drawing,
    /// hit-testing and auto-stack previews all read this list.
    /// </summary>
    private List<CargoBoxPlacement> _placements = new();
    private HashSet<Guid> _highlightedIds = new();
    private HashSet<Guid> _loadIds = new();
    private HashSet<Guid> _deliverIds = new();
    /// <summary>
    /// The active contract, size and rotation together decide the ghost and what a left click
    /// proposes; all three must be set for either to happen.
    /// </summary>
    private Guid? _activeContractId;
    private CargoBoxSize? _activeBoxSize;
    private bool _isActiveBoxRotated;
    private BayMode _mode = BayMode.Manual;
    /// <summary>
    /// Ghost rectangles are tracked so the hover preview can be removed without rebuilding the
    /// whole canvas.
    /// </summary>
    private readonly List<Rectangle> _ghostRects = new();

    /// <summary>
    /// The control only proposes changes through these events; the host has to call SetPlacements
    /// for the grid to reflect them.
    /// </summary>
    public event Action<CargoBoxPlacement>? BoxPlaceRequested;
    public event Action<CargoBoxPlacement>? BoxRemoveRequested;
    /// <summary>
    /// Footprint keys already labelled during the current Refresh, so a stack of boxes gets a
    /// single label.
    /// </summary>
    private readonly HashSet<(int X, int Y, int W, int D)> _labeledFootprints = new();

    public enum BayMode { Auto, Manual }

    // Reused brushes for empty cells. Color is constant; only position/Visibility
    // changes, so reusing one instance across all empty cells + all Refresh cycles.
    private static readonly SolidColorBrush EmptyFill = Freeze(new SolidColorBrush(Color.FromRgb(18, 24, 37)));
    private static readonly SolidColorBrush EmptyStroke = Freeze(new SolidColorBrush(Color.FromRgb(31, 42, 61)));

    /// <summary>
    /// A frozen brush cannot change, which lets one instance be shared by every empty cell across
    /// all refreshes.
    /// </summary>
    private static SolidColorBrush Freeze(SolidColorBrush b) { b.Freeze(); return b; }

    public CargoBayControl() => InitializeComponent();

    // ---------------- Public API ----------------

    public void Initialize(CargoBayDefinition bay, Func<Guid, Color> contractColor, Func<Guid, string> contractTooltip)
    {
        _bay = bay;
        _contractColor = contractColor;
        _contractTooltip = contractTooltip;
        BayLabelText.Text = bay.Label.ToUpperInvariant();
        // The canvas has to be sized from the slot counts before Refresh draws into it.
        SizeCanvas();
        Refresh();
    }

    public void SetPlacements(IEnumerable<CargoBoxPlacement> placements, HashSet<Guid>? onShipContractIds = null)
    {
        // Before Initialize the call is ignored and the given placements are dropped.
        if (_bay is null) return;
        var filtered = placements.Where(p => p.Hardpoint == _bay.Hardpoint);
        // A null set means no contract filter; a non-null set, even an empty one, keeps only those
        // contracts.
        if (onShipContractIds is not null) filtered = filtered.Where(p => onShipContractIds.Contains(p.ContractId));
        _placements = filtered.ToList();
        Refresh();
    }

    public void SetContractColorLookup(Func<Guid, Color> contractColor)
    {
        _contractColor = contractColor;
        Refresh();
    }

    public void SetActiveContract(Guid? contractId)
    {
        _activeContractId = contractId;
        // Clearing the ghost is enough here; the next mouse move redraws it with the new contract.
        ClearGhost();
    }

    public void SetHighlightedContracts(HashSet<Guid>? ids)
    {
        // Does not call Refresh, so new highlights appear only on the next redraw; the
        // load/deliver sets behave the same way.
        _highlightedIds = ids ?? new HashSet<Guid>();
    }

    public void SetLoadDeliverSets(HashSet<Guid>? loadIds, HashSet<Guid>? deliverIds)
    {
        _loadIds = loadIds ?? new HashSet<Guid>();
        _deliverIds = deliverIds ?? new HashSet<Guid>();
    }

    public void SetActiveBoxSize(CargoBoxSize? size)
    {
        _activeBoxSize = size;
        ClearGhost();
    }

    public void SetActiveBoxRotated(bool rotated)
    {
        _isActiveBoxRotated = rotated;
        ClearGhost();
    }

    /// <summary>
    /// Swaps to the rotated size only when rotation is on, so the ghost, bounds check and
    /// auto-stack all use the same footprint.
    /// </summary>
    private CargoBoxSize? EffectiveActiveBoxSize => _activeBoxSize is null ? null
        : (_isActiveBoxRotated ? _activeBoxSize.Rotated() : _activeBoxSize);

    /// <summary>
    /// Only the compact case changes the border; passing false shows the texts again but leaves
    /// padding, border and background as they are.
    /// </summary>
    public void SetCompactMode(bool compact)
    {
        BayLabelText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        CapacityText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        if (compact)
        {
            OuterBorder.Padding = new Thickness(0);
            OuterBorder.BorderThickness = new Thickness(0);
            OuterBorder.CornerRadius = new CornerRadius(0);
            OuterBorder.Background = Brushes.Transparent;
        }
    }

    public void SetMode(BayMode mode)
    {
        _mode = mode;
        ClearGhost();
    }

    public void Refresh()
    {
        if (_bay is null) return;

        // Clearing Children also drops any ghost rectangles, so the tracking list is emptied to
        // match.
        GridCanvas.Children.Clear();
        _ghostRects.Clear();
        _labeledFootprints.Clear();

        // Draw grid background cells
        DrawEmptyCells();

        // Draw placed boxes
        DrawBoxes();

        // Update capacity text
        UpdateCapacityText();
    }

    // ---------------- Rendering ----------------

    private void SizeCanvas()
    {
        if (_bay is null) return;
        // Adds one trailing gap after the last cell; a 10-slot row is 10*28 + 2 = 282 px.
        GridCanvas.Width  = _bay.Slots.X * (CellPixels + CellGap) + CellGap;
        GridCanvas.Height = _bay.Slots.Y * (CellPixels + CellGap) + CellGap;
    }

    private static (double left, double top) CellPosition(int x, int y)
        => (CellGap + x * (CellPixels + CellGap), CellGap + y * (CellPixels + CellGap));

    /// <summary>
    /// Omits the gap after the last cell, so a footprint covers the gaps inside it; 2 cells give
    /// 2*26 + 2 = 54 px.
    /// </summary>
    private static (double w, double h) FootprintSize(int wCells, int dCells)
        => (wCells * CellPixels + (wCells - 1) * CellGap,
            dCells * CellPixels + (dCells - 1) * CellGap);

    private void DrawEmptyCells()
    {
        if (_bay is null) return;

        // Draws all X*Y slots on every Refresh, whether or not a box covers them.
        for (int cx = 0; cx < _bay.Slots.X; cx++)
        {
            for (int cy = 0; cy < _bay.Slots.Y; cy++)
            {
                var (left, top) = CellPosition(cx, cy);

                var rect = new Rectangle
                {
                    Width = CellPixels,
                    Height = CellPixels,
                    Fill = EmptyFill,
                    Stroke = EmptyStroke,
                    StrokeThickness = 1,
                    RadiusX = 2,
                    RadiusY = 2
                };

                Canvas.SetLeft(rect, left);
                Canvas.SetTop(rect, top);
                GridCanvas.Children.Add(rect);
            }
        }
    }

    private void DrawBoxes()
    {
        if (_bay is null) return;

        // Boxes that share a footprint are drawn in list order, so later entries sit on top.
        foreach (var box in _placements)
        {
            // pos: absolute pixel position of the box's top-left (facing-edge) corner
            var (left, top) = CellPosition(box.X, box.Y);
            // footWidth/footDepth: pixel span of footprint in X and Y
            var (footWidth, footDepth) = FootprintSize(box.W, box.D);

            // Falls back to a fixed cyan when no colour lookup is set.
            var baseColor = _contractColor?.Invoke(box.ContractId) ?? Color.FromRgb(0x00, 0xA6, 0xC2);

            var baseBrush = new SolidColorBrush(baseColor);
            baseBrush.Freeze();

            var strokeBrush = new SolidColorBrush(Color.FromArgb(0xE0, baseColor.R, baseColor.G, baseColor.B));
            strokeBrush.Freeze();

            bool isHighlighted = _highlightedIds.Contains(box.ContractId);
            bool isDeliver = _deliverIds.Contains(box.ContractId);
            // A highlighted delivery box gets a grey outline instead of white, and its fill drops
            // to alpha 0x60 so it reads as outgoing.
            var selectStroke = isDeliver
                ? new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66))
                : new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF));

            // Body rect. Drawn first so footprint labels paint on top.
            var bodyRect = new Rectangle
            {
                Width = footWidth,
                Height = footDepth,
                Fill = isDeliver
                    ? new SolidColorBrush(Color.FromArgb(0x60, baseColor.R, baseColor.G, baseColor.B))
                    : baseBrush,
                Stroke = isHighlighted ? selectStroke : strokeBrush,
                StrokeThickness = isHighlighted ? 2 : 1,
                RadiusX = 2,
                RadiusY = 2,
                Tag = box,
                Cursor = _mode == BayMode.Manual ? Cursors.Hand : Cursors.Arrow,
                ToolTip = BuildBoxTooltip(box)
            };

            Canvas.SetLeft(bodyRect, left);
            Canvas.SetTop(bodyRect, top);
            GridCanvas.Children.Add(bodyRect);
        }

        // SCU labels — one per footprint cluster.
        // A cluster = all placements sharing exactly the same top-left cell + footprint.
        // Skip if this footprint already has a label this cycle (covers multi-layer overstack).
        foreach (var box in _placements)
        {
            // Labels run in a second pass so they paint above every body, not just the ones drawn
            // before them.
            var footKey = (box.X, box.Y, box.W, box.D);
            if (_labeledFootprints.Contains(footKey)) continue;

            var (left, top) = CellPosition(box.X, box.Y);
            var (footWidth, footDepth) = FootprintSize(box.W, box.D);

            string labelText = BuildStackLabel(box.X, box.Y, box.W, box.D);
            DrawBoxLabel(labelText, left, top, footWidth, footDepth);
            _labeledFootprints.Add(footKey);
        }
    }

    /// <summary>Single value for one box, "size×count" if uniform (e.g. "4×3"), sizes joined by "+" in descending order if mixed (e.g. "2+1").</summary>
    private string BuildStackLabel(int x, int y, int w, int d)
    {
        // Collects SCU sizes only for exact footprint matches; three 4s give "4×3", while a 1 and
        // a 2 give "2+1".
        var sizes = new List<int>();
        foreach (var p in _placements)
        {
            if (p.X == x && p.Y == y && p.W == w && p.D == d) sizes.Add(p.SizeScu);
        }
        if (sizes.Count == 0) return string.Empty;
        if (sizes.Count == 1) return sizes[0].ToString();

        int first = sizes[0];
        if (sizes.TrueForAll(s => s == first))
            return $"{first}×{sizes.Count}";

        // Mixed - order by descending size
        sizes.Sort((a, b) => b.CompareTo(a));
        return string.Join("+", sizes);
    }

    // ---------------- Label overlay ----------------

    private void DrawBoxLabel(string labelText, double left, double top, double w, double h)
    {
        var minDim = Math.Min(w, h);
        // Font size follows the shorter side: a 1-cell side (26 px) gets 10, 2 cells (54 px) get
        // 13, 3 cells (82 px) get 16.
        double fontSize = minDim < 30 ? 10 : (minDim < 60 ? 13 : 16);

        var textBlock = new TextBlock
        {
            Text = labelText,
            FontSize = fontSize,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 4,
                ShadowDepth = 0,
                Opacity = 1.0
            }
        };

        // The border spans the footprint so the text centres in it, and it ignores hit-testing so
        // the body rectangle beneath still shows its tooltip and hand cursor.
        var border = new Border
        {
            Width = w,
            Height = h,
            Child = textBlock,
            IsHitTestVisible = false,
            Background = Brushes.Transparent
        };

        Canvas.SetLeft(border, left);
        Canvas.SetTop(border, top);
        GridCanvas.Children.Add(border);
    }

    // ---------------- Mouse handlers ----------------

    private void GridCanvas_MouseMove(object sender, MouseEventArgs e)
    {
        if (_bay is null) return;
        // The ghost only appears in Manual mode with both a contract and a size chosen.
        if (_mode != BayMode.Manual) return;
        if (_activeContractId is null) return;
        var size = EffectiveActiveBoxSize;
        if (size is null) return;

        var pos = e.GetPosition(GridCanvas);
        var (cx, cy) = PositionToCell(pos);

        if (cx < 0 || cy < 0) { ClearGhost(); return; }

        // The previous ghost is always removed first, so at most one preview is on the canvas.
        ClearGhost();

        // Ghost shows the rotated footprint
        if (cx + size.FootprintW > _bay.Slots.X || cy + size.FootprintD > _bay.Slots.Y)
        {
            // Off-grid: just draw outline in red, no stack attempt
            DrawGhost(cx, cy, size, false);
            return;
        }

        // Preview auto-stack: would the loader drop a box here?
        var preview = CargoLoadoutValidator.TryAutoStackBox(size, cx, cy, _activeContractId.Value,
            _bay.Hardpoint, _bay, _placements);
        // Uses the same TryAutoStackBox call as a left click, so a green ghost means a click at
        // this cell would propose a placement and red means it would do nothing.
        DrawGhost(cx, cy, size, preview is not null);
    }

    private void GridCanvas_MouseLeave(object sender, MouseEventArgs e)
    {
        ClearGhost();
    }

    private void DrawGhost(int x, int y, CargoBoxSize size, bool valid)
    {
        if (_bay is null) return;

        var (left, top) = CellPosition(x, y);
        // Clips the footprint to the grid edge; a 3-wide box at cx=8 in a 10-wide bay draws only 2
        // cells wide.
        var w = Math.Min(size.FootprintW, _bay.Slots.X - x);
        var d = Math.Min(size.FootprintD, _bay.Slots.Y - y);
        if (w <= 0 || d <= 0) return;
        var (width, height) = FootprintSize(w, d);

        var fillColor = valid
            ? Color.FromArgb(128, 0x00, 0xE0, 0x80)
            : Color.FromArgb(128, 0xE0, 0x40, 0x40);

        var rect = new Rectangle
        {
            Width = width,
            Height = height,
            Fill = new SolidColorBrush(fillColor),
            Stroke = new SolidColorBrush(valid
                ? Color.FromRgb(0x00, 0xFF, 0xA0)
                : Color.FromRgb(0xFF, 0x60, 0x60)),
            StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 2, 2 },
            RadiusX = 2,
            RadiusY = 2,
            IsHitTestVisible = false
        };

        Canvas.SetLeft(rect, left);
        Canvas.SetTop(rect, top);
        GridCanvas.Children.Add(rect);
        _ghostRects.Add(rect);
    }

    private void ClearGhost()
    {
        // Removes only the tracked rectangles, leaving cells, boxes and labels in place.
        foreach (var r in _ghostRects) GridCanvas.Children.Remove(r);
        _ghostRects.Clear();
    }

    private void GridCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_bay is null) return;
        if (_mode != BayMode.Manual) return;

        var pos = e.GetPosition(GridCanvas);
        var (cx, cy) = PositionToCell(pos);
        if (cx < 0 || cy < 0) return;

        if (_activeContractId is null) return;
        var size = EffectiveActiveBoxSize;
        if (size is null) return;

        var preview = CargoLoadoutValidator.TryAutoStackBox(
            size, cx, cy, _activeContractId.Value, _bay.Hardpoint, _bay, _placements);
        // The proposed placement from the validator is passed on as is; this control adds nothing
        // to _placements.
        if (preview is null) return; // No valid slot

        BoxPlaceRequested?.Invoke(preview);
    }

    private void GridCanvas_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_bay is null) return;
        if (_mode != BayMode.Manual) return;

        var pos = e.GetPosition(GridCanvas);
        var (cx, cy) = PositionToCell(pos);
        if (cx < 0 || cy < 0) return;

        // Removes the topmost box covering the clicked cell, not every box in that stack.
        var box = FindBoxAt(cx, cy);
        if (box is not null) BoxRemoveRequested?.Invoke(box);
    }

    private CargoBoxPlacement? FindBoxAt(int cellX, int cellY)
    {
        CargoBoxPlacement? best = null;
        foreach (var p in _placements)
        {
            if (cellX >= p.X && cellX < p.X + p.W && cellY >= p.Y && cellY < p.Y + p.D)
            {
                // Topmost means the largest Z+H; on a tie the earlier entry in the list wins.
                if (best is null || (p.Z + p.H) > (best.Z + best.H)) best = p;
            }
        }
        return best;
    }

    private (int x, int y) PositionToCell(Point p)
    {
        if (_bay is null) return (-1, -1);
        var cellSize = CellPixels + CellGap;
        // Shifts by the leading gap, so the gap to the right of a cell counts as that cell; x=28
        // gives floor(26/28)=0, and x=0 gives -1, which is rejected.
        var cx = (int)Math.Floor((p.X - CellGap) / cellSize);
        var cy = (int)Math.Floor((p.Y - CellGap) / cellSize);
        if (cx < 0 || cy < 0 || cx >= _bay.Slots.X || cy >= _bay.Slots.Y) return (-1, -1);
        return (cx, cy);
    }

    // ---------------- Tooltip helpers ----------------

    private string BuildBoxTooltip(CargoBoxPlacement box)
    {
        var contractLabel = _contractTooltip?.Invoke(box.ContractId) ?? "Unknown contract";
        // Shows the contract text, or "Unknown contract" without a lookup, plus the size and X,Y,Z
        // position.
        return $"{contractLabel}\n{box.SizeScu} SCU box at ({box.X},{box.Y},{box.Z})";
    }

    private void UpdateCapacityText()
    {
        if (_bay is null) { CapacityText.Text = ""; return; }
        // Only boxes on this bay count, because _placements is already filtered to its hardpoint.
        var loaded = CargoLoadoutValidator.LoadedScu(_placements);
        CapacityText.Text = $"{loaded} / {_bay.ScuCapacity} SCU";
    }
}
