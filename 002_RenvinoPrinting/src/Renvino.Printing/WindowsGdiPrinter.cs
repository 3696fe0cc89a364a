/*
 * Prints a 203 DPI bitmap through an installed Windows printer driver with System.Drawing.
 * Validate checks that the queue exists and turns the driver's page geometry, given in hundredths
 * of an inch, into device dots. Print calls Validate first. It then copies the bitmap into a GDI
 * Bitmap via the same white-composited raster the TSPL encoder builds, and draws it in a
 * single-page PrintPage handler.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Windows.Media.Imaging;

namespace Renvino.Printing;

/// <summary>드라이버 페이지의 왼쪽 물리 여백과 인쇄 가능 폭(장치 dot), 장치 가로 DPI입니다.</summary>
public sealed record DriverPageGeometry(int OffsetX, int PrintableWidth, int DpiX);

/// <summary>
/// 설치된 Windows 드라이버(GDI)로 203 DPI bitmap을 용지 원점에 1:1로 보냅니다.
/// 위치와 크기는 바꾸지 않고, 용지 크기는 드라이버 설정을 따릅니다.
/// </summary>
public static class WindowsGdiPrinter
{
    /// <summary>
    /// Source resolution: each bitmap pixel is drawn as 1/203 inch.
    /// </summary>
    private const float BitmapDpi = 203f;

    /// <summary>큐가 설치되어 있고 bitmap 폭이 드라이버의 인쇄 가능 폭 안에 드는지 확인합니다.</summary>
    public static DriverPageGeometry Validate(string queueName, BitmapSource bitmap)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(queueName);
        ArgumentNullException.ThrowIfNull(bitmap);
        var settings = new PrinterSettings { PrinterName = queueName };
        if (!settings.IsValid)
        {
            throw new InvalidOperationException($"설치된 프린터 큐를 찾을 수 없습니다: {queueName}");
        }

        var page = settings.DefaultPageSettings;
        using var measurement = settings.CreateMeasurementGraphics();
        int dpiX = (int)Math.Round(measurement.DpiX);
        // Page values are in hundredths of an inch. A 400 (4.00 in) printable width on a 203 DPI
        // device gives floor(812) = 812 dots.
        var geometry = new DriverPageGeometry(
            (int)Math.Round(page.HardMarginX * dpiX / 100f),
            (int)Math.Floor(page.PrintableArea.Width * dpiX / 100f),
            dpiX);
        // Bitmap width is converted to device dots. 812 pixels on a 300 DPI device is
        // ceil(812×300/203) = 1200 dots.
        int bitmapDots = (int)Math.Ceiling(bitmap.PixelWidth * dpiX / BitmapDpi);
        if (bitmapDots > geometry.PrintableWidth)
        {
            throw new InvalidOperationException(
                $"이미지 폭 {bitmap.PixelWidth} dots가 드라이버 인쇄 가능 폭을 넘습니다. 드라이버 용지 설정을 확인하세요.");
        }

        return geometry;
    }

    /// <summary>bitmap을 인쇄합니다. outputFile이 있으면 드라이버 출력을 그 파일로 저장합니다.</summary>
    public static void Print(string queueName, BitmapSource bitmap, int copies, string documentName, string? outputFile)
    {
        // The returned geometry is discarded here; the call is made only for its checks and
        // exceptions.
        Validate(queueName, bitmap);
        // Copies is a short, so larger counts cannot be stored.
        if (copies is < 1 or > short.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(copies));
        }

        using var image = ToGdiBitmap(bitmap);
        using var document = new PrintDocument
        {
            DocumentName = documentName,
            PrintController = new StandardPrintController(),
        };
        document.PrinterSettings.PrinterName = queueName;
        document.PrinterSettings.Copies = (short)copies;
        if (outputFile is not null)
        {
            document.PrinterSettings.PrintToFile = true;
            document.PrinterSettings.PrintFileName = outputFile;
        }

        document.PrintPage += (_, e) =>
        {
            var graphics = e.Graphics!;
            // On printers, Display units are 1/100 inch, matching the rectangle size below. An
            // 812-pixel width becomes 400 units, or 4 inches.
            graphics.PageUnit = GraphicsUnit.Display;
            // NearestNeighbor with a half-pixel offset maps each source pixel to device pixels
            // without blurring edges.
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            // Graphics 원점은 인쇄 가능 영역 모서리이므로 물리 여백만큼 되돌려 용지 원점에 둡니다.
            graphics.DrawImage(
                image,
                new RectangleF(
                    -e.PageSettings.HardMarginX,
                    -e.PageSettings.HardMarginY,
                    image.Width * 100f / BitmapDpi,
                    image.Height * 100f / BitmapDpi));
            e.HasMorePages = false;
        };
        document.Print();
    }

    private static Bitmap ToGdiBitmap(BitmapSource bitmap)
    {
        // A scale of one composites onto white without any vertical stretch.
        var raster = TsplBitmapEncoder.CreateRaster(bitmap, decimal.One);
        var image = new Bitmap(raster.Width, raster.Height, PixelFormat.Format32bppArgb);
        image.SetResolution(BitmapDpi, BitmapDpi);
        var data = image.LockBits(new Rectangle(0, 0, raster.Width, raster.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (int row = 0; row < raster.Height; row++)
            {
                // Copies row by row because the GDI stride can exceed Width×4, while raster rows
                // are tightly packed. Format32bppArgb's memory order is B, G, R, A, matching the
                // raster.
                System.Runtime.InteropServices.Marshal.Copy(raster.Bgra, row * raster.Width * 4, data.Scan0 + row * data.Stride, raster.Width * 4);
            }
        }
        finally
        {
            image.UnlockBits(data);
        }

        return image;
    }
}
