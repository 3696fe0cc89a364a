namespace Renvino.Typesetting.V2;

/// <summary>RENVINO typesetting core의 ABI 식별자와 Native layout 크기 검증용 정보.</summary>
public sealed record NativeCoreInfo(
    uint AbiVersion,
    string CoreVersion,
    uint GlyphPositionSize,
    uint GlyphMetricsSize,
    uint DrawGlyphSize,
    uint RasterOptionsSize)
{
    /// <summary>managed/native struct 크기와 ABI 버전을 한 번에 확인한다.</summary>
    public void Validate()
    {
        // All five values must match these fixed constants; a single mismatch rejects the core,
        // since differing struct sizes would misalign every element of the native arrays.
        if (AbiVersion != 2 ||
            GlyphPositionSize != 24 ||
            GlyphMetricsSize != 20 ||
            DrawGlyphSize != 48 ||
            RasterOptionsSize != 12)
        {
            // Every reported value goes into the message, so one failure shows which size differs.
            throw new InvalidOperationException(
                $"RENVINO native ABI 불일치: abi={AbiVersion}, glyph={GlyphPositionSize}, " +
                $"metrics={GlyphMetricsSize}, draw={DrawGlyphSize}, raster={RasterOptionsSize}");
        }
    }
}

/// <summary>HarfBuzz shaping 결과 glyph 하나.</summary>
public readonly record struct NativeGlyphPosition(
    uint GlyphId,
    uint Cluster,
    int XAdvance26_6,
    int YAdvance26_6,
    int XOffset26_6,
    int YOffset26_6);
