/*
 * Defines the known dialect names and the immutable syntax tree records. Each node carries a
 * source position in both UTF-16 code units and grapheme counts. The nodes serialize
 * polymorphically through a "kind" discriminator.
 */
using System.Text.Json.Serialization;

namespace Renvino.Typesetting.V2;

public static class TypesettingDialects
{
    public const string RenvinoLegacyV1 = "renvinoLegacyV1";
    public const string FixedCellCompatV1 = "fixedCellCompatV1";
    public const string RenvinoStructuredV2 = "renvinoStructuredV2";
    /// <summary>
    /// Comparison is exact and case-sensitive, so a null or differently cased name returns false.
    /// </summary>
    public static bool IsKnown(string value) => value == RenvinoLegacyV1 || value == FixedCellCompatV1 || value == RenvinoStructuredV2;
}

public sealed record SourceRange(int Utf16Start, int Utf16Length, int GraphemeStart, int GraphemeCount);
public sealed record GraphemeValue(string Text, SourceRange SourceRange);

/// <summary>
/// System.Text.Json writes each subtype's name into "kind" and reads it back to choose the derived
/// record, so only the subtypes listed here can round-trip.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(FlowNode), "flow")]
[JsonDerivedType(typeof(GlyphRunNode), "glyphRun")]
[JsonDerivedType(typeof(SpaceNode), "space")]
[JsonDerivedType(typeof(HorizontalRunNode), "horizontalRun")]
[JsonDerivedType(typeof(CompoundBlockNode), "compoundBlock")]
[JsonDerivedType(typeof(AtomicGroupNode), "atomicGroup")]
[JsonDerivedType(typeof(FillWidthNode), "fillWidth")]
public abstract record AstNode
{
    public required string NodeId { get; init; }
    public required SourceRange SourceRange { get; init; }
}

public sealed record FlowNode : AstNode
{
    public required IReadOnlyList<AstNode> Children { get; init; }
}

public sealed record GlyphRunNode : AstNode
{
    public required IReadOnlyList<GraphemeValue> Graphemes { get; init; }
    public required int RelativeWeightPermille { get; init; }
}

public sealed record HorizontalRunNode : AstNode
{
    public required IReadOnlyList<GraphemeValue> Graphemes { get; init; }
    public required int RelativeWeightPermille { get; init; }
}
