/*
 * Turns pre-rendered 1-bit RenderArtifacts into TSPL byte jobs with LiteRasterJob diagnostics,
 * without re-rasterizing. Each artifact is first checked against its own metadata and the printer
 * profile, the label height is built from the artifact heights plus the PrinterJobLayout
 * allowances, and the header ending in CLS is written. Bitmap rows are then streamed byte by byte,
 * with optional 180° rotation and inversion for the profile's bitmap polarity, followed by PRINT
 * and the finishing feeds and cut. Every job starts with a review-file warning and adds one when
 * no cut is written. The combined job gets an id and hash derived from both input content hashes.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Renvino.Domain.Printing;
using Renvino.Typesetting.V2;

namespace Renvino.Printing;


/// <summary>
/// Firmware-portable TSPL bitmap serializer. Every transmitted scanline uses
/// the stride declared in the artifact metadata; padding columns are encoded
/// with white pixels regardless of the device bitmap-polarity setting.
/// </summary>
public sealed class TsplMono1JobBuilder
{
    public LiteRasterJob Build(
        RenderArtifact artifact,
        PrinterProfile profile,
        bool cut = false)
    {
        // The occasion kind means no sender rotation is applied.
        return BuildSingle(artifact, profile, TsplJobKind.Occasion, cut);
    }

    public LiteRasterJob BuildSingle(
        RenderArtifact artifact,
        PrinterProfile profile,
        TsplJobKind kind,
        bool cut = false)
    {
        if (kind == TsplJobKind.Combined)
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        ArgumentNullException.ThrowIfNull(artifact);
        ArgumentNullException.ThrowIfNull(profile);
        // Validation runs before any byte is written, so a rejected artifact never leaves a
        // partial job.
        ValidateArtifact(artifact, profile);

        RenderArtifactMetadata metadata = artifact.Metadata;
        int startAllowance = PrinterJobLayout.StartAllowanceDots(profile);
        // Height is start allowance + artifact height + end allowance, e.g. 24 + 400 + 16 = 440
        // dots, with checked overflow.
        int height = checked(
            startAllowance + metadata.PixelHeight + PrinterJobLayout.EndAllowanceDots(profile));
        var commands = new List<string>();
        var warnings = CreateWarnings();
        using var stream = new MemoryStream();
        WriteHeader(stream, profile, metadata.PixelWidth, height, commands);
        AppendBitmap(
            stream,
            artifact,
            profile.BitmapPolarity,
            0,
            startAllowance,
            kind == TsplJobKind.Sender && profile.RotateSender180,
            commands);
        WriteCommand(stream, "PRINT 1,1", commands);
        // The return value reports whether CUT was actually written, and it drives both the
        // warning and the diagnostics flag.
        bool canCut = AppendFinishingCommands(stream, profile, cut, commands);
        if (!canCut)
        {
            warnings.Add("자동 커팅 명령은 포함하지 않았습니다.");
        }

        return new LiteRasterJob(
            stream.ToArray(),
            new LiteRasterJobDiagnostics(
                LiteRasterProtocol.TsplBitmap,
                metadata.ArtifactId,
                metadata.ContentHash,
                metadata.PixelWidth,
                height,
                metadata.StrideBytes,
                false,
                canCut,
                [new LiteRasterBand(0, startAllowance, metadata.PixelHeight, artifact.BitmapBytes.Length)],
                commands,
                warnings));
    }

    public LiteRasterJob BuildCombined(
        RenderArtifact sender,
        RenderArtifact occasion,
        PrinterProfile profile,
        bool cut = false,
        bool foldLine = true)
    {
        ArgumentNullException.ThrowIfNull(sender);
        ArgumentNullException.ThrowIfNull(occasion);
        ArgumentNullException.ThrowIfNull(profile);

        ValidateArtifact(sender, profile);
        ValidateArtifact(occasion, profile);
        RenderArtifactMetadata senderMetadata = sender.Metadata;
        RenderArtifactMetadata occasionMetadata = occasion.Metadata;
        // The wider artifact sets the label width; the other is centred with integer division, so
        // an odd difference leaves the extra dot on the right.
        int width = Math.Max(senderMetadata.PixelWidth, occasionMetadata.PixelWidth);
        int trailingBlank = Math.Max(0, profile.CombinedTrailingBlankDots);
        int startAllowance = PrinterJobLayout.StartAllowanceDots(profile);
        int endAllowance = PrinterJobLayout.EndAllowanceDots(profile);
        int height = checked(
            startAllowance +
            senderMetadata.PixelHeight +
            occasionMetadata.PixelHeight +
            trailingBlank +
            endAllowance);
        var commands = new List<string>();
        var warnings = CreateWarnings();

        using var stream = new MemoryStream();
        WriteHeader(stream, profile, width, height, commands);
        AppendBitmap(
            stream,
            sender,
            profile.BitmapPolarity,
            (width - senderMetadata.PixelWidth) / 2,
            startAllowance,
            profile.RotateSender180,
            commands);
        if (foldLine)
        {
            // The 2-dot bar begins on the sender's last row, straddling the boundary between the
            // two images.
            WriteCommand(
                stream,
                $"BAR 0,{checked(startAllowance + Math.Max(0, senderMetadata.PixelHeight - 1))},{width},2",
                commands);
        }

        AppendBitmap(
            stream,
            occasion,
            profile.BitmapPolarity,
            (width - occasionMetadata.PixelWidth) / 2,
            checked(startAllowance + senderMetadata.PixelHeight),
            false,
            commands);
        WriteCommand(stream, "PRINT 1,1", commands);
        bool canCut = AppendFinishingCommands(stream, profile, cut, commands);
        if (!canCut)
        {
            warnings.Add("자동 커팅 명령은 포함하지 않았습니다.");
        }

        if (trailingBlank > 0)
        {
            warnings.Add(FormattableString.Invariant(
                $"합본 라벨 끝에 {trailingBlank} dots의 빈 길이가 포함됩니다."));
        }

        // The combined hash is SHA-256 over the two content hashes joined by a newline, as
        // lowercase hex; the id uses its first 16 characters. Swapping sender and occasion gives a
        // different hash.
        string combinedHash = Convert.ToHexString(
                SHA256.HashData(
                    Encoding.UTF8.GetBytes(
                        senderMetadata.ContentHash + "\n" + occasionMetadata.ContentHash)))
            .ToLowerInvariant();
        return new LiteRasterJob(
            stream.ToArray(),
            new LiteRasterJobDiagnostics(
                LiteRasterProtocol.TsplBitmap,
                "combined-" + combinedHash[..16],
                combinedHash,
                width,
                height,
                (width + 7) / 8,
                false,
                canCut,
                [
                    new LiteRasterBand(0, startAllowance, senderMetadata.PixelHeight, sender.BitmapBytes.Length),
                    new LiteRasterBand(1, startAllowance + senderMetadata.PixelHeight, occasionMetadata.PixelHeight, occasion.BitmapBytes.Length)
                ],
                commands,
                warnings));
    }

    /// <summary>
    /// A new list is built on each call, so each job can append its own warnings.
    /// </summary>
    private static List<string> CreateWarnings() =>
    [
        "V2 검토용 파일입니다. 실제 프린터 RAW 전송은 현재 프로그램에서 차단됩니다."
    ];

    private static void WriteHeader(
        Stream stream,
        PrinterProfile profile,
        int widthDots,
        int heightDots,
        ICollection<string> commands)
    {
        decimal widthMm = widthDots * 25.4m / profile.DpiX;
        decimal heightMm = heightDots * 25.4m / profile.DpiY;
        WriteCommand(
            stream,
            FormattableString.Invariant($"SIZE {widthMm:0.0} mm,{heightMm:0.0} mm"),
            commands);
        WriteCommand(stream, "GAP 0 mm,0 mm", commands);
        WriteCommand(stream, $"DIRECTION {profile.Direction}", commands);
        WriteCommand(stream, "SET RIBBON " + (profile.RibbonEnabled ? "ON" : "OFF"), commands);
        if (profile.DisableHardwareAutoCutter &&
            (profile.SupportsCutter || profile.Id != PrinterProfileCatalog.XprinterXpD4604b.Id))
        {
            WriteCommand(stream, "SET CUTTER OFF", commands);
        }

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

    private static bool AppendFinishingCommands(
        Stream stream,
        PrinterProfile profile,
        bool cut,
        ICollection<string> commands)
    {
        int postPrintFeedDots = PrinterJobLayout.PostPrintFeedDots(profile);
        if (postPrintFeedDots > 0)
        {
            WriteCommand(stream, $"FEED {postPrintFeedDots}", commands);
        }

        if (!cut || !profile.SupportsCutter)
        {
            return false;
        }

        if (profile.CutFeedDots > 0)
        {
            WriteCommand(stream, $"FEED {profile.CutFeedDots}", commands);
        }

        WriteCommand(stream, "CUT", commands);
        return true;
    }

    private static void ValidateArtifact(RenderArtifact artifact, PrinterProfile profile)
    {
        RenderArtifactMetadata metadata = artifact.Metadata;
        // Sizes are checked first so the stride and length checks never run on zero or negative
        // dimensions.
        if (metadata.PixelWidth <= 0 || metadata.PixelHeight <= 0)
        {
            throw new InvalidOperationException("RenderArtifact 픽셀 크기는 0보다 커야 합니다.");
        }

        // The stride must be exactly the width rounded up to whole bytes, e.g. 13 pixels gives 2
        // bytes; AppendBitmap relies on this for its padding mask.
        int expectedStride = checked((metadata.PixelWidth + 7) / 8);
        if (metadata.StrideBytes != expectedStride)
        {
            throw new InvalidOperationException("RenderArtifact stride가 mono1 계약과 일치하지 않습니다.");
        }

        // The byte count must be stride × height exactly, so every row read in AppendBitmap stays
        // inside the array.
        int expectedLength = checked(metadata.StrideBytes * metadata.PixelHeight);
        if (artifact.BitmapBytes.Length != expectedLength)
        {
            throw new InvalidOperationException("RenderArtifact bitmap 길이가 메타데이터와 일치하지 않습니다.");
        }

        // Only 1-bit data with 1 meaning black is accepted; AppendBitmap's polarity handling
        // assumes this input meaning.
        if (metadata.RasterProfile.PixelFormat != "mono1" ||
            metadata.RasterProfile.Polarity != "oneIsBlack")
        {
            throw new InvalidOperationException("TSPL 변환은 mono1, oneIsBlack RenderArtifact만 지원합니다.");
        }

        // DPI must match on both axes because the artifact pixels are sent as printer dots 1:1
        // with no scaling.
        if (metadata.RasterProfile.DpiX != profile.DpiX ||
            metadata.RasterProfile.DpiY != profile.DpiY)
        {
            throw new InvalidOperationException("RenderArtifact DPI와 PrinterProfile DPI가 일치하지 않습니다.");
        }

        // Any metadata warning containing "not-for-print", in any letter case, rejects the
        // artifact.
        if (metadata.Diagnostics.Warnings.Any(warning => warning.Contains("not-for-print", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("인쇄 금지 진단용 RenderArtifact는 TSPL 작업으로 변환할 수 없습니다.");
        }

        // Same limit as the width check in TsplJobBuilder: MaxPrintableWidthMm × DpiX / 25.4,
        // rounded.
        int maxDots = (int)Math.Round(profile.MaxPrintableWidthMm * profile.DpiX / 25.4m);
        if (metadata.PixelWidth > maxDots)
        {
            throw new InvalidOperationException(
                $"RenderArtifact 폭 {metadata.PixelWidth} dots가 프로필 최대 폭 {maxDots} dots를 초과합니다.");
        }
    }

    private static void AppendBitmap(
        Stream stream,
        RenderArtifact artifact,
        BitmapPolarity polarity,
        int x,
        int y,
        bool rotate180,
        ICollection<string> commands)
    {
        RenderArtifactMetadata metadata = artifact.Metadata;
        // The BITMAP header gives width in bytes and height in rows with mode 0, and it ends in a
        // comma because the raw row bytes follow directly with no line break. Only this header
        // text is recorded in the command list, not the binary data.
        string header = $"BITMAP {x},{y},{metadata.StrideBytes},{metadata.PixelHeight},0,";
        WriteAscii(stream, header);
        commands.Add(header);
        // validBits is the number of real pixels in the last byte of a row; e.g. 13 pixels gives 5
        // and a mask of 0xF8, so the low 3 bits are padding. A width that is a multiple of 8 has
        // no padding and keeps all bits.
        int validBits = metadata.PixelWidth & 7;
        byte lastMask = validBits == 0
            ? (byte)0xff
            : (byte)(0xff << (8 - validBits));
        // One row buffer is reused for every row when rotating; it is cleared per row because
        // pixels are only ORed into it.
        byte[]? rotatedRow = rotate180 ? new byte[metadata.StrideBytes] : null;

        for (int row = 0; row < metadata.PixelHeight; row++)
        {
            int logicalRow = checked(row * metadata.StrideBytes);
            if (rotate180)
            {
                Array.Clear(rotatedRow!);
                // Rotation reads the mirrored row from the bottom and the mirrored column, working
                // in pixels rather than bytes so padding bits never move into the image. E.g.
                // width 13: output column 0 takes source column 12.
                int sourceRow = checked((metadata.PixelHeight - 1 - row) * metadata.StrideBytes);
                for (int source = 0; source < metadata.PixelWidth; source++)
                {
                    int destination = metadata.PixelWidth - 1 - source;
                    bool black =
                        (artifact.BitmapBytes[sourceRow + (destination >> 3)] &
                        (0x80 >> (destination & 7))) != 0;
                    if (black)
                    {
                        rotatedRow![source >> 3] |= checked((byte)(0x80 >> (source & 7)));
                    }
                }
            }

            for (int column = 0; column < metadata.StrideBytes; column++)
            {
                bool isLastColumn = column == metadata.StrideBytes - 1;
                byte logicalByte = rotate180
                    ? rotatedRow![column]
                    : artifact.BitmapBytes[logicalRow + column];
                // Padding bits in the last byte are cleared, which means white in the uninverted
                // output.
                byte logicalBits = isLastColumn ? (byte)(logicalByte & lastMask) : logicalByte;
                // For the other polarity every bit is inverted so black becomes 0.
                byte output = polarity == BitmapPolarity.WhiteZeroBlackOne
                    ? logicalBits
                    : (byte)~logicalBits;
                // After inversion the cleared padding would turn black, so those bits are forced
                // back to 1; e.g. mask 0xF8 sets the low bits 0x07.
                if (polarity != BitmapPolarity.WhiteZeroBlackOne && isLastColumn && validBits != 0)
                {
                    output |= (byte)~lastMask;
                }

                stream.WriteByte(output);
            }
        }

        // This CRLF closes the binary block so the PRINT or BAR command that follows starts on its
        // own line.
        WriteAscii(stream, "\r\n");
    }

    private static void WriteCommand(Stream stream, string command, ICollection<string> commands)
    {
        // Same command format as TsplJobBuilder: ASCII text plus CRLF, with the text recorded
        // without the line ending.
        WriteAscii(stream, command + "\r\n");
        commands.Add(command);
    }

    private static void WriteAscii(Stream stream, string value)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(value);
        stream.Write(bytes, 0, bytes.Length);
    }
}
