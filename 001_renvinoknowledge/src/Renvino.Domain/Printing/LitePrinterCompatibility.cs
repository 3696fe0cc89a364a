/*
 * Guesses a printer family and candidate command languages from a Windows queue name alone. Assess
 * first checks the name against a known profile catalog entry. It then tests ordered keyword lists
 * with case-insensitive substring matching, and the first hit decides the result. Every outcome is
 * built through Candidate, so all results share the same two fixed flags.
 */
namespace Renvino.Domain.Printing;

/// <summary>
/// 큐 이름만으로 높은 출력 안전성을 보장하거나 자동 커팅 가능으로 판정하지 않는다.
/// </summary>
public static class LitePrinterCompatibility
{
    /// <summary>
    /// Keywords are matched as substrings, not whole words, so short ones such as "pos" match
    /// anywhere in a name.
    /// </summary>
    private static readonly string[] TsplTokens = ["tsc", "xprinter", "4barcode", "nuriprint", "godex", "tspl"];
    private static readonly string[] ZplTokens = ["zebra", "zdesigner", "zpl"];
    private static readonly string[] ReceiptTokens = ["epson tm", "star tsp", "bixolon srp", "receipt", "pos", "esc/pos", "escpos"];
    private static readonly string[] GenericLabelTokens = ["label", "barcode", "shipping", "송장", "라벨"];

    public static LitePrinterAssessment Assess(string queueName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(queueName);
        // A null catalog match compares unequal to the Id, so unmatched names fall through to the
        // keyword checks.
        if (PrinterProfileCatalog.MatchWindowsQueue(queueName)?.Id == PrinterProfileCatalog.FourBarcode2054Tf.Id)
        {
            return Candidate(queueName, LitePrinterFamily.KnownRenvinoRibbon,
                [LiteProtocolCandidate.Tspl],
                "기존 RENVINO 일반형 프로필과 일치합니다. LITE 자동 호환 판정과는 분리합니다.");
        }

        // Order decides overlaps: receipt words win over ZPL and TSPL words, and ZPL wins over
        // TSPL. So "Xprinter POS-80" becomes a receipt candidate and "ZDesigner label" a ZPL one.
        if (ContainsAny(queueName, ReceiptTokens))
        {
            return Candidate(queueName, LitePrinterFamily.PosReceiptCandidate,
                [LiteProtocolCandidate.EscPos, LiteProtocolCandidate.WindowsGdi],
                "POS/영수증 계열 이름입니다. ESC/POS 여부와 raster bit-image 지원을 별도로 확인해야 합니다.");
        }

        if (ContainsAny(queueName, ZplTokens))
        {
            return Candidate(queueName, LitePrinterFamily.ShippingLabelCandidate,
                [LiteProtocolCandidate.Zpl, LiteProtocolCandidate.WindowsGdi],
                "Zebra/ZPL 계열 이름입니다. TSPL을 보내면 안 되며 ZPL bitmap fixture가 필요합니다.");
        }

        if (ContainsAny(queueName, TsplTokens))
        {
            return Candidate(queueName, LitePrinterFamily.ShippingLabelCandidate,
                [LiteProtocolCandidate.Tspl, LiteProtocolCandidate.WindowsGdi],
                "TSPL 가능성이 있는 라벨 프린터 이름입니다. 먼저 파일 생성과 제조사 언어 확인이 필요합니다.");
        }

        if (ContainsAny(queueName, GenericLabelTokens))
        {
            return Candidate(queueName, LitePrinterFamily.ShippingLabelCandidate,
                [LiteProtocolCandidate.Unknown, LiteProtocolCandidate.WindowsGdi],
                "일반 송장/라벨 후보이지만 큐 이름만으로 명령 언어를 알 수 없습니다.");
        }

        return Candidate(queueName, LitePrinterFamily.Unknown, [LiteProtocolCandidate.Unknown],
            "큐 이름으로 안전한 프로토콜 후보를 정할 수 없습니다.");
    }

    /// <summary>
    /// Passes false and true as the fourth and fifth values for every result.
    /// </summary>
    private static LitePrinterAssessment Candidate(
        string queueName,
        LitePrinterFamily family,
        IReadOnlyList<LiteProtocolCandidate> protocols,
        string reason) => new(queueName, family, protocols, false, true, reason);

    private static bool ContainsAny(string source, IEnumerable<string> tokens) =>
        tokens.Any(token => source.Contains(token, StringComparison.OrdinalIgnoreCase));
}
