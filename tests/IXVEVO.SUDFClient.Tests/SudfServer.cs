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
        private static Process _server;

        public static string Catalog { get; private set; }

        public static void EnsureStarted()
        {
            lock (typeof(SudfServer))
            {
                if (_server != null)
                    return;
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "stubs", "sudf-server", "server.py")))
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                string stub = Path.Combine(dir, "stubs", "sudf-server");
                Catalog = Path.Combine(stub, "catalog.json");
                var info = new ProcessStartInfo("python3", $"\"{Path.Combine(stub, "server.py")}\" --port 0 --catalog \"{Catalog}\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                _server = Process.Start(info);
                _server.BeginErrorReadLine();
                AppDomain.CurrentDomain.ProcessExit += (s, e) => { if (!_server.HasExited) _server.Kill(); };
                string line = _server.StandardOutput.ReadLine(); // "listening on http://127.0.0.1:PORT"
                string port = line.Substring(line.LastIndexOf(':') + 1);
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IXVEVO\DeviceUpdateTest", "ServerHost", $"http://127.0.0.1:{port}/v3");
            }
        }
    }
}
