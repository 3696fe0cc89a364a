namespace Renvino.Domain.Printing;

public sealed record LiteTestStepSnapshot(
    LiteTestCenterStep Step,
    LiteTestStepStatus Status,
    DateTimeOffset? CompletedAt,
    string Note);
