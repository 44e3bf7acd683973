// Example caller of PanelConnection: reads lines "<Colour> <Text>" from standard input and shows them.
using System;
using log4net.Config;
using PanelDeviceConnection;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            BasicConfigurator.Configure();

            // args[0] is the host and args[1] the port, and int.Parse throws if the port is
            // missing or not a number.
            PanelConnection panel = new PanelConnection(args[0], int.Parse(args[1]));
            panel.OnConnect += Sender => Console.WriteLine("OnConnect");
            panel.OnDisconnect += (Sender, EndPoint) => Console.WriteLine("OnDisconnect " + EndPoint);
            panel.OnError += (Sender, Exception) => Console.WriteLine("OnError " + Exception.Message);

            Console.WriteLine("Ping: " + panel.Ping());
            panel.ConnectPanel();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // The limit of 2 keeps spaces inside the text, so "Red Hello world" gives "Red"
                // and "Hello world".
                string[] parts = line.Split(' ', 2);

                // Checking against the declared names first rejects numeric input such as "1",
                // which Enum.Parse would otherwise accept; the match is case-sensitive.
                if (Array.IndexOf(Enum.GetNames<TextColor>(), parts[0]) < 0)
                {
                    Console.WriteLine("Not a colour: " + parts[0]);
                    continue;
                }

                // A line holding only a colour sends an empty text.
                panel.SendTextTodisplay(parts.Length > 1 ? parts[1] : "", Enum.Parse<TextColor>(parts[0]), true);
            }

            // This is reached when ReadLine returns null at the end of standard input.
            panel.DiconnectPanel();
        }
    }
}
