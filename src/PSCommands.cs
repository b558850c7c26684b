/*
 * Declares the command values shared by the parser and its receivers. It also declares the handler
 * delegate that CommandParser calls with those values, and a receiver interface with its result
 * and event-argument types.
 */
using System;
using System.Windows.Forms;

namespace daldenia.PSResourceLib
{
	/// <summary>
	/// CommandParser returns this result from ProcessKeyDown and ProcessInput. ProcessAppCommand
	/// ignores it.
	/// </summary>
	public delegate bool PSCommandHandler(PSCommands cmd);

	public enum PSCommandResult
	{
		Continue,
		Processed,
		DoNotProcess
	}

	public class PSCommandEventArgs : EventArgs
	{
		public PSCommands Command;
	}

	public interface IPSCommandReceiver
	{
		PSCommandResult OnPSCommand(PSCommandEventArgs cmd);
	}

	public enum PSCommands
	{
		/// <summary>
		/// ParseInput's result when no report matched.
		/// </summary>
		Invalid,

		MoveView,

		Back,
		Home,
		End,
		Exit,
		Cancel,

		Insert,
		Delete,

		Left,
		Up,
		Right,
		Down,
		Enter,

		ShowInfo,
		Display,

		Menu,

		Next,
		Preview,
		NextTrack,
		PreviewTrack,
		ChannelUp,
		ChannelDown,
		VolumeUp,
		VolumeDown,
		Mute,

		Num1,
		Num2,
		Num3,
		Num4,
		Num5,
		Num6,
		Num7,
		Num8,
		Num9,
		Num10,
		Num11,
		Num12,

		DataBroadcast,
		DataBack,

		ColorBlue,
		ColorRed,
		ColorGreen,
		ColorYellow,

		Angle,
		Audio,
		Caption,
		Aspect,

		Rec,
		Play,
		Stop,
		FF,
		Rew,

		TVLiveView,
		EPGView,
		RecordView,
		ReserveView,
		DVD,
		Library,
		HomeNetwork,
		Movie,
		BackToPlayView,
		Help,

		// アプリケーション内部用
		// AppInternal と比較して大きな値かどうか調べることがある
		AppInternal=500
	}
}
