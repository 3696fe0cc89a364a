/*
 * Provides a fixed list of built-in dictionary entries, each pairing a Hangul phrase with its
 * Hanja form under a category label. Every entry comes from the private Entry helper, which
 * prefixes the id with "builtin-", flags the entry as built-in and uses one constant for both
 * timestamps.
 */
using Renvino.Domain.Models;

namespace Renvino.Domain.Text;

/// <summary>기본 제공 경조사 한자 사전.</summary>
public static class HanjaDictionaryCatalog
{
    /// <summary>
    /// Keep this above BuiltIn: static fields initialize in text order, and Entry reads this value.
    /// </summary>
    private static readonly DateTime CatalogTimestamp =
        new(2026, 07, 31, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Some phrases appear both with and without a space in the Hanja, each under its own id.
    /// </summary>
    public static IReadOnlyList<HanjaDictionaryEntry> BuiltIn { get; } =
    [
        Entry("occasion-open", "개업을 축하합니다", "祝 開業", "경조사어"),
        Entry("occasion-wedding", "결혼을 축하합니다", "祝 結婚", "경조사어"),
        Entry("occasion-birthday", "생일을 축하합니다", "祝 生日", "경조사어"),
        Entry("occasion-congratulations-open", "축개업", "祝開業", "경조사어"),
        Entry("occasion-congratulations-wedding", "축결혼", "祝結婚", "경조사어"),
        Entry("occasion-development", "축발전", "祝發展", "경조사어"),
        Entry("occasion-marriage", "축화혼", "祝華婚", "경조사어"),
        Entry("occasion-condolence", "근조", "謹弔", "경조사어"),
        Entry("company-corporation", "주식회사", "株式會社", "회사"),
        Entry("title-president", "대표이사", "代表理事", "직함"),
        Entry("title-chairman", "회장", "會長", "직함"),
        Entry("title-chief", "사장", "社長", "직함"),
        Entry("title-director", "이사", "理事", "직함"),
        Entry("title-office", "실장", "室長", "직함"),
        Entry("title-general-manager", "부장", "部長", "직함"),
        Entry("title-manager", "과장", "課長", "직함"),
        Entry("title-assistant-manager", "대리", "代理", "직함")
    ];

    private static HanjaDictionaryEntry Entry(string id, string hangul, string hanja, string category)
        => new()
        {
            Id = "builtin-" + id,
            Hangul = hangul,
            Hanja = hanja,
            Category = category,
            IsBuiltIn = true,
            CreatedAtUtc = CatalogTimestamp,
            UpdatedAtUtc = CatalogTimestamp
        };
}
