/*
 * Turns ribbon text into glyph groups and layout segments, each glyph tagged as normal, shrunk or
 * enlarged. Parse trims the input and maps full-width brackets and commas to ASCII, then tries
 * composite markup first: ";...;" marks a horizontal run, "[a,b]" a two-line block, "<[a,b]>" a
 * shrunk two-line block, and any other text collects into vertical runs. If no composite markup is
 * found, each non-blank line becomes one group. Inside every run, ParseInlineScaleMarkup turns
 * "<...>" into shrunk glyphs and "{...}" into enlarged ones, and drops any other markup character.
 * A composite result carries both the flattened groups (one or two) and the ordered segment list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renvino.Domain.Models;

namespace Renvino.Domain.Text;

public static class RibbonTextMarkupParser
{
    /// <summary>
    /// Null input counts as empty. The default mode and direction are used only for empty and
    /// line-based results, because a composite result picks its own.
    /// </summary>
    public static ParsedRibbonText Parse(string input, WritingMode defaultWritingMode, TwoLineDirection defaultTwoLineDirection)
    {
        var sourceText = NormalizeMarkupPunctuation((input ?? string.Empty).Trim());
        if (sourceText.Length == 0)
        {
            return ParsedRibbonText.Empty(defaultWritingMode, defaultTwoLineDirection);
        }

        // Composite markup anywhere in the input wins, so newlines are never used to split
        // composite text into lines.
        if (TryParseCompositeMarkup(sourceText, out var compositeParsed))
        {
            return compositeParsed;
        }

        // Carriage returns are removed, the text is split on line feeds, and lines that yield no
        // glyphs are dropped. For example, "AB\r\n\r\n<C>" gives two groups: "AB" and a shrunk
        // "C".
        var lines = sourceText
            .Replace("\r", string.Empty, StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => ParseInlineScaleMarkup(line, RibbonGlyphScaleKind.Normal))
            .Where(group => group.Count > 0)
            .Cast<IReadOnlyList<StyledRibbonGlyph>>()
            .ToArray();

        return lines.Length == 0
            ? ParsedRibbonText.Empty(defaultWritingMode, defaultTwoLineDirection)
            : new ParsedRibbonText(lines, defaultWritingMode, defaultTwoLineDirection);
    }

    /// <summary>
    /// Scans the text once from left to right. It returns false with a placeholder result when no
    /// markup is recognised, so the caller falls back to line parsing.
    /// </summary>
    private static bool TryParseCompositeMarkup(string text, out ParsedRibbonText parsed)
    {
        var segments = new List<RibbonTextSegment>();
        var verticalBuffer = new StringBuilder();
        var hasComposite = false;
        var hasTwoLine = false;

        // Called before each recognised markup, so the pending plain run is stored ahead of it and
        // segment order follows text order.
        void FlushVertical()
        {
            if (verticalBuffer.Length == 0)
            {
                return;
            }

            AddTextSegmentWithWhitespace(segments, verticalBuffer.ToString(), WritingMode.Vertical, false);
            verticalBuffer.Clear();
        }

        for (var index = 0; index < text.Length; index++)
        {
            // "<[" is tested before "[" so the shrunk form is not read as a '<' followed by a
            // normal block. The content must be non-empty and contain a comma. Setting index to
            // the '>' lets the loop increment step past it.
            if (index + 1 < text.Length
                && text[index] == '<'
                && text[index + 1] == '[')
            {
                var shrinkEnd = text.IndexOf("]>", index + 2, StringComparison.Ordinal);
                if (shrinkEnd > index + 2 && text[(index + 2)..shrinkEnd].Contains(','))
                {
                    FlushVertical();
                    if (TryAddTwoLineSegment(segments, text[(index + 2)..shrinkEnd], RibbonGlyphScaleKind.Shrink))
                    {
                        hasComposite = true;
                        hasTwoLine = true;
                        index = shrinkEnd + 1;
                        continue;
                    }
                }
            }

            // A bracket with no comma, such as "[AB]", falls through to the buffer. The brackets
            // are dropped later as markup characters, leaving "AB" in the vertical run.
            if (text[index] == '[')
            {
                var twoLineEnd = text.IndexOf(']', index + 1);
                if (twoLineEnd > index + 1)
                {
                    var content = text[(index + 1)..twoLineEnd];
                    if (content.Contains(','))
                    {
                        // The flush happens before the attempt, so a failed block such as "[,]"
                        // still splits the vertical run at that point.
                        FlushVertical();
                        if (TryAddTwoLineSegment(segments, content, RibbonGlyphScaleKind.Normal))
                        {
                            hasComposite = true;
                            hasTwoLine = true;
                            index = twoLineEnd;
                            continue;
                        }
                    }
                }
            }

            // At least one character must sit between the semicolons; a lone ';' or ";;" goes to
            // the buffer and is dropped later.
            if (text[index] == ';')
            {
                var horizontalEnd = text.IndexOf(';', index + 1);
                if (horizontalEnd > index + 1)
                {
                    FlushVertical();
                    AddTextSegmentWithWhitespace(segments, text[(index + 1)..horizontalEnd], WritingMode.Horizontal, false);
                    hasComposite = true;
                    index = horizontalEnd;
                    continue;
                }
            }

            // Whitespace is buffered too, and leading or trailing whitespace of a run later
            // becomes spacer segments.
            verticalBuffer.Append(text[index]);
        }

        FlushVertical();
        if (!hasComposite)
        {
            parsed = ParsedRibbonText.Empty(WritingMode.Vertical, TwoLineDirection.None);
            return false;
        }

        var groups = BuildCompatibilityGroups(segments);
        // The result is horizontal only when there is exactly one segment and it is horizontal.
        // ";ABC;" is horizontal, but "X;ABC;" and "; ABC;" are vertical, because the space in the
        // latter adds a spacer segment.
        var writingMode = segments.Count == 1 && segments[0].WritingMode == WritingMode.Horizontal
            ? WritingMode.Horizontal
            : WritingMode.Vertical;
        // Any two-line block sets the direction to RightToLeft. The segment list is passed only
        // for vertical results and is null for horizontal ones.
        parsed = new ParsedRibbonText(groups, writingMode, hasTwoLine ? TwoLineDirection.RightToLeft : TwoLineDirection.None, writingMode == WritingMode.Horizontal ? null : segments);
        return true;
    }

    /// <summary>
    /// Splits at the first comma only, so "[A,B,C]" gives "A" and "B,C", and the extra comma stays
    /// a glyph. It succeeds when either half has glyphs, so "[A,]" gives an empty second line.
    /// </summary>
    private static bool TryAddTwoLineSegment(ICollection<RibbonTextSegment> segments, string content, RibbonGlyphScaleKind inheritedScale)
    {
        var commaIndex = content.IndexOf(',');
        if (commaIndex < 0)
        {
            return false;
        }

        var first = ParseInlineScaleMarkup(content[..commaIndex], inheritedScale);
        var second = ParseInlineScaleMarkup(content[(commaIndex + 1)..], inheritedScale);
        if (first.Count == 0 && second.Count == 0)
        {
            return false;
        }

        segments.Add(new RibbonTextSegment(new[] { first, second }, WritingMode.Vertical, true));
        return true;
    }

    /// <summary>
    /// Collapses the segments into one or two groups. Everything before the first two-line block
    /// joins that block's first line, and everything after it joins its second line. For example,
    /// "AB[C,D]E" gives "ABC" and "DE", and a later two-line block is appended whole to the second
    /// group.
    /// </summary>
    private static IReadOnlyList<IReadOnlyList<StyledRibbonGlyph>> BuildCompatibilityGroups(IReadOnlyList<RibbonTextSegment> segments)
    {
        var firstTwoLineIndex = -1;
        for (var index = 0; index < segments.Count; index++)
        {
            if (segments[index].IsTwoLine)
            {
                firstTwoLineIndex = index;
                break;
            }
        }

        if (firstTwoLineIndex < 0)
        {
            return new[] { FlattenGlyphs(segments) };
        }

        var before = FlattenGlyphs(segments.Take(firstTwoLineIndex));
        before.AddRange(segments[firstTwoLineIndex].Groups.ElementAtOrDefault(0) ?? Array.Empty<StyledRibbonGlyph>());
        var second = new List<StyledRibbonGlyph>(segments[firstTwoLineIndex].Groups.ElementAtOrDefault(1) ?? Array.Empty<StyledRibbonGlyph>());
        second.AddRange(FlattenGlyphs(segments.Skip(firstTwoLineIndex + 1)));
        return new[] { before, second };
    }

    /// <summary>
    /// Spacer segments are skipped, so whitespace spacing does not appear in the flattened groups.
    /// </summary>
    private static List<StyledRibbonGlyph> FlattenGlyphs(IEnumerable<RibbonTextSegment> segments)
        => segments
            .Where(segment => segment.SpacerUnits <= 0)
            .SelectMany(segment => segment.Groups)
            .SelectMany(group => group)
            .ToList();

    /// <summary>
    /// A non-Normal inherited scale overrides markup, so in "&lt;[{A},B]&gt;" the A is shrunk.
    /// Markup content is stripped of markup characters, so "{&lt;A&gt;}" gives an enlarged A. An
    /// opener with no closer is dropped and scanning goes on.
    /// </summary>
    private static List<StyledRibbonGlyph> ParseInlineScaleMarkup(string text, RibbonGlyphScaleKind inheritedScale = RibbonGlyphScaleKind.Normal)
    {
        var glyphs = new List<StyledRibbonGlyph>();
        var index = 0;
        while (index < text.Length)
        {
            var opener = text[index];
            if (TryGetMarkup(opener, out var closer, out var markupScale))
            {
                var closerIndex = text.IndexOf(closer, index + 1);
                if (closerIndex > index)
                {
                    var content = StripControlCharacters(text[(index + 1)..closerIndex]);
                    AddGlyphs(glyphs, content, inheritedScale == RibbonGlyphScaleKind.Normal ? markupScale : inheritedScale);
                    index = closerIndex + 1;
                    continue;
                }
            }

            if (!IsControlCharacter(opener))
            {
                glyphs.Add(new StyledRibbonGlyph(opener, inheritedScale));
            }

            index++;
        }

        return glyphs;
    }

    /// <summary>
    /// Only '&lt;' and '{' open scale markup. When the method returns false, the closer and scale
    /// it sets are not meaningful.
    /// </summary>
    private static bool TryGetMarkup(char opener, out char closer, out RibbonGlyphScaleKind scaleKind)
    {
        switch (opener)
        {
            case '<':
                closer = '>';
                scaleKind = RibbonGlyphScaleKind.Shrink;
                return true;
            case '{':
                closer = '}';
                scaleKind = RibbonGlyphScaleKind.Enlarge;
                return true;
            default:
                closer = '\0';
                scaleKind = RibbonGlyphScaleKind.Normal;
                return false;
        }
    }

    /// <summary>
    /// Parses with Normal scale and adds the group only when it yields at least one glyph.
    /// </summary>
    private static void AddParsedGroupIfNotEmpty(ICollection<IReadOnlyList<StyledRibbonGlyph>> groups, string text)
    {
        var glyphs = ParseInlineScaleMarkup(text, RibbonGlyphScaleKind.Normal);
        if (glyphs.Count > 0)
        {
            groups.Add(glyphs);
        }
    }

    private static void AddSingleLineSegmentIfNotEmpty(ICollection<RibbonTextSegment> segments, string text)
        => AddTextSegmentWithWhitespace(segments, text, WritingMode.Vertical, false);

    /// <summary>
    /// Turns leading and trailing whitespace into spacers around the parsed content. For example, "
    /// AB " gives a spacer of 1.0, the AB segment, then a spacer of 0.5.
    /// </summary>
    private static void AddTextSegmentWithWhitespace(ICollection<RibbonTextSegment> segments, string text, WritingMode writingMode, bool isTwoLine)
    {
        var leadingWhitespace = text.TakeWhile(char.IsWhiteSpace).Count();
        var trailingWhitespace = text.Reverse().TakeWhile(char.IsWhiteSpace).Count();
        if (leadingWhitespace > 0)
        {
            segments.Add(CreateSpacerSegment(leadingWhitespace));
        }

        // For whitespace-only text both counts equal the full length, so the difference goes
        // negative and is clamped to zero.
        var contentLength = Math.Max(0, text.Length - leadingWhitespace - trailingWhitespace);
        var content = contentLength == 0 ? string.Empty : text.Substring(leadingWhitespace, contentLength);
        var textGlyphs = ParseInlineScaleMarkup(content, RibbonGlyphScaleKind.Normal);
        if (textGlyphs.Count > 0)
        {
            segments.Add(new RibbonTextSegment(new[] { textGlyphs }, writingMode, isTwoLine));
        }

        // The trailing spacer requires content, so "   " yields a single spacer of 1.5 rather than
        // two. A run such as "<>" still gets its trailing spacer even though it yields no glyphs.
        if (trailingWhitespace > 0 && contentLength > 0)
        {
            segments.Add(CreateSpacerSegment(trailingWhitespace));
        }
    }

    private static void AddSegmentIfNotEmpty(ICollection<RibbonTextSegment> segments, string text, WritingMode writingMode, bool isTwoLine)
        => AddTextSegmentWithWhitespace(segments, text, writingMode, isTwoLine);

    /// <summary>
    /// Each whitespace character is worth half a unit. A segment with no groups and positive units
    /// marks a spacer.
    /// </summary>
    private static RibbonTextSegment CreateSpacerSegment(double units)
        => new(Array.Empty<IReadOnlyList<StyledRibbonGlyph>>(), WritingMode.Vertical, false, units * 0.5);

    private static List<StyledRibbonGlyph> ToGlyphs(string text, RibbonGlyphScaleKind scaleKind)
    {
        var glyphs = new List<StyledRibbonGlyph>();
        AddGlyphs(glyphs, text, scaleKind);
        return glyphs;
    }

    /// <summary>
    /// Only CR and LF are skipped; markup characters are kept, so callers strip them first where
    /// needed.
    /// </summary>
    private static void AddGlyphs(ICollection<StyledRibbonGlyph> glyphs, string text, RibbonGlyphScaleKind scaleKind)
    {
        foreach (var character in text)
        {
            if (character is '\r' or '\n')
            {
                continue;
            }

            glyphs.Add(new StyledRibbonGlyph(character, scaleKind));
        }
    }

    /// <summary>
    /// Finds the first opener and the first closer after it, and returns false when either is
    /// missing.
    /// </summary>
    private static bool TryFindDelimitedSpan(string text, char opener, char closer, out int start, out int end)
    {
        start = text.IndexOf(opener);
        end = start < 0 ? -1 : text.IndexOf(closer, start + 1);
        return start >= 0 && end > start;
    }

    private static string StripControlCharacters(string text)
        => new(text.Where(character => !IsControlCharacter(character)).ToArray());

    /// <summary>
    /// Inline parsing never turns these characters into glyphs, so they cannot be printed
    /// literally.
    /// </summary>
    private static bool IsControlCharacter(char character)
        => character is ';' or '<' or '>' or '[' or ']' or '{' or '}';

    /// <summary>
    /// Full-width brackets and comma then act exactly like their ASCII forms in the markup scan.
    /// </summary>
    private static string NormalizeMarkupPunctuation(string text)
        => text
            .Replace('［', '[')
            .Replace('］', ']')
            .Replace('，', ',');
}

/// <summary>
/// A text segment holds one group, or two for a two-line block; a spacer holds no groups and has
/// positive SpacerUnits.
/// </summary>
public sealed record RibbonTextSegment(
    IReadOnlyList<IReadOnlyList<StyledRibbonGlyph>> Groups,
    WritingMode WritingMode,
    bool IsTwoLine,
    double SpacerUnits = 0);

public readonly record struct StyledRibbonGlyph(char Character, RibbonGlyphScaleKind ScaleKind)
{
    /// <summary>
    /// Converts a percentage into a factor with a floor of 0.01. For example, shrink 60 gives 0.6,
    /// and 0 or any negative value gives 0.01. Normal glyphs always return 1.
    /// </summary>
    public decimal ResolveScale(decimal shrinkPercent, decimal enlargePercent)
        => ScaleKind switch
        {
            RibbonGlyphScaleKind.Shrink => Math.Max(0.01m, shrinkPercent / 100m),
            RibbonGlyphScaleKind.Enlarge => Math.Max(0.01m, enlargePercent / 100m),
            _ => 1m
        };
}
