// Stand-in for the game's backend server, written from what the client classes send and read (see Server.cs).
// dotnet run --project stubs/RtsServer -- [--port 5160] [--snapshot FILE]; operator commands on standard input.
using System;
using System.Threading;

namespace RtsServer
{
    public static class Program
    {
        /// <summary>Starts a server on 127.0.0.1 (port 0 picks a free one) serving the snapshot file, by default the one
        /// beside this program.</summary>
        public static Server Start(int port = 5160, string snapshotPath = null) => new Server(port, snapshotPath);

        public static int Main(string[] args)
        {
            int port = 5160;
            string snapshot = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                if (args[i] == "--snapshot") snapshot = args[i + 1];
            }
            using Server server = Start(port, snapshot);
            Console.WriteLine("RtsServer stand-in on " + server.Url + " • snapshot " + server.SnapshotPath + " • type help for commands");
            // Operator lines are read beside the server; without an operator (input closed) it serves until stopped.
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    if (!server.Operate(line, Console.Out)) { server.Stop(); return; }
            }) { IsBackground = true }.Start();
            server.WaitForShutdown();
            return 0;
        }
    }
}
