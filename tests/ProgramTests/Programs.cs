using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

// The programs start processes and share names and ports, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProgramTests
{
    /// <summary>Runs the programs as they are built into build/bin, the way the README starts them.</summary>
    static class Programs
    {
        public static readonly string BinDir = Path.GetFullPath(Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "build", "bin"));

        public static Process Start(string exe, string workDir = null)
        {
            var info = new ProcessStartInfo("mono", exe)
            {
                WorkingDirectory = workDir ?? BinDir,
                UseShellExecute = false,
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        /// <summary>The ids of the processes running name.exe: seen from another process, Mono names them all
        /// "mono-sgen", so the exe is looked for in the command line.</summary>
        public static int[] Pids(string name)
        {
            var pids = new List<int>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                try
                {
                    if (Array.Exists(File.ReadAllText(dir + "/cmdline").Split('\0'), a => Path.GetFileName(a.Replace('\\', '/')) == name + ".exe"))
                        pids.Add(int.Parse(Path.GetFileName(dir)));
                }
                catch (Exception) { }
            }
            return pids.ToArray();
        }

        public static void KillAll(string name)
        {
            foreach (int pid in Pids(name))
            {
                try { using (Process p = Process.GetProcessById(pid)) { p.Kill(); p.WaitForExit(5000); } }
                catch (Exception) { }
            }
        }

        /// <summary>Stops the web server stand-in that Start-LightTPD.bat started, with its php-cgi.</summary>
        public static void StopWebServer()
        {
            foreach (string name in new[] { "lighttpd", "php-cgi" })
                Process.Start(new ProcessStartInfo("pkill", "-x " + name) { UseShellExecute = false }).WaitForExit();
        }

        /// <summary>Polls until the condition holds, or fails after the given seconds.</summary>
        public static void WaitFor(Func<bool> condition, int seconds, string what)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    throw new TimeoutException("waited " + seconds + " s for " + what);
                Thread.Sleep(200);
            }
        }

        public static string Get(string url)
        {
            using (var web = new WebClient())
                return web.DownloadString(url);
        }
    }
}
