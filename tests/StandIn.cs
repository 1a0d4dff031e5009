using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// The APNs stand-in from stubs/ApnsServer, started on a free loopback port; keeps what it prints.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        private readonly Process process;
        private readonly List<string> lines = new List<string>();

        public StandIn()
        {
            process = Process.Start(new ProcessStartInfo("dotnet", "ApnsServer.dll --urls http://127.0.0.1:0")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true
            });
            // e.Data is null when output ends, hence the null checks when searching.
            process.OutputDataReceived += (sender, e) => { lock (lines) { lines.Add(e.Data); } };
            process.BeginOutputReadLine();
            string listening = WaitForLine(line => line.Contains("Now listening on: "));
            Url = listening.Substring(listening.IndexOf("http")).Trim() + "/3/device/";
        }

        public string Url { get; }

        public string WaitForLine(Func<string, bool> match)
        {
            // 300 polls 100 ms apart: about 30 seconds before TimeoutException.
            for (int i = 0; i < 300; i++)
            {
                lock (lines)
                {
                    // Searches every line printed so far, so a line matched once matches again;
                    // tests keep topics unique.
                    string line = lines.FirstOrDefault(x => x != null && match(x));
                    if (line != null)
                    {
                        return line;
                    }
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("The APNs stand-in printed no such line");
        }

        public bool Printed(string text)
        {
            lock (lines)
            {
                return lines.Any(x => x != null && x.Contains(text));
            }
        }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }
}
