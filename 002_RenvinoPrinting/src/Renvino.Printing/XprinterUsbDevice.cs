namespace Renvino.Printing;

/// <summary>XP-D4604B USB 인터페이스 경로와 그 경로에 담긴 USB 식별번호입니다.</summary>
public sealed record XprinterUsbDevice(string Path, string Serial);
