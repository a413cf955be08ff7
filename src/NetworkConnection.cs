using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Controls;
using System.Collections.Generic;

namespace MoviePlayer {
    public class NetworkConnection {
        /// <summary>
        /// Optional; when null, status text is dropped.
        /// </summary>
        public Label OutputLabel { get; set; }

        /// <summary>
        /// Connected changes only on a failed read or write, so a controller that has closed is
        /// found by a socket that polls readable with nothing to read.
        /// </summary>
        public bool IsConnection {
            get {
                return TcpClient.Connected &&
                       !(TcpClient.Client.Poll(0, SelectMode.SelectRead) && TcpClient.Available == 0);
            }
        }

        public bool IsMessage {
            get { return ClientMessages.Count > 0; }
        }

        protected TcpListener TcpListener;
        /// <summary>
        /// The connection accepted by the listener; only one is accepted while this is null.
        /// </summary>
        protected TcpClient TcpServer;
        protected TcpClient TcpClient = new TcpClient();

        protected List<string> ServerMessages = new List<string>();
        protected List<string> ClientMessages = new List<string>();

        /// <summary>
        /// Unframed text carried between reads, so a frame split across two reads is completed once
        /// the rest arrives.
        /// </summary>
        protected string ServerMessage = String.Empty;
        protected string ClientMessage = String.Empty;

        protected const string BeginString = "<$Begin>";
        protected const string EndString = "<$End>";

        /// <summary>
        /// Stamped on every attempt; Process waits 4 seconds from it before trying again.
        /// </summary>
        protected DateTime ConnectTime = DateTime.MinValue;

        protected IPAddress LocalAddress = IPAddress.Parse("127.0.0.1");
        protected int LocalPort = 8889;

        /// <summary>
        /// Counts messages handed out; while it is 0, the first-data status texts are shown.
        /// </summary>
        protected int MessageCounter = 0;
        protected int AttemptCounter = 0;

        /// <summary>
        /// Remembers an earlier success so that Process reports "Lost Connection" once, at the
        /// moment it drops.
        /// </summary>
        protected bool IsConnected = false;

        public bool OpenMemoryMappedFile(){
            return false;
        }

        /// <summary>
        /// Starts a listener on the same address and port and connects the client to it, so the two
        /// sockets talk within this process.
        /// </summary>
        public bool OpenTestConnection() {
            try {
                TcpListener = new TcpListener(LocalAddress, LocalPort);

                if (TcpListener != null) {
                    TcpListener.Start();

                    ConnectTime = DateTime.Now;

                    TcpClient.Connect(LocalAddress, LocalPort);

                    if (TcpClient.Connected) {
                        return true;
                    }
                }
            }
            catch (Exception ex) {
                SetConnectionText(ex.Message);
            }

            return false;
        }

        public bool OpenConnection() {
            AttemptCounter += 1;

            SetConnectionText("Attempting Connection " + AttemptCounter + " Time(s)");

            try {
                ConnectTime = DateTime.Now;

                // A client that has failed or lost its connection can't connect again, so each
                // attempt takes a new one.
                TcpClient.Close();
                TcpClient = new TcpClient();

                // A refused or failed connect throws and is caught below, which leaves the attempt
                // false.
                TcpClient.Connect(LocalAddress, LocalPort);

                if (TcpClient.Connected) {
                    SetConnectionText("Connected Successfully");

                    // A success resets the attempt count shown in the status text.
                    AttemptCounter = 0;
                    IsConnected = true;

                    return true;
                }
            }
            catch (Exception ex) {
                SetConnectionText(ex.Message);
            }

            return false;
        }

        public void CloseConnection() {
            TcpClient.Close();

            if (TcpServer != null) {
                TcpServer.Close();
                TcpServer = null;
            }

            if (TcpListener != null) {
                TcpListener.Stop();
            }

            SetConnectionText("Connection Closed");
        }

        /// <summary>
        /// Within the 4-second wait, reading and framing still run, so messages already buffered
        /// are queued even while disconnected.
        /// </summary>
        public void Process() {
            if (!IsConnection) {
                if (IsConnected) {
                    SetConnectionText("Lost Connection");

                    IsConnected = false;
                }

                if ((DateTime.Now - ConnectTime).TotalSeconds >= 4.0) {
                    if (!OpenConnection())
                        return;
                }
            }

            ProcessAvailableData();
            ProcessClientMessage();
            ProcessServerMessage();
        }

        /// <summary>
        /// Does nothing when there is no connection. ASCII encoding turns characters outside its
        /// range into '?'.
        /// </summary>
        public void SendMessage(string message) {
            if (!IsConnection)
                return;

            string sendMessage = BeginString + message + EndString;

            Byte[] data = System.Text.Encoding.ASCII.GetBytes(sendMessage);

            TcpClient.GetStream().Write(data, 0, data.Length);
        }

        /// <summary>
        /// Returns false with an empty string when the queue is empty, which ends
        /// HandleNetworkConnection's loop.
        /// </summary>
        public bool ReadMessage(out string message) {
            message = string.Empty;

            if (!IsMessage)
                return false;

            message = ClientMessages[0];

            ClientMessages.RemoveAt(0);

            MessageCounter += 1;

            SetConnectionText("Reading Message " + MessageCounter + ": " + message);

            return true;
        }

        protected void SetConnectionText(string text) {
            if (OutputLabel == null) {
                return;
            }

            OutputLabel.Content = text;
        }

        protected void ProcessClientMessage() {
            ClientMessage = ProcessMessage(ClientMessage, ClientMessages);
        }

        protected void ProcessServerMessage() {
            ServerMessage = ProcessMessage(ServerMessage, ServerMessages);
        }

        /// <summary>
        /// Returns the text still unframed, which the caller stores back as its buffer. Example:
        /// "xx&lt;$Begin&gt;MP_Stop&lt;$End&gt;&lt;$Beg" queues "MP_Stop" and returns "&lt;$Beg" to
        /// wait for more data.
        /// </summary>
        protected string ProcessMessage(string message, List<string> messages) {
            while (message.Length > 0) {
                if (MessageCounter == 0)
                    SetConnectionText("Processing Data");

                int beginIndex = message.IndexOf(BeginString);
                int endIndex = message.IndexOf(EndString);

                // A missing marker means the frame is incomplete, so the text is kept as it is.
                if (beginIndex < 0 || endIndex < 0)
                    break;
                else if (endIndex > beginIndex) {
                    // Text before the begin marker is discarded.
                    message = message.Substring(beginIndex);

                    int startIndex = BeginString.Length;

                    // For example, "<$Begin>MP_Start<$End>" gives a length of 16 − 0 − 8 = 8,
                    // which is "MP_Start".
                    string newMessage = message.Substring(startIndex, endIndex - beginIndex - startIndex);

                    // An empty frame, "<$Begin><$End>", queues nothing.
                    if (newMessage.Length > 0)
                        messages.Add(newMessage);

                    // Searched again because the cut before it shifted every index by beginIndex.
                    endIndex = message.IndexOf(EndString);

                    message = message.Substring(endIndex + EndString.Length);
                }
                else {
                    // An end marker before any begin is a stray one; everything up to and
                    // including it is dropped.
                    message = message.Substring(endIndex + EndString.Length);
                }
            }

            return message;
        }

        protected void ProcessAvailableData() {
            ProcessListener();

            ProcessClient();
        }

        /// <summary>
        /// Exceptions are shown on the label and end only this read, leaving the accepted socket in
        /// place.
        /// </summary>
        protected void ProcessListener() {
            try {
                if (TcpServer == null && TcpListener != null && TcpListener.Pending()) {
                    TcpServer = TcpListener.AcceptTcpClient();
                }

                if (TcpServer == null)
                    return;

                if (TcpServer.Available == 0)
                    return;

                ProcessServer(TcpServer);
            }
            catch (Exception ex) {
                SetConnectionText(ex.Message);
            }
        }

        protected void ProcessClient() {
            try {
                if (TcpClient.Available == 0)
                    return;

                ClientMessage += ReadClientData(TcpClient);
            }
            catch (Exception ex) {
                // A reset makes the read throw and leaves the client disconnected, so Process
                // connects again.
                SetConnectionText(ex.Message);
            }
        }

        protected void ProcessServer(TcpClient client) {
            ServerMessage += ReadClientData(client);
        }

        /// <summary>
        /// Drains everything available in chunks of up to 4096 bytes. Frame boundaries are ignored
        /// here and handled later by ProcessMessage.
        /// </summary>
        protected string ReadClientData(TcpClient client) {
            var bytes = new Byte[4096];
            string readData = string.Empty;

            if (MessageCounter == 0 && client.Available > 0) {
                SetConnectionText("Reading Stream");
            }

            while (client.Available > 0) {
                int length = client.GetStream().Read(bytes, 0, bytes.Length);

                string newData = System.Text.Encoding.ASCII.GetString(bytes, 0, length);

                readData += newData;
            }

            return readData;
        }
    }
}
