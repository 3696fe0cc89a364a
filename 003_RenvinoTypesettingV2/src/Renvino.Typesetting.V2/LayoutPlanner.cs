/*
 * Builds a fixed layout plan from a typesetting AST by stacking its content top to bottom inside
 * the printable rectangle. GeometryBuilder flattens the root flow's children into outer items,
 * each with glyph cells relative to the item's own top-left corner. CreatePlan then picks one
 * permille scale that fits the whole stack, centres each item horizontally, turns every local
 * glyph into a placement whose transform comes from glyph metrics, and spreads leftover height
 * according to the gap policy. Under FitEnds, items are then re-spaced by measured ink. Node
 * bounds, hit targets and a SHA-256 content hash are built last from the final placements. The
 * arithmetic uses checked long integers.
 */
using System.Globalization;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renvino.Typesetting.V2;

/// <summary>AST와 IGlyphMetricsSource만으로 결정적 전역 배치를 만든다.</summary>
public sealed class LayoutPlanner
{
    /// <summary>
    /// Stamped on every plan and written into the content hash of non-empty plans, so changing it
    /// changes those hashes.
    /// </summary>
    public const string CurrentEngineVersion = "2.0.0";
    /// <summary>
    /// Queried once per glyph when its transform is built, and again for each glyph when FitEnds
    /// measures ink, so the same inputs must give the same metrics for plans and hashes to repeat.
    /// </summary>
    private readonly IGlyphMetricsSource _metricsSource;

    public LayoutPlanner(IGlyphMetricsSource metricsSource)
    {
        _metricsSource = metricsSource ?? throw new ArgumentNullException(nameof(metricsSource));
    }

    /// <summary>
    /// Validation runs before the root check, so a bad request is reported even when the root is
    /// not a flow.
    /// </summary>
    public LayoutPlan CreatePlan(TypesettingAstDocument ast, LayoutRequest request)
    {
        ArgumentNullException.ThrowIfNull(ast);
        ArgumentNullException.ThrowIfNull(request);
        ValidateRequest(ast, request);
        if (ast.Root is not FlowNode root)
            throw new InvalidOperationException("LayoutPlan root는 flow여야 합니다.");

        var geometryBuilder = new GeometryBuilder(request);
        var outer = geometryBuilder.BuildOuterItems(root.Children);
        var warnings = new List<LayoutWarning>();
        // Happens when the root flow yields no items, for example a flow with no children or
        // spaces whose count is zero.
        if (outer.Count == 0) return CreateEmptyPlan(ast, request, warnings);

        // Rounded to the nearest micrometre: NominalEmUm 10000 with LetterGapPermille 100 gives a
        // gap of 1000.
        var gap = MulDiv(request.NominalEmUm, request.LetterGapPermille, 1000);
        var naturalWidth = outer.Max(item => item.WidthUm);
        // Gaps fall only between items: three items 10000 high with a gap of 1000 give 32000.
        var naturalHeight = outer.Sum(item => item.HeightUm) + gap * Math.Max(0, outer.Count - 1);
        // Possible when every item has zero width, for example when all weights are zero or the
        // horizontal runs are empty.
        if (naturalWidth <= 0 || naturalHeight <= 0) throw new InvalidOperationException("조판 자연 크기는 0보다 커야 합니다.");

        // Flooring keeps the scaled stack within the printable box. A 200000 × 300000 box and a
        // natural size of 10000 × 32000 give 20000 by width and 9375 by height, so the scale is
        // 9375.
        var globalScaleByWidth = MulDivFloor(request.PrintableRectUm.Width, 1000, naturalWidth);
        var globalScaleByHeight = MulDivFloor(request.PrintableRectUm.Height, 1000, naturalHeight);
        // The scale never drops below 1 permille. The checked cast throws if the ratio does not
        // fit in an int.
        var globalScale = checked((int)Math.Max(1, Math.Min(globalScaleByWidth, globalScaleByHeight)));
        var scaledGap = Scale(gap, globalScale);
        // Each height is scaled and rounded on its own, and the leftover space comes from the sum
        // of these rounded heights rather than from the scaled natural height.
        var scaledHeights = outer.Select(item => Scale(item.HeightUm, globalScale)).ToArray();
        var scaledHeight = scaledHeights.Sum() + scaledGap * Math.Max(0, outer.Count - 1);
        var extra = Math.Max(0, request.PrintableRectUm.Height - scaledHeight);
        var cursorY = request.PrintableRectUm.Y;
        long perGapExtra = 0;
        // StartGap puts half the leftover space above the first item. Distributed and FitEnds
        // split it evenly across the gaps, and any other policy leaves the stack at the top. The
        // remainder of the integer division stays at the bottom: a leftover of 10 over 4 items
        // adds 3 to each of the 3 gaps, with 1 unused.
        switch (request.GapPolicy)
        {
            case GapPolicy.StartGap:
                cursorY += extra / 2;
                break;
            case GapPolicy.Distributed:
            case GapPolicy.FitEnds:
                if (outer.Count > 1) perGapExtra = extra / (outer.Count - 1);
                else cursorY += extra / 2;
                break;
        }

        var placements = new List<GlyphPlacement>();
        var hitTargets = new List<GlyphHitTarget>();
        var bounds = new Dictionary<string, RectUm>(StringComparer.Ordinal);
        var itemRanges = new List<(int Start, int End)>();
        var itemRects = new List<RectUm>();
        var itemCursor = cursorY;
        for (var itemIndex = 0; itemIndex < outer.Count; itemIndex++)
        {
            var item = outer[itemIndex];
            var placementStart = placements.Count;
            var scaledWidth = Scale(item.WidthUm, globalScale);
            var scaledHeightForItem = scaledHeights[itemIndex];
            // Centring uses integer halving, so an odd spare width leaves the extra micrometre on
            // the right.
            var itemX = request.PrintableRectUm.X + (request.PrintableRectUm.Width - scaledWidth) / 2;
            var itemRect = new RectUm(itemX, itemCursor, scaledWidth, scaledHeightForItem);
            // A glyph run gives one item per grapheme, and a space gives one item per count, so
            // several items can share a node id. AddBounds unions them into one rectangle.
            AddBounds(bounds, item.NodeId, itemRect);
            itemRects.Add(itemRect);

            foreach (var glyph in item.Glyphs)
            {
                // Each component of the local cell is scaled and rounded separately, so
                // neighbouring cells may differ by a micrometre.
                var cell = new RectUm(
                    itemX + Scale(glyph.CellRect.X, globalScale),
                    itemCursor + Scale(glyph.CellRect.Y, globalScale),
                    Scale(glyph.CellRect.Width, globalScale),
                    Scale(glyph.CellRect.Height, globalScale));
                var anchor = new GlyphAnchor(glyph.NodeId, glyph.GraphemeIndexInNode, glyph.SourceRange, glyph.Grapheme);
                var transform = CreateTransform(
                    request.FontProfile,
                    glyph.Grapheme,
                    glyph.ShapingDirection,
                    cell,
                    warnings,
                    glyph.NodeId);
                // The cell is passed both as the cell rectangle and as the clip rectangle.
                // ShiftPlacementRangeY later swaps the clip for the printable rectangle on any
                // glyph it moves.
                var placement = new GlyphPlacement(
                    anchor,
                    request.FontProfile.FontId,
                    request.FontProfile.FontSha256,
                    glyph.ShapingDirection,
                    null,
                    glyph.Grapheme,
                    cell,
                    transform,
                    cell);
                placements.Add(placement);
                hitTargets.Add(new GlyphHitTarget(anchor, cell));
                AddBounds(bounds, glyph.NodeId, cell);
            }

            // Stores a half-open range of placement indices for each item, in item order. Items
            // without glyphs, such as spaces, get empty ranges, which FitEnds relies on to skip
            // them.
            itemRanges.Add((placementStart, placements.Count));

            itemCursor += scaledHeightForItem;
            // The policy's extra spacing is added only between items, never after the last one.
            if (itemIndex + 1 < outer.Count) itemCursor += scaledGap + perGapExtra;
        }

        // FitEnds re-spaces items by ink after the first pass. A snapshot is taken first so the
        // shift of each item can be measured afterwards, and the hit targets and bounds are then
        // rebuilt from the moved placements.
        if (request.GapPolicy == GapPolicy.FitEnds && placements.Count > 0)
        {
            var unshifted = placements.ToArray();
            DistributeOuterInkAcrossPrintableEdges(placements, itemRanges, scaledHeights, request);
            hitTargets.Clear();
            hitTargets.AddRange(placements.Select(placement => new GlyphHitTarget(placement.Anchor, placement.CellRectUm)));
            bounds.Clear();
            for (var itemIndex = 0; itemIndex < outer.Count; itemIndex++)
            {
                var (start, end) = itemRanges[itemIndex];
                // Every glyph of an item moves by the same amount, so the first placement's change
                // is the item's shift. Empty items are never moved, so their shift is 0.
                var shift = end > start ? placements[start].CellRectUm.Y - unshifted[start].CellRectUm.Y : 0;
                AddBounds(bounds, outer[itemIndex].NodeId, itemRects[itemIndex] with { Y = itemRects[itemIndex].Y + shift });
            }
            foreach (var placement in placements) AddBounds(bounds, placement.Anchor.NodeId, placement.CellRectUm);
        }
        // The root gets the union of all recorded rectangles. If the root id also names a child,
        // AddBounds merges the two.
        AddBounds(bounds, root.NodeId, Union(bounds.Values));
        // Sorting by ordinal key gives a fixed output order no matter how the dictionary was
        // filled.
        var nodeBounds = bounds.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new LayoutNodeBounds(pair.Key, pair.Value)).ToArray();

        // The hash is taken after the FitEnds pass, so it covers the final positions.
        var hash = ComputeContentHash(ast, request, globalScale, placements);
        return new LayoutPlan
        {
            EngineVersion = CurrentEngineVersion,
            Dialect = ast.Dialect,
            LayoutProfileId = request.LayoutProfileId,
            CanvasUm = request.CanvasUm,
            PrintableRectUm = request.PrintableRectUm,
            GlobalScalePermille = globalScale,
            GlyphPlacements = placements,
            NodeBounds = nodeBounds,
            GlyphHitTargets = hitTargets,
            Warnings = warnings,
            ContentHash = hash,
        };
    }

    /// <summary>
    /// Moves the glyphs of each item that has any, so the first item's ink top meets the printable
    /// top and the last item's ink bottom meets the printable bottom. The space left over is split
    /// between neighbouring items by weight. If fewer than two items have glyphs, or the combined
    /// ink is taller than the printable height, the method returns and the first-pass positions
    /// stay.
    /// </summary>
    private void DistributeOuterInkAcrossPrintableEdges(
        List<GlyphPlacement> placements,
        IReadOnlyList<(int Start, int End)> itemRanges,
        IReadOnlyList<long> itemHeights,
        LayoutRequest request)
    {
        var nonEmpty = itemRanges
            .Select((range, itemIndex) => (ItemIndex: itemIndex, range.Start, range.End))
            .Where(item => item.End > item.Start)
            .ToArray();
        if (nonEmpty.Length < 2) return;

        // The ink of an item spans from the smallest ink top to the largest ink bottom of its
        // glyphs, in page coordinates. Its height is at least 1.
        var inks = nonEmpty.Select(item =>
        {
            var inkTop = long.MaxValue;
            var inkBottom = long.MinValue;
            for (var index = item.Start; index < item.End; index++)
            {
                inkTop = Math.Min(inkTop, InkTop(placements[index], request));
                inkBottom = Math.Max(inkBottom, InkBottom(placements[index], request));
            }

            return (InkTop: inkTop, InkBottom: inkBottom, InkHeight: Math.Max(1, inkBottom - inkTop));
        }).ToArray();
        var totalInkHeight = inks.Sum(item => item.InkHeight);
        var totalGap = request.PrintableRectUm.Height - totalInkHeight;
        if (totalGap < 0) return;

        var gapWeights = new List<long>();
        for (var index = 0; index + 1 < nonEmpty.Length; index++)
        {
            // The weight of a gap is the summed scaled height of the empty items skipped between
            // two inked items, or 1000 when they are adjacent. For example, A, a space 5000 high,
            // B, C gives weights 5000 and 1000. A total gap of 12000 then splits into 10000 and
            // 2000.
            var skippedItems = nonEmpty[index + 1].ItemIndex - nonEmpty[index].ItemIndex - 1;
            var skippedHeights = skippedItems > 0 ? itemHeights.Skip(nonEmpty[index].ItemIndex + 1).Take(skippedItems).Sum() : 1000L;
            gapWeights.Add(Math.Max(1, skippedHeights));
        }

        var totalWeight = gapWeights.Sum();
        var targetInkTop = request.PrintableRectUm.Y;
        var distributed = 0L;
        for (var index = 0; index < nonEmpty.Length; index++)
        {
            var item = nonEmpty[index];
            var ink = inks[index];
            ShiftPlacementRangeY(placements, item.Start, item.End, targetInkTop - ink.InkTop, request.PrintableRectUm);
            targetInkTop += ink.InkHeight;
            if (index < gapWeights.Count)
            {
                // The last gap takes whatever remains after the rounded shares, so the last item's
                // ink bottom lands at PrintableRectUm.Y + Height (unless its ink height was
                // clamped up to 1).
                var gapAdvance = index + 1 == gapWeights.Count
                    ? totalGap - distributed
                    : MulDiv(totalGap, gapWeights[index], totalWeight);
                distributed += gapAdvance;
                targetInkTop += gapAdvance;
            }
        }
    }

    /// <summary>
    /// Maps the glyph's top bound from font units to the page through the placement's vertical
    /// scale in parts per million and its vertical translation. This matches the page position
    /// because CreateTransform makes no shear.
    /// </summary>
    private long InkTop(GlyphPlacement placement, LayoutRequest request)
    {
        var metrics = _metricsSource.GetMetrics(request.FontProfile, placement.Grapheme, placement.ShapingDirection);
        return MulDivSignedRounded(metrics.BoundsTop, placement.Transform.M22Ppm, 1_000_000) + placement.Transform.DyUm;
    }

    /// <summary>
    /// The bottom counterpart of InkTop, using the same scale and translation.
    /// </summary>
    private long InkBottom(GlyphPlacement placement, LayoutRequest request)
    {
        var metrics = _metricsSource.GetMetrics(request.FontProfile, placement.Grapheme, placement.ShapingDirection);
        return MulDivSignedRounded(metrics.BoundsBottom, placement.Transform.M22Ppm, 1_000_000) + placement.Transform.DyUm;
    }

    /// <summary>
    /// Moves the cell and the transform translation by the same delta so the ink stays in its cell.
    /// A zero delta returns early, which leaves the clip equal to the cell.
    /// </summary>
    private static void ShiftPlacementRangeY(
        IList<GlyphPlacement> placements,
        int start,
        int end,
        long delta,
        RectUm printableRect)
    {
        if (delta == 0) return;

        for (var index = start; index < end; index++)
        {
            var placement = placements[index];
            placements[index] = placement with
            {
                CellRectUm = placement.CellRectUm with { Y = placement.CellRectUm.Y + delta },
                Transform = placement.Transform with { DyUm = placement.Transform.DyUm + delta },
                ClipRectUm = printableRect,
            };
        }
    }

    /// <summary>
    /// Fits the glyph's ink into the cell's safe area with one uniform scale. Horizontally it
    /// centres on an optical centre, vertically on the bounds centre. For example, a 10000 µm cell
    /// with padding 50000 and a cell width of 1000000 em-millionths gives safeX 500 and safeWidth
    /// 9000.
    /// </summary>
    private TransformMatrix CreateTransform(FontProfile profile, string grapheme, string shapingDirection, RectUm cell, List<LayoutWarning> warnings, string nodeId)
    {
        var metrics = _metricsSource.GetMetrics(profile, grapheme, shapingDirection);
        var safeX = MulDiv(cell.Width, profile.Cell.SafePaddingEmMillionths, profile.Cell.WidthEmMillionths);
        var safeY = MulDiv(cell.Height, profile.Cell.SafePaddingEmMillionths, profile.Cell.HeightEmMillionths);
        var safeWidth = Math.Max(1, cell.Width - safeX * 2);
        var safeHeight = Math.Max(1, cell.Height - safeY * 2);

        // Turns the safe size back into the em size that fits it: 9000 µm in a cell one em wide
        // gives an em of 9000 µm.
        var emWidth = MulDiv(safeWidth, 1_000_000, profile.Cell.WidthEmMillionths);
        var emHeight = MulDiv(safeHeight, 1_000_000, profile.Cell.HeightEmMillionths);
        
        // 세로/가로 동일 축소를 보장하는 스케일 (EM 단위 사용)
        var fittedEm = Math.Max(1, Math.Min(emWidth, emHeight));
        // Micrometres per font unit, in parts per million: an em of 9000 with UnitsPerEm 1000
        // gives 9000000, meaning 9 µm per unit.
        var finalScale = MulDiv(fittedEm, 1_000_000, profile.UnitsPerEm);

        var inkCenterX = (metrics.BoundsLeft + metrics.BoundsRight) / 2;
        var inkCenterY = (metrics.BoundsTop + metrics.BoundsBottom) / 2;
        // The optical offset is the weighted blend of the bounds centre and the mass centre, minus
        // the bounds centre, converted to micrometres. Bounds 100..700 with mass centre 460 and
        // weights 500/500 give 200 + 230 − 400 = 30 units, which is 270 µm at 9 µm per unit.
        var targetX = MulDiv(
            MulDiv(metrics.BoundsLeft + metrics.BoundsRight, profile.OpticalCenter.BoundsWeightPermille, 2000) +
            MulDiv(metrics.MassCenterX, profile.OpticalCenter.MassWeightPermille, 1000) - inkCenterX,
            finalScale,
            1_000_000);
        // The offset is limited to a fraction of the fitted em, given in millionths.
        var maxShift = MulDiv(fittedEm, profile.OpticalCenter.MaximumShiftEmMillionths, 1_000_000);
        targetX = Math.Clamp(targetX, -maxShift, maxShift);

        // Subtracting targetX moves the glyph left when its mass sits right of its bounds centre,
        // which pulls the mass toward the middle of the cell.
        var baseDx = cell.X + cell.Width / 2 - MulDiv(inkCenterX, finalScale, 1_000_000) - targetX;
        var baseDy = cell.Y + cell.Height / 2 - MulDiv(inkCenterY, finalScale, 1_000_000);
        // Pushes the ink back inside the safe area. When the ink is wider or taller than that
        // area, the right and bottom corrections run last and win.
        if (profile.OpticalCenter.ClampInkToCell)
        {
            var left = MulDiv(metrics.BoundsLeft, finalScale, 1_000_000) + baseDx;
            var right = MulDiv(metrics.BoundsRight, finalScale, 1_000_000) + baseDx;
            var top = MulDiv(metrics.BoundsTop, finalScale, 1_000_000) + baseDy;
            var bottom = MulDiv(metrics.BoundsBottom, finalScale, 1_000_000) + baseDy;
            var safeLeft = cell.X + safeX;
            var safeRight = cell.X + cell.Width - safeX;
            var safeTop = cell.Y + safeY;
            var safeBottom = cell.Y + cell.Height - safeY;
            if (left < safeLeft) baseDx += safeLeft - left;
            if (right > safeRight) baseDx -= right - safeRight;
            if (top < safeTop) baseDy += safeTop - top;
            if (bottom > safeBottom) baseDy -= bottom - safeBottom;
        }
        // Uniform scale on both diagonal entries, no shear, and a translation in micrometres.
        // InkTop and InkBottom read M22Ppm and DyUm from this matrix.
        return new TransformMatrix(finalScale, 0, 0, finalScale, baseDx, baseDy);
    }

    /// <summary>
    /// The hash covers only the dialect, the source text and a fixed marker. The same empty source
    /// therefore gives the same hash whatever the request.
    /// </summary>
    private static LayoutPlan CreateEmptyPlan(TypesettingAstDocument ast, LayoutRequest request, IReadOnlyList<LayoutWarning> warnings)
    {
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(
            $"renvino-layout-v1\n{ast.Dialect}\n{ast.SourceText}\nempty"))).ToLowerInvariant();
        return new LayoutPlan
        {
            EngineVersion = CurrentEngineVersion,
            Dialect = ast.Dialect,
            LayoutProfileId = request.LayoutProfileId,
            CanvasUm = request.CanvasUm,
            PrintableRectUm = request.PrintableRectUm,
            GlobalScalePermille = 1000,
            GlyphPlacements = Array.Empty<GlyphPlacement>(),
            NodeBounds = Array.Empty<LayoutNodeBounds>(),
            GlyphHitTargets = Array.Empty<GlyphHitTarget>(),
            Warnings = warnings,
            ContentHash = hash,
        };
    }

    /// <summary>
    /// Builds text from newline- and pipe-separated fields (the request, the font identity, the
    /// scale, then each placement's anchor, cell and translation, in order) and returns the
    /// lowercase hex of its SHA-256.
    /// </summary>
    private static string ComputeContentHash(TypesettingAstDocument ast, LayoutRequest request, int scale, IEnumerable<GlyphPlacement> placements)
    {
        var material = new StringBuilder();
        material.Append("renvino-layout-v1\n").Append(CurrentEngineVersion).Append('\n')
            .Append(ast.Dialect).Append('\n').Append(ast.SourceText).Append('\n')
            .Append(request.LayoutProfileId).Append('\n')
            .Append(request.FontProfile.FontId).Append('\n').Append(request.FontProfile.FontSha256).Append('\n')
            .Append(scale.ToString(CultureInfo.InvariantCulture)).Append('\n');
        foreach (var placement in placements)
        {
            material.Append(placement.Anchor.NodeId).Append('|').Append(placement.Anchor.GraphemeIndexInNode).Append('|')
                .Append(placement.Grapheme).Append('|').Append(placement.ShapingDirection).Append('|')
                .Append(placement.CellRectUm.X).Append(',').Append(placement.CellRectUm.Y).Append(',')
                .Append(placement.CellRectUm.Width).Append(',').Append(placement.CellRectUm.Height).Append('|')
                .Append(placement.Transform.DxUm).Append(',').Append(placement.Transform.DyUm).Append('\n');
        }
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(material.ToString()))).ToLowerInvariant();
    }

    /// <summary>
    /// The weight sum must be 1000 because CreateTransform blends the bounds centre and the mass
    /// centre with these weights as parts of a whole.
    /// </summary>
    private static void ValidateRequest(TypesettingAstDocument ast, LayoutRequest request)
    {
        if (!TypesettingDialects.IsKnown(ast.Dialect)) throw new InvalidOperationException("알 수 없는 AST dialect입니다.");
        if (request.CanvasUm.Width <= 0 || request.CanvasUm.Height <= 0) throw new ArgumentOutOfRangeException(nameof(request.CanvasUm));
        if (request.PrintableRectUm.Width <= 0 || request.PrintableRectUm.Height <= 0) throw new ArgumentOutOfRangeException(nameof(request.PrintableRectUm));
        if (request.NominalEmUm <= 0) throw new ArgumentOutOfRangeException(nameof(request.NominalEmUm));
        if (request.FontProfile.UnitsPerEm <= 0) throw new ArgumentOutOfRangeException(nameof(request.FontProfile.UnitsPerEm));
        if (request.FontProfile.OpticalCenter.BoundsWeightPermille + request.FontProfile.OpticalCenter.MassWeightPermille != 1000)
            throw new InvalidOperationException("광학 중심 weight 합은 1000이어야 합니다.");
    }

    /// <summary>
    /// Scales by a permille value with rounding: 9375 applied to 10000 gives 93750.
    /// </summary>
    private static long Scale(long value, int scalePermille) => MulDiv(value, scalePermille, 1000);
    /// <summary>
    /// Rounds half away from zero: 5/2 gives 3 and −5/2 gives −3. An overflow in the product or the
    /// rounding throws OverflowException.
    /// </summary>
    private static long MulDiv(long value, long multiplier, long divisor)
    {
        if (divisor == 0) throw new DivideByZeroException();
        var product = checked(value * multiplier);
        return product < 0 ? checked(-((-product + divisor / 2) / divisor)) : checked(product + divisor / 2) / divisor;
    }

    /// <summary>
    /// Rounds the same way as MulDiv but rejects a divisor that is not positive.
    /// </summary>
    private static long MulDivSignedRounded(long value, long multiplier, long divisor)
    {
        if (divisor <= 0) throw new ArgumentOutOfRangeException(nameof(divisor));
        var product = checked(value * multiplier);
        return product < 0
            ? checked(-((-product + divisor / 2) / divisor))
            : checked(product + divisor / 2) / divisor;
    }

    /// <summary>
    /// Truncates toward zero, which is floor for the non-negative sizes it gets, so a fitted scale
    /// never overshoots.
    /// </summary>
    private static long MulDivFloor(long value, long multiplier, long divisor)
    {
        if (divisor == 0) throw new DivideByZeroException();
        return checked(value * multiplier) / divisor;
    }
    /// <summary>
    /// The first rectangle for an id is stored as it is. Later ones are merged into the stored
    /// bounding box.
    /// </summary>
    private static void AddBounds(IDictionary<string, RectUm> bounds, string nodeId, RectUm rect) =>
        bounds[nodeId] = bounds.TryGetValue(nodeId, out var existing) ? Union(existing, rect) : rect;
    /// <summary>
    /// An empty sequence gives a zero-size rectangle at the origin.
    /// </summary>
    private static RectUm Union(IEnumerable<RectUm> rects)
    {
        using var enumerator = rects.GetEnumerator();
        if (!enumerator.MoveNext()) return new RectUm(0, 0, 0, 0);
        var result = enumerator.Current;
        while (enumerator.MoveNext()) result = Union(result, enumerator.Current);
        return result;
    }
    /// <summary>
    /// The smallest rectangle that holds both, built from their minimum origins and maximum far
    /// edges.
    /// </summary>
    private static RectUm Union(RectUm left, RectUm right)
    {
        var x = Math.Min(left.X, right.X);
        var y = Math.Min(left.Y, right.Y);
        var rightEdge = Math.Max(left.X + left.Width, right.X + right.Width);
        var bottom = Math.Max(left.Y + left.Height, right.Y + right.Height);
        return new RectUm(x, y, rightEdge - x, bottom - y);
    }

    /// <summary>
    /// A glyph whose cell is measured in micrometres from its outer item's top-left corner, before
    /// the global scale is applied.
    /// </summary>
    private sealed record LocalGlyph(
        string NodeId,
        int GraphemeIndexInNode,
        string Grapheme,
        SourceRange SourceRange,
        string ShapingDirection,
        RectUm CellRect);

    /// <summary>
    /// One unit of the vertical stack, with its natural size and its local glyphs. A space has no
    /// glyphs.
    /// </summary>
    private sealed record GeometryItem(string NodeId, long WidthUm, long HeightUm, IReadOnlyList<LocalGlyph> Glyphs);

    /// <summary>
    /// Turns AST nodes into GeometryItems. Sizes come from the nominal em and the cell proportions
    /// of the font profile.
    /// </summary>
    private sealed class GeometryBuilder
    {
        private readonly LayoutRequest _request;
        private readonly long _cellWidth;
        private readonly long _cellHeight;
        private readonly long _compoundGap;

        public GeometryBuilder(LayoutRequest request)
        {
            _request = request;
            // For example, an em of 10000 µm and a cell width of 1000000 em-millionths give a cell
            // 10000 wide.
            _cellWidth = MulDiv(request.NominalEmUm, request.FontProfile.Cell.WidthEmMillionths, 1_000_000);
            _cellHeight = MulDiv(request.NominalEmUm, request.FontProfile.Cell.HeightEmMillionths, 1_000_000);
            _compoundGap = MulDiv(request.NominalEmUm, request.CompoundGapPermille, 1000);
        }

        /// <summary>
        /// Each grapheme of a glyph run becomes its own item, so letter gaps fall between
        /// graphemes. Nested flows are spliced in through recursion, the other supported nodes give
        /// one item each, and any other node type throws.
        /// </summary>
        public List<GeometryItem> BuildOuterItems(IReadOnlyList<AstNode> nodes)
        {
            var items = new List<GeometryItem>();
            foreach (var node in nodes)
            {
                switch (node)
                {
                    case GlyphRunNode run:
                        for (var index = 0; index < run.Graphemes.Count; index++) items.Add(BuildVerticalGlyph(run, index));
                        break;
                    case SpaceNode space:
                        // Each counted space adds one empty item, so a count of zero adds none.
                        for (var i = 0; i < space.SpaceCount; i++)
                            items.Add(new GeometryItem(space.NodeId, Weighted(_cellWidth, space.RelativeWeightPermille),
                                Weighted(_cellHeight, space.RelativeWeightPermille), Array.Empty<LocalGlyph>()));
                        break;
                    case HorizontalRunNode horizontal:
                        items.Add(BuildHorizontal(horizontal));
                        break;
                    case CompoundBlockNode compound:
                        items.Add(BuildCompound(compound));
                        break;
                    case AtomicGroupNode atomic:
                        items.Add(BuildAtomic(atomic));
                        break;
                    case FillWidthNode fillWidth:
                        // The child's geometry is used unchanged, under the fill-width node's id.
                        items.Add(BuildSingleNode(fillWidth.Child, fillWidth.NodeId));
                        break;
                    case FlowNode flow:
                        items.AddRange(BuildOuterItems(flow.Children));
                        break;
                    default:
                        throw new NotSupportedException($"지원하지 않는 AST node: {node.GetType().Name}");
                }
            }
            return items;
        }

        /// <summary>
        /// One weighted cell at the local origin, marked for vertical shaping.
        /// </summary>
        private GeometryItem BuildVerticalGlyph(GlyphRunNode run, int index)
        {
            var width = Weighted(_cellWidth, run.RelativeWeightPermille);
            var height = Weighted(_cellHeight, run.RelativeWeightPermille);
            var grapheme = run.Graphemes[index];
            return new GeometryItem(run.NodeId, width, height, new[]
            {
                new LocalGlyph(run.NodeId, index, grapheme.Text, grapheme.SourceRange, GlyphShapingDirections.Vertical, new RectUm(0, 0, width, height))
            });
        }

        /// <summary>
        /// Places the graphemes side by side, one weighted cell each. The item is as wide as all of
        /// them together, so an empty run is 0 wide.
        /// </summary>
        private GeometryItem BuildHorizontal(HorizontalRunNode run)
        {
            var width = Weighted(_cellWidth, run.RelativeWeightPermille);
            var height = Weighted(_cellHeight, run.RelativeWeightPermille);
            var glyphs = new List<LocalGlyph>();
            for (var index = 0; index < run.Graphemes.Count; index++)
            {
                var grapheme = run.Graphemes[index];
                glyphs.Add(new LocalGlyph(run.NodeId, index, grapheme.Text, grapheme.SourceRange, GlyphShapingDirections.Horizontal, new RectUm(width * index, 0, width, height)));
            }
            return new GeometryItem(run.NodeId, width * run.Graphemes.Count, height, glyphs);
        }

        /// <summary>
        /// Children are built and laid out at their own weights first, then the whole box and every
        /// glyph cell are scaled by the compound's weight, which also scales the gaps. An empty
        /// child list makes Max throw.
        /// </summary>
        private GeometryItem BuildCompound(CompoundBlockNode compound)
        {
            var children = compound.Children.Select(child => BuildSingleNode(child, child.NodeId)).ToArray();
            var glyphs = new List<LocalGlyph>();
            if (compound.Orientation == "rows")
            {
                // Rows stack children and centre each one horizontally. Widths 10000 and 20000,
                // heights 10000 and a gap of 500 give a 20000 × 20500 box, with the first child at
                // x 5000.
                var width = children.Max(child => child.WidthUm);
                var height = children.Sum(child => child.HeightUm) + _compoundGap * Math.Max(0, children.Length - 1);
                var y = 0L;
                foreach (var child in children)
                {
                    var x = (width - child.WidthUm) / 2;
                    glyphs.AddRange(Translate(child.Glyphs, x, y));
                    y += child.HeightUm + _compoundGap;
                }
                return new GeometryItem(compound.NodeId, Weighted(width, compound.RelativeWeightPermille), Weighted(height, compound.RelativeWeightPermille), ScaleGlyphs(glyphs, compound.RelativeWeightPermille));
            }
            else if (compound.Orientation == "columns")
            {
                // Columns place children side by side and centre each one vertically.
                var width = children.Sum(child => child.WidthUm) + _compoundGap * Math.Max(0, children.Length - 1);
                var height = children.Max(child => child.HeightUm);
                var x = 0L;
                foreach (var child in children)
                {
                    var y = (height - child.HeightUm) / 2;
                    glyphs.AddRange(Translate(child.Glyphs, x, y));
                    x += child.WidthUm + _compoundGap;
                }
                return new GeometryItem(compound.NodeId, Weighted(width, compound.RelativeWeightPermille), Weighted(height, compound.RelativeWeightPermille), ScaleGlyphs(glyphs, compound.RelativeWeightPermille));
            }
            else
            {
                throw new InvalidOperationException("알 수 없는 compound orientation: " + compound.Orientation);
            }
        }

        /// <summary>
        /// Overlays all children, each centred in a box as wide and as tall as the largest child,
        /// then applies the group's weight.
        /// </summary>
        private GeometryItem BuildAtomic(AtomicGroupNode atomic)
        {
            var children = atomic.Children.Select(child => BuildSingleNode(child, child.NodeId)).ToArray();
            var width = children.Max(child => child.WidthUm);
            var height = children.Max(child => child.HeightUm);
            var glyphs = new List<LocalGlyph>();
            foreach (var child in children)
            {
                var x = (width - child.WidthUm) / 2;
                var y = (height - child.HeightUm) / 2;
                glyphs.AddRange(Translate(child.Glyphs, x, y));
            }
            return new GeometryItem(atomic.NodeId, Weighted(width, atomic.RelativeWeightPermille), Weighted(height, atomic.RelativeWeightPermille), ScaleGlyphs(glyphs, atomic.RelativeWeightPermille));
        }

        /// <summary>
        /// Collapses one node into a single item. Glyph runs and nested flows are stacked without
        /// letter gaps, unlike at the outer level. The item takes outerNodeId, while its glyphs
        /// keep their own node ids.
        /// </summary>
        private GeometryItem BuildSingleNode(AstNode node, string outerNodeId)
        {
            switch (node)
            {
                case GlyphRunNode run:
                    var verticalParts = Enumerable.Range(0, run.Graphemes.Count).Select(index => BuildVerticalGlyph(run, index)).ToArray();
                    var width = verticalParts.Max(part => part.WidthUm);
                    var height = verticalParts.Sum(part => part.HeightUm);
                    var y = 0L;
                    var glyphs = new List<LocalGlyph>();
                    foreach (var part in verticalParts)
                    {
                        glyphs.AddRange(Translate(part.Glyphs, (width - part.WidthUm) / 2, y));
                        y += part.HeightUm;
                    }
                    return new GeometryItem(outerNodeId, width, height, glyphs);
                case HorizontalRunNode horizontal:
                    // Only the item's id changes, so glyph bounds are still recorded under the
                    // inner node ids.
                    return BuildHorizontal(horizontal) with { NodeId = outerNodeId };
                case CompoundBlockNode compound:
                    return BuildCompound(compound) with { NodeId = outerNodeId };
                case AtomicGroupNode atomic:
                    return BuildAtomic(atomic) with { NodeId = outerNodeId };
                case FillWidthNode fillWidth:
                    return BuildSingleNode(fillWidth.Child, outerNodeId);
                case FlowNode flow:
                    var flowItems = BuildOuterItems(flow.Children);
                    var flowWidth = flowItems.Max(part => part.WidthUm);
                    var flowHeight = flowItems.Sum(part => part.HeightUm);
                    var flowY = 0L;
                    var flowGlyphs = new List<LocalGlyph>();
                    foreach (var part in flowItems)
                    {
                        flowGlyphs.AddRange(Translate(part.Glyphs, (flowWidth - part.WidthUm) / 2, flowY));
                        flowY += part.HeightUm;
                    }
                    return new GeometryItem(outerNodeId, flowWidth, flowHeight, flowGlyphs);
                default:
                    throw new NotSupportedException("단일 geometry 미지원 node: " + node.GetType().Name);
            }
        }

        /// <summary>
        /// Evaluated lazily. The AddRange calls that consume it make the copies.
        /// </summary>
        private static IEnumerable<LocalGlyph> Translate(IEnumerable<LocalGlyph> glyphs, long x, long y) =>
            glyphs.Select(glyph => glyph with { CellRect = glyph.CellRect with { X = glyph.CellRect.X + x, Y = glyph.CellRect.Y + y } });

        /// <summary>
        /// Each rectangle component is weighted and rounded on its own.
        /// </summary>
        private static List<LocalGlyph> ScaleGlyphs(IEnumerable<LocalGlyph> glyphs, int weight) =>
            glyphs.Select(glyph => glyph with
            {
                CellRect = new RectUm(Weighted(glyph.CellRect.X, weight), Weighted(glyph.CellRect.Y, weight),
                    Weighted(glyph.CellRect.Width, weight), Weighted(glyph.CellRect.Height, weight)),
            }).ToList();

        /// <summary>
        /// Applies a relative weight in permille with MulDiv's rounding: 1500 on 10000 gives 15000.
        /// </summary>
        private static long Weighted(long value, int weightPermille) => MulDiv(value, weightPermille, 1000);
    }
}
