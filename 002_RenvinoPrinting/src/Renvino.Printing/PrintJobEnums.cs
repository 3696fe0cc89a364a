/*
 * Two enumerations that name the TSPL job kinds and the lite raster protocols.
 */
namespace Renvino.Printing;

public enum TsplJobKind { Sender, Occasion, Combined }
public enum LiteRasterProtocol { EscPosGsV0, TsplBitmap }
