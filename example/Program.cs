/*
 * Runs a WinForms window that passes key presses, WM_APPCOMMAND messages and raw input to a
 * CommandParser, whose callback prints each command and shows it on the label. The parser is built
 * in OnHandleCreated, once the window handle exists.
 */
using System;
using System.Windows.Forms;
using daldenia.PSResourceLib;

namespace daldenia.PSResourceLib.Example
{
	/// <summary>
	/// Shows how a form joins CommandParser: keys, app commands and remote-control raw input.
	/// </summary>
	public class ExampleForm : Form
	{
		private const int WM_INPUT = 0x00FF;
		private const int WM_APPCOMMAND = 0x0319;

		private Label label_ = new Label();
		private CommandParser parser_;

		public ExampleForm()
		{
			Text = "PSResourceLib example";
			label_.Dock = DockStyle.Fill;
			label_.Text = "Press a key";
			Controls.Add(label_);
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			// the remotes' usage pages are registered on this window
			parser_ = new CommandParser(true, this, onCommand);
		}

		private bool onCommand(PSCommands cmd)
		{
			Console.WriteLine(cmd);
			label_.Text = cmd.ToString();
			return true;
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			return parser_.ProcessKeyDown(keyData) || base.ProcessCmdKey(ref msg, keyData);
		}

		protected override void WndProc(ref Message m)
		{
			switch (m.Msg) {
			case WM_APPCOMMAND:
				// The app command sits in the high word of lParam, and clearing the 0xF000 bits
				// drops the device flags; a handled command sets Result to 1 and returns without
				// calling base.WndProc.
				if (parser_.ProcessAppCommand((int)((long)m.LParam >> 16) & ~0xF000)) {
					m.Result = (IntPtr)1;
					return;
				}
				break;
			case WM_INPUT:
				// The result of ProcessInput is ignored, and the message always falls through to
				// base.WndProc.
				parser_.ProcessInput((int)m.WParam, m.LParam);
				break;
			}
			base.WndProc(ref m);
		}

		[STAThread]
		public static void Main()
		{
			Application.Run(new ExampleForm());
		}
	}
}
