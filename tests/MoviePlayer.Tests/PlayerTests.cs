using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Xunit;

namespace MoviePlayer.Tests {
    /// <summary>
    /// Each test plays the controlling program: a listener on 127.0.0.1:8889 that the player
    /// connects to. The tests share the port, so they stay in this one class and never run at
    /// once. WPF runs only on Windows, so these tests run there.
    /// </summary>
    public class PlayerTests {
        [Fact]
        public void FramesComeOutWholeAndInOrder() {
            // The listener must exist before OpenConnection so the connect attempt can succeed;
            // the connection then waits in the backlog for AcceptTcpClient.
            TcpListener listener = StartController();
            NetworkConnection connection = new NetworkConnection();

            try {
                Assert.True(connection.OpenConnection());

                using (TcpClient player = listener.AcceptTcpClient()) {
                    // Half a frame: the empty result shows that an unfinished frame is held back
                    // rather than delivered.
                    Write(player, "<$Begin>MP_Set");
                    Assert.Empty(Receive(connection));

                    // The missing half arrives with two whole frames, a stray "<$End>" and an
                    // empty frame. The expected list shows the halves joined, the stray marker
                    // ignored and the empty frame producing no message.
                    Write(player, "Time 1:30<$End><$Begin>MP_Start<$End><$End><$Begin>MP_Stop<$End><$Begin><$End>");
                    Assert.Equal(new[] {"MP_SetTime 1:30", "MP_Start", "MP_Stop"}, Receive(connection));
                }

                // The controller has gone. The player notices and connects again, 4 s after its
                // last attempt.
                Thread.Sleep(4000);
                // Process is what triggers the reconnect; Pending confirms a new connection is
                // queued without accepting it.
                connection.Process();
                Assert.True(listener.Pending());

                using (TcpClient player = listener.AcceptTcpClient()) {
                    Write(player, "<$Begin>MP_Reset<$End>");
                    Assert.Equal(new[] {"MP_Reset"}, Receive(connection));
                }
            }
            finally {
                // Runs even when an assertion fails, so this test's client and listener do not
                // keep the port.
                connection.CloseConnection();
                listener.Stop();
            }
        }

        [Fact]
        public void SetTimeTakesUpToThreeNumericFields() {
            WithWindow((window, player) => {
                Send(player, "MP_SetTime 1:30");
                // "1:30" is read with seconds as the last field: 0 h, 1 min, 30 s, shown with two
                // decimal places.
                Assert.Equal("Time set to 00:01:30.00", Text(window, "labelDebug"));
                Assert.Contains("current 00:01:30.00", Text(window, "labelTimeDebug"));

                // Too many fields and a negative number are reported with different messages.
                Send(player, "MP_SetTime 1:2:3:4");
                Assert.Equal("INVALID values 1:2:3:4", Text(window, "labelDebug"));

                Send(player, "MP_SetTime -5");
                Assert.Equal("INVALID time numbers -5", Text(window, "labelDebug"));

                // The point stays the decimal separator where the culture uses a comma.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                Send(player, "MP_SetTime 1:30.5");
                Assert.Contains("current 00:01:30.50", Text(window, "labelTimeDebug"));
            });
        }

        [Fact]
        public void SetFilePathAcceptsOnlyAnExistingFile() {
            WithVideoFile(name => WithWindow((window, player) => {
                // An unknown path is reported as IsValid=False; a missing argument gets its own
                // message.
                Send(player, "MP_SetFilePath no such file.mp4");
                Assert.Equal("File no such file.mp4 IsValid=False", Text(window, "labelDebug"));

                Send(player, "MP_SetFilePath");
                Assert.Equal("SetFilePath missing file path", Text(window, "labelDebug"));

                // The name is relative to the working folder and holds a space.
                Send(player, "MP_SetFilePath " + name);
                Assert.Equal("File " + name + " IsValid=True", Text(window, "labelDebug"));
            }));
        }

        [Fact]
        public void StartStopAndResetDriveTheClock() {
            WithWindow((window, player) => {
                // The command label accumulates every step of the four commands in order, so the
                // whole sequence is checked in one comparison.
                Send(player, "MP_SetTime 5", "MP_Start", "MP_Stop", "MP_Reset");
                Assert.Equal("cmd set 00:00:05.00, start 00:00:05.00, play, strong-play 0:05, stop, pause-stop, " +
                             "reset, stop, no-pause", Text(window, "labelCommandDebug"));
            });

            WithVideoFile(name => WithWindow((window, player) => {
                Send(player, "MP_SetFilePath " + name, "MP_SetTime 5", "MP_Start");

                string time = Text(window, "labelTimeDebug");
                // Takes the 11 characters after "current " in hh:mm:ss.ff form. Every field is
                // zero-padded to a fixed width, so an ordinal comparison orders times correctly;
                // for example, "00:00:05.30" sorts after "00:00:05.00".
                string current = time.Substring(time.IndexOf("current ") + "current ".Length, 11);
                Assert.StartsWith("start 00:00:05.00", time);
                Assert.True(string.CompareOrdinal(current, "00:00:05.00") > 0, time);
            }));
        }

        [Fact]
        public void DebugShowsTheLabelsAndUnknownCommandsAreNamed() {
            WithWindow((window, player) => {
                // Both frames go out in one Send, so the labels are read after both commands have
                // been handled.
                Send(player, "MP_Debug", "MP_Bogus");

                foreach (string name in new[] {"labelDebug", "labelTimeDebug", "labelCommandDebug"})
                    Assert.Equal(Visibility.Visible, ((Label) window.FindName(name)).Visibility);

                Assert.Equal("UNKNOWN COMMAND MP_Bogus", Text(window, "labelDebug"));
            });
        }

        private static TcpListener StartController() {
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.1"), 8889);

            // The previous test's connections may still hold the port.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();

            return listener;
        }

        private static void Write(TcpClient player, string data) {
            byte[] bytes = Encoding.ASCII.GetBytes(data);

            player.GetStream().Write(bytes, 0, bytes.Length);
        }

        private static List<string> Receive(NetworkConnection connection) {
            // Gives the written bytes time to arrive before Process reads them; without the pause
            // fewer messages could come back.
            Thread.Sleep(200);
            connection.Process();

            List<string> messages = new List<string>();
            string message;

            while (connection.ReadMessage(out message))
                messages.Add(message);

            return messages;
        }

        /// <summary>
        /// Sends each command as one frame, then lets the window's own timer handle them.
        /// </summary>
        private static void Send(TcpClient player, params string[] commands) {
            foreach (string command in commands)
                Write(player, "<$Begin>" + command + "<$End>");

            // PushFrame runs a nested dispatcher loop on this thread, so the window's timers keep
            // firing. The timer stops itself and ends the loop after one 300 ms tick.
            DispatcherFrame frame = new DispatcherFrame();
            DispatcherTimer timer = new DispatcherTimer {Interval = TimeSpan.FromMilliseconds(300)};

            timer.Tick += (sender, e) => {
                timer.Stop();
                frame.Continue = false;
            };
            timer.Start();

            Dispatcher.PushFrame(frame);
        }

        private static string Text(MainWindow window, string labelName) {
            // The casts throw if the named element is not a Label or its content is not a string.
            return (string) ((Label) window.FindName(labelName)).Content;
        }

        private static void WithVideoFile(Action<string> body) {
            // The "N" format gives 32 hex digits with no dashes, so names cannot collide. The
            // spaces test that paths with spaces are handled.
            string name = "movie player " + Guid.NewGuid().ToString("N") + ".mp4";

            // A zero-byte file is enough for the existence check.
            File.WriteAllBytes(name, new byte[0]);

            try {
                body(name);
            }
            finally {
                // Deletion can only succeed because WithWindow has already closed the MediaElement
                // holding the file.
                File.Delete(name);
            }
        }

        /// <summary>
        /// Runs the body on an STA thread with a window that has connected to this test's
        /// listener, and rethrows what the body threw.
        /// </summary>
        private static void WithWindow(Action<MainWindow, TcpClient> body) {
            Exception caught = null;

            Thread thread = new Thread(() => {
                try {
                    // Sets a known culture for parsing; a test may switch it later on this same
                    // thread.
                    Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

                    TcpListener listener = StartController();
                    MainWindow window = null;
                    TcpClient player = null;

                    try {
                        // AcceptTcpClient blocks until a client connects, so the window has to be
                        // created first.
                        window = new MainWindow();
                        player = listener.AcceptTcpClient();

                        body(window, player);
                    }
                    finally {
                        // The null checks cover a constructor or an accept that threw before the
                        // value was assigned.
                        if (window != null) {
                            window.Close();
                            // This releases the video file so that it can be deleted.
                            ((MediaElement) window.FindName("mediaElementVideo")).Close();
                        }

                        if (player != null)
                            player.Close();

                        listener.Stop();
                    }
                }
                catch (Exception ex) {
                    // An exception cannot leave this thread on its own, so it is stored for the
                    // test thread.
                    caught = ex;
                }
            });

            // WPF windows need an STA thread, and the apartment can only be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            // ExceptionDispatchInfo rethrows with the original stack trace, so the failure points
            // to the assertion in the body.
            if (caught != null)
                ExceptionDispatchInfo.Capture(caught).Throw();
        }
    }
}
