using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Renvino.Printing;



/// <summary>
/// Windows-driver printing path. It forwards the final 1:1 bitmaps through
/// the local GDI driver. No SDK object, DLL or network path is involved.
/// Physical size and top/bottom labels are owned by the installed driver
/// presets; this service deliberately does not move or resize content.
/// </summary>
public sealed class WindowsDriverPrintService
{
    public BitmapSource ComposeForPrinter(
        string queueName,
        BitmapSource? sender,
        BitmapSource? occasion,
        bool foldLine)
    {
        // Composes without a fold line so the marker can be limited to the driver's printable area
        // instead of the full page width.
        var page = Compose(sender, occasion, foldLine: false);
        // Geometry is validated for every page, including pages returned without a marker.
        var geometry = Validate(queueName, page);
        if (!foldLine || sender is null || occasion is null)
        {
            return page;
        }

        // Compose always returns Bgra32, so four bytes per pixel matches the stride used here.
        var pixels = new byte[checked(page.PixelWidth * page.PixelHeight * 4)];
        page.CopyPixels(pixels, page.PixelWidth * 4, 0);
        // Derive the break marker from the actual 203 DPI driver page. Bitmap
        // DPI metadata must never change the measured size or placement.
        int left = Math.Clamp(
            (int)Math.Ceiling(geometry.OffsetX * 203.0 / geometry.DpiX),
            0,
            page.PixelWidth);
        int right = Math.Clamp(
            (int)Math.Floor(
                (geometry.OffsetX + geometry.PrintableWidth) * 203.0 / geometry.DpiX),
            left,
            page.PixelWidth);
        // Marks two rows: the last sender row and the row after it.
        for (int y = Math.Max(0, sender.PixelHeight - 1);
            y <= sender.PixelHeight && y < page.PixelHeight;
            y++)
        {
            for (int x = left; x < right; x++)
            {
                int i = (y * page.PixelWidth + x) * 4;
                pixels[i] = pixels[i + 1] = pixels[i + 2] = 0;
            }
        }

        var marked = BitmapSource.Create(
            page.PixelWidth,
            page.PixelHeight,
            203,
            203,
            PixelFormats.Bgra32,
            null,
            pixels,
            page.PixelWidth * 4);
        marked.Freeze();
        return marked;
    }

    public BitmapSource Compose(
        BitmapSource? sender,
        BitmapSource? occasion,
        bool foldLine)
    {
        // Normalize to white BGRA before a single vertical composition. The
        // driver renderer preserves these pixels 1:1; it never resizes nor moves content.
        var senderRaster = sender is null
            ? null
            : TsplBitmapEncoder.CreateRaster(sender, decimal.One).Rotate180();
        var occasionRaster = occasion is null
            ? null
            : TsplBitmapEncoder.CreateRaster(occasion, decimal.One);
        if (senderRaster is null && occasionRaster is null)
        {
            throw new ArgumentException("인쇄할 이미지가 없습니다.");
        }

        int width = Math.Max(senderRaster?.Width ?? 0, occasionRaster?.Width ?? 0);
        int height = checked(
            (senderRaster?.Height ?? 0) + (occasionRaster?.Height ?? 0));
        // checked guards the byte count. Filling with 0xff starts the page as opaque white.
        var pixels = new byte[checked(width * height * 4)];
        Array.Fill(pixels, (byte)0xff);
        Copy(senderRaster, 0);
        Copy(occasionRaster, senderRaster?.Height ?? 0);
        if (foldLine && senderRaster is not null && occasionRaster is not null)
        {
            // Fold line: two 203 DPI pixel rows at the panel boundary. The
            // bitmap below is explicitly pinned to 203 DPI.
            for (int y = Math.Max(0, senderRaster.Height - 1);
                y <= senderRaster.Height && y < height;
                y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = (y * width + x) * 4;
                    pixels[i] = pixels[i + 1] = pixels[i + 2] = 0;
                }
            }
        }

        var bitmap = BitmapSource.Create(
            width,
            height,
            203,
            203,
            PixelFormats.Bgra32,
            null,
            pixels,
            width * 4);
        bitmap.Freeze();
        return bitmap;

        void Copy(TsplRaster? raster, int y)
        {
            if (raster is null)
            {
                return;
            }

            // Narrower panels are centred with integer division, so an odd difference leaves the
            // extra pixel on the right.
            int x = (width - raster.Width) / 2;
            for (int row = 0; row < raster.Height; row++)
            {
                Buffer.BlockCopy(
                    raster.Bgra,
                    row * raster.Width * 4,
                    pixels,
                    ((y + row) * width + x) * 4,
                    raster.Width * 4);
            }
        }
    }

    public void Print(string queueName, BitmapSource bitmap, int copies, string documentName)
    {
        WindowsGdiPrinter.Print(queueName, bitmap, copies, documentName, null);
    }

    public void SavePrintFile(string queueName, BitmapSource bitmap, string outputFile)
    {
        // Relative paths are rejected, so the output location does not depend on the working
        // directory.
        if (string.IsNullOrWhiteSpace(outputFile) || !System.IO.Path.IsPathFullyQualified(outputFile))
        {
            throw new ArgumentException("출력 파일의 절대 경로가 필요합니다.", nameof(outputFile));
        }

        WindowsGdiPrinter.Print(
            queueName,
            bitmap,
            1,
            "RENVINO driver file diagnostics",
            outputFile);
    }

    public DriverPageGeometry Validate(string queueName, BitmapSource bitmap)
    {
        return WindowsGdiPrinter.Validate(queueName, bitmap);
    }
}
