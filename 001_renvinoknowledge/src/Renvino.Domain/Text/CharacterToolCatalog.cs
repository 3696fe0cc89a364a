/*
 * Builds a fixed, read-only list of built-in character tool entries in three kinds: special
 * characters, job titles and shrink phrases. It is built once when the type is first used. Every
 * entry comes from the private Entry helper, which prefixes the id, marks the entry as built-in
 * and gives it one shared timestamp.
 */
using Renvino.Domain.Models;

namespace Renvino.Domain.Text;

/// <summary>
/// 기본 제공 특수문자·직함·축소 문구 도구 목록.
/// </summary>
public static class CharacterToolCatalog
{
    /// <summary>
    /// This field must stay declared above BuiltIn. Static initializers run in text order, so
    /// moving it below would make Entry read the default DateTime value for every entry.
    /// </summary>
    private static readonly DateTime CatalogTimestamp =
        new(2026, 07, 31, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// For job titles and shrink phrases the display name repeats the text. Special characters pair
    /// the glyph with a separate readable label.
    /// </summary>
    public static IReadOnlyList<CharacterToolEntry> BuiltIn { get; } =
    [
        Entry("symbol-corp", CharacterToolEntryKind.SpecialCharacter, "㈜", "(주)"),
        Entry("symbol-association", CharacterToolEntryKind.SpecialCharacter, "㈔", "(사)"),
        Entry("symbol-limited", CharacterToolEntryKind.SpecialCharacter, "㈲", "(유)"),
        Entry("symbol-foundation", CharacterToolEntryKind.SpecialCharacter, "㈶", "(재)"),
        Entry("symbol-kabu", CharacterToolEntryKind.SpecialCharacter, "株", "주식회사 주"),
        Entry("symbol-sha", CharacterToolEntryKind.SpecialCharacter, "社", "모일 사"),
        Entry("symbol-ryu", CharacterToolEntryKind.SpecialCharacter, "柳", "버들 류"),
        Entry("symbol-zai", CharacterToolEntryKind.SpecialCharacter, "財", "재물 재"),
        Entry("symbol-dot", CharacterToolEntryKind.SpecialCharacter, "·", "가운데점"),
        Entry("symbol-reference", CharacterToolEntryKind.SpecialCharacter, "※", "참고표"),
        Entry("symbol-flower", CharacterToolEntryKind.SpecialCharacter, "✿", "꽃"),
        Entry("symbol-heart", CharacterToolEntryKind.SpecialCharacter, "♡", "하트"),

        Entry("title-president", CharacterToolEntryKind.JobTitle, "대표이사", "대표이사"),
        Entry("title-chairman", CharacterToolEntryKind.JobTitle, "회장", "회장"),
        Entry("title-chief", CharacterToolEntryKind.JobTitle, "사장", "사장"),
        Entry("title-director", CharacterToolEntryKind.JobTitle, "이사", "이사"),
        Entry("title-office", CharacterToolEntryKind.JobTitle, "실장", "실장"),
        Entry("title-general-manager", CharacterToolEntryKind.JobTitle, "부장", "부장"),
        Entry("title-manager", CharacterToolEntryKind.JobTitle, "과장", "과장"),
        Entry("title-assistant-manager", CharacterToolEntryKind.JobTitle, "대리", "대리"),
        Entry("title-team-leader", CharacterToolEntryKind.JobTitle, "팀장", "팀장"),
        Entry("title-director-center", CharacterToolEntryKind.JobTitle, "원장", "원장"),

        Entry("shrink-corporation", CharacterToolEntryKind.ShrinkPhrase, "주식회사", "주식회사"),
        Entry("shrink-limited-company", CharacterToolEntryKind.ShrinkPhrase, "유한회사", "유한회사"),
        Entry("shrink-foundation", CharacterToolEntryKind.ShrinkPhrase, "재단법인", "재단법인"),
        Entry("shrink-association", CharacterToolEntryKind.ShrinkPhrase, "사단법인", "사단법인"),
    ];

    /// <summary>
    /// Ids are prefixed, so "title-chief" becomes "builtin-title-chief". Created and updated times
    /// are set to the same constant, so a built-in entry never looks edited.
    /// </summary>
    private static CharacterToolEntry Entry(
        string id,
        CharacterToolEntryKind kind,
        string text,
        string displayName)
        => new()
        {
            Id = "builtin-" + id,
            Kind = kind,
            Text = text,
            DisplayName = displayName,
            IsBuiltIn = true,
            CreatedAtUtc = CatalogTimestamp,
            UpdatedAtUtc = CatalogTimestamp,
        };
}
