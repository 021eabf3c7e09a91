/*
 * Exposes the base real-time data server to COM under a fixed ProgId and Guid, using this module's
 * Parser.
 */
using Telbebex.Framework.RTDServer;
using System.Runtime.InteropServices;

namespace Telbebex.Accounting.Modules.RTDServer
{
    [ComVisible(true)]
    [ProgId(@"DeltaPro")]
    [Guid(@"9BF16037-640B-43C7-A1AF-2C81F899C231")]
    public class Server : Telbebex.Framework.RTDServer.Server
    {
        public Server() : base()
        {
            parser = new Parser();
        }
    }
}
