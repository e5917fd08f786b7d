// Stand-in for the service's servers (Almevo): starts Server on 127.0.0.1.
// Usage: AlmevoServer.exe PORT [STORAGE_FOLDER]
using System;
using System.Threading;

namespace AlmevoServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string storage = args.Length > 1 ? args[1] : "storage";
            Server.Start(port, storage);
            Console.WriteLine("AlmevoServer on http://127.0.0.1:" + port + "/, storage in " + System.IO.Path.GetFullPath(storage));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
