using System.Collections.Generic;

namespace Renvino.Domain.Printing;

/// <summary>
/// Read-only explanation of why a printer queue can or cannot be used by Renvino.
/// </summary>
public sealed record LitePrinterAssessment(
    string QueueName,
    LitePrinterFamily Family,
    IReadOnlyList<LiteProtocolCandidate> ProtocolCandidates,
    bool CanAutoSend,
    bool RequiresFileOnlyValidation,
    string Reason);
