/*
 * Pairs a Hangul string with its Hanja form under a category, and derives a built-in or user
 * source label from IsBuiltIn.
 */
namespace Renvino.Domain.Models;

public sealed record HanjaDictionaryEntry
{
    public required string Id { get; init; }
    public required string Hangul { get; init; }
    public required string Hanja { get; init; }
    public required string Category { get; init; }
    public bool IsBuiltIn { get; init; }
    public DateTime CreatedAtUtc { get; init; }
    public DateTime UpdatedAtUtc { get; init; }

    public string SourceLabel => IsBuiltIn ? "기본" : "사용자";
}
