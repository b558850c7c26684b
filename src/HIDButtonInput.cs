using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace daldenia.PSResourceLib
{
	/// <summary>
	/// RIDEV_* flags of RAWINPUTDEVICE.
	/// </summary>
	[Flags]
	public enum RawInputDeviceFlags : uint
	{
		None = 0
	}

	/// <summary>
	/// RAWINPUTDEVICE: one usage page and usage to receive as WM_INPUT on the target window.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct RawInputDevice
	{
		public ushort UsagePage;
		public ushort Usage;
		public RawInputDeviceFlags Flags;
		public IntPtr Target;

		public RawInputDevice(ushort usagePage, ushort usage, RawInputDeviceFlags flags, IntPtr target)
		{
			UsagePage = usagePage;
			Usage = usage;
			Flags = flags;
			Target = target;
		}
	}

	/// <summary>
	/// One HID report; Report[0] is the report ID.
	/// </summary>
	public class RawInputData
	{
		public ushort UsagePage;
		public ushort Button;
		public byte[] Report;
	}

	/// <summary>
	/// Registers HID usage pages for raw input and reads the reports of a WM_INPUT message.
	/// </summary>
	public class HIDButtonInput
	{
		private const uint RID_INPUT = 0x10000003;
		private const uint RIDI_DEVICEINFO = 0x2000000b;
		private const uint RIM_TYPEHID = 2;

		[StructLayout(LayoutKind.Sequential)]
		private struct RawInputHeader
		{
			public uint Type;
			public uint Size;
			public IntPtr Device;
			public IntPtr WParam;
		}

		// RID_DEVICE_INFO with its HID part; the union makes it 32 bytes.
		[StructLayout(LayoutKind.Sequential, Size = 32)]
		private struct DeviceInfoHID
		{
			public uint Size;
			public uint Type;
			public uint VendorId;
			public uint ProductId;
			public uint VersionNumber;
			public ushort UsagePage;
			public ushort Usage;
		}

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool RegisterRawInputDevices(RawInputDevice[] devices, uint count, uint size);

		[DllImport("user32.dll")]
		private static extern uint GetRawInputData(IntPtr hRawInput, uint command, IntPtr data, ref uint size, uint headerSize);

		[DllImport("user32.dll", EntryPoint = "GetRawInputDeviceInfoW")]
		private static extern uint GetRawInputDeviceInfo(IntPtr hDevice, uint command, ref DeviceInfoHID data, ref uint size);

		public void RegisterHIDInput(RawInputDevice[] devices)
		{
			if (!RegisterRawInputDevices(devices, (uint)devices.Length, (uint)Marshal.SizeOf(typeof(RawInputDevice)))) {
				throw new Win32Exception(Marshal.GetLastWin32Error());
			}
		}

		public List<RawInputData> ParseInput(IntPtr hRawInput)
		{
			List<RawInputData> list = new List<RawInputData>();
			int headerSize = Marshal.SizeOf(typeof(RawInputHeader));
			uint size = 0;
			GetRawInputData(hRawInput, RID_INPUT, IntPtr.Zero, ref size, (uint)headerSize);
			IntPtr buf = Marshal.AllocHGlobal((int)size);
			try {
				if (GetRawInputData(hRawInput, RID_INPUT, buf, ref size, (uint)headerSize) != size) {
					return list;
				}
				RawInputHeader header = (RawInputHeader)Marshal.PtrToStructure(buf, typeof(RawInputHeader));
				if (header.Type != RIM_TYPEHID) {
					return list;
				}
				DeviceInfoHID info = new DeviceInfoHID();
				uint infoSize = info.Size = (uint)Marshal.SizeOf(typeof(DeviceInfoHID));
				GetRawInputDeviceInfo(header.Device, RIDI_DEVICEINFO, ref info, ref infoSize);

				// RAWHID: dwSizeHid, dwCount, then dwCount reports of dwSizeHid bytes
				int sizeHid = Marshal.ReadInt32(buf, headerSize);
				int count = Marshal.ReadInt32(buf, headerSize + 4);
				for (int i = 0; i < count; i++) {
					RawInputData d = new RawInputData();
					d.UsagePage = info.UsagePage;
					d.Report = new byte[sizeHid];
					Marshal.Copy(buf + headerSize + 8 + i * sizeHid, d.Report, 0, sizeHid);
					// usage code after the report ID, little-endian
					if (sizeHid >= 3) {
						d.Button = (ushort)(d.Report[1] | d.Report[2] << 8);
					} else if (sizeHid == 2) {
						d.Button = d.Report[1];
					}
					list.Add(d);
				}
			} finally {
				Marshal.FreeHGlobal(buf);
			}
			return list;
		}
	}
}
