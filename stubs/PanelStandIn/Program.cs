// A plain stand-in for the LED display panel, a device that is not here: it listens on
// 127.0.0.1:<port>, accepts one connection after another, prints the colour and the 8 characters
// of each frame it receives, and answers nothing.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using PanelDeviceConnection;

namespace PanelStandIn
{
    class Program
    {
        static void Main(string[] args)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Panel stand-in listening on " + listener.LocalEndpoint);

            //prefix (5), colour (1), text (8), sufix (3)
            byte[] frame = new byte[17];

            while (true)
            {
                using (Socket client = listener.AcceptSocket())
                using (NetworkStream stream = new NetworkStream(client))
                {
                    Console.WriteLine("Connected: " + client.RemoteEndPoint);

                    while (stream.ReadAtLeast(frame, frame.Length, false) == frame.Length)
                        Console.WriteLine((TextColor)frame[5] + " " + Encoding.ASCII.GetString(frame, 6, 8));

                    Console.WriteLine("Disconnected");
                }
            }
        }
    }
}
