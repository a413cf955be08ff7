/*
 * Plays one video file in a WPF MediaElement and keeps its position following a clock that the
 * window advances itself, under text commands received through a NetworkConnection. A
 * DispatcherTimer ticks every 5 ms. Each tick places the window once and drains network commands,
 * which call SetFilePath, SetVideoTime, StartVideo, StopVideo or ResetVideo. While the video is
 * active, the tick moves CurrentMsecTime on by wall-clock time and lets SyncVideo pull the player
 * back if it drifts. IsVideoStarted, IsVideoPaused and HasEnded mirror the player's own state, so
 * start and pause requests skip the player when it is already in that state. Every action is
 * appended to MovieCommands as a short word for the debug labels.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Net.Sockets;

namespace MoviePlayer {
    public partial class MainWindow : Window {
        /// <summary>
        /// Opened in the constructor and polled on each timer tick; its status text goes to
        /// labelDebug.
        /// </summary>
        protected NetworkConnection NetworkConnection = new NetworkConnection();
        protected DispatcherTimer Timer;

        /// <summary>
        /// Time given by the last SetVideoTime; ResetVideo rewinds the clock to this value.
        /// </summary>
        protected double StartMsecTime = 0.0;
        /// <summary>
        /// Where the video should be, in milliseconds; UpdateVideo advances it by elapsed wall time
        /// and SyncVideo compares the player against it.
        /// </summary>
        protected double CurrentMsecTime = 0.0;

        protected MediaTimeline MediaTimeline = new MediaTimeline();

        protected bool HasVideoBeenPrepared = false;
        protected bool FilePathValid = false;
        protected bool HasPlacedWindow = false;
        protected bool IsVideoActive = false;
        protected bool IsVideoStarted = false;
        protected bool IsVideoPaused = false;
        /// <summary>
        /// Cleared whenever the clock is set or started, so the next UpdateVideo restarts
        /// PreviousTime at the current moment instead of counting the time spent stopped.
        /// </summary>
        protected bool HasVideoAdvanced = false;
        protected bool HasEnded = false;

        protected DateTime PreviousTime = DateTime.Now;
        /// <summary>
        /// MinValue lets the first SyncVideo check run at once; SetVideoPosition and SyncVideo
        /// restamp it, which sets the 4-second wait between drift checks.
        /// </summary>
        protected DateTime LastSyncTime = DateTime.MinValue;

        /// <summary>
        /// Log of player actions; CommandsToString shows only its last ten entries.
        /// </summary>
        protected List<string> MovieCommands = new List<string>();

        protected string FilePath = String.Empty;

        /// <summary>
        /// Set for the length of a tick, so a tick dispatched while another is still running
        /// returns at once.
        /// </summary>
        protected bool InTick = false;

        /// <summary>
        /// Win32 calls PlaceWindow uses to find the window by its title and then move and size it.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hwnd, int hWndInsertAfter, int x, int Y, int cx, int cy, int wFlags);

        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(string className, string windowName);

        public MainWindow() {
            InitializeComponent();

            // The label is attached before OpenConnection so the first attempt's status shows on
            // it.
            NetworkConnection.OutputLabel = labelDebug;
            NetworkConnection.OpenConnection();

            mediaElementVideo.MediaOpened += MediaElementVideo_MediaOpened;
            mediaElementVideo.MediaFailed += MediaElementVideo_MediaFailed;
            mediaElementVideo.MediaEnded += MediaElementVideo_MediaEnded;

            Timer = new DispatcherTimer();
            Timer.Interval = TimeSpan.FromSeconds(0.005);
            Timer.Tick += Timer_Tick;
            Timer.IsEnabled = true;
        }

        public void CloseWindow() {
            Close();
        }

        /// <summary>
        /// The position is set before playback so the player begins at CurrentMsecTime, and
        /// clearing HasVideoAdvanced keeps the first tick from adding time.
        /// </summary>
        public void StartVideo() {
            IsVideoActive = true;
            HasVideoAdvanced = false;

            MovieCommands.Add("start " + TimeToString(CurrentMsecTime));

            SetVideoPosition();
            StartMediaElement();
        }

        public void StopVideo() {
            MovieCommands.Add("stop");

            StopMediaElement();
            IsVideoActive = false;
        }

        /// <summary>
        /// Rewinds the clock and seeks there; StopVideo then pauses the player only if it has
        /// started, and a later StartVideo plays from StartMsecTime.
        /// </summary>
        public void ResetVideo() {
            CurrentMsecTime = StartMsecTime;

            IsVideoActive = false;

            MovieCommands.Add("reset");

            SetVideoPosition();
            StopVideo();
        }

        /// <summary>
        /// A missing file leaves FilePathValid false, so PrepareVideo, SetVideoPosition and
        /// SyncVideo do nothing and GetVideoTime returns 0.
        /// </summary>
        public void SetFilePath(string path) {
            FilePath = path;

            FilePathValid = File.Exists(FilePath);

            labelDebug.Content = "File " + path + " IsValid=" + FilePathValid.ToString();

            PrepareVideo();
        }

        /// <summary>
        /// Setting both times means a later ResetVideo returns here; IsVideoActive is untouched, so
        /// a running clock carries on from the new time.
        /// </summary>
        public void SetVideoTime(double time) {
            StartMsecTime = time;
            CurrentMsecTime = time;

            HasVideoAdvanced = false;

            MovieCommands.Add("set " + TimeToString(time));

            if (FilePathValid) {
                SetVideoPosition();
            }
        }

        public double GetVideoTime() {
            if (FilePathValid && mediaElementVideo.IsEnabled){
                return mediaElementVideo.Position.TotalMilliseconds;
            }

            return 0.0;
        }

        /// <summary>
        /// Loads the source and then pauses it through PauseMediaElement, which records the element
        /// as paused.
        /// </summary>
        protected void PrepareVideo() {
            if (!FilePathValid)
                return;

            mediaElementVideo.Source = new Uri(Path.GetFullPath(FilePath));

            PauseMediaElement();

            FilePathValid = true;
        }

        /// <summary>
        /// An element that is already playing is left alone, so a repeated start neither seeks nor
        /// logs a play.
        /// </summary>
        protected void StartMediaElement() {
            if (!IsVideoStarted) {
                MovieCommands.Add("play");

                StrongPlayElement();
            }
            else if (IsVideoPaused) {
                MovieCommands.Add("unpause");

                StrongPlayElement();
            }
        }

        protected void StopMediaElement() {
            if (IsVideoStarted) {
                PauseMediaElement();
            }
            else {
                MovieCommands.Add("no-stop");
            }
        }

        /// <summary>
        /// Stop stands in when the element cannot pause; both count as paused, so the next start
        /// goes through StrongPlayElement and seeks to CurrentMsecTime.
        /// </summary>
        protected void PauseMediaElement() {
            if (IsVideoPaused) {
                MovieCommands.Add("no-pause");
            }
            else {
                if (mediaElementVideo.CanPause) {
                    mediaElementVideo.Pause();

                    IsVideoPaused = true;

                    MovieCommands.Add("pause");
                }
                else {
                    mediaElementVideo.Stop();

                    IsVideoPaused = true;

                    MovieCommands.Add("pause-stop");
                }
            }
        }

        /// <summary>
        /// Shared by start, unpause and resync, so each of them seeks to CurrentMsecTime. After
        /// MediaEnded, the element is stopped and HasEnded is cleared before it plays again.
        /// </summary>
        protected void StrongPlayElement() {
            TimeSpan position = TimeSpan.FromMilliseconds(CurrentMsecTime);

            if (HasEnded) {
                MovieCommands.Add("strong-stop");
                mediaElementVideo.Stop();

                HasEnded = false;
            }

            MovieCommands.Add("strong-play " + GetTimeSpanString(position));

            mediaElementVideo.Position = position;
            mediaElementVideo.Play();
            mediaElementVideo.Position = position;

            IsVideoStarted = true;
            IsVideoPaused = false;
        }

        /// <summary>
        /// Restamping LastSyncTime puts off the next drift check for 4 seconds after any explicit
        /// seek.
        /// </summary>
        protected void SetVideoPosition() {
            if (!FilePathValid)
                return;

            TimeSpan position = TimeSpan.FromMilliseconds(CurrentMsecTime);

            mediaElementVideo.Position = position;

            MovieCommands.Add("pos " + GetTimeSpanString(position));

            LastSyncTime = DateTime.Now;
        }

        /// <summary>
        /// Example: with CurrentMsecTime at 10,000 and the player at 9,850, the gap of 150 is at
        /// least 100, so the player is re-seeked. At 9,950 the gap is 50 and nothing happens, but
        /// the 4-second wait still restarts.
        /// </summary>
        protected void SyncVideo() {
            if (!FilePathValid)
                return;

            TimeSpan desiredPosition = TimeSpan.FromMilliseconds(CurrentMsecTime);
            DateTime currentTime = DateTime.Now;

            if ((currentTime - LastSyncTime).TotalSeconds >= 4) {
                if (Math.Abs(GetVideoTime() - CurrentMsecTime) >= 100) {
                    labelDebug.Content = "Sync Time " + GetTimeSpanString(desiredPosition);

                    StrongPlayElement();

                    MovieCommands.Add("sync");
                }

                LastSyncTime = currentTime;
            }
        }

        /// <summary>
        /// Order per tick: one-time placement, then network commands, then either the clock update
        /// or the stopped-state labels.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e) {
            if (InTick)
                return;

            InTick = true;

            if (!HasPlacedWindow)
                PlaceWindow();

            HandleNetworkConnection();

            if (IsVideoActive) {
                UpdateVideo();
            }
            else {
                labelTimeDebug.Content = "stop  " + TimeToString(StartMsecTime) +
                                         "  current " + TimeToString(CurrentMsecTime) +
                                         "  video " + TimeToString(GetVideoTime());
                labelCommandDebug.Content = CommandsToString();
            }

            InTick = false;
        }

        private void MediaElementVideo_MediaOpened(object sender, RoutedEventArgs e) {
            MovieCommands.Add("opened");
        }

        private void MediaElementVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e) {
            // Logs the failure's HResult in hexadecimal.
            MovieCommands.Add("failed 0x" + e.ErrorException.HResult.ToString("X"));
        }

        private void MediaElementVideo_MediaEnded(object sender, RoutedEventArgs e) {
            // Read by StrongPlayElement, which stops the element before the next play.
            HasEnded = true;

            MovieCommands.Add("ended");
        }
    }
}
