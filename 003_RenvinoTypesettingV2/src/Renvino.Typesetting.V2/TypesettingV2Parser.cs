/*
 * Turns a source string into a flat syntax tree for one of the known dialects, working on
 * grapheme-cluster indices rather than UTF-16 offsets. Parse checks its arguments and hands off to
 * a private Parser, which builds a GraphemeMap once and walks it left to right in ParseRange. At
 * each position ParseRange emits one node: a whitespace run, a dialect construct found by the
 * legacy or compat matchers, or a plain glyph run that stops where a probe says a construct
 * begins. Construct contents are not parsed again, so the root's children are the only level
 * produced by ParseRange, and bracketed content becomes raw graphemes. Every node records a
 * SourceRange that maps grapheme indices back to UTF-16 positions.
 */
using System.Globalization;

namespace Renvino.Typesetting.V2;

/// <summary>
/// Parses the legacy and compat notations plus plain text. When a later
/// closing token is present but the content is not recognized, the opening
/// token is kept as literal text.
/// </summary>
public static class TypesettingV2Parser
{
    /// <summary>
    /// Parses the v1 text by Unicode extended grapheme cluster.
    /// </summary>
    public static TypesettingAstDocument Parse(string sourceText, string dialect)
    {
        // A null source fails here; an unknown dialect fails next, before any grapheme splitting
        // is done.
        ArgumentNullException.ThrowIfNull(sourceText);
        if (!TypesettingDialects.IsKnown(dialect))
        {
            throw new ArgumentOutOfRangeException(nameof(dialect), dialect, "알 수 없는 조판 dialect입니다.");
        }

        return new Parser(sourceText, dialect).Parse();
    }

    /// <summary>
    /// Holds the per-call state: the grapheme map and a node counter, so ids restart at n1 for each
    /// Parse call.
    /// </summary>
    private sealed class Parser
    {
        /// <summary>
        /// Permille weight meaning "unchanged" (1000 = 1.0); the root range starts from it and
        /// Scale divides by it.
        /// </summary>
        private const int NormalWeight = 1_000;
        private readonly string _sourceText;
        private readonly string _dialect;
        private readonly GraphemeMap _map;
        /// <summary>
        /// Incremented by NextNodeId only, so a matcher that reserves an id and then fails still
        /// uses up a number.
        /// </summary>
        private int _nextNodeNumber = 1;

        public Parser(string sourceText, string dialect)
        {
            _sourceText = sourceText;
            _dialect = dialect;
            _map = GraphemeMap.Create(sourceText);
        }

        public TypesettingAstDocument Parse()
        {
            // The whole map is one range at normal weight; an empty source gives a root with no
            // children and a zero-length range.
            var children = ParseRange(0, _map.Count, NormalWeight);
            return new TypesettingAstDocument
            {
                Dialect = _dialect,
                SourceText = _sourceText,
                Root = new FlowNode
                {
                    NodeId = "root",
                    SourceRange = _map.Range(0, _map.Count),
                    Children = children,
                },
            };
        }

        /// <summary>
        /// Positions start and end are grapheme indices with end exclusive; the matchers'
        /// closing-token searches stay within end.
        /// </summary>
        private List<AstNode> ParseRange(int start, int end, int inheritedWeight)
        {
            var nodes = new List<AstNode>();
            var i = start;
            while (i < end)
            {
                // Consecutive whitespace graphemes merge into one SpaceNode, so SpaceCount counts
                // clusters, not UTF-16 characters.
                if (IsSpace(i))
                {
                    var next = i + 1;
                    while (next < end && IsSpace(next))
                    {
                        next++;
                    }

                    nodes.Add(new SpaceNode
                    {
                        NodeId = NextNodeId(),
                        SourceRange = _map.Range(i, next),
                        SpaceCount = next - i,
                        RelativeWeightPermille = Scale(500, inheritedWeight),
                    });
                    i = next;
                    continue;
                }

                // Matchers are tried in order and only one dialect branch can run;
                // TryParseStructured always returns false, so it never consumes input.
                if ((_dialect == TypesettingDialects.RenvinoLegacyV1 && TryParseLegacy(i, end, inheritedWeight, out var parsedNode, out var nextIndex))
                    || (_dialect == TypesettingDialects.FixedCellCompatV1 && TryParseCompat(i, end, inheritedWeight, out parsedNode, out nextIndex))
                    || TryParseStructured(i, end, inheritedWeight, out parsedNode, out nextIndex))
                {
                    nodes.Add(parsedNode!);
                    i = nextIndex;
                    continue;
                }

                // The glyph run always takes the grapheme at i, even an opener whose match failed,
                // which is how an unrecognized opener ends up as literal text. It then grows until
                // whitespace or a position where a construct probe succeeds.
                var textEnd = i + 1;
                while (textEnd < end
                    && !IsSpace(textEnd)
                    && !StartsRecognizedConstruct(textEnd, end))
                {
                    textEnd++;
                }

                nodes.Add(CreateGlyphRun(NextNodeId(), i, textEnd, inheritedWeight, i, textEnd));
                i = textEnd;
            }

            return nodes;
        }

        /// <summary>
        /// Legacy notation: &lt;...&gt; shrinks to 600‰, &lt;[a,b]&gt; is a rows compound at 420‰,
        /// {...} enlarges to 1300‰, [a,b] is a rows compound at 700‰, and ;...; is a horizontal
        /// run. The first matching closing token ends each one, with no nesting.
        /// </summary>
        private bool TryParseLegacy(int start, int end, int inheritedWeight, out AstNode? node, out int next)
        {
            node = null;
            next = start;
            var token = _map[start].Text;

            if (token == "<" && TryFindClosing(start, end, ">", out var shrinkEnd))
            {
                var nodeId = NextNodeId();
                // The rows form is tried only when "[" directly follows "<" and "]" directly
                // precedes ">"; its source range still covers both angle brackets.
                if (start + 1 < shrinkEnd
                    && _map[start + 1].Text == "["
                    && _map[shrinkEnd - 1].Text == "]"
                    && TryCreateCompound(
                        nodeId,
                        start + 1,
                        shrinkEnd,
                        start,
                        shrinkEnd + 1,
                        "rows",
                        Scale(420, inheritedWeight),
                        "r",
                        horizontalChildren: true,
                        out node))
                {
                    next = shrinkEnd + 1;
                    return true;
                }

                // When the compound test fails, the content becomes a shrunk glyph run instead;
                // for "<>" a node is built, but false is returned because the content is empty.
                node = CreateGlyphRun(nodeId, start + 1, shrinkEnd, Scale(600, inheritedWeight), start, shrinkEnd + 1);
                next = shrinkEnd + 1;
                return shrinkEnd > start + 1;
            }

            if (token == "{" && TryFindClosing(start, end, "}", out var enlargeEnd) && enlargeEnd > start + 1)
            {
                node = CreateGlyphRun(NextNodeId(), start + 1, enlargeEnd, Scale(1_300, inheritedWeight), start, enlargeEnd + 1);
                next = enlargeEnd + 1;
                return true;
            }

            // Here the bracket itself delimits the compound, so "[a]" or "[a,,b]" are rejected and
            // the bracket is left to the text path.
            if (token == "[" && TryFindClosing(start, end, "]", out var compoundEnd))
            {
                var nodeId = NextNodeId();
                if (TryCreateCompound(
                    nodeId,
                    start,
                    compoundEnd + 1,
                    start,
                    compoundEnd + 1,
                    "rows",
                    Scale(700, inheritedWeight),
                    "r",
                    horizontalChildren: true,
                    out node))
                {
                    next = compoundEnd + 1;
                    return true;
                }

                return false;
            }

            // An empty pair ";;" does not match and stays as literal text.
            if (token == ";" && TryFindClosing(start, end, ";", out var horizontalEnd))
            {
                if (horizontalEnd > start + 1)
                {
                    node = CreateHorizontalRun(
                        NextNodeId(),
                        start + 1,
                        horizontalEnd,
                        inheritedWeight,
                        start,
                        horizontalEnd + 1);
                    next = horizontalEnd + 1;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compat notation: (주) is an atomic group, {a,b} is a columns compound, [...] shrinks to
        /// 750‰, &lt;...&gt; enlarges to 1200‰, ;...; is a horizontal run, and *...* fills width.
        /// </summary>
        private bool TryParseCompat(int start, int end, int inheritedWeight, out AstNode? node, out int next)
        {
            node = null;
            next = start;
            var token = _map[start].Text;

            // Matches only when exactly one grapheme, equal to "주", sits between the parentheses.
            if (token == "(" && TryFindClosing(start, end, ")", out var corporationMarkEnd)
                && corporationMarkEnd == start + 2
                && _map[start + 1].Text == "주")
            {
                var nodeId = NextNodeId();
                // The group keeps the inherited weight, while its single child is at normal weight
                // and its range leaves out the parentheses.
                node = new AtomicGroupNode
                {
                    NodeId = nodeId,
                    SourceRange = _map.Range(start, corporationMarkEnd + 1),
                    RelativeWeightPermille = inheritedWeight,
                    Children =
                    [
                        CreateGlyphRun(nodeId + "a1", start + 1, corporationMarkEnd, NormalWeight, start + 1, corporationMarkEnd),
                    ],
                };
                next = corporationMarkEnd + 1;
                return true;
            }

            // If "{...}" has fewer than two non-empty comma parts, control falls through to the
            // later checks; none of them start with "{", so false is returned.
            if (token == "{" && TryFindClosing(start, end, "}", out var columnsEnd))
            {
                var nodeId = NextNodeId();
                if (TryCreateCompound(
                    nodeId,
                    start,
                    columnsEnd + 1,
                    start,
                    columnsEnd + 1,
                    "columns",
                    inheritedWeight,
                    "c",
                    horizontalChildren: false,
                    out node))
                {
                    next = columnsEnd + 1;
                    return true;
                }
            }

            if (token == "[" && TryFindClosing(start, end, "]", out var shrinkEnd) && shrinkEnd > start + 1)
            {
                node = CreateGlyphRun(NextNodeId(), start + 1, shrinkEnd, Scale(750, inheritedWeight), start, shrinkEnd + 1);
                next = shrinkEnd + 1;
                return true;
            }

            if (token == "<" && TryFindClosing(start, end, ">", out var enlargeEnd) && enlargeEnd > start + 1)
            {
                node = CreateGlyphRun(NextNodeId(), start + 1, enlargeEnd, Scale(1_200, inheritedWeight), start, enlargeEnd + 1);
                next = enlargeEnd + 1;
                return true;
            }

            if (token == ";" && TryFindClosing(start, end, ";", out var horizontalEnd) && horizontalEnd > start + 1)
            {
                node = CreateHorizontalRun(NextNodeId(), start + 1, horizontalEnd, inheritedWeight, start, horizontalEnd + 1);
                next = horizontalEnd + 1;
                return true;
            }

            if (token == "*" && TryFindClosing(start, end, "*", out var fillWidthEnd) && fillWidthEnd > start + 1)
            {
                var nodeId = NextNodeId();
                // The wrapper spans the asterisks; the inner glyph run's range and id suffix "f1"
                // cover only the content.
                node = new FillWidthNode
                {
                    NodeId = nodeId,
                    SourceRange = _map.Range(start, fillWidthEnd + 1),
                    Child = CreateGlyphRun(nodeId + "f1", start + 1, fillWidthEnd, inheritedWeight, start + 1, fillWidthEnd),
                };
                next = fillWidthEnd + 1;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Takes part in the matcher chain but accepts nothing; it clears node so a non-null value
        /// left by an earlier failed matcher is not carried over.
        /// </summary>
        private bool TryParseStructured(int start, int end, int inheritedWeight, out AstNode? node, out int next)
        {
            node = null;
            next = start;
            return false;
        }

        /// <summary>
        /// Delimited bounds include the bracket pair, and the content lies strictly inside them;
        /// source bounds may be wider, as with "&lt;[...]&gt;". Parts are built at normal weight,
        /// with ids such as n3r1 and n3r2.
        /// </summary>
        private bool TryCreateCompound(
            string nodeId,
            int delimitedStart,
            int delimitedEnd,
            int sourceStart,
            int sourceEnd,
            string orientation,
            int weight,
            string childIdMarker,
            bool horizontalChildren,
            out AstNode? node)
        {
            node = null;
            var contentStart = delimitedStart + 1;
            var contentEnd = delimitedEnd - 1;
            var parts = SplitByComma(contentStart, contentEnd);
            // Needs at least two parts and no empty one: "a,b" passes, while "a", "a,,b" and "a,"
            // fail.
            if (parts.Count < 2 || parts.Any(part => part.Start == part.End))
            {
                return false;
            }

            var children = new List<AstNode>();
            for (var i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                var childId = $"{nodeId}{childIdMarker}{i + 1}";
                children.Add(horizontalChildren
                    ? CreateHorizontalRun(childId, part.Start, part.End, NormalWeight, part.Start, part.End)
                    : CreateGlyphRun(childId, part.Start, part.End, NormalWeight, part.Start, part.End));
            }

            node = new CompoundBlockNode
            {
                NodeId = nodeId,
                SourceRange = _map.Range(sourceStart, sourceEnd),
                Orientation = orientation,
                RelativeWeightPermille = weight,
                Children = children,
            };
            return true;
        }

        /// <summary>
        /// Always yields at least one part. For content "a,b" at indices 0 to 3 the parts are (0,1)
        /// and (2,3); an empty range gives a single empty part.
        /// </summary>
        private List<(int Start, int End)> SplitByComma(int start, int end)
        {
            var parts = new List<(int Start, int End)>();
            var partStart = start;
            for (var i = start; i < end; i++)
            {
                if (_map[i].Text != ",")
                {
                    continue;
                }

                parts.Add((partStart, i));
                partStart = i + 1;
            }

            parts.Add((partStart, end));
            return parts;
        }

        /// <summary>
        /// Content bounds choose the graphemes; source bounds choose the recorded range, which may
        /// include the delimiters.
        /// </summary>
        private GlyphRunNode CreateGlyphRun(
            string nodeId,
            int contentStart,
            int contentEnd,
            int weight,
            int sourceStart,
            int sourceEnd)
        {
            var graphemes = _map.Values(contentStart, contentEnd);
            return new GlyphRunNode
            {
                NodeId = nodeId,
                SourceRange = _map.Range(sourceStart, sourceEnd),
                Graphemes = graphemes,
                RelativeWeightPermille = weight,
            };
        }

        /// <summary>
        /// Same slicing as CreateGlyphRun, but produces a HorizontalRunNode.
        /// </summary>
        private HorizontalRunNode CreateHorizontalRun(
            string nodeId,
            int contentStart,
            int contentEnd,
            int weight,
            int sourceStart,
            int sourceEnd)
        {
            var graphemes = _map.Values(contentStart, contentEnd);
            return new HorizontalRunNode
            {
                NodeId = nodeId,
                SourceRange = _map.Range(sourceStart, sourceEnd),
                Graphemes = graphemes,
                RelativeWeightPermille = weight,
            };
        }

        /// <summary>
        /// Used only to end plain text runs; it must accept the same inputs that the matching Try
        /// method would turn into a node, or text would stop at a position that then yields
        /// nothing.
        /// </summary>
        private bool StartsRecognizedConstruct(int index, int end)
        {
            return _dialect switch
            {
                TypesettingDialects.RenvinoLegacyV1 => TryParseLegacyProbe(index, end),
                TypesettingDialects.FixedCellCompatV1 => TryParseCompatProbe(index, end),
                _ => false,
            };
        }

        /// <summary>
        /// Mirrors TryParseLegacy without building nodes; the "&lt;" case also covers the
        /// "&lt;[a,b]&gt;" form, because any non-empty content matches.
        /// </summary>
        private bool TryParseLegacyProbe(int index, int end)
        {
            var token = _map[index].Text;
            return (token == "<" && TryFindClosing(index, end, ">", out var shrinkEnd) && shrinkEnd > index + 1)
                || (token == "{" && TryFindClosing(index, end, "}", out var enlargeEnd) && enlargeEnd > index + 1)
                || (token == "[" && TryFindClosing(index, end, "]", out var compoundEnd) && HasCompoundParts(index + 1, compoundEnd))
                || (token == ";" && TryFindClosing(index, end, ";", out var horizontalEnd) && horizontalEnd > index + 1);
        }

        /// <summary>
        /// Mirrors TryParseCompat; "{" counts only with a valid column list, since an invalid one
        /// is not matched by any later branch.
        /// </summary>
        private bool TryParseCompatProbe(int index, int end)
        {
            var token = _map[index].Text;
            return (token == "(" && TryFindClosing(index, end, ")", out var corporationMarkEnd)
                    && corporationMarkEnd == index + 2 && _map[index + 1].Text == "주")
                || (token == "{" && TryFindClosing(index, end, "}", out var columnsEnd) && HasCompoundParts(index + 1, columnsEnd))
                || (token == "[" && TryFindClosing(index, end, "]", out var shrinkEnd) && shrinkEnd > index + 1)
                || (token == "<" && TryFindClosing(index, end, ">", out var enlargeEnd) && enlargeEnd > index + 1)
                || (token == ";" && TryFindClosing(index, end, ";", out var horizontalEnd) && horizontalEnd > index + 1)
                || (token == "*" && TryFindClosing(index, end, "*", out var fillWidthEnd) && fillWidthEnd > index + 1);
        }

        /// <summary>
        /// Content bounds exclude the delimiters, matching contentStart and contentEnd in
        /// TryCreateCompound.
        /// </summary>
        private bool HasCompoundParts(int contentStart, int contentEnd)
        {
            var parts = SplitByComma(contentStart, contentEnd);
            return parts.Count >= 2 && parts.All(part => part.Start != part.End);
        }

        /// <summary>
        /// Returns the first occurrence after start and before end, so "{a{b}c}" closes at the
        /// first "}", and an opener never closes on itself.
        /// </summary>
        private bool TryFindClosing(int start, int end, string closingToken, out int closingIndex)
        {
            for (var i = start + 1; i < end; i++)
            {
                if (_map[i].Text == closingToken)
                {
                    closingIndex = i;
                    return true;
                }
            }

            closingIndex = -1;
            return false;
        }

        /// <summary>
        /// A grapheme counts as space only if all of its text is whitespace; a cluster such as
        /// "\r\n" is a single space grapheme.
        /// </summary>
        private bool IsSpace(int index) => string.IsNullOrWhiteSpace(_map[index].Text);

        /// <summary>
        /// Produces n1, n2, and so on; child ids add a marker and an ordinal to the parent id.
        /// </summary>
        private string NextNodeId() => $"n{_nextNodeNumber++}";

        /// <summary>
        /// Multiplies permille weights and rounds half up: Scale(600, 1300) = (780000 + 500) / 1000
        /// = 780. An overflowing product throws OverflowException.
        /// </summary>
        private static int Scale(int value, int inheritedWeight) => checked(value * inheritedWeight + (NormalWeight / 2)) / NormalWeight;
    }

    /// <summary>
    /// One text element with its UTF-16 start and length and its position in the grapheme sequence.
    /// </summary>
    private sealed record GraphemeSlice(string Text, int Utf16Start, int Utf16Length, int GraphemeIndex);

    /// <summary>
    /// Converts between grapheme indices, which the parser uses, and UTF-16 offsets, which
    /// SourceRange records.
    /// </summary>
    private sealed class GraphemeMap
    {
        private readonly string _source;
        private readonly IReadOnlyList<GraphemeSlice> _items;

        private GraphemeMap(string source, IReadOnlyList<GraphemeSlice> items)
        {
            _source = source;
            _items = items;
        }

        public int Count => _items.Count;

        public GraphemeSlice this[int index] => _items[index];

        public static GraphemeMap Create(string source)
        {
            var items = new List<GraphemeSlice>();
            // The text element enumerator splits the string into grapheme clusters, and
            // ElementIndex gives each cluster's UTF-16 start.
            var enumerator = StringInfo.GetTextElementEnumerator(source);
            var index = 0;
            while (enumerator.MoveNext())
            {
                var text = enumerator.GetTextElement();
                items.Add(new GraphemeSlice(text, enumerator.ElementIndex, text.Length, index++));
            }

            return new GraphemeMap(source, items);
        }

        /// <summary>
        /// End is exclusive, and an index equal to Count maps to the string's length. In "a😀b",
        /// Range(1, 3) gives UTF-16 start 1, length 3, grapheme start 1 and count 2.
        /// </summary>
        public SourceRange Range(int start, int end)
        {
            if (start < 0 || end < start || end > Count)
            {
                throw new ArgumentOutOfRangeException(nameof(start));
            }

            var utf16Start = start == Count ? _source.Length : _items[start].Utf16Start;
            var utf16End = end == Count ? _source.Length : _items[end].Utf16Start;
            return new SourceRange(
                utf16Start,
                utf16End - utf16Start,
                start,
                end - start);
        }

        public IReadOnlyList<GraphemeValue> Values(int start, int end)
        {
            // Math.Max keeps the capacity from going negative when end is before start; the loop
            // then adds nothing.
            var values = new List<GraphemeValue>(Math.Max(0, end - start));
            for (var i = start; i < end; i++)
            {
                var item = _items[i];
                // Each value gets its own one-grapheme range, separate from the run's range, which
                // may include delimiters.
                values.Add(new GraphemeValue(item.Text, new SourceRange(item.Utf16Start, item.Utf16Length, item.GraphemeIndex, 1)));
            }

            return values;
        }
    }
}
