/*
 * Command-line example that reads a font file, typesets a sender side and an occasion side using
 * the default ribbon preset, and writes both into one combined TSPL job file. It then prints font
 * and core details, each side's metadata, the TSPL commands and warnings. Main returns 2 for a
 * wrong argument count and 1 for the listed exception types, printing only the message.
 * CreateFontProfile hashes the font and reads unitsPerEm from its head table.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Renvino.Domain.Models;
using Renvino.Domain.Printing;
using Renvino.Domain.Typesetting;
using Renvino.Printing;
using Renvino.Typesetting.V2;

namespace Renvino.RibbonExample;

/// <summary>
/// 리본 문구 두 면을 V2 배치, native glyph 래스터, TSPL 합본 작업으로 이어 파일에 씁니다.
/// 라이브러리 호출자가 하는 일만 합니다.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 4)
        {
            Console.Error.WriteLine("사용법: Renvino.RibbonExample <글꼴 파일> <보내는 분> <경조사어> <출력 .tspl>");
            return 2;
        }

        try
        {
            Run(args[0], args[1], args[2], args[3]);
            return 0;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or DllNotFoundException
            or InvalidOperationException or ArgumentException or NotSupportedException)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }

    private static void Run(string fontPath, string senderText, string occasionText, string outputPath)
    {
        byte[] fontBytes = File.ReadAllBytes(fontPath);
        FontProfile fontProfile = CreateFontProfile(Path.GetFileNameWithoutExtension(fontPath), fontBytes);
        PrinterProfile printer = LitePrinterProfileCatalog.XprinterXpDt108b.Printer;
        // DPI and dark-pixel threshold come from the printer profile, so rendering and TSPL output
        // agree.
        var rasterProfile = new RasterProfile(printer.Id, printer.DpiX, printer.DpiY, "mono1", "oneIsBlack", printer.DarkPixelThreshold);
        RibbonSizePreset preset = RibbonSizePresetCatalog.Default;

        // The native library is loaded from the application's base directory. The core and face
        // stay alive until Run returns, after the job file is written.
        using var core = NativeTypesettingCore.Open(Path.Combine(AppContext.BaseDirectory, NativeTypesettingCore.DefaultLibraryName));
        NativeCoreInfo coreInfo = core.Probe();
        using var face = core.CreateFace(fontBytes);
        var glyphSource = new NativeGlyphMetricsSource(face);
        var planner = new TypesettingV2ShadowAdapter(glyphSource);
        var renderer = new NativeRenderArtifactBuilder(face, glyphSource);
        // Both sides share the face, planner and renderer, and differ only in text and dimension
        // preset.
        RenderArtifact Render(string text, RibbonDimensionsPreset side) =>
            renderer.Build(planner.CreatePlan(text, ToSettings(side), fontProfile), fontProfile, rasterProfile);

        var report = new TypesettingV2RenderArtifactReport(
            coreInfo.CoreVersion,
            fontProfile.FontId,
            fontProfile.FontSha256,
            Render(senderText, preset.Sender),
            Render(occasionText, preset.Occasion));
        LiteRasterJob job = new TsplMono1JobBuilder().BuildCombined(report.Sender, report.Occasion, printer);
        File.WriteAllBytes(outputPath, job.Bytes);

        Console.WriteLine($"{preset.Name}, {report.CoreVersion}, {report.FontId} ({report.FontSha256})");
        Console.WriteLine("[보내는 분] " + RenderArtifactJson.SerializeMetadata(report.Sender.Metadata));
        Console.WriteLine("[경조사어] " + RenderArtifactJson.SerializeMetadata(report.Occasion.Metadata));
        Console.WriteLine("[TSPL]");
        job.Diagnostics.Commands.ToList().ForEach(Console.WriteLine);
        Console.WriteLine("[경고]");
        job.Diagnostics.Warnings.ToList().ForEach(Console.WriteLine);
        Console.WriteLine($"{outputPath}: {job.Bytes.Length} bytes");
    }

    /// <summary>글꼴 파일의 SHA-256과 unitsPerEm으로 예제의 고정 셀 FontProfile을 만듭니다.</summary>
    public static FontProfile CreateFontProfile(string fontId, byte[] fontBytes) => new()
    {
        FontId = fontId,
        FontSha256 = Convert.ToHexString(SHA256.HashData(fontBytes)).ToLowerInvariant(),
        UnitsPerEm = ReadUnitsPerEm(fontBytes),
        Cell = new FontCellProfile(1_000_000, 1_000_000, 40_000),
        OpticalCenter = new OpticalCenterProfile(500, 500, 30_000, true),
        VerticalForms = new VerticalFormsProfile(true),
        Raster = new FontRasterProfile(new Dictionary<string, int> { ["203"] = 0 }),
    };

    /// <summary>
    /// The single lace width from the preset is applied to both the left and right lace.
    /// </summary>
    private static RibbonSideSettings ToSettings(RibbonDimensionsPreset side) => new()
    {
        TotalWidthMm = side.TotalWidthMm,
        TotalLengthMm = side.TotalLengthMm,
        TopMarginMm = side.TopMarginMm,
        BottomMarginMm = side.BottomMarginMm,
        LaceLeftMm = side.LaceMm,
        LaceRightMm = side.LaceMm,
    };

    /// <summary>sfnt 표 목록에서 head 표를 찾아 unitsPerEm(표 시작 + 18)을 읽습니다.</summary>
    private static int ReadUnitsPerEm(byte[] font)
    {
        // In the sfnt header, numTables is at byte 4 and 16-byte table records start at byte 12. A
        // file shorter than 12 bytes yields no tables and ends in the throw below.
        int tableCount = font.Length >= 12 ? BinaryPrimitives.ReadUInt16BigEndian(font.AsSpan(4)) : 0;
        // Stops early if the next record would run past the end of the file.
        for (int index = 0; index < tableCount && 12 + (index + 1) * 16 <= font.Length; index++)
        {
            ReadOnlySpan<byte> record = font.AsSpan(12 + index * 16, 16);
            // A table record holds tag, checksum, offset and length, so the offset sits at bytes
            // 8–11. It is read as unsigned 32-bit into a long so large values cannot turn
            // negative.
            long offset = BinaryPrimitives.ReadUInt32BigEndian(record[8..]);
            // Requires offset+20 so both bytes at offset 18 exist. For a head table at offset 300,
            // this reads bytes 318–319 big-endian.
            if (record[..4].SequenceEqual("head"u8) && offset + 20 <= font.Length)
            {
                return BinaryPrimitives.ReadUInt16BigEndian(font.AsSpan((int)offset + 18));
            }
        }

        // Reached when there is no head record or its data lies past the end of the file.
        throw new InvalidDataException("글꼴 파일에서 head 표(unitsPerEm)를 찾을 수 없습니다.");
    }
}
