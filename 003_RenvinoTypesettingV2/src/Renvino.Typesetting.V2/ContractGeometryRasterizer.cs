/*
 * Draws each glyph placement's cell rectangle as a one-pixel outline into a 1-bit-per-pixel
 * bitmap, then passes the bytes to RenderArtifactFactory.Create with a fixed non-print warning.
 * The bitmap is sized from the plan's canvas in micrometres and the profile's DPI. Create
 * recomputes width, height and stride with the same UmToDots rounding, so the buffer length
 * matches its check.
 */
namespace Renvino.Typesetting.V2;

/// <summary>
/// 인쇄 글리프 품질의 마스터가 아닌, 구조 계약 검증용 geometry raster다.
/// </summary>
public static class ContractGeometryRasterizer
{
    /// <summary>
    /// Recorded as the only warning in every artifact from Rasterize, marking the bitmap as layout
    /// geometry rather than printable output.
    /// </summary>
    public const string NonPrintWarning = "geometry-only-not-for-print";

    public static RenderArtifact Rasterize(LayoutPlan plan, RasterProfile rasterProfile)
    {
        var pixelWidth = RenderArtifactFactory.UmToDots(plan.CanvasUm.Width, rasterProfile.DpiX);
        var pixelHeight = RenderArtifactFactory.UmToDots(plan.CanvasUm.Height, rasterProfile.DpiY);
        var canvas = new Mono1Canvas(pixelWidth, pixelHeight);
        // Overlapping outlines are OR-ed into the same bits, so drawing order does not change the
        // result.
        foreach (var glyph in plan.GlyphPlacements)
        {
            canvas.DrawRect(glyph.CellRectUm, rasterProfile.DpiX, rasterProfile.DpiY);
        }
        return RenderArtifactFactory.Create(
            plan,
            rasterProfile,
            canvas.Bytes,
            new RenderDiagnostics(0, 0, new[] { NonPrintWarning }));
    }

    private sealed class Mono1Canvas
    {
        private readonly int _width;
        private readonly int _height;
        private readonly int _stride;

        public Mono1Canvas(int width, int height)
        {
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            _width = width;
            _height = height;
            // Rows are padded to whole bytes: a 10-pixel width gives (10 + 7) / 8 = 2 bytes per
            // row.
            _stride = (width + 7) / 8;
            Bytes = new byte[checked(_stride * height)];
        }

        public byte[] Bytes { get; }

        /// <summary>
        /// Draws only the outline, not a filled box. The far edges are converted to dots and
        /// reduced by one, which makes them inclusive, and every coordinate is clamped into the
        /// canvas. x1 and y1 are clamped to at least x0 and y0, so a rect thinner than a dot still
        /// marks a single column or row.
        /// </summary>
        public void DrawRect(RectUm rect, int dpiX, int dpiY)
        {
            var x0 = Math.Clamp(RenderArtifactFactory.UmToDots(rect.X, dpiX), 0, _width - 1);
            var y0 = Math.Clamp(RenderArtifactFactory.UmToDots(Math.Max(0, rect.Y), dpiY), 0, _height - 1);
            var x1 = Math.Clamp(RenderArtifactFactory.UmToDots(rect.X + rect.Width, dpiX) - 1, x0, _width - 1);
            var y1 = Math.Clamp(RenderArtifactFactory.UmToDots(rect.Y + rect.Height, dpiY) - 1, y0, _height - 1);
            for (var x = x0; x <= x1; x++)
            {
                SetBlack(x, y0);
                SetBlack(x, y1);
            }
            for (var y = y0; y <= y1; y++)
            {
                SetBlack(x0, y);
                SetBlack(x1, y);
            }
        }

        private void SetBlack(int x, int y)
        {
            var offset = checked(y * _stride + (x / 8));
            // Pixels are packed most significant bit first: x = 9 lands in byte 1 of its row with
            // mask 0b1000_0000 >> 1 = 0x40. A set bit means black under oneIsBlack polarity.
            Bytes[offset] |= checked((byte)(0b1000_0000 >> (x & 7)));
        }
    }
}
