/*
 * Starts the device script under python3 with the port name and version as arguments, and a
 * background thread gathers every line the script prints into a locked list. The constructor
 * blocks until the script prints "ready". WaitFor polls the gathered lines, and Dispose closes the
 * script's standard input and then waits for it to exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace DeviceUpdater.Tests
{
    /// <summary>Runs stubs/device/device.py, a device played on a pseudo-terminal at the given port name.</summary>
    public sealed class DeviceStandIn : IDisposable
    {
        private readonly Process process;
        private readonly List<string> output = new List<string>();

        public DeviceStandIn(string port, string version)
        {
            // The script is located four directories above the test binaries' base directory, so
            // this path depends on where the build puts its output.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/device/device.py");
            process = new Process
            {
                StartInfo = new ProcessStartInfo("python3", "\"" + script + "\" " + port + " " + version)
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                }
            };
            process.Start();
            // Standard output is redirected, so something must keep reading it. This thread reads
            // until the stream ends, and as a background thread it cannot keep the test run alive.
            new Thread(() =>
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    // The same lock guards the list in WaitFor, because this thread adds lines
                    // while a test thread searches them.
                    lock (output) output.Add(line);
                }
            }) { IsBackground = true }.Start();
            // Dispose runs before the throw because a constructor that throws never hands its
            // object to the caller's using block, so nothing else would stop the script.
            if (!WaitFor("ready"))
            {
                Dispose();
                throw new InvalidOperationException("the device stand-in did not start on " + port);
            }
        }

        /// <summary>Waits up to two seconds for a line of the stand-in's output.</summary>
        public bool WaitFor(string line)
        {
            // 40 checks 50 ms apart make up the two seconds, not counting the time spent waiting
            // on the lock.
            for (int i = 0; i < 40; i++)
            {
                lock (output)
                {
                    // Only whole lines match, and no line is ever removed. A line seen once
                    // therefore satisfies every later wait for it at once.
                    if (output.Contains(line)) return true;
                }
                Thread.Sleep(50);
            }
            return false;
        }

        public void Dispose()
        {
            process.StandardInput.Close();
            // If the script is still running after 2000 ms, Dispose returns anyway.
            process.WaitForExit(2000);
        }
    }
}
