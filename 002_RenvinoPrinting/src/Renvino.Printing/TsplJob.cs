/*
 * Two immutable records describe a finished TSPL print job: one holds the raw bytes, the other
 * holds the settings and output that produced them (DPI, label size, cut and feed values, bitmap
 * placements, command text and warnings). The job derives a lowercase hex SHA-256 of its bytes and
 * builds a plain-text report. The report has a settings header, then placements, commands and
 * warnings sections, in that order. The header stamps the local clock time, so two reports for
 * identical bytes still differ.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;

namespace Renvino.Printing;
public sealed record TsplJobDiagnostics(
    TsplJobKind Kind,
    string PrinterProfileId,
    int DpiX,
    int DpiY,
    decimal FeedScaleY,
    int LabelWidthDots,
    int LabelHeightDots,
    decimal LabelWidthMm,
    decimal LabelHeightMm,
    int CutFeedDots,
    int CombinedTrailingBlankDots,
    bool CutEnabled,
    bool FoldLineEnabled,
    IReadOnlyList<TsplBitmapPlacement> Placements,
    IReadOnlyList<string> Commands,
    IReadOnlyList<string> Warnings)
{
    /// <summary>
    /// Init-only and outside the positional list, so it stays 0 unless an object initializer sets
    /// it.
    /// </summary>
    public int PostPrintFeedDots { get; init; }
    /// <summary>
    /// Converts dots to millimetres at 25.4 mm per inch using the vertical DPI, e.g. 24 dots at 203
    /// dpi gives about 3.003 mm. DpiY must be nonzero, since decimal division by zero throws.
    /// </summary>
    public decimal PostPrintFeedMm => PostPrintFeedDots * 25.4m / DpiY;
}

public sealed record TsplJob(
    byte[] Bytes,
    TsplJobDiagnostics Diagnostics)
{
    /// <summary>
    /// Recomputed on every access over the whole byte array.
    /// </summary>
    public string Sha256 =>
        Convert.ToHexString(SHA256.HashData(Bytes)).ToLowerInvariant();

    public string BuildReport()
    {
        var d = Diagnostics;
        var builder = new StringBuilder();

        builder.AppendLine("Renvino TSPL Job Report");
        builder.AppendLine($"Generated: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
        builder.AppendLine($"Kind: {d.Kind}");
        builder.AppendLine($"PrinterProfile: {d.PrinterProfileId}");
        builder.AppendLine($"DPI: {d.DpiX} x {d.DpiY}");
        // Prints at most four decimals and drops trailing zeros, so 1.0000 appears as 1.
        builder.AppendLine($"FeedScaleY: {d.FeedScaleY:0.####}");
        builder.AppendLine($"Label: {d.LabelWidthDots} x {d.LabelHeightDots} dots / {d.LabelWidthMm:0.###} x {d.LabelHeightMm:0.###} mm");
        builder.AppendLine($"CutEnabled: {d.CutEnabled}");
        builder.AppendLine($"CutFeedDots: {d.CutFeedDots}");
        builder.AppendLine($"PostPrintFeed: {d.PostPrintFeedDots} dots / {d.PostPrintFeedMm:0.###} mm");
        builder.AppendLine($"FoldLineEnabled: {d.FoldLineEnabled}");
        builder.AppendLine($"CombinedTrailingBlankDots: {d.CombinedTrailingBlankDots}");
        builder.AppendLine($"Bytes: {Bytes.Length}");
        builder.AppendLine($"SHA256: {Sha256}");
        builder.AppendLine();

        builder.AppendLine("[BITMAP PLACEMENTS]");
        foreach (var p in d.Placements)
        {
            // Writes one line per placement, in list order.
            builder.AppendLine(
                $"x={p.X}, y={p.Y}, canvas={p.Width}x{p.Height}, " +
                $"crop={p.CroppedX},{p.CroppedY},{p.CroppedWidth}x{p.CroppedHeight}");
        }

        builder.AppendLine();
        builder.AppendLine("[TSPL COMMANDS]");
        foreach (var command in d.Commands)
        {
            builder.AppendLine(command);
        }

        builder.AppendLine();
        builder.AppendLine("[WARNINGS]");
        // An empty list still yields a line, so the section is never blank.
        if (d.Warnings.Count == 0)
        {
            builder.AppendLine("None");
        }
        else
        {
            foreach (var warning in d.Warnings)
            {
                builder.AppendLine($"- {warning}");
            }
        }

        return builder.ToString();
    }}
