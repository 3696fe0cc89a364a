namespace Renvino.Domain.Printing;

/// <summary>
/// Imagestrip 1차 버전의 출력 단계입니다. 무한 공급에서 실제 출력 픽셀을 검증한 경로만 포함합니다.
/// </summary>
public enum LiteTestCenterStep {
    /// <summary>프린터 큐, 포트, 용지폭 설정을 확인합니다.</summary>
    Preflight = 0,

    /// <summary>32×128 테스트 장미 한 장을 출력합니다.</summary>
    Connection = 1,

    /// <summary>좌우 가운데와 용지 가장자리를 확인합니다.</summary>
    HorizontalAlignment = 2,

    /// <summary>진한 픽셀 사각형으로 농도를 확인합니다.</summary>
    DensityAndSpeed = 3,

    /// <summary>정확히 35mm staircase 길이를 확인합니다.</summary>
    FeedLength = 4,

    /// <summary>정확히 35mm 컷용지와 폴드 표시를 확인합니다.</summary>
    CutAndFold = 5,

    /// <summary>512×256 리스 한 장에서 세로 비율을 확인합니다.</summary>
    ScaledWreath = 6,

    /// <summary>1m 안에 여덟 개의 355mm 리스가 0.5% 이내로 드는지 확인합니다.</summary>
    FinalOneMeter = 7
}

/// <summary>시험 단계의 현재 상태입니다.</summary>
public enum LiteTestStepStatus { Locked, Ready, Passed, Failed }

/// <summary>시험 단계와 사용자 확인 기록입니다.</summary>
public sealed record LiteTestStepSnapshot(
    LiteTestCenterStep Step,
    LiteTestStepStatus Status,
    DateTimeOffset? CompletedAt,
    string Note);

/// <summary>시험 출력 세션의 전체 상태입니다.</summary>
public sealed record LiteTestCenterSnapshot(
    string PrinterQueueName,
    decimal RibbonWidthMm,
    LiteProtocolCandidate Protocol,
    DateTimeOffset StartedAt,
    IReadOnlyList<LiteTestStepSnapshot> Steps)
{
    /// <summary>모든 단계가 통과했는지 반환합니다.</summary>
    public bool IsComplete => Steps.All(item => item.Status == LiteTestStepStatus.Passed);
    /// <summary>현재 처리할 단계를 반환합니다.</summary>
    public LiteTestCenterStep? CurrentStep => Steps.FirstOrDefault(item => item.Status is LiteTestStepStatus.Ready or LiteTestStepStatus.Failed)?.Step;
}

/// <summary>하드웨어 시험 단계 진행을 관리합니다.</summary>
public sealed class LiteTestCenterWorkflow
{
    private readonly Dictionary<LiteTestCenterStep, LiteTestStepSnapshot> _steps;

    /// <summary>시험 세션을 만듭니다.</summary>
    public LiteTestCenterWorkflow(
        string printerQueueName,
        decimal ribbonWidthMm,
        LiteProtocolCandidate protocol,
        DateTimeOffset? startedAt = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(printerQueueName);
        // Decimal equality ignores scale, so 38.0m and 45.00m are accepted as well.
        if (ribbonWidthMm is not (38m or 45m))
        {
            throw new ArgumentOutOfRangeException(nameof(ribbonWidthMm), "LITE 1차 버전은 38mm와 45mm만 지원합니다.");
        }
        // These two protocols are refused before any step state is built.
        if (protocol is LiteProtocolCandidate.Unknown or LiteProtocolCandidate.WindowsGdi)
        {
            throw new ArgumentOutOfRangeException(nameof(protocol), "시험 출력이 구현된 프로토콜을 선택해야 합니다.");
        }
        PrinterQueueName = printerQueueName.Trim();
        RibbonWidthMm = ribbonWidthMm;
        Protocol = protocol;
        StartedAt = startedAt ?? DateTimeOffset.Now;
        // Only Preflight starts Ready. Every later step stays Locked until the one before it
        // passes.
        _steps = OrderedSteps.ToDictionary(
            step => step,
            step => new LiteTestStepSnapshot(step, step == LiteTestCenterStep.Preflight ? LiteTestStepStatus.Ready : LiteTestStepStatus.Locked, null, string.Empty));
    }

    /// <summary>대상 프린터 큐입니다.</summary>
    public string PrinterQueueName { get; }
    /// <summary>사용할 리본 폭입니다.</summary>
    public decimal RibbonWidthMm { get; }
    /// <summary>시험 중인 출력 경로입니다.</summary>
    public LiteProtocolCandidate Protocol { get; }
    /// <summary>시작 시각입니다.</summary>
    public DateTimeOffset StartedAt { get; }
    /// <summary>시험 순서입니다.</summary>
    public static IReadOnlyList<LiteTestCenterStep> OrderedSteps { get; } =
    [
        LiteTestCenterStep.Preflight,
        LiteTestCenterStep.Connection,
        LiteTestCenterStep.HorizontalAlignment,
        LiteTestCenterStep.DensityAndSpeed,
        LiteTestCenterStep.FeedLength,
        LiteTestCenterStep.CutAndFold,
        LiteTestCenterStep.ScaledWreath,
        LiteTestCenterStep.FinalOneMeter
    ];
    /// <summary>현재 진행 상태입니다.</summary>
    public LiteTestCenterSnapshot Snapshot => new(PrinterQueueName, RibbonWidthMm, Protocol, StartedAt,
        OrderedSteps.Select(step => _steps[step]).ToArray());

    /// <summary>현재 단계를 통과 처리하고 다음 단계를 엽니다.</summary>
    public void Pass(LiteTestCenterStep step, string? note = null)
    {
        EnsureCurrent(step);
        // A null note is stored as an empty string. The pass time uses the local clock, like the
        // default StartedAt.
        _steps[step] = new LiteTestStepSnapshot(step, LiteTestStepStatus.Passed, DateTimeOffset.Now, note?.Trim() ?? string.Empty);
        UnlockNext(step);
    }

    /// <summary>현재 단계를 실패 처리합니다.</summary>
    public void Fail(LiteTestCenterStep step, string note)
    {
        EnsureCurrent(step);
        // This runs after the order check, so a call on a locked step reports the order error even
        // when the note is blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(note);
        // Fail unlocks nothing, so CurrentStep stays on this step until it passes.
        _steps[step] = new LiteTestStepSnapshot(step, LiteTestStepStatus.Failed, DateTimeOffset.Now, note.Trim());
    }

    /// <summary>실패한 단계를 다시 출력할 수 있게 준비합니다.</summary>
    public void Retry(LiteTestCenterStep step)
    {
        var current = _steps[step];
        if (current.Status != LiteTestStepStatus.Failed)
        {
            throw new InvalidOperationException("실패한 단계만 다시 시험할 수 있습니다.");
        }
        // The failure time and note are cleared, so the step looks untouched before it is printed
        // again.
        _steps[step] = current with { Status = LiteTestStepStatus.Ready, CompletedAt = null, Note = string.Empty };
    }

    private void EnsureCurrent(LiteTestCenterStep step)
    {
        // A value outside OrderedSteps has no entry, so the indexer throws KeyNotFoundException
        // before the order check runs.
        var status = _steps[step].Status;
        // Failed counts as current, so a failed step can be passed, or failed again, without
        // calling Retry. Locked and Passed steps throw here, which keeps the steps in the order of
        // OrderedSteps.
        if (status is not (LiteTestStepStatus.Ready or LiteTestStepStatus.Failed))
        {
            throw new InvalidOperationException("앞 단계부터 순서대로 완료해야 합니다.");
        }
    }

    private void UnlockNext(LiteTestCenterStep step)
    {
        // Steps are looked up in the fixed OrderedSteps list. The last step has no successor, so
        // passing it unlocks nothing and the run is complete.
        var index = OrderedSteps.ToList().IndexOf(step);
        if (index < 0 || index + 1 >= OrderedSteps.Count)
        {
            return;
        }
        var next = OrderedSteps[index + 1];
        // Only a Locked successor is opened. A successor that is already Ready, Failed or Passed
        // keeps its state and note.
        if (_steps[next].Status == LiteTestStepStatus.Locked)
        {
            _steps[next] = _steps[next] with { Status = LiteTestStepStatus.Ready };
        }
    }
}
