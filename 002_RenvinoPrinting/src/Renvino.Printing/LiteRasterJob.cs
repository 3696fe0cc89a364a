namespace Renvino.Printing;

/// <summary>V2 mono1 RenderArtifact에서 만든 TSPL 작업 바이트와 검토용 진단 정보입니다.</summary>
public sealed record LiteRasterJob(
    byte[] Bytes,
    LiteRasterJobDiagnostics Diagnostics);

/// <summary>작업 크기, bitmap 구간, 명령과 경고입니다. RawSendAllowed가 false이면 프린터 RAW 전송을 차단합니다.</summary>
public sealed record LiteRasterJobDiagnostics(
    LiteRasterProtocol Protocol,
    string ArtifactId,
    string ContentHash,
    int WidthDots,
    int HeightDots,
    int StrideBytes,
    bool RawSendAllowed,
    bool CutEnabled,
    IReadOnlyList<LiteRasterBand> Bands,
    IReadOnlyList<string> Commands,
    IReadOnlyList<string> Warnings);

/// <summary>작업 안에서 artifact 하나가 차지하는 세로 구간입니다.</summary>
public sealed record LiteRasterBand(
    int Index,
    int Y,
    int Height,
    int ByteCount);
