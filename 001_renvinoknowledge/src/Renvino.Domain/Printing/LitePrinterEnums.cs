/*
 * Enumerations for the printing layer that classify a printer family, record calibration and
 * auto-cutter status, and choose which bit value stands for white and which for black in bitmaps.
 */
using Renvino.Domain.Models;

namespace Renvino.Domain.Printing;

public enum LitePrinterFamily
{
    KnownRenvinoRibbon,
    ShippingLabelCandidate,
    PosReceiptCandidate,
    Unknown
}

public enum LiteCalibrationStatus
{
    Candidate,
    HardwareVerified
}

public enum LiteAutoCutterStatus
{
    Unknown,
    NotAvailable,
    SafetyDisabled,
    ModelVerifiedAvailable
}

public enum BitmapPolarity
{
    WhiteZeroBlackOne,
    WhiteOneBlackZero
}
