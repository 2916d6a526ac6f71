// Stand-in for the trace viewer, a program of its own that cannot be had here. It listens on the
// named pipe "CommTrace" and shows each message it gets: "~B" and "~C" followed by a letter set
// the background and text colour ('A' + colour number), and a vertical tab ends a line.
using System;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace TraceViewerStandIn
{
	public sealed class TraceLine
	{
		public readonly string Text;
		public readonly ConsoleColor Foreground, Background;

		public TraceLine(string text, ConsoleColor foreground, ConsoleColor background)
		{
			Text = text; Foreground = foreground; Background = background;
		}
	}

	public sealed class TraceViewerStandIn : IDisposable
	{
		public const string PipeName = "CommTrace";

		// Colour numbers as the trace writers send them (7 is not defined for text).
		private static readonly ConsoleColor[] s_foregrounds =
		{
			ConsoleColor.Red, ConsoleColor.Green, ConsoleColor.Yellow, ConsoleColor.Blue, ConsoleColor.Magenta, ConsoleColor.Cyan, ConsoleColor.White, ConsoleColor.Gray,
			ConsoleColor.DarkRed, ConsoleColor.DarkGreen, ConsoleColor.DarkYellow, ConsoleColor.DarkBlue, ConsoleColor.DarkMagenta, ConsoleColor.DarkCyan, ConsoleColor.Gray, ConsoleColor.DarkGray
		};
		private static readonly ConsoleColor[] s_backgrounds =
		{
			ConsoleColor.DarkRed, ConsoleColor.DarkGreen, ConsoleColor.DarkYellow, ConsoleColor.DarkBlue, ConsoleColor.DarkMagenta, ConsoleColor.DarkCyan, ConsoleColor.Gray, ConsoleColor.DarkGray,
			ConsoleColor.Red, ConsoleColor.Green, ConsoleColor.Yellow, ConsoleColor.Blue, ConsoleColor.Magenta, ConsoleColor.Cyan, ConsoleColor.White, ConsoleColor.Black
		};

		/// <summary>
		/// Every completed line, in the order the lines ended.
		/// </summary>
		public readonly BlockingCollection<TraceLine> Lines = new BlockingCollection<TraceLine>();
		public bool Echo;
		private volatile bool _disposed;

		public TraceViewerStandIn()
		{
			// The first pipe exists before the constructor returns, so a writer can connect at once.
			NamedPipeServerStream pipe = NewPipe();
			new Thread(() => Accept(pipe)) { IsBackground = true }.Start();
		}

		private static NamedPipeServerStream NewPipe()
		{
			return new NamedPipeServerStream(PipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances);
		}

		private void Accept(NamedPipeServerStream pipe)
		{
			for (; !_disposed; pipe = NewPipe())
			{
				try
				{
					pipe.WaitForConnection();
				}
				catch (Exception)
				{
					pipe.Dispose();
					continue;
				}
				// Each writer gets its own reader, so several programs can trace at once.
				NamedPipeServerStream connected = pipe;
				new Thread(() => Read(connected)) { IsBackground = true }.Start();
			}
		}

		private void Read(NamedPipeServerStream pipe)
		{
			using (pipe)
			{
				var text = new StringBuilder();
				ConsoleColor foreground = ConsoleColor.Gray, background = ConsoleColor.Black;
				int escape = 0;	// 0: text, '~': after '~', 'B' or 'C': the colour letter comes next
				int b;
				while (!_disposed && (b = ReadByte(pipe)) >= 0)
				{
					if (escape == '~')
						escape = b;
					else if (escape == 'B' || escape == 'C')
					{
						int colour = (b - 'A') & 0x0F;
						if (escape == 'B')
							background = s_backgrounds[colour];
						else
							foreground = s_foregrounds[colour];
						escape = 0;
					}
					else if (b == '~')
						escape = '~';
					else if (b == '\v')
					{
						Show(new TraceLine(text.ToString(), foreground, background));
						text.Clear();
					}
					else
						text.Append((char)b);
				}
			}
		}

		private static int ReadByte(NamedPipeServerStream pipe)
		{
			try
			{
				return pipe.ReadByte();
			}
			catch (Exception)
			{
				return -1;
			}
		}

		private void Show(TraceLine line)
		{
			if (Echo)
			{
				lock (s_foregrounds)
				{
					Console.ForegroundColor = line.Foreground;
					Console.BackgroundColor = line.Background;
					Console.Write(line.Text);
					Console.ResetColor();
					Console.WriteLine();
				}
			}
			Lines.Add(line);
		}

		public void Dispose()
		{
			_disposed = true;
			// A short connection wakes the listener that waits for the next writer.
			try
			{
				using (var wake = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
					wake.Connect(100);
			}
			catch (Exception)
			{
			}
		}

		public static void Main()
		{
			using (var viewer = new TraceViewerStandIn { Echo = true })
			{
				Console.WriteLine("Showing traces from the pipe \"{0}\"; Ctrl+C stops.", PipeName);
				var stop = new ManualResetEvent(false);
				Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
				stop.WaitOne();
			}
		}
	}
}
