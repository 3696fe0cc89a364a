/*
 * Immutable typesetting syntax-tree node records, plus a document record that pairs a dialect and
 * source text with the root node. Nodes nest through Children lists or a single Child under Root.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Renvino.Typesetting.V2 {
public sealed record SpaceNode : AstNode { public required int SpaceCount { get; init; }
    public required int RelativeWeightPermille { get; init; } }

public sealed record CompoundBlockNode : AstNode { public required string Orientation { get; init; }
    /// <summary>
    /// Record equality compares this list by reference, so two nodes whose children sit in
    /// different list instances are unequal.
    /// </summary>
    public required IReadOnlyList<AstNode> Children { get; init; }
    public required int RelativeWeightPermille { get; init; } }

public sealed record AtomicGroupNode : AstNode { public required IReadOnlyList<AstNode> Children { get; init; }
    public required int RelativeWeightPermille { get; init; } }

/// <summary>Expands its child to occupy the maximum available container width.</summary>
public sealed record FillWidthNode : AstNode { public required AstNode Child { get; init; } }

/// <summary>
/// AstVersion is "1.0" unless the initializer sets it; the members below have no default and must
/// be given.
/// </summary>
public sealed record TypesettingAstDocument { public string AstVersion { get; init; } = "1.0";

    public required string Dialect { get; init; }
    public required string SourceText { get; init; }
    public required AstNode Root { get; init; } }
}
