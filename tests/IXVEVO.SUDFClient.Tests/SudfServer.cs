using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace IXVEVO.SUDFClient.Tests
{
    /// <summary>
    /// Starts stubs/sudf-server (the update web service stand-in) once per test process on a free port,
    /// with the sample catalog, and points the client at it through the ServerHost registry value.
    /// The client reads ServerHost once per process, so every test class calls EnsureStarted first.
    /// </summary>
    public static class SudfServer
    {
        private static Process _shell;

        public static void EnsureStarted()
        {
            lock (typeof(SudfServer))
            {
                if (_shell != null)
                    return;
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "stubs", "sudf-server", "server.py")))
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                string stub = Path.Combine(dir, "stubs", "sudf-server");
                // The shell stops the server when this process ends and so closes the shell's stdin.
                _shell = Process.Start(new ProcessStartInfo("sh",
                    $"-c 'python3 \"$0\" --port 0 --catalog \"$1\" & read _; kill $!' \"{stub}/server.py\" \"{stub}/catalog.json\"")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                });
                _shell.BeginErrorReadLine();
                string line = _shell.StandardOutput.ReadLine(); // "listening on http://127.0.0.1:PORT"
                string port = line.Substring(line.LastIndexOf(':') + 1);
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IXVEVO\DeviceUpdateTest", "ServerHost", $"http://127.0.0.1:{port}/v3");
            }
        }
    }
}
