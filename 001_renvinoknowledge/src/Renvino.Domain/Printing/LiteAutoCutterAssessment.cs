/*
 * Result of an automatic-cut check: status, permission flag and reason.
 */
namespace Renvino.Domain.Printing;

public sealed record LiteAutoCutterAssessment(
    LiteAutoCutterStatus Status,
    bool CanEnableAutomaticCut,
    string Reason);
