using Renvino.RibbonExample;
using Renvino.Typesetting.V2;
using static Renvino.Typesetting.V2.NativeTypesettingCore;

namespace Renvino.Tests;

/// <summary>The Debian font UnBatang opened through the project's native core from the build output.</summary>
public sealed class UnBatang : IDisposable
{
    /// <summary>
    /// Fixed Debian install path; File.ReadAllBytes throws when the font package is absent, failing
    /// every test that uses this fixture.
    /// </summary>
    public const string FontPath = "/usr/share/fonts/truetype/unfonts-core/UnBatang.ttf";
    /// <summary>
    /// The native library is expected next to the test assembly, under the core's default name.
    /// </summary>
    public static readonly string LibraryPath = Path.Combine(AppContext.BaseDirectory, DefaultLibraryName);

    /// <summary>The default preset's side (플로랩 감열 38mm) as the V2 layout sees it.</summary>
    public static readonly RibbonLayoutSpec Florap38Spec = new()
    {
        TotalWidthUm = 38_000,
        TotalLengthUm = 350_000,
        TopMarginUm = 100_000,
        BottomMarginUm = 50_000,
        LaceLeftUm = 10_000,
        LaceRightUm = 10_000,
    };

    public UnBatang()
    {
        // One byte array feeds both the profile and the native face, so both describe the same
        // font file.
        var bytes = File.ReadAllBytes(FontPath);
        Profile = Program.CreateFontProfile("UnBatang", bytes);
        Core = Open(LibraryPath);
        Face = Core.CreateFace(bytes);
        Metrics = new NativeGlyphMetricsSource(Face);
    }

    public FontProfile Profile { get; }
    public NativeTypesettingCore Core { get; }
    public NativeFace Face { get; }
    public NativeGlyphMetricsSource Metrics { get; }

    public void Dispose()
    {
        // The face was created by the core, so it is released first.
        Face.Dispose();
        Core.Dispose();
    }
}

/// <summary>Every grapheme measures the same: ink 100..900 wide and -800..100 tall in a 1000 unit em.</summary>
public sealed class FixedGlyphMetrics : IGlyphMetricsSource
{
    public static readonly FontProfile Profile = new()
    {
        FontId = "fixed",
        FontSha256 = "fixed-sha",
        UnitsPerEm = 1000,
        Cell = new FontCellProfile(1_000_000, 1_000_000, 0),
        OpticalCenter = new OpticalCenterProfile(1000, 0, 0, false),
        VerticalForms = new VerticalFormsProfile(true),
        Raster = new FontRasterProfile(new Dictionary<string, int>()),
    };

    public GlyphMetrics GetMetrics(FontProfile profile, string grapheme, string shapingDirection) => new(100, -800, 900, 100, 500);
}
