namespace Renvino.Domain.Printing;

/// <summary>
/// RENVINO LITE의 검증된 프린터 레이아웃 계약.
/// </summary>
public sealed record LitePrinterProfile(
    string Id,
    string DisplayName,
    string WindowsQueueContains,
    PrinterProfile Printer,
    IReadOnlyList<decimal> SupportedRibbonWidthsMm,
    decimal DefaultHorizontalOffsetMm,
    decimal StartManualCutAllowanceMm,
    decimal EndManualCutAllowanceMm,
    decimal FoldLineOffsetMm,
    bool RequiresTestCenter,
    LiteCalibrationStatus CalibrationStatus);
