/*
 * Declares immutable report records: a side's layout plan with its artifact, sender and occasion
 * artifacts tagged with core version and font hash, and per-side preview hashes, sizes and bitmap.
 */
namespace Renvino.Domain.Typesetting;

public sealed record TypesettingV2SideRenderReport(
    Renvino.Typesetting.V2.LayoutPlan LayoutPlan,
    Renvino.Typesetting.V2.RenderArtifact Artifact);

public sealed record TypesettingV2RenderArtifactReport(
    string CoreVersion,
    string FontId,
    string FontSha256,
    Renvino.Typesetting.V2.RenderArtifact Sender,
    Renvino.Typesetting.V2.RenderArtifact Occasion);

/// <summary>
/// Record equality compares Mono1Bitmap by array reference, not by its bytes.
/// </summary>
public sealed record TypesettingV2PreviewSideReport(
    string LayoutPlanSha256,
    string BitmapSha256,
    string ArtifactSha256,
    int PixelWidth,
    int PixelHeight,
    int StrideBytes,
    int ClipCount,
    int FallbackCount,
    byte[] Mono1Bitmap);
