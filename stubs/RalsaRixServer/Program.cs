// Stand-in for the vendor's RalsaRix HRMS server (not the real one): `dotnet run --project stubs/RalsaRixServer -- [port] [dataFile]`.
using System;
using System.IO;
using System.Threading;

namespace RalsaRixServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data.json");
            using var server = new Server(dataFile, port, Console.Out);
            Console.WriteLine("RalsaRix stand-in server (not the vendor's) serving " + Path.GetFullPath(dataFile) + " on " + server.Url);
            Console.WriteLine("Start the app with RALSARIX_URL=" + server.Url + "  (API: " + server.Url + "/MobileApp?Version=1.0&...)");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
            stop.Wait();
            return 0;
        }
    }
}
