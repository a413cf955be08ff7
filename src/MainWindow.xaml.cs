/*
 * Holds the per-tick work and the command handling of the same window. HandleNetworkConnection
 * takes each framed message from NetworkConnection, splits it on spaces and dispatches on the
 * first word to the video methods. It first turns MP_SetTime's argument, written as hours, minutes
 * and seconds, into milliseconds. UpdateVideo moves the playback clock on by the wall time since
 * the last tick and calls SyncVideo. PlaceWindow sizes and moves the window once, and the
 * remaining helpers format times and the command log for the debug labels.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Linq;
using System.Globalization;
using System.Net.Sockets;

namespace MoviePlayer {
    public partial class MainWindow {
        protected void UpdateVideo() {
            // Timer_Tick already checks IsVideoActive, so in practice this branch covers an active
            // clock with no valid file, which then never advances.
            if (!FilePathValid || !IsVideoActive) {
                labelTimeDebug.Content = "stop  " + TimeToString(StartMsecTime) +
                                         "  current " + TimeToString(CurrentMsecTime) +
                                         "  video " + TimeToString(GetVideoTime());
                labelCommandDebug.Content = CommandsToString();
                return;
            }

            // On the first tick after a set or start, PreviousTime becomes now, so this tick adds
            // 0 ms.
            if (!HasVideoAdvanced) {
                PreviousTime = DateTime.Now;
                HasVideoAdvanced = true;
            }

            DateTime currentTime = DateTime.Now;
            TimeSpan timeDiff = currentTime - PreviousTime;
            // Example: if 16 ms passed since the last tick, CurrentMsecTime rises by 16, whatever
            // the timer's nominal 5 ms interval.
            CurrentMsecTime += timeDiff.TotalMilliseconds;

            SyncVideo();

            PreviousTime = currentTime;

            labelTimeDebug.Content = "start " + TimeToString(StartMsecTime) +
                                     "  current " + TimeToString(CurrentMsecTime) +
                                     "  video " + TimeToString(GetVideoTime());
            labelCommandDebug.Content = CommandsToString();
        }

        /// <summary>
        /// Accepts only digits and points, so a minus sign or letters are rejected before parsing.
        /// Several points still pass here and then fail in TryParse; an empty array returns true.
        /// </summary>
        protected bool AreNumbers(string[] values) {
            for (int valNum = 0; valNum < values.Length; ++valNum) {
                for (int chNum = 0; chNum < values[valNum].Length; ++chNum) {
                    if (!Char.IsDigit(values[valNum][chNum]) && values[valNum][chNum] != '.')
                        return false;
                }
            }

            return true;
        }

        protected void HandleNetworkConnection() {
            // Process runs first so messages that have just arrived are read in this same tick.
            NetworkConnection.Process();

            string readMessage;

            while (NetworkConnection.ReadMessage(out readMessage)) {
                string[] words = readMessage.Split(' ');

                if (words.Length >= 1) {
                    // Without an argument MP_SetTime is ignored and no label changes.
                    if (words[0].CompareTo("MP_SetTime") == 0) {
                        if (words.Length > 1) {
                            // Empty entries are dropped, so "::" yields no fields and is reported
                            // as invalid values.
                            string[] fields = words[1].Split(
                                new char[] {':'}, StringSplitOptions.RemoveEmptyEntries);

                            double hours = 0;
                            double minutes = 0;
                            double seconds = 0;

                            // One field is seconds, two are minutes and seconds, three are hours,
                            // minutes and seconds; the last field is always the seconds.
                            if (fields.Length >= 1 && fields.Length <= 3) {
                                if (AreNumbers(fields)) {
                                    // The point is the decimal separator whatever the system's
                                    // culture.
                                    bool isValid =
                                        double.TryParse(fields[fields.Length - 1], NumberStyles.Float,
                                                        CultureInfo.InvariantCulture, out seconds);

                                    if (fields.Length == 2) {
                                        isValid = isValid && double.TryParse(fields[0], NumberStyles.Float,
                                                                             CultureInfo.InvariantCulture, out minutes);
                                    }
                                    else if (fields.Length == 3) {
                                        isValid = isValid && double.TryParse(fields[0], NumberStyles.Float,
                                                                             CultureInfo.InvariantCulture, out hours);
                                        isValid = isValid && double.TryParse(fields[1], NumberStyles.Float,
                                                                             CultureInfo.InvariantCulture, out minutes);
                                    }

                                    if (isValid) {
                                        // Example: "1:02:03.5" gives 3.5 s, 2 min and 1 h, which
                                        // is 3,500 + 120,000 + 3,600,000 = 3,723,500 ms.
                                        SetVideoTime(seconds * 1000 + minutes * 60 * 1000 +
                                                     hours * 60 * 60 * 1000);

                                        labelDebug.Content = "Time set to " + hours.ToString("00") + ":" +
                                                             minutes.ToString("00") + ":" + seconds.ToString("00.00");
                                    }
                                    else {
                                        // The label shows whatever the failed parses left in the
                                        // fields; a failed TryParse leaves its field at 0.
                                        labelDebug.Content = "INVALID time set to " + hours.ToString("00") + ":" +
                                                             minutes.ToString("00") + ":" + seconds.ToString("00.00");
                                    }
                                }
                                else {
                                    labelDebug.Content = "INVALID time numbers " + words[1];
                                }
                            }
                            else {
                                labelDebug.Content = "INVALID values " + words[1];
                            }
                        }
                    }
                    else if (words[0].CompareTo("MP_Debug") == 0) {
                        // Nothing hides these labels again in this code.
                        labelDebug          .Visibility = Visibility.Visible;
                        labelTimeDebug      .Visibility = Visibility.Visible;
                        labelCommandDebug   .Visibility = Visibility.Visible;
                    }
                    else if (words[0].CompareTo("MP_Start") == 0) {
                        StartVideo();
                    }
                    else if (words[0].CompareTo("MP_Stop") == 0) {
                        StopVideo();
                    }
                    else if (words[0].CompareTo("MP_Reset") == 0) {
                        ResetVideo();
                    }
                    else if (words[0].CompareTo("MP_SetFilePath") == 0) {
                        // The words after the command are joined back with single spaces, so paths
                        // containing spaces survive. Runs of interior spaces are kept, because the
                        // empty words between them add their separators.
                        if (words.Length > 1) {
                            string filePath = "";

                            for (int i = 1; i < words.Length; ++i) {
                                if (filePath.Length > 0)
                                    filePath += " ";

                                filePath += words[i];
                            }

                            SetFilePath(filePath);
                        }
                        else {
                            labelDebug.Content = "SetFilePath missing file path";
                        }
                    }
                    else {
                        // Any other first word, including an empty one from a leading space, is
                        // reported here.
                        labelDebug.Content = "UNKNOWN COMMAND " + words[0];
                    }
                }
            }
        }

        /// <summary>
        /// Example: on a 1920 by 1080 screen, the window is 640 by 540 at x = 1920 − 640 − 8 = 1272
        /// and y = 8, which is the top-right corner inset by 8.
        /// </summary>
        protected void PlaceWindow() {
            var width = SystemParameters.PrimaryScreenWidth;
            var height = SystemParameters.PrimaryScreenHeight;

            int displayWidth = (int) (width / 3);
            int displayHeight = (int) (height / 2);

            int xoffset = 8;
            int yoffset = 8;

            int displayX = (int) (width - displayWidth - xoffset);
            int displayY = yoffset;

            mediaElementVideo.Width = displayWidth;
            mediaElementVideo.Height = displayHeight;

            // Looks the window up by that exact title, so the window must carry it for the move to
            // apply.
            IntPtr hwnd = FindWindow(null, "LBMoviePlayer");

            SetWindowPos(hwnd, 0, displayX, displayY, displayWidth, displayHeight, 0);

            HasPlacedWindow = true;
        }

        /// <summary>
        /// Example: 3,723,456 ms gives 3723 s, 62 min and 1 h, with 45 hundredths. After wrapping
        /// seconds and minutes at 60, it prints "01:02:03.45"; hours do not wrap.
        /// </summary>
        protected string TimeToString(double timeInMsec) {
            int hundredths = (int) (((timeInMsec / 1000.0) - (Math.Floor(timeInMsec / 1000.0))) * 100.0);
            int secs = (int) (timeInMsec / 1000.0);
            int mins = secs / 60;
            int hour = mins / 60;

            secs = secs % 60;
            mins = mins % 60;

            return hour.ToString("00") + ":" + mins.ToString("00") + ":" + secs.ToString("00") + "." + hundredths.ToString("00");
        }

        protected string CommandsToString() {
            string text = "";

            // Starts ten entries from the end, or at 0 when there are fewer; an empty log returns
            // an empty string with no "cmd" prefix.
            for (int i = Math.Max(0, MovieCommands.Count - 10); i < MovieCommands.Count; ++i) {
                if (text.Length > 0)
                    text += ", ";

                text += MovieCommands[i];
            }

            if (text.Length > 0)
                text = "cmd " + text;

            return text;
        }

        /// <summary>
        /// Minutes are not wrapped into hours: 3,723,500 ms prints as "62:03".
        /// </summary>
        protected string GetTimeSpanString(TimeSpan timeSpan) {
            return (int) timeSpan.TotalMinutes + ":" + timeSpan.Seconds.ToString("00");
        }
    }
}
