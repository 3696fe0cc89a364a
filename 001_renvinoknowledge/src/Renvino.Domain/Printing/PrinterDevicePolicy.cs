/*
 * Classifies Windows print queues and turns profile millimetres into label job geometry. IsVirtual
 * flags queues whose name or driver contains a virtual-output keyword, or whose port is a file or
 * prompt port. MatchKnown rejects those queues, then matches the normalized name and driver text
 * against two catalog profiles. ForSystemDriver builds a generic GDI profile for any other queue.
 * PrinterJobLayout converts vertical allowances to dots and combines offsets into a pre-rotation
 * shift.
 */
namespace Renvino.Domain.Printing;

/// <summary>Determines whether a Windows queue is a real physical label printer.</summary>
public static class PrinterDevicePolicy
{
    public static bool IsVirtual(string name, string? driver = null, string? port = null)
    {
        string value = (name + ' ' + driver).ToLowerInvariant();
        // Matching is by substring on the lowercased name and driver, so any queue whose name
        // merely contains "pdf" counts as virtual.
        return new[] { "pdf", "xps", "onenote", "fax", "document writer", "print to file", "virtual printer" }.Any(value.Contains) ||
               string.Equals(port?.Trim(), "FILE:", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(port?.Trim(), "PORTPROMPT:", StringComparison.OrdinalIgnoreCase);
    }

    public static string Normalize(string value) => new(value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    public static PrinterProfile? MatchKnown(string name, string? driver = null)
    {
        // The port is not passed here, so only name and driver keywords can exclude a queue.
        if (IsVirtual(name, driver)) return null;
        string value = Normalize(name + ' ' + driver);
        if (value.Contains("4B2054TF") || value.Contains("NURIPRINT")) return PrinterProfileCatalog.FourBarcode2054Tf;
        // Normalize strips punctuation and uppercases, so "XP-D4604B" becomes XPD4604B; a bare
        // XPD4604 matches only at the end of the combined text.
        return value.Contains("XPD4604B") || value.EndsWith("XPD4604", StringComparison.Ordinal) ? PrinterProfileCatalog.XprinterXpD4604b : null;
    }

    public static PrinterProfile ForSystemDriver(string queueName) => new()
    {
        Id = "system-driver-" + queueName, Manufacturer = "", Model = queueName, UserDisplayName = queueName,
        WindowsQueueName = queueName, OutputBackend = PrinterOutputBackend.WindowsGdi, CommandLanguage = "System driver",
        SupportsCutter = false, SupportsAppPrintSpeedControl = false, SupportsAppPrintDensityControl = false, RibbonEnabled = false,
        DisableHardwareAutoCutter = true, MaxPrintableWidthMm = 1000, MaximumMediaLengthMm = 2000, FeedScaleY = 1, CombinedTrailingBlankDots = 0, CutFeedDots = 0,
        IsCalibrationProvisional = true, CalibrationNotes = "설치된 드라이버의 용지 크기와 인쇄 가능 영역을 확인한 뒤 출력합니다."
    };
}

/// <summary>Shared deterministic line metrics for direct, print dialog, and preview rendering.</summary>
public static class PrinterJobLayout
{
    public static int StartAllowanceDots(PrinterProfile profile) => ToDots(profile.ManualCutStartAllowanceMm, profile.DpiY);
    public static int EndAllowanceDots(PrinterProfile profile) => ToDots(profile.ManualCutEndAllowanceMm, profile.DpiY);
    public static int PostPrintFeedDots(PrinterProfile profile) => ToDots(profile.PostPrintFeedMm, profile.DpiY);

    /// <summary>Combines the Brother 2 mm guarantee with XP's fold and device correction.</summary>
    public static decimal SenderPreRotationOffsetMm(PrinterProfile profile, decimal environmentOffsetMm, decimal deviceOffsetMm)
    {
        decimal onlyBrotherNeedsTwoMillimetreMargin =
            profile.Id == PrinterProfileCatalog.XprinterXpD4604b.Id ? 0m : 2m;
        // Example: a non-Xprinter profile with environment 0.5, device 0.3 and fold correction 0
        // gives 2 - 0.5 - 0.3 - 0 = 1.2 mm.
        return onlyBrotherNeedsTwoMillimetreMargin - environmentOffsetMm - deviceOffsetMm -
               profile.SenderFoldedLeftCorrectionMm;
    }

    /// <summary>
    /// Negative millimetres clamp to zero; at 203 dpi the 2.5 mm default start allowance gives
    /// 2.5*203/25.4 ≈ 19.98, which rounds to 20 dots.
    /// </summary>
    private static int ToDots(decimal mm, int dpi) => (int)Math.Round(Math.Max(0m, mm) * dpi / 25.4m);
}
