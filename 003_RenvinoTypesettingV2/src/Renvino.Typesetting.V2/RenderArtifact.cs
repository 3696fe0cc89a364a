/*
 * Records describing a finished raster: the profile it used, its diagnostics, identity hashes,
 * pixel dimensions and row stride. RenderArtifact pairs this metadata with the raw packed bitmap
 * bytes.
 */
namespace Renvino.Typesetting.V2;

public sealed record RasterProfile(string Id, int DpiX, int DpiY, string PixelFormat, string Polarity, int Threshold);

public sealed record RenderDiagnostics(int ClipCount, int FallbackCount, IReadOnlyList<string> Warnings);

public sealed record RenderArtifactMetadata
{
    public string ArtifactVersion { get; init; } = "1.0";
    public required string ArtifactId { get; init; }
    public required string LayoutPlanHash { get; init; }
    public required string ContentHash { get; init; }
    public required RasterProfile RasterProfile { get; init; }
    public required int PixelWidth { get; init; }
    public required int PixelHeight { get; init; }
    public required int StrideBytes { get; init; }
    public required string BitmapSha256 { get; init; }
    /// <summary>
    /// Optional and left unset by RenderArtifactFactory; the required members must be supplied in
    /// the object initializer.
    /// </summary>
    public string? BitmapFile { get; init; }
    public required RenderDiagnostics Diagnostics { get; init; }
}

public sealed record RenderArtifact(RenderArtifactMetadata Metadata, byte[] BitmapBytes);
