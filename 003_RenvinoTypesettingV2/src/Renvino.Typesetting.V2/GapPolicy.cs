namespace Renvino.Typesetting.V2;

/// <summary>
/// How sibling slack is distributed within one flow container.
/// </summary>
public enum GapPolicy
{
    /// <summary>
    /// Compact is the default in LayoutRequest.
    /// </summary>
    Compact,

    Distributed,

    FitEnds,

    StartGap,
}
