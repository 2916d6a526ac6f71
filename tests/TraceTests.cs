/*
 * Checks that melriFen.CommTrace and briveRio.CommTrace send coloured lines to a trace viewer,
 * which TraceViewerStandIn collects in its Lines queue. Both traces are closed at the start and at
 * the end, so each run begins disconnected.
 */
using System;
using melriFen;
using TraceViewerStandIn;
using Xunit;

namespace briveRio.Tests
{
    public class TraceTests
    {
        /// <summary>
        /// Waits up to five seconds for the viewer to collect a line, and fails the test if none
        /// comes.
        /// </summary>
        static TraceLine NextLine(TraceViewerStandIn.TraceViewerStandIn viewer)
        {
            TraceLine line;
            Assert.True(viewer.Lines.TryTake(out line, 5000), "no trace line came");
            return line;
        }

        [Fact]
        public void CommTraceMessagesReachTheTraceViewerWithTheirColours()
        {
            // Closing first drops any connection an earlier test left open, so the dropped write
            // below is checked from a known state.
            melriFen.CommTrace.Close();
            // Without a viewer a message is dropped and nothing throws.
            melriFen.CommTrace.WriteLine("lost", TraceColor.Red, TraceBackgroundColor.Black);
            Assert.False(melriFen.CommTrace.IsConnected);

            using (var viewer = new TraceViewerStandIn.TraceViewerStandIn())
            {
                try
                {
                    // The next write connects by itself; a line ends only with WriteLine.
                    melriFen.CommTrace.Write("part ", TraceColor.Green);
                    melriFen.CommTrace.WriteLine("{0} of {1}", TraceColor.DarkCyan, TraceBackgroundColor.Blue, 1, 2);
                    TraceLine line = NextLine(viewer);
                    Assert.Equal("part 1 of 2", line.Text);
                    // The line takes the colours of the WriteLine that ends it, not the Green of
                    // the earlier Write.
                    Assert.Equal(ConsoleColor.DarkCyan, line.Foreground);
                    Assert.Equal(ConsoleColor.Blue, line.Background);

                    // With no format arguments the text is sent as it is, so the braces are not
                    // read as a format item.
                    briveRio.CommTrace.WriteLine("-- briveRio: {braces} stay", TraceColor.Yellow, TraceBackgroundColor.Black);
                    line = NextLine(viewer);
                    Assert.Equal("-- briveRio: {braces} stay", line.Text);
                    Assert.Equal(ConsoleColor.Yellow, line.Foreground);
                    Assert.Equal(ConsoleColor.Black, line.Background);
                }
                finally
                {
                    melriFen.CommTrace.Close();
                    briveRio.CommTrace.Close();
                }
            }
        }
    }
}
