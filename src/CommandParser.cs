/*
 * Turns keyboard keys, Windows app-command numbers and HID raw-input reports into PSCommands
 * values and passes each one to a PSCommandHandler delegate. The constructor can register three
 * HID usage pages so that WM_INPUT messages reach the given form. The host then feeds key-down
 * data to ProcessKeyDown, app-command numbers to ProcessAppCommand, and raw-input handles to
 * ProcessInput. Each path scans a static lookup table in order and stops at the first match, so
 * table order decides ties. ProcessKeyDown alone keeps state between calls, the last key code and
 * its time, to tell held-key repeats from new presses.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace daldenia.PSResourceLib
{
	/// <summary>
	/// HIDのボタン入力を登録し、キー入力やHIDボタン入力を
	/// コマンドに変換してハンドラに通知する機能を提供する。
	/// </summary>
	public class CommandParser : IDisposable
	{
		/// <summary>
		/// Reports on this page are matched through RawInputData.Button, the two bytes after the
		/// report ID.
		/// </summary>
		private const ushort UsagePage_ConsumerPage = 0x0C;

		private const ushort UsagePage_VelromexSpecPage = 0xFFBB;
		/// <summary>
		/// Minimum length needed to read bytes 1 and 2 after the report ID.
		/// </summary>
		private const int UsagePage_FFBB_ReportLength = 3;

		private const ushort UsagePage_WmcSpecPage = 0xFFBC;
		/// <summary>
		/// A report on the 0xFFBC page of exactly this length is looked up in the short table by
		/// byte 1 alone. Any other length uses the two-byte Button and the main table.
		/// </summary>
		private const int UsagePage_FFBC_ShortReportLength = 3;

		/// <summary>
		/// One key-table row. Repeatable false makes ProcessKeyDown swallow presses it counts as
		/// repeats.
		/// </summary>
		private struct KeyCommandMap
		{
			public Keys Key;
			public PSCommands Command;
			public bool Repeatable;

			public KeyCommandMap(Keys key, PSCommands cmd, bool repeatable)
			{
				Key = key;
				Command = cmd;
				Repeatable = repeatable;
			}
		}
		private struct AppCommandMap
		{
			public int WinCmd;
			public PSCommands Command;
			public AppCommandMap(int wc, PSCommands cmd)
			{
				WinCmd = wc;
				Command = cmd;
			}
		}
		private struct HIDButtonMap
		{
			public ushort Button;
			public PSCommands Command;
			public HIDButtonMap(ushort but, PSCommands cmd)
			{
				Button = but;
				Command = cmd;
			}
		}

		/// <summary>
		/// Null when the constructor ran with registerHID false.
		/// </summary>
		private HIDButtonInput hidButtonInput_;

		/// <summary>
		/// Key code, without modifiers, from the previous ProcessKeyDown call.
		/// </summary>
		private Keys lastDownKey_;
		/// <summary>
		/// TickCount of the last press not counted as a repeat. It is not updated while repeats
		/// continue.
		/// </summary>
		private int lastDownKeyTime_;

		/// <summary>
		/// May be null only when registerHID was false. In that case raiseCommand reports every
		/// command as unhandled.
		/// </summary>
		private PSCommandHandler handler_;

		public CommandParser(bool registerHID, Form inputForm, PSCommandHandler handler)
		{
			// A handler is required only when HID input is registered. Without HID, a null handler
			// is accepted.
			if (inputForm == null || registerHID && handler == null) {
				throw new ArgumentNullException();
			}
			this.handler_ = handler;

			if (registerHID) {
				// HIDボタン入力を登録
				hidButtonInput_ = new HIDButtonInput();

				// All three entries target inputForm's window handle, so raw input from these
				// pages arrives as WM_INPUT on that form. RegisterHIDInput throws Win32Exception
				// if Windows rejects the list.
				RawInputDevice[] targets = {
					new RawInputDevice(UsagePage_ConsumerPage, 1, RawInputDeviceFlags.None, inputForm.Handle),
					new RawInputDevice(UsagePage_VelromexSpecPage, 0x88, RawInputDeviceFlags.None, inputForm.Handle),
					new RawInputDevice(UsagePage_WmcSpecPage, 0x88, RawInputDeviceFlags.None, inputForm.Handle),
				};

				hidButtonInput_.RegisterHIDInput(targets);
			}
		}

		public void Dispose()
		{
		}

		/// <summary>
		/// Scanned in order by ProcessKeyDown. An entry matches either the bare key code or the
		/// full key data with modifiers, so Ctrl+G hits the Control-combined row while Shift+Left
		/// still matches Left.
		/// </summary>
		private static KeyCommandMap[] keyCmdMap = {
			// 戻る
			new KeyCommandMap(Keys.Back, PSCommands.Back, false),

			// ホーム
			new KeyCommandMap(Keys.Home, PSCommands.Home, false),

			// 終わる
			new KeyCommandMap(Keys.End, PSCommands.End, false),

			// 左
			new KeyCommandMap(Keys.Left, PSCommands.Left, true),

			// 上
			new KeyCommandMap(Keys.Up, PSCommands.Up, true),

			// 右
			new KeyCommandMap(Keys.Right, PSCommands.Right, true),

			// 下
			new KeyCommandMap(Keys.Down, PSCommands.Down, true),

			// 決定
			new KeyCommandMap(Keys.Enter, PSCommands.Enter, false),

			// 取り消し
			new KeyCommandMap(Keys.Escape, PSCommands.Cancel, false),

			// 挿入
			new KeyCommandMap(Keys.Insert, PSCommands.Insert, false),

			// 削除
			new KeyCommandMap(Keys.Delete, PSCommands.Delete, false),

			// 次へ
			new KeyCommandMap(Keys.Next, PSCommands.Next, true),

			// 前へ
			new KeyCommandMap(Keys.Prior, PSCommands.Preview, true),

			// 音量下げ
			new KeyCommandMap(Keys.F2, PSCommands.VolumeDown, true),

			// 音量上げ
			new KeyCommandMap(Keys.F3, PSCommands.VolumeUp, true),

			// ミュート
			new KeyCommandMap(Keys.F4, PSCommands.Mute, false),

			// データ放送
			new KeyCommandMap(Keys.D, PSCommands.DataBroadcast, false),

			// 情報
			new KeyCommandMap(Keys.I, PSCommands.ShowInfo, false),
			new KeyCommandMap(Keys.G|Keys.Control, PSCommands.ShowInfo, false),

			// 表示
			new KeyCommandMap(Keys.V, PSCommands.Display, false),

			// データ放送戻る
			new KeyCommandMap(Keys.B, PSCommands.DataBack, false),

			// 元の画面へ戻す
			new KeyCommandMap(Keys.F9, PSCommands.BackToPlayView, false),

			// ヘルプ
			new KeyCommandMap(Keys.F1, PSCommands.Help, false),

			// 青
			new KeyCommandMap(Keys.F5, PSCommands.ColorBlue, false),

			// 赤
			new KeyCommandMap(Keys.F6, PSCommands.ColorRed, false),

			// 緑
			new KeyCommandMap(Keys.F7, PSCommands.ColorGreen, false),

			// 黄
			new KeyCommandMap(Keys.F8, PSCommands.ColorYellow, false),

			// 数字
			new KeyCommandMap(Keys.D1, PSCommands.Num1, false),
			new KeyCommandMap(Keys.D2, PSCommands.Num2, false),
			new KeyCommandMap(Keys.D3, PSCommands.Num3, false),
			new KeyCommandMap(Keys.D4, PSCommands.Num4, false),
			new KeyCommandMap(Keys.D5, PSCommands.Num5, false),
			new KeyCommandMap(Keys.D6, PSCommands.Num6, false),
			new KeyCommandMap(Keys.D7, PSCommands.Num7, false),
			new KeyCommandMap(Keys.D8, PSCommands.Num8, false),
			new KeyCommandMap(Keys.D9, PSCommands.Num9, false),
			new KeyCommandMap(Keys.D0, PSCommands.Num10, false),

			// テンキー
			new KeyCommandMap(Keys.NumPad1, PSCommands.Num1, false),
			new KeyCommandMap(Keys.NumPad2, PSCommands.Num2, false),
			new KeyCommandMap(Keys.NumPad3, PSCommands.Num3, false),
			new KeyCommandMap(Keys.NumPad4, PSCommands.Num4, false),
			new KeyCommandMap(Keys.NumPad5, PSCommands.Num5, false),
			new KeyCommandMap(Keys.NumPad6, PSCommands.Num6, false),
			new KeyCommandMap(Keys.NumPad7, PSCommands.Num7, false),
			new KeyCommandMap(Keys.NumPad8, PSCommands.Num8, false),
			new KeyCommandMap(Keys.NumPad9, PSCommands.Num9, false),
			new KeyCommandMap(Keys.NumPad0, PSCommands.Num10, false),

			// コンテキストメニュー
			new KeyCommandMap(Keys.Apps, PSCommands.Menu, false),

			// ブラウザの「戻る」
			new KeyCommandMap(Keys.BrowserBack, PSCommands.Back, false),

			// ブラウザの「ホーム」
			new KeyCommandMap(Keys.BrowserHome, PSCommands.Home, false),

			// 以下、多分リモコン用
			new KeyCommandMap(Keys.VolumeMute, PSCommands.Mute, false),
			new KeyCommandMap(Keys.VolumeUp, PSCommands.VolumeUp, false),
			new KeyCommandMap(Keys.VolumeDown, PSCommands.VolumeDown, false),

			new KeyCommandMap(Keys.MediaPlayPause, PSCommands.Play, false),
			new KeyCommandMap(Keys.MediaNextTrack, PSCommands.NextTrack, false),
			new KeyCommandMap(Keys.MediaPreviousTrack, PSCommands.PreviewTrack, false),
			new KeyCommandMap(Keys.MediaStop, PSCommands.Stop, false),
			
			new KeyCommandMap(Keys.Play, PSCommands.Play, false)
		};

		/// <summary>
		/// Windowsフォームで受信した、キー押下の入力イベントを見て、
		/// 機能を行うハンドラに通知するかどうかを調べる。
		/// 通知が成功したらtrueを返す。
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public bool ProcessKeyDown(Keys key)
		{
			Keys keyData = key;
			// Strips modifier bits, while keyData keeps them for the combined entries.
			key &= Keys.KeyCode;
			bool repeated;
			{
				int t = Environment.TickCount;
				// Example: Left at t=1000 and again at t=1050 is a repeat (50 ≤ 100), and the
				// stored time stays 1000. A third event at t=1120 is 120 ms later, so it counts as
				// new and resets the time. The unchecked subtraction keeps the gap right when
				// TickCount wraps past int.MaxValue.
				repeated = key == lastDownKey_ && unchecked(t - lastDownKeyTime_) <= 100;
				if (!repeated) {
					lastDownKeyTime_ = t;
				}
			}
			// Stored even for repeats, so a different key always breaks the chain.
			lastDownKey_ = key;
			// 入力キーを元に、対応するコマンドを決定して通知
			foreach (KeyCommandMap m in keyCmdMap) {
				if (key == m.Key || keyData == m.Key) {
					// Returns true for a swallowed repeat, so the caller treats the key as
					// consumed although no command was raised.
					if (repeated && !m.Repeatable) {
						// リピートは無視
						return true;
					}
					// When the handler returns false or there is none, the loop ends and the
					// method returns false, the same as for an unknown key.
					if (!raiseCommand(m.Command)) {
						break;
					}
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Numbers compared with the value passed to ProcessAppCommand.
		/// </summary>
		private static AppCommandMap[] appCmdMap = {
			new AppCommandMap(51, PSCommands.ChannelUp),
			new AppCommandMap(52, PSCommands.ChannelDown),

			new AppCommandMap(48, PSCommands.Rec),
			new AppCommandMap(49, PSCommands.FF),
			new AppCommandMap(50, PSCommands.Rew),
		};

		/// <summary>
		/// Returns true for any listed number, whether or not the handler accepted the command.
		/// </summary>
		public bool ProcessAppCommand(int cmd)
		{
			foreach (AppCommandMap m in appCmdMap) {
				if (cmd == m.WinCmd) {
					raiseCommand(m.Command);
					return true;
				}
			}
			return false;
		}

		private static HIDButtonMap[] hidButtonMap_ConsumerPage = {
			new HIDButtonMap(521, PSCommands.Menu),
		};
		private static HIDButtonMap[] hidButtonMap_VelromexSpecPage = {
			// テレビで直接見る
			new HIDButtonMap(0x25, PSCommands.TVLiveView),

			// DVD
			new HIDButtonMap(0x47, PSCommands.DVD),

			// ライブラリ
			new HIDButtonMap(0x48, PSCommands.Library),

			// ホームネットワーク
			new HIDButtonMap(0x49, PSCommands.HomeNetwork),

			// 映像
			new HIDButtonMap(0x4A, PSCommands.Movie),
		};
		private static HIDButtonMap[] hidButtonMap_WmcSpecPage = {
			// チャンネル番号
			new HIDButtonMap(0x3E, PSCommands.Num10),
			new HIDButtonMap(0x3F, PSCommands.Num11),
			new HIDButtonMap(0x40, PSCommands.Num12),

			// ライブ放送戻る
			new HIDButtonMap(0x4F, PSCommands.BackToPlayView),

			// データ放送
			new HIDButtonMap(0x24, PSCommands.DataBroadcast),

			// 青
			new HIDButtonMap(0x5E, PSCommands.ColorBlue),

			// 赤
			new HIDButtonMap(0x5B, PSCommands.ColorRed),

			// 緑
			new HIDButtonMap(0x5C, PSCommands.ColorGreen),

			// 黄
			new HIDButtonMap(0x5D, PSCommands.ColorYellow),

			// アングル
			new HIDButtonMap(0x4B, PSCommands.Angle),

			// 音声
			new HIDButtonMap(0x4C, PSCommands.Audio),

			// 字幕
			new HIDButtonMap(0x4D, PSCommands.Caption),

			// アスペクト比
			new HIDButtonMap(0x27, PSCommands.Aspect)
		};
		/// <summary>
		/// Used only for reports on 0xFFBC that are exactly 3 bytes long. Here 0x4F gives Display,
		/// while in the main table it gives BackToPlayView.
		/// </summary>
		private static HIDButtonMap[] hidButtonMap_WmcSpecPage_Short = {
			new HIDButtonMap(0x4F, PSCommands.Display),
			new HIDButtonMap(0x3A, PSCommands.Home),
		};

		/// <summary>
		/// WM_INPUTメッセージで届けられる情報を解析し、
		/// 対応するコマンドを返す。
		/// 対応するコマンドがなければInvalidを返す。
		/// </summary>
		/// <param name="inputCode"></param>
		/// <param name="hRawInput"></param>
		/// <returns></returns>
		public PSCommands ParseInput(int inputCode, IntPtr hRawInput)
		{
			// Reads every report of the message. UsagePage comes from the sending device's info,
			// not from the registration.
			List<RawInputData> rawInputData = hidButtonInput_.ParseInput(hRawInput);
			foreach (RawInputData d in rawInputData) {
				switch (d.UsagePage) {
				case UsagePage_ConsumerPage:
					foreach (HIDButtonMap m in hidButtonMap_ConsumerPage) {
						if (m.Button == d.Button) {
							return m.Command;
						}
					}
					break;
				case UsagePage_VelromexSpecPage:
					if (d.Report.Length >= UsagePage_FFBB_ReportLength) {
						// Little-endian, like Button: report {id, 0x47, 0x00} gives 0x0047, which
						// maps to DVD.
						ushort but = (ushort)(d.Report[2] << 8 | d.Report[1]);
						foreach (HIDButtonMap m in hidButtonMap_VelromexSpecPage) {
							if (m.Button == but) {
								return m.Command;
							}
						}
					}
					break;
				case UsagePage_WmcSpecPage:
					// Example: a 3-byte report {id, 0x3A, x} gives Home. A longer report with
					// Button 0x3E gives Num10.
					if (d.Report.Length == UsagePage_FFBC_ShortReportLength) {
						foreach (HIDButtonMap m in hidButtonMap_WmcSpecPage_Short) {
							if (m.Button == d.Report[1]) {
								return m.Command;
							}
						}
					} else {
						foreach (HIDButtonMap m in hidButtonMap_WmcSpecPage) {
							if (m.Button == d.Button) {
								return m.Command;
							}
						}
					}
					break;
				default:
					break;
				}
			}
			// Returned when no report matched any table, including an empty report list.
			return PSCommands.Invalid;
		}

		/// <summary>
		/// Returns false for Invalid or when the handler declines the command.
		/// </summary>
		public bool ProcessInput(int inputCode, IntPtr hRawInput)
		{
			PSCommands cmd = ParseInput(inputCode, hRawInput);
			if (cmd != PSCommands.Invalid) {
				return raiseCommand(cmd);
			}
			return false;
		}

		private bool raiseCommand(PSCommands cmd)
		{
			// A null handler yields false without any call.
			return handler_ != null && handler_(cmd);
		}
	}
}
