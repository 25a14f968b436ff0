// Stand-in for the Zallavex backend (see ZallavexBackend.cs), run by hand:
//   mono ZallavexBackend.exe BOQ_FOLDER [WSS_PORT] [HTTP_PORT]
// It prints every message a connector sends, and sends each line typed on its standard input
// (a CommandRequest JSON) to the connected connectors.
using System;
using System.Threading;

namespace Zallavex.Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: ZallavexBackend.exe BOQ_FOLDER [WSS_PORT] [HTTP_PORT]");
                Environment.Exit(2);
            }

            using (var backend = new ZallavexBackend(args[0]))
            {
                backend.Start(args.Length > 1 ? int.Parse(args[1]) : 0, args.Length > 2 ? int.Parse(args[2]) : 0);
                Console.WriteLine($"Server URL: {backend.ServerUrl}");
                Console.WriteLine($"API URL and Web App URL: {backend.HttpUrl}");
                Console.WriteLine($"BoQ folder: {args[0]}");
                Console.WriteLine("Type a CommandRequest JSON line to send it; end with Ctrl-D.");

                new Thread(() =>
                {
                    foreach (var message in backend.Received.GetConsumingEnumerable())
                    {
                        Console.WriteLine("connector> " + message);
                    }
                }) { IsBackground = true }.Start();

                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (line.Trim().Length > 0)
                    {
                        backend.Send(line);
                    }
                }
            }
        }
    }
}
