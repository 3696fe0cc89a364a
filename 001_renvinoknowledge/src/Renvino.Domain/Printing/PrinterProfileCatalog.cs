/*
 * Defines two fixed printer profiles and lists them in All; looking up a Windows queue name is
 * handed to PrinterDevicePolicy.MatchKnown with no second argument, and the result may be null.
 */
namespace Renvino.Domain.Printing;

public static class PrinterProfileCatalog
{
    /// <summary>
    /// Ribbon printer with a cutter and a vertical feed scale of 1.0204, so 10 mm becomes 10 × 203
    /// / 25.4 × 1.0204 ≈ 81.55, rounded to 82 dots instead of 80. Its 64 trailing blank dots are
    /// about 8 mm at 203 dpi, which matches TrailingBlankMm, and the 679 cut-feed dots are about 85
    /// mm.
    /// </summary>
    public static PrinterProfile FourBarcode2054Tf { get; } = new()
    {
        Id = "4barcode-4b-2054tf",
        Manufacturer = "4BARCODE",
        Model = "4B-2054TF",
        UserDisplayName = "플로랩 리본 프린터 일반형",
        OutputBackend = PrinterOutputBackend.RawTspl,
        DpiX = 203,
        DpiY = 203,
        MaxPrintableWidthMm = 104m,
        MediaWidthMm = 50m,
        MaximumMediaLengthMm = 1000m,
        CommandLanguage = "TSPL",
        SupportsCutter = true,
        Direction = 1,
        PrintSpeed = 2,
        PrintDensity = 6,
        DarkPixelThreshold = 180,
        RibbonEnabled = true,
        DisableHardwareAutoCutter = true,
        FeedScaleY = 10204m / 10000m,
        TrailingBlankMm = 8m,
        CombinedTrailingBlankDots = 64,
        CutFeedDots = 679,
        EstimatedMachineAllowanceMm = 80m,
        BitmapPolarity = BitmapPolarity.WhiteOneBlackZero,
        RotateSender180 = true,
        IsCalibrationProvisional = true,
        CalibrationNotes = "2026-07-29 실물 시험 기준. 세로 보정 1.0204, 결합 출력 말단 약 8mm, CUT 전 FEED 679 dots. 길이 미세 보정은 모델 프로필에서 추후 조정한다."
    };

    /// <summary>
    /// No ribbon and no cutter, so cut feed and trailing blank are zero and the feed scale is 1;
    /// paper is fed 30 mm after printing, about 240 dots, for manual cutting.
    /// </summary>
    public static PrinterProfile XprinterXpD4604b { get; } = new()
    {
        Id = "xprinter-xp-d4604b",
        Manufacturer = "Xprinter",
        Model = "XP-D4604B",
        UserDisplayName = "Xprinter XP-D4604B",
        WindowsQueueName = "Xprinter XP-D4604B",
        OutputBackend = PrinterOutputBackend.RawTspl,
        CommandLanguage = "TSPL",
        DpiX = 203,
        DpiY = 203,
        MaxPrintableWidthMm = 104m,
        MaximumMediaLengthMm = 1000m,
        Direction = 1,
        RibbonEnabled = false,
        SupportsCutter = false,
        SupportsAppPrintSpeedControl = true,
        SupportsAppPrintDensityControl = true,
        PrintSpeed = 3,
        PrintDensity = 6,
        FeedScaleY = 1m,
        CombinedTrailingBlankDots = 0,
        CutFeedDots = 0,
        DisableHardwareAutoCutter = true,
        RotateSender180 = true,
        ManualCutStartAllowanceMm = 5m,
        ManualCutEndAllowanceMm = 0m,
        PostPrintFeedMm = 30m,
        SenderFoldedLeftCorrectionMm = -0.5m,
        IsCalibrationProvisional = false,
        CalibrationNotes = "사용자 실물 검증: XP-D4604B 11.8 드라이버, RAW TSPL 50×50mm 연속 용지 및 RENVINO PC 출력 정상. 시작 5mm, 인쇄 후 수동 절단을 위한 추가 이송 30mm. 보내는 분만 preview.8보다 읽는 방향 기준 오른쪽 2mm 이동."
    };

    /// <summary>
    /// Static initializers run in text order, so both profiles must be declared above All or All
    /// would hold nulls.
    /// </summary>
    public static IReadOnlyList<PrinterProfile> All { get; } = new PrinterProfile[]
    {
        FourBarcode2054Tf,
        XprinterXpD4604b
    };

    public static PrinterProfile? MatchWindowsQueue(string queueName)
        => PrinterDevicePolicy.MatchKnown(queueName, null);
}
