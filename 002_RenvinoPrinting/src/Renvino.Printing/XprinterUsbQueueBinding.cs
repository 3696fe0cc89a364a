/*
 * Maps a discovered interface to the single Windows USB port name used by its USBPRINT child
 * device. ResolvePortName checks that the interface is present, finds the USB device node from the
 * serial, and walks that node's children. For each matching USBPRINT child it reads PortName from
 * the registry, and RequireUniqueUsbPort then demands one well-formed USBnnn value. UsesPort
 * applies the same validation before matching the chosen port against a comma-separated port list.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Renvino.Printing;

/// <summary>
/// Resolves the per-interface USBPRINT PortName of a printer. Only an
/// unambiguous, currently-present XP-D4604B device instance may supply a
/// printer-queue endpoint.
/// </summary>
public static class XprinterUsbQueueBinding
{
	/// <summary>
	/// CONFIGRET codes: zero means success, and 13 is returned when a sibling walk runs past the
	/// last child.
	/// </summary>
	const uint Success = 0;
	const uint NoSuchDevNode = 13;
	/// <summary>
	/// Combined with the serial, this prefix forms the expected USB device instance ID.
	/// </summary>
	const string HardwarePrefix = "USB\\VID_2D37&PID_C22A\\";

	public static string ResolvePortName(XprinterUsbDevice device)
	{
		if (!OperatingSystem.IsWindows())
			throw new PlatformNotSupportedException("USB 프린터 큐 연결 확인은 Windows에서만 사용할 수 있습니다.");
		// Limiting the serial to letters, digits, '_' and '-' keeps it from adding path separators
		// to the instance ID and to the registry path built from it.
		if (!Regex.IsMatch(device.Serial, @"\A[A-Za-z0-9_-]{1,128}\z", RegexOptions.CultureInvariant))
			throw new InvalidOperationException("프린터 USB 식별번호가 유효하지 않아 설정하지 않습니다.");
		EnsurePresentInterface(device);
		var expected = HardwarePrefix + device.Serial;
		// Reading the ID back confirms that the located node is really the expected instance,
		// compared case-insensitively.
		if (CM_Locate_DevNodeW(out var deviceNode, expected, 0) != Success || !DeviceId(deviceNode).Equals(expected, StringComparison.OrdinalIgnoreCase))
			throw new InvalidOperationException("선택한 USB 프린터의 현재 장치 연결을 확인하지 못했습니다.");
		// A device with no child node stops here, with the CONFIGRET code in the message.
		var childError = CM_Get_Child(out var node, deviceNode, 0);
		if (childError != Success) throw MetadataError("선택한 프린터의 USBPRINT 장치를 찾지 못했습니다.", childError);
		var names = new List<string?>();
		var seenNodes = new HashSet<uint>();
		for (var count = 0; ; count++)
		{
			// Reaching 256 children or seeing a node again both abort the walk, so a looping or
			// runaway sibling chain cannot spin forever.
			if (count >= 256 || !seenNodes.Add(node))
				throw new InvalidOperationException("USB 장치 연결 정보가 순환하거나 너무 많아 설정하지 않습니다.");
			var id = DeviceId(node);
			// Children whose ID is not USBPRINT are skipped and contribute no port.
			if (id.StartsWith("USBPRINT\\", StringComparison.OrdinalIgnoreCase))
			{
				// Another USBPRINT model is not a target of this setup. Do not guess
				// a fallback port from a stale registry value or neighbouring printer.
				if (!id.StartsWith("USBPRINT\\XPRINTERXP-D4604B\\", StringComparison.OrdinalIgnoreCase))
					throw new InvalidOperationException("선택한 USB 프린터의 USBPRINT 모델 연결이 일치하지 않습니다.");
				var parentError = CM_Get_Parent(out var parent, node, 0);
				// Each USBPRINT child must report the located USB node as its parent, checked both
				// by node handle and by ID.
				if (parentError != Success || parent != deviceNode || !DeviceId(parent).Equals(expected, StringComparison.OrdinalIgnoreCase))
					throw new InvalidOperationException("USBPRINT 포트가 선택한 프린터 식별번호에 연결됐는지 확인하지 못했습니다.");
				try
				{
					// A missing key or value adds null, which RequireUniqueUsbPort later rejects
					// rather than skips. DoNotExpandEnvironmentNames returns the stored text
					// unchanged.
					using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + id + @"\Device Parameters", false);
					names.Add(key?.GetValue("PortName", null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) as string);
				}
				catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
				{
					throw new InvalidOperationException("선택한 프린터의 USB 포트 연결 정보를 읽지 못했습니다. 설정하지 않습니다.", ex);
				}
			}
			var error = CM_Get_Sibling(out var sibling, node, 0);
			if (error == NoSuchDevNode) break;
			if (error != Success) throw MetadataError("USBPRINT 장치 목록을 끝까지 확인하지 못했습니다.", error);
			node = sibling;
		}
		// If no USBPRINT child was seen, names is empty and this call throws.
		var port = RequireUniqueUsbPort(names);
		// Registry/device tree enumeration is a fence on either side of queue
		// mutation, not a lock by itself. Revalidate after the scan to fail closed
		// if the printer changes or disappears while its ports are being read.
		EnsurePresentInterface(device);
		return port;
	}

	/// <summary>
	/// Every observation must be USB followed by three or more digits, ignoring case, and values
	/// are upper-cased so duplicates collapse. ["usb001", "USB001"] gives "USB001", while
	/// ["USB001", "USB002"], an empty list, or any null throws.
	/// </summary>
	public static string RequireUniqueUsbPort(IEnumerable<string?> observations)
	{
		var ports = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var value in observations)
		{
			if (value is null || !Regex.IsMatch(value, @"\AUSB[0-9]{3,}\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
				throw new InvalidOperationException("선택한 프린터의 USB 포트 연결 정보가 없거나 유효하지 않아 설정하지 않습니다.");
			ports.Add(value.ToUpperInvariant());
		}
		if (ports.Count != 1) throw new InvalidOperationException("선택한 프린터의 USB 포트를 하나로 확인하지 못했습니다. 설정하지 않습니다.");
		return ports.Single();
	}

	/// <summary>
	/// selectedPort is validated and normalized first, so a malformed selection throws rather than
	/// returning false. For "USB002" and the list "USB001, usb002", the trimmed entries match and
	/// this returns true; a null list returns false.
	/// </summary>
	public static bool UsesPort(string? queuePorts, string selectedPort)
	{
		var port = RequireUniqueUsbPort(new[] { selectedPort });
		return queuePorts?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Any(value =>
			value.Equals(port, StringComparison.OrdinalIgnoreCase)) == true;
	}

	/// <summary>
	/// Both the interface path and the serial taken from it must match a currently enumerated
	/// device.
	/// </summary>
	static void EnsurePresentInterface(XprinterUsbDevice device)
	{
		if (!XprinterIdleSetup.Discover().Any(value =>
			value.Path.Equals(device.Path, StringComparison.OrdinalIgnoreCase)
			&& value.Serial.Equals(device.Serial, StringComparison.OrdinalIgnoreCase)))
			throw new InvalidOperationException("선택한 USB 프린터가 현재 연결되어 있지 않습니다.");
	}

	/// <summary>
	/// The size query excludes the terminating null, so the buffer and the length passed get one
	/// extra character. Lengths outside 1..1024 are rejected, and that case reports code 0 because
	/// the size call itself succeeded.
	/// </summary>
	static string DeviceId(uint node)
	{
		var size = CM_Get_Device_ID_Size(out var length, node, 0);
		if (size != Success || length is < 1 or > 1024)
			throw MetadataError("USB 장치 식별 정보를 읽지 못했습니다.", size);
		var value = new StringBuilder(checked((int)length + 1));
		var error = CM_Get_Device_IDW(node, value, checked(length + 1), 0);
		if (error != Success) throw MetadataError("USB 장치 식별 정보의 전체 응답을 읽지 못했습니다.", error);
		return value.ToString();
	}

	/// <summary>
	/// Appends the raw CONFIGRET as eight hex digits; for example, 13 becomes 0x0000000D.
	/// </summary>
	static InvalidOperationException MetadataError(string message, uint code)
		=> new($"{message} 설정하지 않습니다. (Windows CONFIGRET 0x{code:X8})");

	[System.Runtime.InteropServices.DllImport("cfgmgr32.dll", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	static extern uint CM_Locate_DevNodeW(out uint deviceInstance, string deviceId, uint flags);
	[System.Runtime.InteropServices.DllImport("cfgmgr32.dll", ExactSpelling = true)]
	static extern uint CM_Get_Child(out uint child, uint parent, uint flags);
	[System.Runtime.InteropServices.DllImport("cfgmgr32.dll", ExactSpelling = true)]
	static extern uint CM_Get_Sibling(out uint sibling, uint node, uint flags);
	[System.Runtime.InteropServices.DllImport("cfgmgr32.dll", ExactSpelling = true)]
	static extern uint CM_Get_Parent(out uint parent, uint child, uint flags);
	[System.Runtime.InteropServices.DllImport("cfgmgr32.dll", ExactSpelling = true)]
	static extern uint CM_Get_Device_ID_Size(out uint length, uint node, uint flags);
	[System.Runtime.InteropServices.DllImport("cfgmgr32.dll", ExactSpelling = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
	static extern uint CM_Get_Device_IDW(uint node, StringBuilder value, uint length, uint flags);
}
