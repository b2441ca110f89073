using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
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

        /// <summary>Starts exe in workDir and waits until it is up. Under Mono a Windows Forms program now and
        /// then fails while its first window is shown (an exception in Mono's X11 layout: the process dies, or
        /// 001's first log line throws and ends its TCP listener; seen here once in some hundreds of starts), so
        /// a copy that is not up in 30 s is ended and the program started once more.</summary>
        public static Process StartUntil(string exe, string workDir, Func<bool> up, string what)
        {
            for (int start = 0; ; start++)
            {
                Process p = Start(exe, workDir);
                try
                {
                    WaitFor(up, 30, what);
                    return p;
                }
                catch (TimeoutException) when (start == 0)
                {
                    try { p.Kill(); p.WaitForExit(5000); } catch (Exception) { }
                }
            }
        }

        /// <summary>Copies build/bin's files, without its settings, and the given sub folders into dir.</summary>
        public static void CopyBin(string dir, params string[] subFolders)
        {
            foreach (string sub in new[] { "" }.Concat(subFolders))
            {
                Directory.CreateDirectory(Path.Combine(dir, sub));
                foreach (string f in Directory.GetFiles(Path.Combine(BinDir, sub)).Where(f => !f.EndsWith(".ini") && !f.EndsWith("parameter.xml")))
                    File.Copy(f, Path.Combine(dir, sub, Path.GetFileName(f)));
            }
        }

        /// <summary>Writes the server's parameter.xml in dir, listening on 127.0.0.1:port.</summary>
        public static void WriteParameter(string dir, int port, int connCount = 8, int noDataTime = 120, int fileNumber = 0)
        {
            File.WriteAllText(Path.Combine(dir, "parameter.xml"), "<?xml version=\"1.0\" encoding=\"utf-8\"?><Parameter><ServerPort>127.0.0.1:" + port
                + "</ServerPort><ServerConnCount>" + connCount + "</ServerConnCount><MaxNoDataTime>" + noDataTime + "</MaxNoDataTime>"
                + "<MaxAcceptTime>10</MaxAcceptTime><Count>5</Count><Lang>en-US(English)</Lang><FileNumber>" + fileNumber + "</FileNumber></Parameter>");
        }

        /// <summary>The ids of the processes running name.exe from dir: seen from another process, Mono names
        /// them all "mono-sgen", so the exe is looked for in the command line, taken from the process's folder.</summary>
        public static int[] Pids(string name, string dir)
        {
            string exe = Path.GetFullPath(Path.Combine(dir, name + ".exe"));
            var pids = new List<int>();
            foreach (string proc in Directory.GetDirectories("/proc"))
            {
                try
                {
                    if (Array.Exists(File.ReadAllText(proc + "/cmdline").Split('\0'), a => Path.GetFileName(a.Replace('\\', '/')) == name + ".exe"
                        && Path.GetFullPath(Path.Combine(Run("readlink", proc + "/cwd"), a.Replace('\\', '/'))) == exe))
                        pids.Add(int.Parse(Path.GetFileName(proc)));
                }
                catch (Exception) { }
            }
            return pids.ToArray();
        }

        public static void KillAll(string name, string dir)
        {
            Kill(Pids(name, dir));
        }

        static void Kill(IEnumerable<int> pids)
        {
            foreach (int pid in pids)
            {
                try { using (Process p = Process.GetProcessById(pid)) { p.Kill(); p.WaitForExit(5000); } }
                catch (Exception) { }
            }
        }

        /// <summary>Runs a command to its end, with the input on its stdin; returns its output, trimmed.</summary>
        public static string Run(string exe, string args, string input = null)
        {
            var info = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            using (Process p = Process.Start(info))
            {
                var stdin = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false));
                stdin.Write(input ?? "");
                stdin.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Trim();
            }
        }

        /// <summary>Stops the web server stand-in that Start-LightTPD.bat started in dir, by the pid in its
        /// lighttpd folder, with its php-cgi and their children.</summary>
        public static void StopWebServer(string dir)
        {
            string pidFile = Path.Combine(dir, "lighttpd", "lighttpd.pid");
            if (!File.Exists(pidFile))
                return;
            var pids = new List<int> { int.Parse(File.ReadAllText(pidFile).Trim()) };
            // Each process with its parent, the fourth field of /proc/<pid>/stat, after the name in brackets.
            var parents = Directory.GetDirectories("/proc").Select(proc =>
            {
                try { return Tuple.Create(int.Parse(Path.GetFileName(proc)), int.Parse(File.ReadAllText(proc + "/stat").Split(')').Last().Split(' ')[2])); }
                catch (Exception) { return null; }
            }).Where(t => t != null).ToList();
            for (int i = 0; i < pids.Count; i++)
                pids.AddRange(parents.Where(t => t.Item2 == pids[i]).Select(t => t.Item1));
            Kill(pids);
            // Killed, lighttpd leaves its pid file, whose number another process may take later.
            File.Delete(pidFile);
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
