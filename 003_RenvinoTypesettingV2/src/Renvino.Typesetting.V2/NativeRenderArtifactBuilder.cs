/*
 * Builds a 1-bit raster RenderArtifact from a LayoutPlan through a NativeFace.
 * NativeGlyphMetricsSource shapes each grapheme once per font hash, grapheme and direction, and
 * caches the single glyph id and metrics it yields. The builder uses that same source, so the
 * glyph ids it checks against the plan come from the same shaping that supplied the metrics. Build
 * validates each placement, converts its micrometre clip and transform into dot, 26.6 and 16.16
 * fixed-point values, and counts missing glyphs and ink that leaves its clip. It then passes every
 * glyph to RenderMono1 in one call, and all conversions share DivideRounded's rounding.
 */
using System.Globalization;
using System.Security.Cryptography;
using static Renvino.Typesetting.V2.NativeTypesettingCore;

namespace Renvino.Typesetting.V2;

/// <summary>shaping으로 확정한 glyph id와 그 glyph의 metrics.</summary>
public sealed record ResolvedNativeGlyph(uint GlyphId, GlyphMetrics Metrics);

/// <summary>Native HarfBuzz/FreeType 경계만 보는 read-only metrics source.</summary>
public sealed class NativeGlyphMetricsSource : IGlyphMetricsSource
{
    readonly NativeFace face;
    /// <summary>
    /// Keyed by font hash rather than font id, so profiles with equal FontSha256 share entries.
    /// Entries are never removed, and nothing here guards concurrent access.
    /// </summary>
    readonly Dictionary<(string FontSha256, string Grapheme, string ShapingDirection), ResolvedNativeGlyph>
        cache = [];

    public NativeGlyphMetricsSource(NativeFace face)
    {
        this.face = face ?? throw new ArgumentNullException(nameof(face));
    }

    /// <summary>
    /// Delegates to Resolve, so metrics requests and glyph-id checks fill and read the same cache.
    /// </summary>
    public GlyphMetrics GetMetrics(
        FontProfile profile,
        string grapheme,
        string shapingDirection)
    {
        return Resolve(profile, grapheme, shapingDirection).Metrics;
    }

    /// <summary>grapheme 하나를 주어진 shaping direction으로 shaping해 glyph를 확정한다.</summary>
    public ResolvedNativeGlyph Resolve(
        FontProfile profile,
        string grapheme,
        string shapingDirection)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentException.ThrowIfNullOrEmpty(grapheme);
        if (!GlyphShapingDirections.IsKnown(shapingDirection))
        {
            throw new ArgumentOutOfRangeException(nameof(shapingDirection));
        }

        var key = (profile.FontSha256, grapheme, shapingDirection);
        if (cache.TryGetValue(key, out var resolved)) return resolved;

        bool vertical = shapingDirection == GlyphShapingDirections.Vertical;
        // The shaping size is UnitsPerEm in 26.6 fixed point (×64). checked makes an oversized
        // UnitsPerEm throw OverflowException instead of wrapping. The vert feature is requested
        // only for vertical shaping, and only when the profile enables it.
        var positions = face.Shape(
            grapheme,
            checked(profile.UnitsPerEm * 64),
            vertical,
            vertical && profile.VerticalForms.UseVertFeature);
        // Zero glyphs, or several glyphs (for example a base plus a separately shaped mark), are
        // rejected because placement assumes one glyph per grapheme.
        if (positions.Length != 1)
        {
            throw new NotSupportedException(
                "현재 V2 fixed-cell glyph placement는 grapheme당 한 glyph만 지원합니다. " +
                $"grapheme='{grapheme}', glyphCount={positions.Length}");
        }

        resolved = new ResolvedNativeGlyph(
            positions[0].GlyphId,
            face.GetGlyphMetrics(positions[0].GlyphId));
        // Only successful results are cached, so a grapheme that fails is shaped again and throws
        // again on every call.
        cache.Add(key, resolved);
        return resolved;
    }
}

/// <summary>LayoutPlan과 NativeFace로 완결된 RenderArtifact를 만든다.</summary>
public sealed class NativeRenderArtifactBuilder
{
    readonly NativeFace face;
    readonly NativeGlyphMetricsSource glyphSource;

    public NativeRenderArtifactBuilder(
        NativeFace face,
        NativeGlyphMetricsSource glyphSource)
    {
        this.face = face ?? throw new ArgumentNullException(nameof(face));
        this.glyphSource = glyphSource ?? throw new ArgumentNullException(nameof(glyphSource));
    }

    /// <summary>Native rasterization으로 RenderArtifact를 만든다.</summary>
    public RenderArtifact Build(
        LayoutPlan plan,
        FontProfile fontProfile,
        RasterProfile rasterProfile)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(fontProfile);
        ArgumentNullException.ThrowIfNull(rasterProfile);
        // Every unit conversion below multiplies by these DPIs, so they are rejected before any
        // conversion runs.
        if (rasterProfile.DpiX <= 0 || rasterProfile.DpiY <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(rasterProfile));
        }

        // The threshold must fit a byte because it is cast for the native raster request.
        int threshold = rasterProfile.Threshold;
        if (threshold is < 0 or > 255)
        {
            throw new ArgumentOutOfRangeException(nameof(rasterProfile));
        }

        int width = RenderArtifactFactory.UmToDots(
            plan.CanvasUm.Width,
            rasterProfile.DpiX);
        int height = RenderArtifactFactory.UmToDots(
            plan.CanvasUm.Height,
            rasterProfile.DpiY);
        List<NativeDrawGlyph> glyphs = new(plan.GlyphPlacements.Count);
        int inkExceedsClipCount = 0;
        int missingGlyphCount = 0;
        foreach (var placement in plan.GlyphPlacements)
        {
            ValidatePlacementFont(placement, fontProfile);
            if (!GlyphShapingDirections.IsKnown(placement.ShapingDirection))
            {
                throw new InvalidOperationException(
                    $"알 수 없는 glyph shaping direction: {placement.ShapingDirection}");
            }

            var resolved = glyphSource.Resolve(
                fontProfile,
                placement.Grapheme,
                placement.ShapingDirection);
            // A plan may omit GlyphId. When it records one, it must equal the current shaping
            // result, so a changed font or shaping setup fails instead of silently drawing other
            // glyphs.
            if (placement.GlyphId is { } recordedId &&
                recordedId != resolved.GlyphId)
            {
                throw new InvalidOperationException(
                    "LayoutPlan glyphId가 현재 font shaping 결과와 다릅니다: " +
                    $"expected={recordedId}, actual={resolved.GlyphId}");
            }

            // Glyph id 0 is counted as missing but is still drawn.
            if (resolved.GlyphId == 0) missingGlyphCount++;
            var clip = ToPixelClip(
                placement.ClipRectUm,
                rasterProfile,
                width,
                height);
            if (InkExceedsClip(placement, resolved.Metrics)) inkExceedsClipCount++;
            // Only the off-diagonal matrix terms are negated. At 300 dpi, M11Ppm 1,000,000 becomes
            // 774 in 16.16, and DxUm 25,400 (one inch) becomes 19,200 in 26.6, which is 300 dots.
            glyphs.Add(new NativeDrawGlyph(
                resolved.GlyphId,
                checked(fontProfile.UnitsPerEm * 64),
                UmToDots26_6(placement.Transform.DxUm, rasterProfile.DpiX),
                UmToDots26_6(placement.Transform.DyUm, rasterProfile.DpiY),
                MatrixTo16_16(placement.Transform.M11Ppm, rasterProfile.DpiX),
                MatrixTo16_16(-placement.Transform.M12Ppm, rasterProfile.DpiX),
                MatrixTo16_16(-placement.Transform.M21Ppm, rasterProfile.DpiY),
                MatrixTo16_16(placement.Transform.M22Ppm, rasterProfile.DpiY),
                clip.Left,
                clip.Top,
                clip.Right,
                clip.Bottom));
        }

        // Dilation is looked up by DpiX only, even when DpiY differs.
        int dilation = ResolveDilation(fontProfile, rasterProfile.DpiX);
        byte[] image = face.RenderMono1(
            glyphs,
            checked(new NativeRasterRequest(
                (uint)width,
                (uint)height,
                (byte)rasterProfile.Threshold,
                (byte)dilation)));
        return RenderArtifactFactory.Create(
            plan,
            rasterProfile,
            image,
            new RenderDiagnostics(
                inkExceedsClipCount,
                missingGlyphCount,
                []));
    }

    /// <summary>배치와 render 대상 font provenance 일치 검증.</summary>
    static void ValidatePlacementFont(
        GlyphPlacement placement,
        FontProfile profile)
    {
        // Both id and hash must match ordinally; a mismatch in either throws.
        if (!string.Equals(placement.FontId, profile.FontId, StringComparison.Ordinal) ||
            !string.Equals(
                placement.FontSha256,
                profile.FontSha256,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"LayoutPlan font와 렌더 font가 다릅니다: plan={placement.FontId}/{placement.FontSha256}, " +
                $"render={profile.FontId}/{profile.FontSha256}");
        }
    }

    /// <summary>현재 DPI에 대응하는 frozen dilation 조회.</summary>
    static int ResolveDilation(FontProfile profile, int dpi)
    {
        // The map is keyed by the invariant-culture decimal DPI string, so 300 looks up "300". A
        // DPI with no entry means no dilation.
        if (!profile.Raster.DilationDotsByDpi.TryGetValue(
                dpi.ToString(CultureInfo.InvariantCulture),
                out int value))
        {
            return 0;
        }

        if (value is < 0 or > 255)
        {
            throw new InvalidOperationException(
                "FontProfile dilation은 0~255 dots여야 합니다.");
        }

        return value;
    }

    /// <summary>Slot에는 포함되지만 Native clip으로는 잘리는 Ink 검출.</summary>
    static bool InkExceedsClip(
        GlyphPlacement placement,
        GlyphMetrics metrics)
    {
        var matrix = placement.Transform;
        // Any nonzero shear or rotation term reports an overflow without computing the ink box.
        if (matrix.M12Ppm != 0 || matrix.M21Ppm != 0) return true;

        // 대각선/기울임 transform은 full Ink 기하를 계산하지 않으므로
        // 보수적으로 clip 경고한다.
        var inkLeft = TransformDesign(metrics.BoundsLeft, matrix.M11Ppm, matrix.DxUm);
        var inkRight = TransformDesign(metrics.BoundsRight, matrix.M11Ppm, matrix.DxUm);
        var inkTop = TransformDesign(metrics.BoundsTop, matrix.M22Ppm, matrix.DyUm);
        var inkBottom = TransformDesign(metrics.BoundsBottom, matrix.M22Ppm, matrix.DyUm);
        // Example: BoundsLeft -50, M11Ppm 2,000,000 and DxUm 1,000 give inkLeft 900. With clip.X
        // 1,000 this counts as exceeding. Top is compared against clip.Y directly, with no axis
        // flip.
        var clip = placement.ClipRectUm;
        return inkLeft < clip.X ||
               inkRight > clip.X + clip.Width ||
               inkTop < clip.Y ||
               inkBottom > clip.Y + clip.Height;
    }

    /// <summary>design unit에 ppm scale을 half-up 반올림으로 적용한 뒤 um offset을 더한다.</summary>
    static long TransformDesign(int designUnit, long scalePpm, long offsetUm)
    {
        // designUnit is widened to long by the multiplication, and the final addition overflows
        // with an exception rather than wrapping.
        return checked(offsetUm + DivideRounded(
            designUnit * scalePpm,
            1_000_000));
    }

    /// <summary>um clip를 raster dot 좌표로 반올림하고 canvas 안으로 clamp한다.</summary>
    static PixelClip ToPixelClip(RectUm rect, RasterProfile raster, int width, int height)
    {
        // Non-positive sizes are rejected before rounding, since they could never yield a drawable
        // clip.
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            throw new InvalidOperationException("glyph clip rect는 0보다 커야 합니다.");
        }

        // Edges are rounded independently. Left and top are clamped into the canvas, and right and
        // bottom are clamped to at least left and top, so a rect wholly off-canvas collapses and
        // throws below. Example: X 0, Width 40 at 300 dpi rounds right to 0 and throws.
        int left = Math.Clamp(UmToDots(rect.X, raster.DpiX), 0, width);
        int top = Math.Clamp(UmToDots(rect.Y, raster.DpiY), 0, height);
        int right = Math.Clamp(UmToDots(checked(rect.X + rect.Width), raster.DpiX), left, width);
        int bottom = Math.Clamp(UmToDots(checked(rect.Y + rect.Height), raster.DpiY), top, height);
        if (right <= left || bottom <= top)
        {
            throw new InvalidOperationException("glyph clip rect가 raster에서 1px 미만입니다.");
        }

        return new PixelClip(left, top, right, bottom);
    }

    /// <summary>ppm scale 요청을 FreeType의 16.16 transform으로 변환.</summary>
    static int MatrixTo16_16(long scalePpm, int dpi)
    {
        // The divisor is 25,400 µm per inch times 1,000,000 ppm. The product scalePpm × dpi ×
        // 65,536 is computed unchecked before the checked rounding.
        return checked((int)DivideRounded(scalePpm * dpi * 65_536L, 25_400_000_000L));
    }

    /// <summary>um 길이를 FreeType 26.6 dot 길이로 반올림 변환.</summary>
    static int UmToDots26_6(long micrometers, int dpi)
    {
        // ×64 puts the dot length in 26.6 fixed point; 25,400 µm is one inch.
        return checked((int)DivideRounded(micrometers * dpi * 64L, 25_400L));
    }

    /// <summary>um 길이를 raster dot 좌표로 반올림 변환.</summary>
    static int UmToDots(long micrometers, int dpi)
    {
        return checked((int)DivideRounded(micrometers * dpi, 25_400L));
    }

    /// <summary>정수 나눗셈을 half-up 반올림한다.</summary>
    static long DivideRounded(long numerator, long denominator)
    {
        // Every caller here passes a positive constant, so this guard only catches misuse.
        if (denominator <= 0) throw new DivideByZeroException();
        // Halves round away from zero symmetrically: 7/2 gives 4 and -7/2 gives -4. Negating the
        // numerator can itself overflow for long.MinValue.
        return numerator >= 0
            ? checked(numerator + denominator / 2L) / denominator
            : checked(-(-numerator + denominator / 2L) / denominator);
    }

    /// <summary>dot 좌표 clip rect (Right/Bottom 제외).</summary>
    readonly record struct PixelClip(int Left, int Top, int Right, int Bottom);
}
