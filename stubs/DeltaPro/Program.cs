// Stand-in for Delta Pro: starts EuroConverter64 as its parent does, prints the progress lines that come on the pipe
// and exits with the converter's exit code. DeltaPro --conn "..." --relationsFile FILE [--fixedAssets] [--templates] [--reschedules]
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;

namespace DeltaPro
{
    class Program
    {
        static int Main(string[] args)
        {
            var pipeName = "EuroConverter" + Guid.NewGuid().ToString("N");
            using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                var converter = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EuroConverter64.exe");
                var arguments = new[] { "--parentProcessId", Process.GetCurrentProcess().Id.ToString(), "--pipe", pipeName }.Concat(args);
                var process = Process.Start(new ProcessStartInfo(converter, string.Join(" ", arguments.Select(a => "\"" + a + "\""))) { UseShellExecute = false });
                var connected = pipe.WaitForConnectionAsync();
                if (Task.WaitAny(connected, Task.Run(() => process.WaitForExit())) == 0)
                {
                    using (var reader = new StreamReader(pipe))
                    {
                        for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
                        {
                            Console.WriteLine(line);
                        }
                    }
                }
                process.WaitForExit();
                Console.WriteLine("EuroConverter64 exited with " + process.ExitCode);
                return process.ExitCode;
            }
        }
    }
}
