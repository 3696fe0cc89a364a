/*
 * Validates a raster profile and a packed mono1 bitmap against the size implied by a layout plan,
 * then builds the artifact's metadata and content-derived identity. UmToDots is the shared
 * micrometre-to-dot conversion. Create recomputes width, height and stride with it, so a bitmap
 * sized with different rounding fails the length check. The bitmap's SHA-256 and the profile
 * fields feed a second hash that yields ContentHash and ArtifactId.
 */
using System.Security.Cryptography;
using System.Text;

namespace Renvino.Typesetting.V2;

public static class RenderArtifactFactory
{
    public static RenderArtifact Create(
        LayoutPlan plan,
        RasterProfile rasterProfile,
        byte[] bitmapBytes,
        RenderDiagnostics diagnostics)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(rasterProfile);
        ArgumentNullException.ThrowIfNull(bitmapBytes);
        ArgumentNullException.ThrowIfNull(diagnostics);
        ValidateRasterProfile(rasterProfile);

        var pixelWidth = UmToDots(plan.CanvasUm.Width, rasterProfile.DpiX);
        var pixelHeight = UmToDots(plan.CanvasUm.Height, rasterProfile.DpiY);
        var strideBytes = checked(pixelWidth + 7) / 8;
        var expectedLength = checked(strideBytes * pixelHeight);
        if (bitmapBytes.Length != expectedLength)
        {
            throw new InvalidOperationException(
                $"mono1 bitmap 길이가 올바르지 않습니다. expected={expectedLength}, actual={bitmapBytes.Length}");
        }

        var bitmapSha = Sha256(bitmapBytes);
        // Fields are joined with newlines under a fixed version tag, so any change in plan hash,
        // profile settings, size or pixels yields a different ContentHash.
        var identity = string.Join(
            '\n',
            "renvino-render-artifact-v1",
            plan.ContentHash,
            rasterProfile.Id,
            rasterProfile.DpiX,
            rasterProfile.DpiY,
            rasterProfile.PixelFormat,
            rasterProfile.Polarity,
            rasterProfile.Threshold,
            pixelWidth,
            pixelHeight,
            strideBytes,
            bitmapSha);
        var contentHash = Sha256(Encoding.UTF8.GetBytes(identity));
        // ArtifactId is "ra-" plus the first 16 hex digits of ContentHash.
        var metadata = new RenderArtifactMetadata
        {
            ArtifactId = "ra-" + contentHash[..16],
            LayoutPlanHash = plan.ContentHash,
            ContentHash = contentHash,
            RasterProfile = rasterProfile,
            PixelWidth = pixelWidth,
            PixelHeight = pixelHeight,
            StrideBytes = strideBytes,
            BitmapSha256 = bitmapSha,
            Diagnostics = diagnostics
        };
        // The bytes are copied, so later changes to the caller's buffer do not alter the bitmap
        // that was hashed.
        return new RenderArtifact(metadata, bitmapBytes.ToArray());
    }

    public static int UmToDots(long micrometers, int dpi)
    {
        if (micrometers < 0) throw new ArgumentOutOfRangeException(nameof(micrometers));
        if (dpi <= 0) throw new ArgumentOutOfRangeException(nameof(dpi));
        // Adding 12,700 (half of 25,400 µm per inch) rounds to the nearest dot: 100 µm at 300 dpi
        // gives (30,000 + 12,700) / 25,400 = 1.
        return checked((int)((micrometers * dpi + 12_700) / 25_400));
    }

    /// <summary>
    /// Only the mono1 pixel format with oneIsBlack polarity is accepted, and the threshold must fit
    /// in a byte.
    /// </summary>
    private static void ValidateRasterProfile(RasterProfile profile)
    {
        if (profile.DpiX <= 0 || profile.DpiY <= 0)
        {
            throw new InvalidOperationException("raster DPI는 0보다 커야 합니다.");
        }
        if (profile.PixelFormat != "mono1")
        {
            throw new InvalidOperationException("현재 V2 계약 구현은 mono1만 지원합니다.");
        }
        if (profile.Polarity != "oneIsBlack")
        {
            throw new InvalidOperationException("현재 V2 계약 구현은 oneIsBlack만 지원합니다.");
        }
        if (profile.Threshold is < 0 or > 255)
        {
            throw new InvalidOperationException("threshold는 0~255여야 합니다.");
        }
    }

    private static string Sha256(byte[] value) =>
        Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();
}
