/*
 * Loads a native typesetting library at runtime, binds its exported functions to delegates, and
 * wraps them as a core object plus per-font face objects. Open loads the library and resolves
 * every export up front. CreateFace returns a NativeFace that shapes UTF-8 text into glyph
 * positions, reads glyph metrics and renders glyphs into a 1-bit raster. Shaping and rendering
 * both call the native function twice: first with no output buffer to learn the required size,
 * then with a buffer of exactly that size. Faces check both their own handle and the core's
 * disposed flag before each call.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Renvino.Typesetting.V2;

/// <summary>
/// One glyph to draw. The matrix fields default to 0x0001_0000 on the diagonal and 0 elsewhere,
/// which in 16.16 fixed point (0x10000 = 1.0) is the identity transform.
/// </summary>
public readonly record struct NativeDrawGlyph(
    uint GlyphId,
    int PixelSize26_6,
    int OriginX26_6,
    int OriginY26_6,
    int Xx16_16 = 0x0001_0000,
    int Xy16_16 = 0,
    int Yx16_16 = 0,
    int Yy16_16 = 0x0001_0000,
    int ClipLeft = 0,
    int ClipTop = 0,
    int ClipRight = 1,
    int ClipBottom = 1);

/// <summary>
/// Raster size and options for RenderMono1; both dimensions must be nonzero or RenderMono1 throws.
/// </summary>
public readonly record struct NativeRasterRequest(
    uint WidthPixels,
    uint HeightPixels,
    byte Threshold,
    byte DilationRadius = 0);

public sealed class NativeTypesettingCore : IDisposable
{
    /// <summary>
    /// Native status codes: 0 is success, and 4 is the size-query result that Shape and RenderMono1
    /// expect when they pass no output buffer.
    /// </summary>
    private const int Ok = 0;
    private const int BufferTooSmall = 4;
    private readonly nint library;
    private readonly AbiVersionDelegate abiVersion;
    private readonly CoreVersionDelegate coreVersion;
    private readonly GetAbiLayoutDelegate getAbiLayout;
    private readonly FaceCreateDelegate faceCreate;
    private readonly FaceDestroyDelegate faceDestroy;
    private readonly GetGlyphMetricsDelegate getGlyphMetrics;
    private readonly ShapeDelegate shape;
    private readonly RenderDelegate render;
    /// <summary>
    /// Set once by Dispose so the library handle is freed at most once.
    /// </summary>
    private bool disposed;

    /// <summary>
    /// Every export is resolved here, so a missing symbol fails during Open rather than on first
    /// use.
    /// </summary>
    private NativeTypesettingCore(nint library)
    {
        this.library = library;
        abiVersion = Load<AbiVersionDelegate>("renvino_abi_version");
        coreVersion = Load<CoreVersionDelegate>("renvino_core_version");
        getAbiLayout = Load<GetAbiLayoutDelegate>("renvino_get_abi_layout");
        faceCreate = Load<FaceCreateDelegate>("renvino_face_create");
        faceDestroy = Load<FaceDestroyDelegate>("renvino_face_destroy");
        getGlyphMetrics = Load<GetGlyphMetricsDelegate>("renvino_get_glyph_metrics");
        shape = Load<ShapeDelegate>("renvino_shape_utf8");
        render = Load<RenderDelegate>("renvino_render_mono1");
    }

    public static string DefaultLibraryName =>
        OperatingSystem.IsWindows() ? "renvino_typesetting.dll" :
        OperatingSystem.IsMacOS() ? "libflorap_typesetting.dylib" : "libflorap_typesetting.so";

    /// <summary>
    /// If loading succeeds but the constructor throws, for example because an export is missing,
    /// the handle is freed before the exception is rethrown.
    /// </summary>
    public static NativeTypesettingCore Open(string? libraryPath = null)
    {
        var path = libraryPath ?? DefaultLibraryName;
        if (!NativeLibrary.TryLoad(path, out var handle))
            throw new DllNotFoundException($"RENVINO native typesetting core를 열 수 없습니다: {path}");
        try { return new(handle); }
        catch
        {
            NativeLibrary.Free(handle);
            throw;
        }
    }

    /// <summary>
    /// Only a load failure gives false; a constructor failure such as a missing export still
    /// throws.
    /// </summary>
    public static bool TryOpen(out NativeTypesettingCore? core, string? libraryPath = null)
    {
        try { core = Open(libraryPath); return true; }
        catch (DllNotFoundException) { core = null; return false; }
    }

    /// <summary>
    /// Both the ABI function and the layout struct report a version, and a mismatch throws before
    /// the struct sizes are checked by NativeCoreInfo.Validate.
    /// </summary>
    public NativeCoreInfo Probe()
    {
        ThrowIfDisposed();
        Check(getAbiLayout(out var layout), nameof(getAbiLayout));
        var info = new NativeCoreInfo(
            abiVersion(),
            Marshal.PtrToStringUTF8(coreVersion()) ?? string.Empty,
            layout.GlyphPositionSize,
            layout.GlyphMetricsSize,
            layout.DrawGlyphSize,
            layout.RasterOptionsSize);
        if (layout.AbiVersion != info.AbiVersion)
            throw new InvalidOperationException("RENVINO native ABI 함수와 layout 버전이 다릅니다.");
        info.Validate();
        return info;
    }

    /// <summary>
    /// The font bytes are copied into unmanaged memory, and that memory is freed as soon as
    /// faceCreate returns. A nonzero status throws, and no face object is created.
    /// </summary>
    public NativeFace CreateFace(ReadOnlySpan<byte> fontBytes, int faceIndex = 0)
    {
        ThrowIfDisposed();
        if (fontBytes.IsEmpty) throw new ArgumentException("font bytes가 비어 있습니다.", nameof(fontBytes));
        var ptr = Marshal.AllocHGlobal(fontBytes.Length);
        try
        {
            Marshal.Copy(fontBytes.ToArray(), 0, ptr, fontBytes.Length);
            // The checked cast is on the length passed to native code; the NativeFace wraps the
            // handle faceCreate writes out.
            Check(faceCreate(ptr, checked((nuint)fontBytes.Length), faceIndex, out var face), nameof(faceCreate));
            return new(this, face);
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }

    /// <summary>
    /// Frees only the library handle; faces created from this core are not destroyed here, but
    /// later calls on them throw through the core check.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        NativeLibrary.Free(library);
    }

    /// <summary>
    /// GetExport throws if the symbol is absent, which aborts construction.
    /// </summary>
    private T Load<T>(string name) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));

    /// <summary>
    /// Turns any status other than 0 into an InvalidOperationException naming the operation.
    /// </summary>
    private void Check(int status, string operation)
    {
        if (status != Ok) throw new InvalidOperationException($"{operation} 실패: native status={status}");
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
    }

    /// <summary>
    /// Owns one native face handle; a zero handle marks the face as disposed.
    /// </summary>
    public sealed class NativeFace : IDisposable
    {
        private readonly NativeTypesettingCore core;
        private nint handle;

        internal NativeFace(NativeTypesettingCore core, nint handle)
        {
            this.core = core;
            this.handle = handle;
        }

        /// <summary>
        /// Empty text returns an empty array without calling native code. The text is encoded to
        /// UTF-8 and passed as pointer and byte length, with both flags passed as 0 or 1 bytes.
        /// </summary>
        public NativeGlyphPosition[] Shape(string text, int pixelSize26_6, bool vertical = true, bool enableVerticalFeatures = true)
        {
            ThrowIfDisposed();
            if (text.Length == 0) return Array.Empty<NativeGlyphPosition>();
            var bytes = Encoding.UTF8.GetBytes(text);
            var input = Marshal.AllocHGlobal(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, input, bytes.Length);
                // Size query: output pointer 0 and capacity 0, so the native side reports only the
                // number of glyph positions needed.
                var status = core.shape(handle, input, checked((nuint)bytes.Length), pixelSize26_6, (byte)(vertical ? 1 : 0), (byte)(enableVerticalFeatures ? 1 : 0), 0, 0, out var required);
                // Both 4 and 0 are accepted from the size query; any other status throws.
                if (status is not BufferTooSmall and not Ok) core.Check(status, nameof(shape) + "(size)");
                if (required == 0) return Array.Empty<NativeGlyphPosition>();

                var structSize = Marshal.SizeOf<GlyphPositionNative>();
                // The buffer holds required structs; for example 3 glyphs with a 24-byte struct
                // need 72 bytes.
                var output = Marshal.AllocHGlobal(checked(structSize * (int)required));
                try
                {
                    // Second call with the real buffer; required is overwritten with the count
                    // actually written, and only that many entries are read back.
                    core.Check(core.shape(handle, input, checked((nuint)bytes.Length), pixelSize26_6, (byte)(vertical ? 1 : 0), (byte)(enableVerticalFeatures ? 1 : 0), output, required, out required), nameof(shape));
                    var result = new NativeGlyphPosition[checked((int)required)];
                    for (var i = 0; i < result.Length; i++)
                    {
                        // Each entry is read at its byte offset i times the struct size, so
                        // GlyphPositionNative must match the native layout.
                        var native = Marshal.PtrToStructure<GlyphPositionNative>(output + i * structSize);
                        result[i] = new(native.GlyphId, native.Cluster, native.XAdvance26_6, native.YAdvance26_6, native.XOffset26_6, native.YOffset26_6);
                    }
                    return result;
                }
                finally { Marshal.FreeHGlobal(output); }
            }
            finally { Marshal.FreeHGlobal(input); }
        }

        /// <summary>
        /// Copies the five native metric fields into the managed GlyphMetrics; a nonzero status
        /// throws.
        /// </summary>
        public GlyphMetrics GetGlyphMetrics(uint glyphId)
        {
            ThrowIfDisposed();
            core.Check(core.getGlyphMetrics(handle, glyphId, out var native), nameof(getGlyphMetrics));
            return new(native.BoundsLeft, native.BoundsTop, native.BoundsRight, native.BoundsBottom, native.MassCenterX);
        }

        /// <summary>
        /// Converts the draws into a packed native array, runs a size query, then renders into a
        /// buffer of the reported size. The returned bytes are copied out before the unmanaged
        /// buffer is freed.
        /// </summary>
        public byte[] RenderMono1(IReadOnlyList<NativeDrawGlyph> draws, NativeRasterRequest request)
        {
            ThrowIfDisposed();
            if (request.WidthPixels == 0 || request.HeightPixels == 0)
                throw new ArgumentException("raster 크기는 0보다 커야 합니다.", nameof(request));
            var structSize = Marshal.SizeOf<DrawGlyphNative>();
            // With no draws the pointer stays 0, the loop below does nothing and nothing is freed
            // in the finally block.
            var drawsPtr = draws.Count == 0 ? 0 : Marshal.AllocHGlobal(checked(structSize * draws.Count));
            try
            {
                for (var i = 0; i < draws.Count; i++)
                {
                    var draw = draws[i];
                    var native = new DrawGlyphNative
                    {
                        GlyphId = draw.GlyphId,
                        PixelSize26_6 = draw.PixelSize26_6,
                        OriginX26_6 = draw.OriginX26_6,
                        OriginY26_6 = draw.OriginY26_6,
                        Xx16_16 = draw.Xx16_16,
                        Xy16_16 = draw.Xy16_16,
                        Yx16_16 = draw.Yx16_16,
                        Yy16_16 = draw.Yy16_16,
                        ClipLeft = draw.ClipLeft,
                        ClipTop = draw.ClipTop,
                        ClipRight = draw.ClipRight,
                        ClipBottom = draw.ClipBottom,
                    };
                    // fDeleteOld is false because the target memory is freshly allocated and holds
                    // no earlier struct.
                    Marshal.StructureToPtr(native, drawsPtr + i * structSize, false);
                }

                // Bit order and polarity are fixed here (most significant bit first, 1 bits mean
                // black) and cannot be set through NativeRasterRequest.
                var options = new RasterOptionsNative
                {
                    WidthPixels = request.WidthPixels,
                    HeightPixels = request.HeightPixels,
                    Threshold = request.Threshold,
                    DilationRadius = request.DilationRadius,
                    MsbFirst = 1,
                    OneIsBlack = 1,
                };
                var status = core.render(handle, drawsPtr, checked((nuint)draws.Count), options, 0, 0, out var required);
                // A status of 4 is the expected result; any other status goes through Check, so 0
                // passes and every other value throws.
                if (status != BufferTooSmall) core.Check(status, nameof(render) + "(size)");
                var output = Marshal.AllocHGlobal(checked((int)required));
                try
                {
                    // required receives the byte count actually written, and only that many bytes
                    // are copied into the result array.
                    core.Check(core.render(handle, drawsPtr, checked((nuint)draws.Count), options, output, required, out required), nameof(render));
                    var data = new byte[checked((int)required)];
                    Marshal.Copy(output, data, 0, data.Length);
                    return data;
                }
                finally { Marshal.FreeHGlobal(output); }
            }
            finally { if (drawsPtr != 0) Marshal.FreeHGlobal(drawsPtr); }
        }

        /// <summary>
        /// Calling it again is harmless: the handle is set to 0 after the first destroy, and later
        /// calls return early.
        /// </summary>
        public void Dispose()
        {
            if (handle == 0) return;
            core.faceDestroy(handle);
            handle = 0;
        }

        /// <summary>
        /// The core is checked first, so a face whose core was disposed throws even if its own
        /// handle is still set.
        /// </summary>
        private void ThrowIfDisposed()
        {
            core.ThrowIfDisposed();
            ObjectDisposedException.ThrowIf(handle == 0, this);
        }
    }

    /// <summary>
    /// These structs use sequential layout so that field order and size match the native side;
    /// Probe reports the native sizes for comparison.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct GlyphPositionNative
    {
        public uint GlyphId;
        public uint Cluster;
        public int XAdvance26_6;
        public int YAdvance26_6;
        public int XOffset26_6;
        public int YOffset26_6;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct GlyphMetricsNative
    {
        public int BoundsLeft;
        public int BoundsTop;
        public int BoundsRight;
        public int BoundsBottom;
        public int MassCenterX;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DrawGlyphNative
    {
        public uint GlyphId;
        public int PixelSize26_6;
        public int OriginX26_6;
        public int OriginY26_6;
        public int Xx16_16;
        public int Xy16_16;
        public int Yx16_16;
        public int Yy16_16;
        public int ClipLeft;
        public int ClipTop;
        public int ClipRight;
        public int ClipBottom;
    }

    /// <summary>
    /// Passed by reference through the in parameter of RenderDelegate; the four byte fields follow
    /// the two uint fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RasterOptionsNative
    {
        public uint WidthPixels;
        public uint HeightPixels;
        public byte Threshold;
        public byte DilationRadius;
        public byte MsbFirst;
        public byte OneIsBlack;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AbiLayoutNative
    {
        public uint AbiVersion;
        public uint GlyphPositionSize;
        public uint GlyphMetricsSize;
        public uint DrawGlyphSize;
        public uint RasterOptionsSize;
    }

    /// <summary>
    /// All exports use the cdecl calling convention. Out parameters receive native results, and
    /// each call returns an int status except the version getters and face destroy.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint AbiVersionDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint CoreVersionDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetAbiLayoutDelegate(out AbiLayoutNative layout);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int FaceCreateDelegate(nint bytes, nuint length, int faceIndex, out nint face);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void FaceDestroyDelegate(nint face);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetGlyphMetricsDelegate(nint face, uint glyphId, out GlyphMetricsNative metrics);
    /// <summary>
    /// Passing output 0 and capacity 0 makes this a size query that writes only required.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int ShapeDelegate(nint face, nint utf8, nuint length, int pixelSize26_6, byte vertical, byte enableVerticalFeatures, nint output, nuint capacity, out nuint required);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int RenderDelegate(nint face, nint draws, nuint drawCount, in RasterOptionsNative options, nint output, nuint capacity, out nuint required);
}
