/*
 * Turns one or two rendered bitmaps into a complete TSPL byte job with diagnostics, and saves
 * finished jobs to disk. Both build methods rasterize through TsplBitmapEncoder, check the width
 * against the profile, and size the label from the raster heights plus the PrinterJobLayout
 * allowances. They then write in a fixed order: a header ending in CLS, the bitmap blocks, PRINT,
 * then feeds and an optional cut. Every command passes through WriteCommand, which writes it to
 * the stream and also records its text for the job diagnostics. TsplJobFileWriter writes the job
 * bytes and a UTF-8 text report beside them.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Media.Imaging;
using Renvino.Domain.Printing;

namespace Renvino.Printing;


/// <summary>
/// Builds self-contained TSPL jobs for Windows Raw printing. The builder never
/// chooses print intensity or feed distance; both come from the printer profile.
/// </summary>
public sealed class TsplJobBuilder
{
    public TsplJob BuildSingle(
        BitmapSource bitmap,
        PrinterProfile profile,
        TsplJobKind kind,
        bool cut,
        int yOffsetDots = 0)
    {
        // Combined jobs need two images and must go through BuildCombined.
        if (kind == TsplJobKind.Combined)
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        ArgumentNullException.ThrowIfNull(bitmap);
        ArgumentNullException.ThrowIfNull(profile);
        // The raster is taken vertically scaled by FeedScaleY, so every later height and placement
        // is in scaled dots.
        var raster = TsplBitmapEncoder.CreateRaster(bitmap, profile.FeedScaleY);
        // Only sender images are flipped, and only when the profile asks for it; the flip happens
        // before the width check and placement so both see the final raster.
        if (kind == TsplJobKind.Sender && profile.RotateSender180)
        {
            raster = raster.Rotate180();
        }

        ValidatePrintableWidth(raster.Width, profile);
        int width = raster.Width;
        int startAllowance = PrinterJobLayout.StartAllowanceDots(profile);
        int endAllowance = PrinterJobLayout.EndAllowanceDots(profile);
        // A negative offset is clamped to 0, so the image can only move down from the start
        // allowance; e.g. allowance 24 with offset 10 places it at row 34. The label height below
        // grows by the same amount.
        int placementY = checked(startAllowance + Math.Max(0, yOffsetDots));
        int height = checked(placementY + raster.Height + endAllowance);
        var placements = new List<TsplBitmapPlacement>();
        var commands = new List<string>();

        // Order matters: the header ends in CLS, which must come before any bitmap, and PRINT must
        // follow all drawing.
        using var stream = new MemoryStream();
        WriteHeader(stream, profile, width, height, commands);
        var placement = TsplBitmapEncoder.Append(
            stream,
            raster,
            0,
            placementY,
            profile.DarkPixelThreshold);
        // A null placement is simply left out of the diagnostics; the job is still printed.
        if (placement is not null)
        {
            placements.Add(placement);
        }

        WriteCommand(stream, "PRINT 1,1", commands);
        AppendFinishingCommands(stream, profile, cut, commands);
        // The diagnostics record a cut only when CUT was really written, which needs both the
        // request and a cutter-capable profile.
        return CreateJob(stream.ToArray(), kind, profile, width, height, cut && profile.SupportsCutter, false, placements, commands, Array.Empty<string>());
    }

    public TsplJob BuildCombined(
        BitmapSource sender,
        BitmapSource occasion,
        PrinterProfile profile,
        bool cut,
        bool foldLine)
    {
        ArgumentNullException.ThrowIfNull(sender);
        ArgumentNullException.ThrowIfNull(occasion);
        ArgumentNullException.ThrowIfNull(profile);

        var senderRaster = TsplBitmapEncoder.CreateRaster(sender, profile.FeedScaleY);
        if (profile.RotateSender180)
        {
            senderRaster = senderRaster.Rotate180();
        }

        var occasionRaster = TsplBitmapEncoder.CreateRaster(occasion, profile.FeedScaleY);
        ValidatePrintableWidth(senderRaster.Width, profile);
        ValidatePrintableWidth(occasionRaster.Width, profile);

        // The label is as wide as the wider image; the narrower one is centred with integer
        // division, e.g. widths 800 and 790 give x = 5 for the narrower one.
        int width = Math.Max(senderRaster.Width, occasionRaster.Width);
        int trailingBlank = Math.Max(0, profile.CombinedTrailingBlankDots);
        int startAllowance = PrinterJobLayout.StartAllowanceDots(profile);
        int endAllowance = PrinterJobLayout.EndAllowanceDots(profile);
        // Height stacks start allowance, sender, occasion, trailing blank and end allowance with
        // no gap between the two images; checked arithmetic throws on overflow instead of
        // wrapping.
        int height = checked(startAllowance + senderRaster.Height + occasionRaster.Height + trailingBlank + endAllowance);
        var placements = new List<TsplBitmapPlacement>();
        var commands = new List<string>();
        var warnings = new List<string>();

        using var stream = new MemoryStream();
        WriteHeader(stream, profile, width, height, commands);
        var senderPlacement = TsplBitmapEncoder.Append(
            stream,
            senderRaster,
            (width - senderRaster.Width) / 2,
            startAllowance,
            profile.DarkPixelThreshold);
        if (senderPlacement is not null)
        {
            placements.Add(senderPlacement);
        }

        if (foldLine)
        {
            // The 2-dot bar starts on the sender's last row, so it covers that row and the
            // occasion's first row; a zero-height sender is clamped so the bar still starts at the
            // start allowance.
            int foldY = checked(startAllowance + Math.Max(0, senderRaster.Height - 1));
            WriteCommand(stream, $"BAR 0,{foldY},{width},2", commands);
        }

        var occasionPlacement = TsplBitmapEncoder.Append(
            stream,
            occasionRaster,
            (width - occasionRaster.Width) / 2,
            checked(startAllowance + senderRaster.Height),
            profile.DarkPixelThreshold);
        if (occasionPlacement is not null)
        {
            placements.Add(occasionPlacement);
        }

        if (trailingBlank > 0)
        {
            warnings.Add(
                $"원본 Renvino.exe와 같은 방식으로 합본 라벨 끝에 {trailingBlank} dots의 " +
                "빈 길이를 포함합니다. 두 리본 사이 간격이 아닙니다.");
        }

        WriteCommand(stream, "PRINT 1,1", commands);
        AppendFinishingCommands(stream, profile, cut, commands);
        return CreateJob(stream.ToArray(), TsplJobKind.Combined, profile, width, height, cut && profile.SupportsCutter, foldLine, placements, commands, warnings);
    }

    private static TsplJob CreateJob(
        byte[] bytes,
        TsplJobKind kind,
        PrinterProfile profile,
        int widthDots,
        int heightDots,
        bool cut,
        bool foldLine,
        IReadOnlyList<TsplBitmapPlacement> placements,
        IReadOnlyList<string> commands,
        IReadOnlyList<string> warnings)
    {
        // Millimetres are dots × 25.4 / DPI per axis, e.g. 812 dots at 203 DPI gives 101.6 mm;
        // they are for the diagnostics only.
        decimal widthMm = widthDots * 25.4m / profile.DpiX;
        decimal heightMm = heightDots * 25.4m / profile.DpiY;
        return new TsplJob(
            bytes,
            new TsplJobDiagnostics(
                kind,
                profile.Id,
                profile.DpiX,
                profile.DpiY,
                profile.FeedScaleY,
                widthDots,
                heightDots,
                widthMm,
                heightMm,
                profile.CutFeedDots,
                profile.CombinedTrailingBlankDots,
                cut,
                foldLine,
                placements,
                commands,
                warnings)
            {
                PostPrintFeedDots = PrinterJobLayout.PostPrintFeedDots(profile)
            });
    }

    private static void WriteHeader(
        Stream stream,
        PrinterProfile profile,
        int widthDots,
        int heightDots,
        ICollection<string> commands)
    {
        // SIZE uses one decimal with invariant culture, so the separator is always a dot; e.g. 831
        // dots at 203 DPI is 103.98 mm, written as "104.0 mm".
        decimal widthMm = widthDots * 25.4m / profile.DpiX;
        decimal heightMm = heightDots * 25.4m / profile.DpiY;
        WriteCommand(
            stream,
            string.Format(
                CultureInfo.InvariantCulture,
                "SIZE {0:0.0} mm,{1:0.0} mm",
                widthMm,
                heightMm),
            commands);
        WriteCommand(stream, "GAP 0 mm,0 mm", commands);
        WriteCommand(stream, $"DIRECTION {profile.Direction}", commands);
        WriteCommand(stream, "SET RIBBON " + (profile.RibbonEnabled ? "ON" : "OFF"), commands);
        // SET CUTTER OFF is sent when the profile asks for it, except for the catalog profile
        // compared by Id below when that profile reports no cutter.
        if (profile.DisableHardwareAutoCutter &&
            (profile.SupportsCutter || profile.Id != PrinterProfileCatalog.XprinterXpD4604b.Id))
        {
            WriteCommand(stream, "SET CUTTER OFF", commands);
        }

        // Only that catalog profile receives these extra reference, offset, peel and tear
        // settings.
        if (profile.Id == PrinterProfileCatalog.XprinterXpD4604b.Id)
        {
            WriteCommand(stream, "REFERENCE 0,0", commands);
            WriteCommand(stream, "OFFSET 0 mm", commands);
            WriteCommand(stream, "SET PEEL OFF", commands);
            WriteCommand(stream, "SET TEAR OFF", commands);
        }

        WriteCommand(stream, $"SPEED {profile.PrintSpeed}", commands);
        WriteCommand(stream, $"DENSITY {profile.PrintDensity}", commands);
        WriteCommand(stream, "CLS", commands);
    }

    private static void ValidatePrintableWidth(int widthDots, PrinterProfile profile)
    {
        // The limit in dots is MaxPrintableWidthMm × DpiX / 25.4 rounded, e.g. 104 mm at 203 DPI
        // is 831.18, giving 831; a width equal to the limit is accepted.
        int maxDots = (int)Math.Round(
            profile.MaxPrintableWidthMm * profile.DpiX / 25.4m);
        if (widthDots > maxDots)
        {
            throw new InvalidOperationException(
                $"출력 너비 {widthDots} dots가 {profile.Model}의 설정된 최대 너비 {maxDots} dots를 초과합니다.");
        }
    }

    private static void AppendFinishingCommands(
        Stream stream,
        PrinterProfile profile,
        bool cut,
        ICollection<string> commands)
    {
        // The post-print feed is written whether or not a cut follows.
        int postPrintFeedDots = PrinterJobLayout.PostPrintFeedDots(profile);
        if (postPrintFeedDots > 0)
        {
            WriteCommand(stream, $"FEED {postPrintFeedDots}", commands);
        }

        if (!cut || !profile.SupportsCutter)
        {
            return;
        }

        // The cut feed is written after the post-print feed, so the two add up before CUT.
        if (profile.CutFeedDots > 0)
        {
            WriteCommand(stream, $"FEED {profile.CutFeedDots}", commands);
        }

        WriteCommand(stream, "CUT", commands);
    }

    private static void WriteCommand(Stream stream, string command, ICollection<string> commands)
    {
        // Each command ends in CRLF; the recorded text omits it. ASCII encoding turns non-ASCII
        // characters into '?'.
        byte[] bytes = Encoding.ASCII.GetBytes(command + "\r\n");
        stream.Write(bytes, 0, bytes.Length);
        commands.Add(command);
    }
}

public static class TsplJobFileWriter
{
    public static string Save(string tsplPath, TsplJob job)
    {
        if (string.IsNullOrWhiteSpace(tsplPath))
        {
            throw new ArgumentException("저장 경로가 필요합니다.", nameof(tsplPath));
        }

        ArgumentNullException.ThrowIfNull(job);
        // Relative paths are resolved against the current directory, and any missing parent
        // folders are created first.
        string fullPath = Path.GetFullPath(tsplPath);
        string? directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllBytes(fullPath, job.Bytes);
        // The report sits next to the job with its extension replaced, e.g. label.prn becomes
        // label.report.txt; it is written with a UTF-8 byte order mark, and its path is what the
        // method returns.
        string reportPath = Path.ChangeExtension(fullPath, ".report.txt");
        File.WriteAllText(reportPath, job.BuildReport(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        return reportPath;
    }
}
