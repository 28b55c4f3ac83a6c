using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace gardeVik.Tests.Core
{
    /// <summary>
    /// Runs the stand-in game server (stubs/GameServer) as a process and talks to it on stdin/stdout
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _output = new List<string>();

        public string Root { get; }

        public StandInServer(string root)
        {
            Root = root;
            ProcessStartInfo info = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GameServer.dll"));
            info.ArgumentList.Add(root);
            _process = new Process { StartInfo = info };
            _process.OutputDataReceived += (_, e) => Add(e.Data);
            _process.ErrorDataReceived += (_, e) => Add(e.Data);
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>
        /// Gets the lines printed so far
        /// </summary>
        public string[] Output
        {
            get
            {
                lock (_output)
                {
                    return _output.ToArray();
                }
            }
        }

        private void Add(string line)
        {
            if (line != null)
            {
                lock (_output)
                {
                    _output.Add(line);
                    Monitor.PulseAll(_output);
                }
            }
        }

        /// <summary>
        /// Sends one input line
        /// </summary>
        public void Send(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>
        /// Waits for a printed line containing the text, from the line numbered from on, and returns it
        /// </summary>
        public string WaitFor(string text, int timeoutMs = 30000, int from = 0)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_output)
            {
                string line;
                while ((line = _output.Skip(from).FirstOrDefault(x => x.Contains(text))) == null)
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    Assert.True(left > TimeSpan.Zero, $"No output with '{text}'; got:\n{string.Join("\n", _output)}");
                    Monitor.Wait(_output, left);
                }

                return line;
            }
        }

        /// <summary>
        /// Sends the line every half second until a printed line contains the text
        /// </summary>
        public void CallUntil(string line, string text)
        {
            for (int i = 0; i < 60 && !Output.Any(x => x.Contains(text)); i++)
            {
                Send(line);
                Thread.Sleep(500);
            }

            WaitFor(text, 1000);
        }

        /// <summary>
        /// Sends quit and returns the exit code
        /// </summary>
        public int Quit()
        {
            Send("quit");
            Assert.True(_process.WaitForExit(30000), "The stand-in server did not quit");
            _process.WaitForExit();
            return _process.ExitCode;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                _process.Kill();
            }

            _process.Dispose();
        }
    }
}
