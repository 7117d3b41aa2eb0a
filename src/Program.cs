using ObdeNix.ALPR.WebServer.Controlllers;
using ObdeNix.WebServer.Core;
using System;
using System.Threading;

namespace ObdeNix.ALPR.WebServer
{
    public class Program
    {
        private const string DefaultPrefix = "http://localhost:8080/";

        /// <summary>
        /// Main takes the prefix from the first argument or the default, starts the server and
        /// blocks until Ctrl+C, then stops it. CreateServer holds the route table, so the tests can
        /// run the same four routes on another prefix.
        /// </summary>
        public static void Main(string[] args)
        {
            // A prefix given as an argument must end in "/", as HttpListener requires.
            string prefix = args.Length > 0 ? args[0] : DefaultPrefix;
            FQHttpServer server = CreateServer(prefix);
            server.Start();
            Console.WriteLine("Web log listening on " + prefix + " (Ctrl+C to stop)");

            // Serves until Ctrl+C; standard input is not read, so the program also runs in the
            // background.
            ManualResetEvent stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling keeps the process alive, so WaitOne returns and Main can close the
                // listener itself.
                e.Cancel = true;
                stopped.Set();
            };
            stopped.WaitOne();
            server.Stop();
        }

        public static FQHttpServer CreateServer(string prefix)
        {
            FQHttpServer server = new FQHttpServer(prefix);
            server.Map("/dashboard", WebLogController.Instance.Dashboard);
            server.Map("/stream-log", WebLogController.Instance.StreamLog);
            server.Map("/log", WebLogController.Instance.Log);
            server.Map("/statistical", WebLogController.Instance.Statistical);
            return server;
        }
    }
}
