namespace Renvino.Domain.Printing;

/// <summary>Describes the physical behavior Renvino needs to turn a composed label into a native printer job.</summary>
public sealed record PrinterProfile
{
    /// <summary>
    /// SenderPreRotationOffsetMm compares this with the XP catalog Id, so the Id alone decides
    /// whether the 2 mm margin is added.
    /// </summary>
    public required string Id { get; init; }
    public required string Manufacturer { get; init; }
    public required string Model { get; init; }
    public string UserDisplayName { get; init; } = string.Empty;
    /// <summary>Selects the System.Drawing.Printing queue for Windows GDI devices.</summary>
    public string WindowsQueueName { get; init; } = string.Empty;
    /// <summary>
    /// The system-driver fallback also uses the GDI backend.
    /// </summary>
    public PrinterOutputBackend OutputBackend { get; init; } = PrinterOutputBackend.WindowsGdi;
    /// <summary>
    /// PrinterJobLayout converts every allowance and feed with DpiY; it never reads DpiX.
    /// </summary>
    public int DpiX { get; init; } = 203;
    public int DpiY { get; init; } = 203;
    /// <summary>Largest horizontal raster offered by Windows. Renvino keeps all artwork inside this geometry.</summary>
    public decimal MaxPrintableWidthMm { get; init; } = 104m;
    /// <summary>Physical label-roll width, including manufacturer margins when needed.</summary>
    public decimal MediaWidthMm { get; init; } = 50m;
    /// <summary>Required unmarked strip on each side of the physical media.</summary>
    public decimal SafeMarginLeftMm { get; init; }
    /// <summary>
    /// Pairs with SafeMarginLeftMm; both default to 0.
    /// </summary>
    public decimal SafeMarginRightMm { get; init; }
    /// <summary>Longest continuous printable segment accepted by the device/driver path.</summary>
    public decimal MaximumMediaLengthMm { get; init; } = 1000m;
    /// <summary>
    /// System-driver profiles replace this with a descriptive label rather than a command language.
    /// </summary>
    public string CommandLanguage { get; init; } = "TSPL";
    public bool SupportsCutter { get; init; } = true;
    public bool SupportsAppPrintSpeedControl { get; init; } = true;
    public bool SupportsAppPrintDensityControl { get; init; } = true;
    public int Direction { get; init; } = 1;
    public int PrintSpeed { get; init; } = 2;
    public int PrintDensity { get; init; } = 6;
    /// <summary>Luminance below this threshold is foreground. Simple text favors crispness over anti-aliasing.</summary>
    public int DarkPixelThreshold { get; init; } = 180;
    /// <summary>Most direct thermal models feed blank paper rather than a ribbon. Keep `SET RIBBON OFF` until printed proof.</summary>
    public bool RibbonEnabled { get; init; } = true;
    /// <summary>When native cut returns a label to the printhead, Windows cannot hit-test the machine button reliably,
    /// so Renvino sends TSPL `AUTOCUT OFF` unless this is deliberately disabled.</summary>
    public bool DisableHardwareAutoCutter { get; init; } = true;
    /// <summary>Compensates the printer's documented vertical step ratio. Optionally calibrated/provisional.</summary>
    public decimal FeedScaleY { get; init; } = 1m;
    /// <summary>Blank tail needed by the printer's media sensor/cutter. Provisional until calibrated.</summary>
    public decimal TrailingBlankMm { get; init; }
    /// <summary>Follows one job's last image to the gap after a different next job.</summary>
    public int CombinedTrailingBlankDots { get; init; }
    /// <summary>Moves the cut gap beyond the applicator lip; native direct cutters expose no reliable cutter hit-test.</summary>
    public int CutFeedDots { get; init; }
    /// <summary>Scissor operators need visible trim around the logical label edge.</summary>
    public decimal ManualCutStartAllowanceMm { get; init; } = 2.5m;
    /// <summary>
    /// Converted through DpiY with negatives clamped to 0, so 5 mm becomes 40 dots at 203 dpi.
    /// </summary>
    public decimal ManualCutEndAllowanceMm { get; init; } = 5m;
    /// <summary>
    /// At 203 dpi, 3 mm becomes 24 dots.
    /// </summary>
    public decimal PostPrintFeedMm { get; init; } = 3m;
    /// <summary>XP-D4604B_4 normalizes by a half-millimetre-style inset before vendor 180° rotation; prerotate compensates.</summary>
    public decimal SenderFoldedLeftCorrectionMm { get; init; }
    /// <summary>Underestimated by Brother's driver/device mark. Compensated only through its own signed offset slider.</summary>
    public decimal EstimatedMachineAllowanceMm { get; init; } = 2m;
    /// <summary>Device/raster polarity. Rotating bitmaps must not reverse the channel convention inadvertently.</summary>
    public BitmapPolarity BitmapPolarity { get; init; } = BitmapPolarity.WhiteOneBlackZero;
    /// <summary>UFR key task from the installed XP raster PPD: upside-down/reverse printing. The sender keeps source top first.</summary>
    public bool RotateSender180 { get; init; } = true;
    /// <summary>
    /// This stays true unless a profile explicitly sets it false; system-driver profiles keep it
    /// true.
    /// </summary>
    public bool IsCalibrationProvisional { get; init; } = true;
    public string CalibrationNotes { get; init; } = string.Empty;
}
