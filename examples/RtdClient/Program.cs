/*
 * Plays the Excel side of a real-time data exchange. It starts the RTD server with itself as the
 * update callback, connects topic 1 using the command-line arguments, and prints the value that
 * connect returns. It then blocks until the server calls UpdateNotify, prints the refreshed value,
 * disconnects the topic and terminates the server.
 */
using System;
using System.Threading;
using Microsoft.Office.Interop.Excel;
using Telbebex.Accounting.Modules.RTDServer;

namespace RtdClient
{
    // Does Excel's part for =RTD("DeltaPro";;query;parameters...): RtdClient "query" [parameter ...]
    class Program : IRTDUpdateEvent
    {
        /// <summary>
        /// Static so that the callback instance and Main share it. It starts unsignalled, so
        /// WaitOne blocks until the first UpdateNotify.
        /// </summary>
        private static readonly ManualResetEvent updated = new ManualResetEvent(false);

        public int HeartbeatInterval { get; set; }

        public void UpdateNotify()
        {
            updated.Set();
        }

        public void Disconnect()
        {
        }

        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("RtdClient \"query\" [parameter ...]");
                return 1;
            }

            var server = new Server();
            server.ServerStart(new Program());
            // ConnectData takes its topic strings as an Array by reference, so the string[] is
            // passed through an Array variable.
            Array strings = args;
            bool getNewValues = false;
            Console.WriteLine(server.ConnectData(1, ref strings, ref getNewValues));

            // There is no timeout, so the process waits forever if the server never signals an
            // update.
            updated.WaitOne();
            int topicCount = 0;
            var refreshed = server.RefreshData(ref topicCount);
            // RefreshData returns a two-row array with topic IDs in row 0 and values in row 1, so
            // GetValue(1, 0) is the value of the first topic refreshed.
            Console.WriteLine("refresh: " + refreshed.GetValue(1, 0));

            server.DisconnectData(1);
            server.ServerTerminate();
            return 0;
        }
    }
}
