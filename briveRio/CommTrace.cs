/*
 * Sends colored text to a trace viewer on the local named pipe "CommTrace" through one shared
 * static stream. Each Write connects lazily when no stream is held, and does nothing if that
 * fails. A failed write closes and drops the stream, so the next call tries again.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using melriFen;

namespace briveRio
{
	/// <summary>
	/// Sends colored trace messages to a local trace viewer over a named pipe
	/// </summary>
	public sealed class CommTrace
	{
		private static Stream s_stream;


		public static bool Connect()
		{
			NamedPipeClientStream pipe = null;
			try
			{
				pipe = new NamedPipeClientStream(".", "CommTrace", PipeDirection.Out);
				// A zero timeout makes the connect fail at once when no viewer listens, so tracing
				// never waits.
				pipe.Connect(0);
				s_stream = pipe;
				return true;
			}
			catch (Exception)
			{
				if (pipe != null)
				{
					pipe.Close();
				}
				return false;
			}
		}


		public static bool IsConnected
		{
			get { return s_stream != null; }
		}


		public static void Write(string message, TraceColor color)
		{
			Write(message, color, TraceBackgroundColor.White);
		}


		public static void Write(string message, TraceColor color, TraceBackgroundColor backgroundColor)
		{
			if (IsConnected || Connect())
			{
				Encoding encoding = Encoding.ASCII;
				// Six header bytes come first: '~B' plus a background letter, then '~C' plus a
				// color letter. Each letter is the enum value added to 'A', so a value of 2 gives
				// 'C'. ASCII uses one byte per character, so message.Length fills the rest
				// exactly.
				byte[] buffer = new byte[encoding.GetByteCount(message) + 6];
				buffer[0] = (byte)'~';
				buffer[1] = (byte)'B';
				buffer[2] = (byte)((byte)backgroundColor + 'A');
				buffer[3] = (byte)'~';
				buffer[4] = (byte)'C';
				buffer[5] = (byte)((byte)color + 'A');
				encoding.GetBytes(message, 0, message.Length, buffer, 6);

				try
				{
					s_stream.Write(buffer, 0, buffer.Length);
					s_stream.Flush();
				}
				catch (Exception)
				{
					try
					{
						s_stream.Close();
					}
					catch
					{
					}
					s_stream = null;
				}
			}
		}


		public static void Write(string message, TraceColor color, TraceBackgroundColor backgroundColor, params object[] args)
		{
			string text = args.Length > 0 ? string.Format(message, args) : message;
			Write(text, color, backgroundColor);
		}


		public static void WriteLine(string message, TraceColor color, TraceBackgroundColor backgroundColor, params object[] args)
		{
			string text = args.Length > 0 ? string.Format(message, args) : message;
			Write(text + '\v', color, backgroundColor);
		}


		public static void Close()
		{
			if (s_stream != null)
			{
				s_stream.Close();
			}
			s_stream = null;
		}
	}
}
