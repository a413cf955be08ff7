// A stand-in for the program that drives the player, which is not part of this repository. It
// listens on 127.0.0.1:8889, waits for the player to connect, and sends each line typed on its
// standard input as one frame, "<$Begin>" + line + "<$End>" in ASCII, until its input ends.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Controller {
    public static class Program {
        public static void Main() {
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.1"), 8889);
            listener.Start();

            Console.WriteLine("Waiting for the player on 127.0.0.1:8889");

            using (TcpClient player = listener.AcceptTcpClient()) {
                Console.WriteLine("Player connected");

                NetworkStream stream = player.GetStream();
                string line;

                while ((line = Console.ReadLine()) != null) {
                    byte[] data = Encoding.ASCII.GetBytes("<$Begin>" + line + "<$End>");

                    stream.Write(data, 0, data.Length);
                }
            }

            listener.Stop();
        }
    }
}
