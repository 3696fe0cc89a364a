/*
 * Declares enums for printer output backends and candidate protocols; Unknown is zero, so it is
 * the default.
 */
namespace Renvino.Domain.Printing;

public enum PrinterOutputBackend
{
    RawTspl,
    WindowsGdi
}

public enum LiteProtocolCandidate
{
    Unknown,
    Tspl,
    Zpl,
    EscPos,
    WindowsGdi
}
