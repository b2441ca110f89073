/*
 * Runs StartService.exe twice from build/bin with a VsSrv.ini that names only NginxPort, and
 * checks both times that lighttpd serves the expected page on that port and that the second run
 * keeps the same lighttpd pid. The real VsSrv.ini is saved first, then restored or deleted in
 * finally, after the web server is stopped.
 */
using System.IO;
using Xunit;

namespace ProgramTests
{
    public class StartServiceTests
    {
        [Fact]
        public void StartsTheWebServerOnNginxPortAndASecondRunDoesNoHarm()
        {
            string ini = Path.Combine(Programs.BinDir, "VsSrv.ini");
            // null marks that build/bin had no VsSrv.ini, so finally deletes the one written here
            // instead of restoring it.
            string saved = File.Exists(ini) ? File.ReadAllText(ini) : null;
            File.WriteAllText(ini, "[Options]\r\nNginxPort=18081\r\n");
            try
            {
                string pidFile = Path.Combine(Programs.BinDir, "lighttpd", "lighttpd.pid");
                var pids = new string[2];
                for (int run = 0; run < 2; run++)
                {
                    var p = Programs.Start("StartService.exe");
                    Assert.True(p.WaitForExit(20000));
                    string page = null;
                    // The web server may still be starting after StartService exits, so the fetch
                    // is retried for up to 10 s.
                    Programs.WaitFor(() =>
                    {
                        try { page = Programs.Get("http://127.0.0.1:18081/"); return true; }
                        catch (System.Net.WebException) { return false; }
                    }, 10, "lighttpd on 18081");
                    Assert.Contains("web application stand-in", page);
                    pids[run] = File.ReadAllText(pidFile).Trim();
                }
                // Equal pids show that the second run left the running server in place.
                Assert.Equal(pids[0], pids[1]);
            }
            finally
            {
                Programs.StopWebServer(Programs.BinDir);
                if (saved == null) File.Delete(ini); else File.WriteAllText(ini, saved);
            }
        }
    }
}
