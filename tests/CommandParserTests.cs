/*
 * xUnit tests that drive CommandParser directly, with no message loop. One class feeds it keys and
 * app-command numbers. The other builds RAWINPUT blocks in unmanaged memory and passes their
 * pointers to ProcessInput and ParseInput. Each test gets a fresh form and parser, and every
 * command the handler receives is recorded in got_, so assertions compare the joined command
 * names. Unmanaged blocks are tracked in blocks_ and freed in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using daldenia.PSResourceLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace daldenia.PSResourceLib.Tests
{
	public class KeyAndAppCommandTests : IDisposable
	{
		private Form form_ = new Form();
		private List<PSCommands> got_ = new List<PSCommands>();
		private bool accept_ = true;
		private CommandParser parser_;

		public KeyAndAppCommandTests()
		{
			parser_ = new CommandParser(false, form_, cmd => { got_.Add(cmd); return accept_; });
		}

		public void Dispose()
		{
			form_.Dispose();
		}

		[Fact]
		public void KeysMapToTheirCommands()
		{
			Assert.True(parser_.ProcessKeyDown(Keys.Left));
			Assert.True(parser_.ProcessKeyDown(Keys.Shift | Keys.I));
			Assert.True(parser_.ProcessKeyDown(Keys.Control | Keys.G));
			Assert.False(parser_.ProcessKeyDown(Keys.Z));
			Assert.Equal("Left ShowInfo ShowInfo", string.Join(" ", got_));
		}

		[Fact]
		public void QuickRepeatIsDroppedUnlessRepeatable()
		{
			Assert.True(parser_.ProcessKeyDown(Keys.Enter));
			// The second Enter still returns true but is not raised, whereas both Left presses
			// reach the handler.
			Assert.True(parser_.ProcessKeyDown(Keys.Enter));
			Assert.True(parser_.ProcessKeyDown(Keys.Left));
			Assert.True(parser_.ProcessKeyDown(Keys.Left));
			Assert.Equal("Enter Left Left", string.Join(" ", got_));
		}

		[Fact]
		public void DecliningOrMissingHandlerGivesFalse()
		{
			accept_ = false;
			Assert.False(parser_.ProcessKeyDown(Keys.F4));
			Assert.False(new CommandParser(false, form_, null).ProcessKeyDown(Keys.F4));
		}

		[Fact]
		public void AppCommandsMapToTheirCommands()
		{
			Assert.True(parser_.ProcessAppCommand(48));
			Assert.True(parser_.ProcessAppCommand(52));
			Assert.False(parser_.ProcessAppCommand(1));
			accept_ = false;
			// Even when the handler declines, ProcessAppCommand returns true, while an unmapped
			// number such as 1 gives false.
			Assert.True(parser_.ProcessAppCommand(49));
			Assert.Equal("Rec ChannelDown FF", string.Join(" ", got_));
		}
	}

	public class HIDInputTests : IDisposable
	{
		private Form form_ = new Form();
		private List<PSCommands> got_ = new List<PSCommands>();
		private List<IntPtr> blocks_ = new List<IntPtr>();
		private CommandParser parser_;

		public HIDInputTests()
		{
			parser_ = new CommandParser(true, form_, cmd => { got_.Add(cmd); return true; });
		}

		public void Dispose()
		{
			foreach (IntPtr p in blocks_) {
				Marshal.FreeHGlobal(p);
			}
			form_.Dispose();
		}

		private IntPtr alloc(int size)
		{
			IntPtr p = Marshal.AllocHGlobal(size);
			blocks_.Add(p);
			return p;
		}

		// A RAWINPUT block of equal-sized reports from a HID device of the given usage page.
		private IntPtr rawInput(ushort usagePage, params byte[][] reports)
		{
			// The device block is laid out as a RID_DEVICE_INFO for a HID device, with usUsagePage
			// at offset 20. Its address is written into the header's hDevice field.
			IntPtr device = alloc(32);
			Marshal.WriteInt32(device, 0, 32);
			Marshal.WriteInt32(device, 4, 2);
			Marshal.WriteInt16(device, 20, (short)usagePage);
			// The header holds dwType, dwSize, hDevice and wParam. With 8-byte pointers it is 24
			// bytes, so one 3-byte report gives size 24 + 8 + 3 = 35, where the 8 covers dwSizeHid
			// and dwCount.
			int header = 8 + 2 * IntPtr.Size;
			// Every report is taken to be as long as the first.
			int sizeHid = reports[0].Length;
			int size = header + 8 + reports.Length * sizeHid;
			IntPtr block = alloc(size);
			// Type 2 marks HID input.
			Marshal.WriteInt32(block, 0, 2);
			Marshal.WriteInt32(block, 4, size);
			Marshal.WriteIntPtr(block, 8, device);
			Marshal.WriteIntPtr(block, 8 + IntPtr.Size, IntPtr.Zero);
			Marshal.WriteInt32(block, header, sizeHid);
			Marshal.WriteInt32(block, header + 4, reports.Length);
			for (int i = 0; i < reports.Length; i++) {
				Marshal.Copy(reports[i], 0, block + header + 8 + i * sizeHid, sizeHid);
			}
			return block;
		}

		[Fact]
		public void ConsumerReportMapsToMenu()
		{
			Assert.True(parser_.ProcessInput(0, rawInput(0x0C, new byte[] { 1, 0x09, 0x02 })));
			Assert.Equal("Menu", string.Join(" ", got_));
		}

		[Fact]
		public void VelromexReportNeedsThreeBytes()
		{
			Assert.Equal(PSCommands.DVD, parser_.ParseInput(0, rawInput(0xFFBB, new byte[] { 1, 0x47, 0x00 })));
			// On this page a two-byte report gives Invalid.
			Assert.Equal(PSCommands.Invalid, parser_.ParseInput(0, rawInput(0xFFBB, new byte[] { 1, 0x47 })));
		}

		[Fact]
		public void WmcReportLengthPicksTheTable()
		{
			Assert.Equal(PSCommands.Display, parser_.ParseInput(0, rawInput(0xFFBC, new byte[] { 1, 0x4F, 0x00 })));
			// The same code byte maps to Display in a three-byte report but to BackToPlayView in a
			// two-byte one.
			Assert.Equal(PSCommands.BackToPlayView, parser_.ParseInput(0, rawInput(0xFFBC, new byte[] { 1, 0x4F })));
		}

		[Fact]
		public void UnknownCodeIsNotRaised()
		{
			Assert.False(parser_.ProcessInput(0, rawInput(0x0C, new byte[] { 1, 0x33, 0x01 })));
			Assert.Empty(got_);
		}

		[Fact]
		public void FirstMappedReportWins()
		{
			// The first report maps to nothing, so the second one decides the result, DVD, and the
			// third's command is not returned.
			IntPtr block = rawInput(0xFFBB, new byte[] { 1, 0x01, 0 }, new byte[] { 1, 0x47, 0 }, new byte[] { 1, 0x48, 0 });
			Assert.Equal(PSCommands.DVD, parser_.ParseInput(0, block));
		}

		[Fact]
		public void ConstructorNeedsFormAndHIDHandler()
		{
			Assert.Throws<ArgumentNullException>(() => new CommandParser(false, null, cmd => true));
			// A HID handler is required when the first argument is true; with false, a null
			// handler is accepted and key presses then return false.
			Assert.Throws<ArgumentNullException>(() => new CommandParser(true, form_, null));
		}
	}
}
