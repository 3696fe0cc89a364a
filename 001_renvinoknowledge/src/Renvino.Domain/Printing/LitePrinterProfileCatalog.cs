/*
 * Holds the fixed LITE printer layouts and decides from a queue name whether automatic cutting may
 * be turned on. Profiles are grouped into hardware-validated and candidate lists, and All joins
 * them with validated entries first. MatchQueue picks the first profile whose queue fragment
 * appears in the name. AssessAutoCutter builds on that match and checks the profile's cutter flags
 * in a fixed order.
 */
namespace Renvino.Domain.Printing;

public static class LitePrinterProfileCatalog
{
    /// <summary>
    /// Defines its printer settings inline. Because SupportsCutter is false, AssessAutoCutter
    /// yields NotAvailable for it, even though DisableHardwareAutoCutter is also set.
    /// </summary>
    public static LitePrinterProfile XprinterXpDt108b { get; } = new(
        Id: "xprinter-xp-dt108b-lite",
        DisplayName: "Xprinter XP-DT108B (RENVINO LITE)",
        WindowsQueueContains: "Xprinter XP-DT108B",
        Printer: new PrinterProfile
        {
            Id = "xprinter-xp-dt108b-lite",
            Manufacturer = "Xprinter",
            Model = "XP-DT108B LABEL",
            WindowsQueueName = "Xprinter XP-DT108B LABEL",
            OutputBackend = PrinterOutputBackend.RawTspl,
            DpiX = 203,
            DpiY = 203,
            MaxPrintableWidthMm = 104m,
            MediaWidthMm = 38m,
            MaximumMediaLengthMm = 1000m,
            CommandLanguage = "TSPL",
            SupportsCutter = false,
            Direction = 1,
            PrintSpeed = 2,
            PrintDensity = 6,
            RibbonEnabled = false,
            DisableHardwareAutoCutter = true,
            FeedScaleY = 1m,
            CombinedTrailingBlankDots = 0,
            CutFeedDots = 0,
            BitmapPolarity = BitmapPolarity.WhiteOneBlackZero,
            RotateSender180 = true,
            IsCalibrationProvisional = false,
            CalibrationNotes = "2026-08-19 38mm 연속 감열 리본 실물 검증. TSPL RAW, SPEED 2, DENSITY 6, 자동 커팅 미사용."
        },
        SupportedRibbonWidthsMm: [38m, 45m, 50m],
        DefaultHorizontalOffsetMm: -0.25m,
        StartManualCutAllowanceMm: 5m,
        EndManualCutAllowanceMm: 5m,
        FoldLineOffsetMm: 0m,
        RequiresTestCenter: true,
        CalibrationStatus: LiteCalibrationStatus.HardwareVerified);

    /// <summary>공동 GUI 세션 기준으로 공식 실물 검증을 마친 브랜드·모델 레이아웃 목록.</summary>
    public static IReadOnlyList<LitePrinterProfile> OfficialValidated { get; } = [XprinterXpDt108b];

    /// <summary>
    /// Reuses the shared catalog printer entry, so its cutter outcome follows that entry's flags.
    /// </summary>
    public static LitePrinterProfile XprinterXpD4604b { get; } = new(
        Id: "xprinter-xp-d4604b-lite",
        DisplayName: "Xprinter XP-D4604B (시험 대상)",
        WindowsQueueContains: "Xprinter XP-D4604B",
        Printer: PrinterProfileCatalog.XprinterXpD4604b,
        SupportedRibbonWidthsMm: [50m],
        DefaultHorizontalOffsetMm: 0m,
        StartManualCutAllowanceMm: 5m,
        EndManualCutAllowanceMm: 30m,
        FoldLineOffsetMm: 0m,
        RequiresTestCenter: true,
        CalibrationStatus: LiteCalibrationStatus.Candidate);

    /// <summary>검증 전이지만 지원 계약에 포함되는 다른 모델 후보.</summary>
    public static IReadOnlyList<LitePrinterProfile> Candidates { get; } = [XprinterXpD4604b];

    /// <summary>
    /// Static property initializers run in declaration order, so these lists must stay below the
    /// profiles they contain or they would capture null.
    /// </summary>
    public static IReadOnlyList<LitePrinterProfile> All { get; } = [.. OfficialValidated, .. Candidates];

    public static LitePrinterProfile? MatchQueue(string queueName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(queueName);
        // Matching uses WindowsQueueContains, not the printer's WindowsQueueName, and ignores
        // case, so "xprinter xp-dt108b label" matches the first profile. When fragments overlap,
        // the earlier entry in All wins.
        return All.FirstOrDefault(profile =>
            queueName.Contains(profile.WindowsQueueContains, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// FLORAP에는 Xprinter 계열만 있어도 드라이버 이름으로 커터를 추측하지 않는다.
    /// 같은 모델을 실물 검증한 프로필에만 자동 절단을 열어 준다.
    /// </summary>
    public static LiteAutoCutterAssessment AssessAutoCutter(string queueName)
    {
        // Null or whitespace names throw inside MatchQueue rather than returning Unknown.
        var profile = MatchQueue(queueName);
        if (profile is null)
        {
            return new(LiteAutoCutterStatus.Unknown, false,
                "정확한 모델이 LITE 실물 검증 목록에 없어 자동 절단을 사용하지 않습니다.");
        }

        if (!profile.Printer.SupportsCutter)
        {
            return new(LiteAutoCutterStatus.NotAvailable, false, "검증된 모델 프로필에 자동 커터가 없는 것으로 등록되어 있습니다.");
        }

        // Reached only when a cutter is present; this flag still keeps cutting off.
        if (profile.Printer.DisableHardwareAutoCutter)
        {
            return new(LiteAutoCutterStatus.SafetyDisabled, false,
                "커터는 있으나 이 모델의 절단 위치와 명령이 아직 실물 검증되지 않아 잠겨 있습니다.");
        }

        // The only path that permits automatic cutting.
        return new(LiteAutoCutterStatus.ModelVerifiedAvailable, true,
            "이 모델의 자동 절단 명령과 절단 위치가 실물 검증되었습니다.");
    }
}
