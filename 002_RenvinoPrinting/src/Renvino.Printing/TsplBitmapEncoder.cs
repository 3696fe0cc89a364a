/*
 * Turns a WPF bitmap into TSPL BITMAP bytes in two stages. CreateRaster flattens any pixel format
 * onto a white background as BGRA32 and stretches only the rows by a feed factor. Rotate180 can
 * flip that raster before it is sent. Append then scans the raster for dark pixels and writes only
 * their bounding box as a packed 1-bit BITMAP command. Append returns the placement it used, or
 * null when nothing was dark, so a caller can tell an empty side from a printed one.
 */
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Renvino.Printing;

/// <summary>
/// 라벨 안에서 canvas를 놓은 위치(X, Y)와 canvas 크기, 실제로 보낸 crop의 canvas 기준 위치와 크기입니다.
/// </summary>
public sealed record TsplBitmapPlacement(
    int X,
    int Y,
    int Width,
    int Height,
    int CroppedX,
    int CroppedY,
    int CroppedWidth,
    int CroppedHeight);

/// <summary>흰 배경에 합성한 BGRA32 raster입니다. 한 줄은 Width × 4 바이트입니다.</summary>
public sealed record TsplRaster(int Width, int Height, byte[] Bgra)
{
    /// <summary>보내는 분 리본처럼 거꾸로 읽히는 면을 위해 180° 돌린 raster를 만듭니다.</summary>
    public TsplRaster Rotate180()
    {
        // Moving pixel i to slot pixels-1-i flips both axes at once; each 4-byte pixel moves
        // whole, so channel order is kept. In a 2×1 raster, pixel 0 lands in slot 1. The checked
        // multiply throws rather than wrapping on huge sizes.
        int pixels = checked(Width * Height);
        var rotated = new byte[Bgra.Length];
        for (int index = 0; index < pixels; index++)
        {
            Buffer.BlockCopy(Bgra, index * 4, rotated, (pixels - 1 - index) * 4, 4);
        }

        return new TsplRaster(Width, Height, rotated);
    }
}

/// <summary>
/// WPF bitmap을 TSPL BITMAP 명령으로 바꿉니다. TSPL mode 0은 bit 1이 흰색, 0이 검은색입니다.
/// </summary>
public static class TsplBitmapEncoder
{
    /// <summary>bitmap을 흰 배경 BGRA32로 합성하고 세로만 feedScaleY 배율로 늘립니다. 가로 폭은 그대로 둡니다.</summary>
    public static TsplRaster CreateRaster(BitmapSource bitmap, decimal feedScaleY)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        if (feedScaleY <= 0m)
        {
            throw new ArgumentOutOfRangeException(nameof(feedScaleY), "세로 보정 배율은 0보다 커야 합니다.");
        }

        // Conversion happens only when needed, so the loop below can always assume B, G, R, A byte
        // order.
        BitmapSource source = bitmap.Format == PixelFormats.Bgra32
            ? bitmap
            : new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        int width = source.PixelWidth;
        int sourceHeight = source.PixelHeight;
        int stride = checked(width * 4);
        var sourcePixels = new byte[checked(stride * sourceHeight)];
        source.CopyPixels(sourcePixels, stride, 0);
        for (int index = 0; index < sourcePixels.Length; index += 4)
        {
            int alpha = sourcePixels[index + 3];
            for (int channel = 0; channel < 3; channel++)
            {
                // Blends each channel over white with rounding, where +127 rounds to nearest. For
                // black at alpha 128: (0 + 255×127 + 127) / 255 = 32512 / 255 = 127.
                sourcePixels[index + channel] = (byte)((sourcePixels[index + channel] * alpha + 255 * (255 - alpha) + 127) / 255);
            }

            // Every pixel is now opaque, so later luminance tests can ignore alpha.
            sourcePixels[index + 3] = 0xff;
        }

        // For example, 100 rows at scale 1.015 gives 101.5, which rounds to 102 rows. Math.Max
        // keeps at least one row for very small scales.
        int height = Math.Max(1, (int)Math.Round(sourceHeight * feedScaleY, MidpointRounding.AwayFromZero));
        var pixels = new byte[checked(stride * height)];
        for (int row = 0; row < height; row++)
        {
            // Nearest-neighbour sampling at each output row's centre, clamped to the last source
            // row. At scale 2, rows 0 and 1 map to 0.25 and 0.75, so both use source row 0.
            int sourceRow = Math.Min(sourceHeight - 1, (int)((row + 0.5m) / feedScaleY));
            Buffer.BlockCopy(sourcePixels, sourceRow * stride, pixels, row * stride, stride);
        }

        return new TsplRaster(width, height, pixels);
    }

    /// <summary>
    /// 진한 픽셀(밝기가 threshold 미만)을 담는 crop만 BITMAP 명령으로 씁니다.
    /// 진한 픽셀이 없으면 아무것도 쓰지 않고 null을 반환합니다.
    /// </summary>
    public static TsplBitmapPlacement? Append(Stream stream, TsplRaster raster, int x, int y, int darkPixelThreshold)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(raster);
        // The bounds start inverted so the first dark pixel sets all four; if right stays -1, no
        // pixel was dark.
        int left = raster.Width, top = raster.Height, right = -1, bottom = -1;
        for (int row = 0; row < raster.Height; row++)
        {
            for (int column = 0; column < raster.Width; column++)
            {
                if (IsDark(raster, column, row, darkPixelThreshold))
                {
                    left = Math.Min(left, column);
                    right = Math.Max(right, column);
                    top = Math.Min(top, row);
                    bottom = Math.Max(bottom, row);
                }
            }
        }

        if (right < 0)
        {
            return null;
        }

        int cropWidth = right - left + 1;
        int cropHeight = bottom - top + 1;
        // Rounds up to whole bytes: a 10-pixel crop needs 2 bytes, and the 6 padding bits stay 1,
        // which is white.
        int widthBytes = (cropWidth + 7) / 8;
        // The crop origin is added to x and y so the cropped image lands where it sat in the
        // canvas. Binary row data follows the trailing comma directly.
        WriteAscii(stream, $"BITMAP {x + left},{y + top},{widthBytes},{cropHeight},0,");
        var line = new byte[widthBytes];
        for (int row = top; row <= bottom; row++)
        {
            // The line is reset to all-white for each row, because the loop below only clears
            // bits.
            Array.Fill(line, (byte)0xff);
            for (int column = left; column <= right; column++)
            {
                if (IsDark(raster, column, row, darkPixelThreshold))
                {
                    int bit = column - left;
                    // Bits are packed MSB first. Crop column 9 clears mask 0x40 in byte 1.
                    line[bit >> 3] &= (byte)~(0x80 >> (bit & 7));
                }
            }

            stream.Write(line, 0, line.Length);
        }

        // CRLF ends the command after the binary payload.
        WriteAscii(stream, "\r\n");
        return new TsplBitmapPlacement(x, y, raster.Width, raster.Height, left, top, cropWidth, cropHeight);
    }

    private static bool IsDark(TsplRaster raster, int x, int y, int threshold)
    {
        int index = (y * raster.Width + x) * 4;
        // Uses weights 0.299/0.587/0.114 scaled by 1000, with +500 to round. Byte 0 is blue, so it
        // takes the 114 weight.
        int luminance = (raster.Bgra[index] * 114 + raster.Bgra[index + 1] * 587 + raster.Bgra[index + 2] * 299 + 500) / 1000;
        return luminance < threshold;
    }

    private static void WriteAscii(Stream stream, string value)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(value);
        stream.Write(bytes, 0, bytes.Length);
    }
}
