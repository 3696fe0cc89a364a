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

public enum LiteValidatedProfileStatus
{
    Ready,
    RecheckRequired,
    Disabled
}

public enum LiteTestCenterStep
{
    Preflight,
    Connection,
    HorizontalAlignment,
    DensityAndSpeed,
    FeedLength,
    CutAndFold,
    ScaledWreath,
    FinalOneMeter
}

public enum LiteTestStepStatus
{
    Locked,
    Ready,
    Passed,
    Failed
}
