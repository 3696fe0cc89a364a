/*
 * Finds USB printer interfaces with a fixed VID/PID through SetupAPI device-interface enumeration,
 * then talks to them directly over an exclusive, overlapped file handle. Discover yields each
 * interface path together with the serial segment taken from that path. InspectAsync and
 * ApplyAsync both recheck that the chosen path is still enumerated, open it, and use Exchange to
 * send TSPL OUT/GETSETTING$ queries that end with a unique marker. InspectAsync only reads
 * settings. ApplyAsync reads settings, logs them, sends a gap-off, tear-off, one-dot-length SIZE
 * command, and reads again to confirm.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Text;

namespace Renvino.Printing;
public static class XprinterIdleSetup
{
	/// <summary>
	/// Each OUT line makes the printer echo one "KEY = value" line. ParsePositiveSetting and the
	/// model checks rely on this exact "KEY = " spelling, and callers append further OUT lines
	/// after it.
	/// </summary>
	const string SettingsQuery = "OUT \"BEGIN\"\r\nOUT \"MODEL = \";GETSETTING$(\"SYSTEM\",\"INFORMATION\",\"MODEL\")\r\nOUT \"WIDTH = \";GETSETTING$(\"CONFIG\",\"TSPL\",\"PAPER WIDTH\")\r\nOUT \"LENGTH = \";GETSETTING$(\"CONFIG\",\"TSPL\",\"PAPER SIZE\")\r\nOUT \"MODE = \";GETSETTING$(\"CONFIG\",\"TSPL\",\"PRINT MODE\")\r\nOUT \"SENSOR = \";GETSETTING$(\"CONFIG\",\"SENSOR\",\"SENSOR TYPE\")\r\n";
	[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern nint SetupDiGetClassDevs(ref Guid guid, string? enumerator, nint parent, uint flags);
	[DllImport("setupapi.dll", SetLastError = true)]
	static extern bool SetupDiEnumDeviceInterfaces(nint set, nint device, ref Guid guid, uint index, ref InterfaceData data);
	[DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern bool SetupDiGetDeviceInterfaceDetail(nint set, ref InterfaceData data, nint detail, uint size, out uint required, nint device);
	[DllImport("setupapi.dll")] static extern bool SetupDiDestroyDeviceInfoList(nint set);
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	static extern SafeFileHandle CreateFile(string path, uint access, uint share, nint security, uint creation, uint flags, nint template);
	/// <summary>
	/// Managed layout of the SetupAPI interface data record; Size must be set to the struct size
	/// before each enumeration call.
	/// </summary>
	struct InterfaceData { public int Size; public Guid Guid; public uint Flags; public nint Reserved; }
	/// <summary>
	/// Read-only probe: the optional flags append version, feed, gap, speed, density, sensor and
	/// ribbon queries to the base query. It throws unless the reply has an exact "MODEL =
	/// XP-D4604B" line and positive WIDTH and LENGTH values, and it returns the raw reply text with
	/// the marker line included.
	/// </summary>
	public static async Task<string> InspectAsync(XprinterUsbDevice device, bool includeDetails = false, bool includeSensors = false)
	{
		if (!Discover().Any(x => x.Path.Equals(device.Path, StringComparison.OrdinalIgnoreCase)))
			throw new InvalidOperationException("선택한 USB 프린터가 연결되어 있지 않습니다.");
		// 0xC0000000 requests read and write access, 3 opens an existing device only, and share
		// mode 0 makes the handle exclusive. 0x40000000 requests overlapped I/O, which matches
		// isAsync true in the FileStream below.
		using var handle = CreateFile(device.Path, 0xC0000000, 0, 0, 3, 0x40000000, 0);
		if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "USB 프린터를 열 수 없습니다.");
		// A buffer size of 1 turns off FileStream buffering, so writes reach the device directly.
		using var stream = new FileStream(handle, FileAccess.ReadWrite, 1, true);
		var sensors = new StringBuilder();
		if (includeSensors)
			foreach (var key in new[] { "CARRIAGE", "GAP INTENSION", "BLINE INTENSION", "CONTINUOUS INTENSION" })
				sensors.Append($"OUT \"{key} = \";GETSETTING$(\"CONFIG\",\"SENSOR\",\"{key}\")\r\n");
		if (includeSensors) sensors.Append("OUT \"RIBBON MODE = \";GETSETTING$(\"CONFIG\",\"TSPL\",\"RIBBON\")\r\n");
		var read = await Exchange(stream, SettingsQuery + (includeDetails ? "OUT \"VERSION = \";GETSETTING$(\"SYSTEM\",\"INFORMATION\",\"VERSION\")\r\nOUT \"LIMIT FEED = \";GETSETTING$(\"CONFIG\",\"TSPL\",\"LIMIT FEED\")\r\nOUT \"GAP SIZE = \";GETSETTING$(\"CONFIG\",\"TSPL\",\"GAP SIZE\")\r\nOUT \"SPEED = \";GETSETTING$(\"CONFIG\",\"TSPL\",\"SPEED\")\r\nOUT \"DENSITY = \";GETSETTING$(\"CONFIG\",\"TSPL\",\"DENSITY\")\r\n" : "") + sensors);
		if (!read.Split('\n').Any(line => line.Trim() == "MODEL = XP-D4604B"))
			throw new InvalidOperationException("XP-D4604B 모델 응답을 확인하지 못했습니다.");
		// Both values are parsed only to validate them; the results are discarded.
		ParsePositiveSetting(read, "WIDTH"); ParsePositiveSetting(read, "LENGTH");
		return read;
	}
	public static IReadOnlyList<XprinterUsbDevice> Discover()
	{
		var guid = new Guid("28d78fad-5a12-11d1-ae5b-0000f803a8c2");
		var set = SetupDiGetClassDevs(ref guid, null, 0, 0x12);
		if (set == new IntPtr(-1)) throw new Win32Exception();
		try
		{
			var devices = new List<XprinterUsbDevice>();
			for (uint index = 0;; index++)
			{
				var data = new InterfaceData { Size = Marshal.SizeOf<InterfaceData>() };
				if (!SetupDiEnumDeviceInterfaces(set, 0, ref guid, index, ref data))
				{
					if (Marshal.GetLastWin32Error() == 259) break;
					throw new Win32Exception();
				}
				// This first call only reports the required buffer size; its failing result is
				// expected and ignored.
				SetupDiGetDeviceInterfaceDetail(set, ref data, 0, 0, out var required, 0);
				var detail = Marshal.AllocHGlobal(checked((int)required));
				try
				{
					// The detail record's cbSize is 8 on 64-bit and 6 on 32-bit because of
					// structure packing; the path string starts right after this 4-byte field.
					Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
					if (!SetupDiGetDeviceInterfaceDetail(set, ref data, detail, required, out _, 0)) throw new Win32Exception();
					var path = Marshal.PtrToStringUni(detail + 4) ?? "";
					// The continue still runs the finally block, so the buffer is freed for
					// skipped devices too.
					if (!path.Contains("vid_2d37&pid_c22a", StringComparison.OrdinalIgnoreCase)) continue;
					var parts = path.Split('#');
					if (parts.Length >= 3) devices.Add(new(path, parts[2]));
				}
				finally { Marshal.FreeHGlobal(detail); }
			}
			return devices;
		}
		finally { SetupDiDestroyDeviceInfoList(set); }
	}
	/// <summary>
	/// Looks for exactly one trimmed line starting with "KEY = "; a second match makes
	/// SingleOrDefault throw InvalidOperationException. The remainder must be plain digits
	/// (NumberStyles.None allows no sign, spaces or separators) in 1..100000. So "WIDTH = 832"
	/// yields 832, while "WIDTH = -5" or a missing line throws.
	/// </summary>
	public static int ParsePositiveSetting(string response, string key)
	{
		var value = response.Split('\n').Select(x => x.Trim()).SingleOrDefault(x => x.StartsWith(key + " = ", StringComparison.Ordinal));
		if (value is null || !int.TryParse(value[(key.Length + 3)..], NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) || parsed is < 1 or > 100_000)
			throw new InvalidOperationException($"프린터의 {key} 값을 확인하지 못했습니다. 설정을 중단합니다.");
		return parsed;
	}
	/// <summary>
	/// Rejects widths outside 1..864 dots. For 576 it returns the gap and tear lines followed by
	/// "SIZE 576 dot,1 dot", each ending in CRLF.
	/// </summary>
	public static string BuildCommand(int widthDots)
	{
		if (widthDots is < 1 or > 864) throw new ArgumentOutOfRangeException(nameof(widthDots));
		return "GAP 0 mm,0 mm\r\nSET GAP OFF\r\nSET TEAR OFF\r\nSIZE " + widthDots.ToString(CultureInfo.InvariantCulture) + " dot,1 dot\r\n";
	}
	/// <summary>
	/// The model and WIDTH/LENGTH checks all run before anything is written. The log holding BEFORE
	/// and COMMAND is written before the command is sent, so a failed send still leaves a record.
	/// </summary>
	public static async Task<string> ApplyAsync(XprinterUsbDevice device)
	{
		if (!Discover().Any(x => x.Path.Equals(device.Path, StringComparison.OrdinalIgnoreCase)))
			throw new InvalidOperationException("선택한 USB 프린터가 연결되어 있지 않습니다.");
		using var handle = CreateFile(device.Path, 0xC0000000, 0, 0, 3, 0x40000000, 0);
		if (handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "USB 프린터를 열 수 없습니다. 다른 인쇄 작업을 마친 뒤 다시 시도하세요.");
		using var stream = new FileStream(handle, FileAccess.ReadWrite, 1, true);
		var before = await Exchange(stream, SettingsQuery);
		if (!before.Split('\n').Any(line => line.Trim() == "MODEL = XP-D4604B"))
			throw new InvalidOperationException("기기가 XP-D4604B로 응답하지 않아 설정하지 않았습니다.");
		var width = ParsePositiveSetting(before, "WIDTH");
		ParsePositiveSetting(before, "LENGTH");
		// The width read from the printer is reused, so the SIZE command keeps the current width.
		var command = BuildCommand(width);
		var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renvino", "PrinterSetup");
		Directory.CreateDirectory(logDir);
		// The millisecond timestamp keeps repeated runs in separate files.
		var log = Path.Combine(logDir, $"xp-{DateTime.Now:yyyyMMdd-HHmmss-fff}.txt");
		await File.WriteAllTextAsync(log, $"USB: {device.Serial}\nBEFORE\n{before}\nCOMMAND\n{command}");
		// The command and the follow-up query travel in one exchange, so AFTER reflects the state
		// right after the command.
		var after = await Exchange(stream, command + SettingsQuery);
		await File.AppendAllTextAsync(log, "\nAFTER\n" + after);
		// Success needs the original width, a length of exactly 1, and the MODE and SENSOR
		// substrings. Any mismatch throws with the log path, because the command may already have
		// taken effect.
		if (ParsePositiveSetting(after, "WIDTH") != width || ParsePositiveSetting(after, "LENGTH") != 1 || !after.Contains("MODE = NONE", StringComparison.Ordinal) || !after.Contains("SENSOR = CONTINUOUS", StringComparison.Ordinal))
			throw new InvalidOperationException("설정 일부가 적용됐을 수 있지만 전체 확인은 실패했습니다. 기록: " + log);
		return "대기 길이 설정값만 확인했습니다. 정상 인쇄와 오류 후 복구가 검증된 상태는 아닙니다.\n출력 작업은 이 길이를 다시 변경합니다. 오류 상태에서 덮개를 열거나 재부팅하지 마세요.\n\n설정 기록: " + log;
	}
	/// <summary>
	/// One 5-second budget covers the write, the flush and every read. A fresh GUID marker is
	/// echoed last, so the reply counts as complete only when the decoded text ends with that
	/// marker and CRLF; the unique marker is unlikely to appear inside a setting value.
	/// </summary>
	static async Task<string> Exchange(FileStream stream, string command)
	{
		using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
		var end = "RENVINO_END_" + Guid.NewGuid().ToString("N");
		await stream.WriteAsync(Encoding.ASCII.GetBytes(command + "OUT \"" + end + "\"\r\n"), timeout.Token);
		await stream.FlushAsync(timeout.Token);
		using var result = new MemoryStream();
		var buffer = new byte[4096];
		try
		{
			// The cap is checked before each read, so the collected reply can exceed 65536 bytes
			// by up to one buffer before the loop gives up.
			while (result.Length < 65_536)
			{
				var read = await stream.ReadAsync(buffer, timeout.Token);
				// An end of stream before the marker falls through to the IOException below.
				if (read == 0) break;
				result.Write(buffer, 0, read);
				// The whole buffer is decoded again on each pass because the marker may arrive
				// split across reads.
				var text = Encoding.ASCII.GetString(result.ToArray());
				if (text.EndsWith(end + "\r\n", StringComparison.Ordinal)) return text;
			}
		}
		catch (OperationCanceledException) when (timeout.IsCancellationRequested) { }
		// Timeout, end of stream and the size cap all end here, and the text received so far is
		// kept under PartialResponse in the exception data. Other exceptions propagate unchanged.
		throw new IOException("프린터의 전체 응답을 확인하지 못했습니다. USB 연결과 전원을 확인하세요.") { Data = { ["PartialResponse"] = Encoding.ASCII.GetString(result.ToArray()) } };
	}
}
