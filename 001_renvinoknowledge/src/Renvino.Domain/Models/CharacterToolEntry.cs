/*
 * Describes one insertable entry of special-character, job-title or a third kind, and derives the
 * text to insert plus display labels for its kind and source.
 */
namespace Renvino.Domain.Models;

public sealed record CharacterToolEntry
{
    public required string Id { get; init; }
    public required CharacterToolEntryKind Kind { get; init; }
    public required string Text { get; init; }
    public required string DisplayName { get; init; }
    public bool IsBuiltIn { get; init; }
    public DateTime CreatedAtUtc { get; init; }
    public DateTime UpdatedAtUtc { get; init; }

    /// <summary>
    /// Only special characters go in as they are; other kinds are wrapped as a tag, so Text "X"
    /// inserts "&lt;X&gt;".
    /// </summary>
    public string InsertText => Kind == CharacterToolEntryKind.SpecialCharacter
        ? Text
        : $"<{Text}>";

    /// <summary>
    /// Any kind not matched above, including undefined enum values, gets the third label.
    /// </summary>
    public string KindLabel => Kind switch
    {
        CharacterToolEntryKind.SpecialCharacter => "특수문자",
        CharacterToolEntryKind.JobTitle => "직함",
        _ => "축소 문구"
    };

    public string SourceLabel => IsBuiltIn ? "기본" : "사용자";
}
