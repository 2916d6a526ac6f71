/*
 * Sends coloured trace text to a local named pipe listener. Write connects on demand with a zero
 * timeout, so it does nothing when no listener is present. A failed write closes and drops the one
 * static stream that all calls share, so the next Write tries to connect again. Each message goes
 * out as a background escape, then a foreground escape, then ASCII text.
 */
using System;
using System.Text;

namespace melriFen
{
    /// <summary>
    /// Write adds 65 to the value, so Red (0) is sent as 'A' and DarkGray (15) as 'P'.
    /// </summary>
    public enum TraceColor : byte
    {
        Red = 0,
        Green = 1,
        Yellow = 2,
        Blue = 3,
        Magenta = 4,
        Cyan = 5,
        FullContrast = 6,

        DarkRed = 8,
        DarkGreen = 9,
        DarkYellow = 10,
        DarkBlue = 11,
        DarkMagenta = 12,
        DarkCyan = 13,
        Gray = 14,
        DarkGray = 15
    }

    /// <summary>
    /// The same offset of 65 applies, so the default Black (15) goes out as 'P', while Red (8)
    /// becomes 'I'.
    /// </summary>
    public enum TraceBackgroundColor : byte
    {
        DarkRed = 0,
        DarkGreen = 1,
        DarkYellow = 2,
        DarkBlue = 3,
        DarkMagenta = 4,
        DarkCyan = 5,
        Gray = 6,
        DarkGray = 7,

        Red = 8,
        Green = 9,
        Yellow = 10,
        Blue = 11,
        Magenta = 12,
        Cyan = 13,
        White = 14,
        Black = 15
    }

    public sealed class CommTrace
    {
        /// <summary>
        /// A null value means not connected, and every Write retries Connect while it is null.
        /// </summary>
        static System.IO.Stream s_stream;
        public static bool Connect()
        {
            System.IO.Pipes.NamedPipeClientStream pipe = null;
            try
            {
                pipe = new System.IO.Pipes.NamedPipeClientStream(
                        ".", "CommTrace", System.IO.Pipes.PipeDirection.Out);
                // A zero timeout throws at once when no listener exists, rather than blocking the
                // caller.
                pipe.Connect(0);
                s_stream = pipe;
                return true;
            }
            catch (Exception)
            {
                // Closes the pipe that failed to connect, while s_stream keeps its old value.
                if (pipe != null)
                    pipe.Close();

                return false;
            }
        }

        public static bool IsConnected { get { return s_stream != null; } }

        public static void Write(string message, TraceColor color)
        {
            Write(message, color, TraceBackgroundColor.Black);
        }

        public static void Write(string message, 
            TraceColor color, TraceBackgroundColor backgroundColor)
        {
            if (IsConnected || Connect())
            {
                Encoding encoding = Encoding.ASCII;

                // The six header bytes come before the text, and under ASCII the byte count equals
                // the character count.
                var bytes = new byte[encoding.GetByteCount(message) + 6];

                bytes[0] = 126; // '~' first escape character
                bytes[1] = 66;  // 'B' followed by the background color
                bytes[2] = (byte)((byte)backgroundColor + 65);

                bytes[3] = 126; // '~' second escape character
                bytes[4] = 67;  // 'C' followed by the foreground color
                bytes[5] = (byte)((byte)color + 65);

                // Characters outside ASCII are encoded as '?'.
                encoding.GetBytes(message, 0, message.Length, 
                    bytes, 6);

                try
                {
                    s_stream.Write(bytes, 0, bytes.Length);
                    s_stream.Flush();
                }
                catch (Exception)
                {
                    // The message is lost, and clearing the stream makes the next Write reconnect.
                    try
                    {
                        s_stream.Close();
                    }
                    catch { }

                    s_stream = null;
                }
            }
        }

        public static void Write(string message, 
            TraceColor color, TraceBackgroundColor backgroundColor, 
            params object[] args)
        {
            // Formatting only with args lets plain text that contains braces pass through
            // unparsed.
            string composedMessage = args.Length > 0 ? 
                string.Format(message, args) : message;

            Write(composedMessage, color, backgroundColor);
        }

        public static void WriteLine(string message, 
            TraceColor color, TraceBackgroundColor backgroundColor, 
            params object[] args)
        {
            string composedMessage = args.Length > 0 ? 
                string.Format(message, args) : message;

            // A vertical tab is appended to mark the end of the line.
            Write(composedMessage + '\v', color, backgroundColor);
        }

        public static void Close()
        {
            // Calling this when already closed does nothing harmful.
            if (s_stream != null)
                s_stream.Close();

            s_stream = null;
        }
    }
}
