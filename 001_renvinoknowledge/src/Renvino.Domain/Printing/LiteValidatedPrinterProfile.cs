using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Renvino.Domain.Printing;

/// <summary>검증 프로필 파일의 상태입니다.</summary>
public enum LiteValidatedProfileStatus { Trusted, Stale, Archived }

/// <summary>큐, 드라이버, 포트까지 고정한 출력 검증 기록입니다.</summary>
public sealed record LiteValidatedPrinterProfile
{
    /// <summary>프로필 파일 형식 버전입니다.</summary>
    public int SchemaVersion { get; init; } = 1;
    /// <summary>큐와 드라이버 조합의 안정적인 식별자입니다.</summary>
    public required string Id { get; init; }
    /// <summary>관리 화면에 표시할 이름입니다.</summary>
    public required string DisplayName { get; init; }
    /// <summary>검증된 Windows 프린터 큐 이름입니다.</summary>
    public required string PrinterQueueName { get; init; }
    /// <summary>검증 당시 드라이버 이름입니다.</summary>
    public string DriverName { get; init; } = string.Empty;
    /// <summary>검증 당시 드라이버 버전입니다.</summary>
    public string DriverVersion { get; init; } = string.Empty;
    /// <summary>검증 당시 포트 이름입니다.</summary>
    public string PortName { get; init; } = string.Empty;
    /// <summary>검증된 출력 경로입니다.</summary>
    public required LiteProtocolCandidate Protocol { get; init; }
    /// <summary>검증된 리본 폭입니다.</summary>
    public required decimal RibbonWidthMm { get; init; }
    /// <summary>가로 중앙 보정값입니다.</summary>
    public decimal HorizontalOffsetMm { get; init; }
    /// <summary>세로 길이 보정값입니다.</summary>
    public decimal FeedScaleY { get; init; } = 1m;
    /// <summary>프린터 자체 속도 단계입니다.</summary>
    public int Speed { get; init; } = 2;
    /// <summary>프린터 자체 농도 단계입니다.</summary>
    public int Density { get; init; } = 6;
    /// <summary>검증된 시작 여유분입니다.</summary>
    public decimal StartManualCutAllowanceMm { get; init; } = 5m;
    /// <summary>검증된 끝 여유분입니다.</summary>
    public decimal EndManualCutAllowanceMm { get; init; } = 5m;
    /// <summary>설명선 기준 숨김선 이동값입니다.</summary>
    public decimal FoldLineOffsetMm { get; init; }
    /// <summary>검증 시각입니다.</summary>
    public required DateTimeOffset ValidatedAt { get; init; }
    /// <summary>검증에 사용한 시험 도안 버전입니다.</summary>
    public required string TestPatternVersion { get; init; }
    /// <summary>프로필 신뢰 상태입니다.</summary>
    public LiteValidatedProfileStatus Status { get; init; } = LiteValidatedProfileStatus.Trusted;
    /// <summary>검증에 사용한 단계 기록입니다.</summary>
    public IReadOnlyList<LiteTestStepSnapshot> TestResults { get; init; } = [];

    /// <summary>현재 환경의 프린터 구성이 프로필과 같은지 확인합니다.</summary>
    public bool Matches(string queueName, string driverName, string driverVersion, decimal ribbonWidthMm) =>
        Status == LiteValidatedProfileStatus.Trusted &&
        string.Equals(PrinterQueueName, queueName, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(DriverName, driverName, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(DriverVersion, driverVersion, StringComparison.OrdinalIgnoreCase) &&
        RibbonWidthMm == ribbonWidthMm;
}

/// <summary>이름이 바뀌어도 안정적으로 인식하는 검증 프로필 식별자를 만듭니다.</summary>
public static class LiteValidatedProfileIdentity
{
    /// <summary>프린터 구성별 고정 길이 식별자입니다.</summary>
    public static string Create(string queueName, string driverName, string driverVersion, LiteProtocolCandidate protocol, decimal ribbonWidthMm)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(queueName);
        // Queue, driver name and driver version are trimmed and upper-cased, so spacing and letter
        // case do not change the id. Only queueName is checked, so driverName and driverVersion
        // must not be null. The width is written with at most three decimals and no trailing
        // zeros, so 38m and 38.0m both give "38". Changing the leading tag changes every id.
        var parts = new object[] { "renvino-lite-profile-v1", queueName.Trim().ToUpperInvariant(), driverName.Trim().ToUpperInvariant(), driverVersion.Trim().ToUpperInvariant(), protocol, ribbonWidthMm.ToString("0.###", CultureInfo.InvariantCulture) };
        // The newline separator keeps neighbouring fields apart, so "AB" followed by "C" and "A"
        // followed by "BC" hash differently.
        var joined = string.Join('\n', parts);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(joined))).ToLowerInvariant();
        // The id is "lite-" plus the first 20 of the 64 hex digits, 25 characters in all.
        return "lite-" + hash[..20];
    }
}
