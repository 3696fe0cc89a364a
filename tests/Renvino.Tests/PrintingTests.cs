/*
 * Checks the TSPL side of printing: a job builder that turns mono1 render artifacts into TSPL
 * command streams for one or both label sides, a bitmap encoder that crops a BGRA raster to its
 * dark pixels, a file writer that saves a job next to a text report, and the Xprinter helpers for
 * idle setup commands and USB queue ports. The job tests reuse one tiny 10 × 3 artifact and
 * compare exact command lists and the raw bitmap bytes after each BITMAP header, so polarity,
 * rotation and padding are checked bit by bit.
 */
using System.Text;
using Renvino.Domain.Printing;
using Renvino.Printing;
using Renvino.Typesetting.V2;

namespace Renvino.Tests;

public class TsplMono1JobBuilderTests
{
    /// <summary>
    /// The raster profile is 203 dpi both ways, matching the printer profiles used below, so the
    /// DPI check only fails where a test raises the printer side to 300.
    /// </summary>
    private static readonly RasterProfile Raster203 = new("test-203", 203, 203, "mono1", "oneIsBlack", 180);
    private static readonly PrinterProfile Dt108b = LitePrinterProfileCatalog.XprinterXpDt108b.Printer;

    // 10 × 3 dots, stride 2: row 0 inks x = 0 and 9; row 2 inks x = 7, 8, 9 and sets its padding bits, which must never print.
    private static readonly byte[] Bits = [0x80, 0x40, 0x00, 0x00, 0x01, 0xFF];

    /// <summary>
    /// Canvas 1 251 × 375 µm comes out as 10 × 3 dots at 203 dpi (1 251 × 203 / 25 400 ≈ 10.0, 375
    /// × 203 / 25 400 ≈ 3.0), which is the size of Bits.
    /// </summary>
    private static LayoutPlan Plan() => new()
    {
        EngineVersion = "test",
        Dialect = TypesettingDialects.RenvinoLegacyV1,
        LayoutProfileId = "test",
        CanvasUm = new SizeUm(1_251, 375),
        PrintableRectUm = new RectUm(0, 0, 1_251, 375),
        GlobalScalePermille = 1000,
        GlyphPlacements = [],
        NodeBounds = [],
        GlyphHitTargets = [],
        Warnings = [],
        ContentHash = "plan",
    };

    /// <summary>
    /// Each call builds a fresh artifact from the same plan, profile and Bits, so the two sides of
    /// a combined job start identical and differ only by what the builder does to them.
    /// </summary>
    private static RenderArtifact Artifact() =>
        RenderArtifactFactory.Create(Plan(), Raster203, Bits, new RenderDiagnostics(0, 0, []));

    /// <summary>
    /// Latin-1 maps every byte to exactly one char, so the string index of the header is also its
    /// byte offset in job.Bytes. The 6 bytes after it are the 3 rows × 2-byte stride of the
    /// payload. The assert fails with the header as its message if the command is missing.
    /// </summary>
    private static byte[] BitmapRows(LiteRasterJob job, string header)
    {
        var text = Encoding.Latin1.GetString(job.Bytes);
        var start = text.IndexOf(header, StringComparison.Ordinal);
        Assert.True(start >= 0, header);
        return job.Bytes.Skip(start + header.Length).Take(6).ToArray();
    }

    [Fact]
    public void BuildCombined_WritesBothSidesWithTheSenderTurnedAndAFoldBar()
    {
        // With default arguments on Dt108b the builder draws a fold bar between the two sides and
        // adds no cut.
        var job = new TsplMono1JobBuilder().BuildCombined(Artifact(), Artifact(), Dt108b);
        var diagnostics = job.Diagnostics;

        // SIZE gives the whole job in millimetres: 10 dots is 1.25 mm and 66 dots is 8.26 mm at
        // 203 dpi, written to one decimal. The sender band starts at row 20 and the occasion band
        // at row 23, right after the sender's three rows, with a 10 × 2 BAR at row 22.
        Assert.Equal(
        [
            "SIZE 1.3 mm,8.3 mm", "GAP 0 mm,0 mm", "DIRECTION 1", "SET RIBBON OFF", "SET CUTTER OFF", "SPEED 2", "DENSITY 6", "CLS",
            "BITMAP 0,20,2,3,0,", "BAR 0,22,10,2", "BITMAP 0,23,2,3,0,", "PRINT 1,1", "FEED 24",
        ], diagnostics.Commands);
        // WhiteOneBlackZero: the turned sender, then the occasion as drawn, padding bits white.
        Assert.Equal([0x1F, 0xFF, 0xFF, 0xFF, 0x7F, 0xBF], BitmapRows(job, "BITMAP 0,20,2,3,0,"));
        // Black is a 0 bit here. For the turned sender above, 180° maps x to 9 − x and row r to 2
        // − r, so its first row inks x = 0, 1, 2 (0x1F) and its second byte stays 0xFF because x =
        // 8, 9 and the padding are white. The occasion keeps Bits' layout: row 2 inks x = 7 (0xFE)
        // and x = 8, 9 (0x3F), and the six set padding bits of Bits come out as white 1s.
        Assert.Equal([0x7F, 0xBF, 0xFF, 0xFF, 0xFE, 0x3F], BitmapRows(job, "BITMAP 0,23,2,3,0,"));
        Assert.EndsWith("PRINT 1,1\r\nFEED 24\r\n", Encoding.Latin1.GetString(job.Bytes));
        // Height 66 is the end of the second band at row 26 plus 40 dots. The cutter case below
        // adds another 64.
        Assert.Equal((10, 66, 2), (diagnostics.WidthDots, diagnostics.HeightDots, diagnostics.StrideBytes));
        Assert.False(diagnostics.RawSendAllowed);
        Assert.False(diagnostics.CutEnabled);
        // The band tops 20 and 23 match the BITMAP y values, and 6 is the 3 rows × 2 bytes each
        // band carries.
        Assert.Equal([new LiteRasterBand(0, 20, 3, 6), new LiteRasterBand(1, 23, 3, 6)], diagnostics.Bands);
        // The id is "combined-" followed by the first 16 characters of the job's content hash.
        Assert.Equal("combined-" + diagnostics.ContentHash[..16], diagnostics.ArtifactId);
        // With no cut, the warnings include the Korean notice that no automatic cut command was
        // added.
        Assert.Contains("자동 커팅 명령은 포함하지 않았습니다.", diagnostics.Warnings);
    }

    [Fact]
    public void BuildSingle_UsesTheProfilesAllowancesPolarityAndSenderRotation()
    {
        var builder = new TsplMono1JobBuilder();
        var xprinter = PrinterProfileCatalog.XprinterXpD4604b;
        // Build without a kind gives the occasion side as drawn. This profile adds REFERENCE,
        // OFFSET, PEEL and TEAR settings, uses speed 3, puts the band at row 40 and feeds 240 dots
        // after printing. SIZE 5.4 mm is the 43 dots that reach through the band's last row.
        var occasion = builder.Build(Artifact(), xprinter);

        Assert.Equal(
        [
            "SIZE 1.3 mm,5.4 mm", "GAP 0 mm,0 mm", "DIRECTION 1", "SET RIBBON OFF", "REFERENCE 0,0", "OFFSET 0 mm", "SET PEEL OFF",
            "SET TEAR OFF", "SPEED 3", "DENSITY 6", "CLS", "BITMAP 0,40,2,3,0,", "PRINT 1,1", "FEED 240",
        ], occasion.Diagnostics.Commands);
        Assert.Equal([0x7F, 0xBF, 0xFF, 0xFF, 0xFE, 0x3F], BitmapRows(occasion, "BITMAP 0,40,2,3,0,"));

        // With polarity switched to black-as-1 and the sender kind, the turned rows read x = 0, 1,
        // 2 → 0xE0 and x = 0, 9 → 0x80, 0x40, and the padding bits are now 0.
        var blackOne = builder.BuildSingle(Artifact(), xprinter with { BitmapPolarity = BitmapPolarity.WhiteZeroBlackOne }, TsplJobKind.Sender);
        Assert.Equal([0xE0, 0x00, 0x00, 0x00, 0x80, 0x40], BitmapRows(blackOne, "BITMAP 0,40,2,3,0,"));
        // With rotation off the sender is Bits as drawn, except that row 2's second byte drops
        // from 0xFF to 0xC0: the builder clears the six padding bits instead of copying them.
        var unturned = builder.BuildSingle(Artifact(), xprinter with { BitmapPolarity = BitmapPolarity.WhiteZeroBlackOne, RotateSender180 = false }, TsplJobKind.Sender);
        Assert.Equal([0x80, 0x40, 0x00, 0x00, 0x01, 0xC0], BitmapRows(unturned, "BITMAP 0,40,2,3,0,"));
    }

    [Fact]
    public void Cut_OnlyWhereTheProfileHasACutter()
    {
        var builder = new TsplMono1JobBuilder();
        // A profile with a cutter, asked for a cut and no fold line: the job ends PRINT, FEED 24,
        // FEED 679, CUT and has no BAR command.
        var cutter = builder.BuildCombined(Artifact(), Artifact(), PrinterProfileCatalog.FourBarcode2054Tf, cut: true, foldLine: false);

        Assert.Equal(["PRINT 1,1", "FEED 24", "FEED 679", "CUT"], cutter.Diagnostics.Commands.TakeLast(4));
        Assert.DoesNotContain(cutter.Diagnostics.Commands, command => command.StartsWith("BAR", StringComparison.Ordinal));
        Assert.Contains("SET RIBBON ON", cutter.Diagnostics.Commands);
        Assert.True(cutter.Diagnostics.CutEnabled);
        // 20 + 3 + 3 is where the second band ends, 64 is the blank length the warning below
        // names, and 40 is the same tail the combined job without a cut has (66 = 26 + 40).
        Assert.Equal(20 + 3 + 3 + 64 + 40, cutter.Diagnostics.HeightDots);
        Assert.Contains("합본 라벨 끝에 64 dots의 빈 길이가 포함됩니다.", cutter.Diagnostics.Warnings);
        Assert.DoesNotContain("자동 커팅 명령은 포함하지 않았습니다.", cutter.Diagnostics.Warnings);

        // A cut requested on a printer without a cutter is not an error. The CUT command is left
        // out and CutEnabled reports false.
        var noCutter = builder.BuildSingle(Artifact(), Dt108b, TsplJobKind.Occasion, cut: true);
        Assert.DoesNotContain("CUT", noCutter.Diagnostics.Commands);
        Assert.False(noCutter.Diagnostics.CutEnabled);
    }

    [Fact]
    public void Builder_RefusesArtifactsThatMustNotPrintHere()
    {
        var builder = new TsplMono1JobBuilder();
        // Combined is no valid kind for a single side and throws ArgumentOutOfRangeException
        // rather than the InvalidOperationException the checks below raise.
        Assert.Throws<ArgumentOutOfRangeException>(() => builder.BuildSingle(Artifact(), Dt108b, TsplJobKind.Combined));
        Assert.Equal("인쇄 금지 진단용 RenderArtifact는 TSPL 작업으로 변환할 수 없습니다.",
            Assert.Throws<InvalidOperationException>(() => builder.Build(ContractGeometryRasterizer.Rasterize(Plan(), Raster203), Dt108b)).Message);
        Assert.Equal("RenderArtifact DPI와 PrinterProfile DPI가 일치하지 않습니다.",
            Assert.Throws<InvalidOperationException>(() => builder.BuildCombined(Artifact(), Artifact(), Dt108b with { DpiX = 300, DpiY = 300 })).Message);
        Assert.Equal("RenderArtifact 폭 10 dots가 프로필 최대 폭 8 dots를 초과합니다.",
            Assert.Throws<InvalidOperationException>(() => builder.Build(Artifact(), Dt108b with { MaxPrintableWidthMm = 1m })).Message);
        var artifact = Artifact();
        // A 10-dot row needs 2 bytes in mono1, so metadata that claims a stride of 3 is refused.
        Assert.Equal("RenderArtifact stride가 mono1 계약과 일치하지 않습니다.",
            Assert.Throws<InvalidOperationException>(() => builder.Build(artifact with { Metadata = artifact.Metadata with { StrideBytes = 3 } }, Dt108b)).Message);
    }
}

public class TsplBitmapTests
{
    /// <summary>
    /// Every byte is 0xFF, so every pixel starts as opaque white.
    /// </summary>
    private static TsplRaster White(int width, int height)
    {
        var bgra = new byte[width * height * 4];
        Array.Fill(bgra, (byte)0xff);
        return new TsplRaster(width, height, bgra);
    }

    /// <summary>
    /// Sets B, G and R of one pixel to the same gray and leaves alpha at 0xFF. The pixel's first
    /// byte is at (y × width + x) × 4.
    /// </summary>
    private static void Paint(TsplRaster raster, int x, int y, byte gray) =>
        Array.Fill(raster.Bgra, gray, (y * raster.Width + x) * 4, 3);

    [Fact]
    public void Append_WritesOnlyTheCropOfDarkPixels()
    {
        var raster = White(12, 3);
        Paint(raster, 3, 1, 0);
        Paint(raster, 10, 2, 150);
        using var stream = new MemoryStream();

        // At threshold 180 both the black pixel at (3, 1) and the gray 150 at (10, 2) count as
        // dark, so the crop spans x 3..10 and y 1..2 (8 × 2 dots). The placement keeps position 5,
        // 7, the 12 × 3 canvas and that crop. The command goes to 5 + 3, 7 + 1 with one byte per
        // row and black as 0: 0x7F clears bit 0 (x = 3), 0xFE clears bit 7 (x = 10).
        var placement = TsplBitmapEncoder.Append(stream, raster, 5, 7, 180);

        Assert.Equal(new TsplBitmapPlacement(5, 7, 12, 3, 3, 1, 8, 2), placement);
        Assert.Equal([.. "BITMAP 8,8,1,2,0,"u8, 0x7F, 0xFE, .. "\r\n"u8], stream.ToArray());

        stream.SetLength(0);
        // At threshold 100 the gray pixel counts as light. That leaves a 1 × 1 crop at (3, 1) and
        // one byte whose seven padding bits are white.
        Assert.Equal(new TsplBitmapPlacement(5, 7, 12, 3, 3, 1, 1, 1), TsplBitmapEncoder.Append(stream, raster, 5, 7, 100));
        Assert.Equal([.. "BITMAP 8,8,1,1,0,"u8, 0x7F, .. "\r\n"u8], stream.ToArray());
    }

    [Fact]
    public void Append_WritesNothingWithoutDarkPixels()
    {
        var raster = White(4, 4);
        // 200 is not dark at threshold 180, so there is no dark pixel: Append returns null and
        // writes no bytes at all.
        Paint(raster, 1, 1, 200);
        using var stream = new MemoryStream();
        Assert.Null(TsplBitmapEncoder.Append(stream, raster, 0, 0, 180));
        Assert.Equal(0, stream.Length);
    }

    [Fact]
    public void Rotate180_ReversesThePixelOrder()
    {
        // Pixel p holds bytes 4p..4p+3. After rotation the pixels come in reverse order, but each
        // one keeps its own B, G, R, A byte order.
        var raster = new TsplRaster(2, 2, [.. Enumerable.Range(0, 16).Select(value => (byte)value)]);
        Assert.Equal([12, 13, 14, 15, 8, 9, 10, 11, 4, 5, 6, 7, 0, 1, 2, 3], raster.Rotate180().Bgra);
        Assert.Equal((2, 2), (raster.Rotate180().Width, raster.Rotate180().Height));
    }

    [Fact]
    public void FileWriter_SavesTheJobAndItsReport()
    {
        var job = new TsplJob(
            "CLS\r\n"u8.ToArray(),
            new TsplJobDiagnostics(TsplJobKind.Combined, "xprinter-xp-d4604b", 203, 203, 1m, 400, 800, 50m, 100m, 0, 0, false, true,
                [new TsplBitmapPlacement(1, 2, 3, 4, 5, 6, 7, 8)], ["CLS"], []) { PostPrintFeedDots = 203 });
        // The test never creates this directory, so Save must create it. The finally block removes
        // it even when an assert fails.
        var directory = Path.Combine(Path.GetTempPath(), $"renvino-{Guid.NewGuid():N}");
        try
        {
            // For job.tspl the report is job.report.txt in the same directory, and Save returns
            // that path.
            var reportPath = TsplJobFileWriter.Save(Path.Combine(directory, "job.tspl"), job);

            Assert.Equal(Path.Combine(directory, "job.report.txt"), reportPath);
            Assert.Equal(job.Bytes, File.ReadAllBytes(Path.Combine(directory, "job.tspl")));
            // The report starts with the UTF-8 byte order mark.
            Assert.Equal([0xEF, 0xBB, 0xBF], File.ReadAllBytes(reportPath).Take(3));
            var report = File.ReadAllText(reportPath);
            // Only the text from "Kind:" onward is compared with BuildReport, so whatever comes
            // before it in the saved file is left out of the comparison.
            Assert.Equal(job.BuildReport()[job.BuildReport().IndexOf("Kind:", StringComparison.Ordinal)..], report[report.IndexOf("Kind:", StringComparison.Ordinal)..]);
            Assert.Contains("x=1, y=2, canvas=3x4, crop=5,6,7x8", report);
            // 203 dots at 203 dpi is one inch, 25.4 mm.
            Assert.Contains("PostPrintFeed: 203 dots / 25.4 mm", report);
            Assert.Contains($"SHA256: {job.Sha256}", report);
            // An empty warning list is written as "None" under the heading.
            Assert.Contains($"[WARNINGS]{Environment.NewLine}None", report);
        }
        finally
        {
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }

        // A blank path is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => TsplJobFileWriter.Save(" ", job));
    }
}

public class XprinterSetupTests
{
    [Fact]
    public void BuildCommand_SetsTheIdleLengthToOneDot()
    {
        // The setup turns off gap and tear, then sets the page to the given width in dots and a
        // length of one dot.
        Assert.Equal("GAP 0 mm,0 mm\r\nSET GAP OFF\r\nSET TEAR OFF\r\nSIZE 384 dot,1 dot\r\n", XprinterIdleSetup.BuildCommand(384));
        Assert.EndsWith("SIZE 864 dot,1 dot\r\n", XprinterIdleSetup.BuildCommand(864));
        // Widths 384 and 864 are accepted; 0 and 865 are refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => XprinterIdleSetup.BuildCommand(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => XprinterIdleSetup.BuildCommand(865));
    }

    /// <summary>
    /// Finds the value on the WIDTH line among the other key lines of the response.
    /// </summary>
    [Fact]
    public void ParsePositiveSetting_ReadsTheKeysLine() =>
        Assert.Equal(384, XprinterIdleSetup.ParsePositiveSetting("BEGIN\r\nMODEL = XP-D4604B\r\nWIDTH = 384\r\nLENGTH = 1\r\n", "WIDTH"));

    /// <summary>
    /// Each response is refused: the key is missing, its value is 0, the value has a plus sign, or
    /// the key appears twice.
    /// </summary>
    [Theory]
    [InlineData("WIDTH = 384\r\n", "LENGTH")]
    [InlineData("LENGTH = 0\r\n", "LENGTH")]
    [InlineData("LENGTH = +5\r\n", "LENGTH")]
    [InlineData("LENGTH = 5\r\nLENGTH = 6\r\n", "LENGTH")]
    public void ParsePositiveSetting_RefusesAMissingOrUnclearValue(string response, string key) =>
        Assert.Throws<InvalidOperationException>(() => XprinterIdleSetup.ParsePositiveSetting(response, key));
}

public class XprinterUsbQueueBindingTests
{
    /// <summary>
    /// Observations that differ only in case name one port, which is returned in upper case.
    /// </summary>
    [Fact]
    public void RequireUniqueUsbPort_AcceptsOnePortSeenAgain() =>
        Assert.Equal("USB001", XprinterUsbQueueBinding.RequireUniqueUsbPort(["usb001", "USB001"]));

    /// <summary>
    /// A null entry, a USB number with two digits, two different ports, and no observation at all.
    /// </summary>
    public static TheoryData<string?[]> UnclearPorts => new() { new string?[] { null }, new[] { "USB01" }, new[] { "USB001", "USB002" }, Array.Empty<string?>() };

    [Theory]
    [MemberData(nameof(UnclearPorts))]
    public void RequireUniqueUsbPort_RefusesMissingInvalidOrSeveralPorts(string?[] observations) =>
        Assert.Throws<InvalidOperationException>(() => XprinterUsbQueueBinding.RequireUniqueUsbPort(observations));

    [Fact]
    public void UsesPort_MatchesWholeQueuePortEntries()
    {
        // Queue port entries are split at commas, trimmed and compared without case. USB0010 does
        // not match USB001 as a whole entry, a null list gives false, and a non-USB name such as
        // COM1 throws instead of answering.
        Assert.True(XprinterUsbQueueBinding.UsesPort("USB002, usb001", "USB001"));
        Assert.False(XprinterUsbQueueBinding.UsesPort("USB0010", "USB001"));
        Assert.False(XprinterUsbQueueBinding.UsesPort(null, "USB001"));
        Assert.Throws<InvalidOperationException>(() => XprinterUsbQueueBinding.UsesPort("COM1", "COM1"));
    }

    /// <summary>
    /// The test expects PlatformNotSupportedException, so it assumes it runs off Windows.
    /// </summary>
    [Fact]
    public void ResolvePortName_RefusesOffWindows() =>
        Assert.Throws<PlatformNotSupportedException>(() => XprinterUsbQueueBinding.ResolvePortName(new XprinterUsbDevice(@"\\?\usb#vid_2d37&pid_c22a#A1#{28d78fad}", "A1")));
}
