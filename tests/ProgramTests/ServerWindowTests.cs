/*
 * Drives the server window through X11: each test copies build/bin with its language folder into
 * its own temp folder, starts IP_DataReceiver there, finds windows by their exact title with
 * xdotool, clicks and types into them, and then reads the results from parameter.xml, VsSrv.ini,
 * the log folder, /proc/net/tcp or one screen pixel. Clicks in the Parameter dialog are given in
 * its designed coordinates and scaled by the live window width, so the same numbers work at any
 * shown size. Dispose kills the started process and any other copy run from the folder before
 * deleting the folder.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ProgramTests
{
    /// <summary>
    /// The server window (IP_DataReceiver) run from a fresh copy of its files, played with xdotool:
    /// menus by their mnemonics, the Parameter dialog by clicks at its designed positions (scaled as
    /// the window is), a refused field by its pink colour (ImageMagick's import).
    /// </summary>
    public class ServerWindowTests : IDisposable
    {
        /// <summary>
        /// Fixed ports, unlike TcpServer's free ones: StartConfigured writes all three into
        /// parameter.xml and VsSrv.ini, and the tests look for them in /proc/net/tcp and
        /// NetFwOpenPorts.txt.
        /// </summary>
        const int ServerPort = 51710, HttpPort = 51712, UploadPort = 51713;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and no files
        /// reach the next one.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "serverwindow-" + Guid.NewGuid().ToString("N"));
        Process server;

        public ServerWindowTests()
        {
            // CopyBin leaves out the .ini files and parameter.xml, so the server starts as on a
            // first run unless the test writes them itself.
            Programs.CopyBin(dir, "language");
        }

        public void Dispose()
        {
            if (server != null && !server.HasExited)
            {
                server.Kill();
                server.WaitForExit(5000);
            }
            // Also ends a copy that StartUntil replaced, or any other IP_DataReceiver found by its
            // command line in this folder, so no process still writes into the folder while it is
            // deleted.
            Programs.KillAll("IP_DataReceiver", dir);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void FirstStartShowsTheNoticeAndOpensParameter()
        {
            // With no parameter.xml the server shows a window titled "prompt"; Return closes it,
            // and the Parameter dialog must then open on its own.
            StartServer();
            Xdo("key --window " + Window("prompt") + " Return");
            Window("Parameter");
            // Nothing is saved yet, but VsSrv.ini has already been written with the HttpPort2
            // value this first run uses.
            Assert.False(File.Exists(Path.Combine(dir, "parameter.xml")));
            Assert.Contains("HttpPort2=50002", File.ReadAllText(Path.Combine(dir, "VsSrv.ini")));
        }

        [Fact]
        public void ParameterAddsAndRemovesEntriesSavesAndSwitchesLanguage()
        {
            string p = OpenParameterOnFirstStart();
            // Two entries, 51720 and 51721, are added; the first one is then selected and deleted,
            // so only 51721 may reach the file.
            Click(p, 109, 39); Fill(p, 291, 103, "51720"); Click(p, 356, 103);   // address, port, Add
            Click(p, 109, 39); Fill(p, 291, 103, "51721"); Click(p, 356, 103);
            Click(p, 256, 39); Click(p, 406, 43);                                 // first entry, Delete
            Fill(p, 279, 292, "51722");                                           // HTTP port
            Fill(p, 279, 262, "zh-CN");                                           // language
            Click(p, 427, 341);                                                   // Save
            // Saving with zh-CN switches the UI language, which shows in the main title; several
            // visible windows can start with "IP", so their names are split and searched line by
            // line.
            Programs.WaitFor(() => Xdo("search --onlyvisible --name \"^IP\" getwindowname %@").Split('\n').Contains("IP数据接收"), 30, "the Chinese title");
            string xml = File.ReadAllText(Path.Combine(dir, "parameter.xml"));
            // Single proves that exactly one ServerPort entry was saved.
            Assert.Single(Regex.Matches(xml, "<ServerPort>[0-9.]+:51721</ServerPort>"));
            Assert.DoesNotContain(":51720", xml);
            Assert.Contains("<Lang>zh-CN</Lang>", xml);
            Assert.Contains("HttpPort2=51722", File.ReadAllText(Path.Combine(dir, "VsSrv.ini")));
        }

        [Fact]
        public void ParameterRefusesEachBadValueWithItsMessage()
        {
            // Each bad value is put in alone: the field before it is set right again first, so
            // each Save has exactly one cause to refuse and the pink field shows which one it is.
            string p = OpenParameterOnFirstStart();
            // The point (291, 80) lies in the entry list, which is still empty.
            Refused(p, 291, 80);                                                  // no entry
            Click(p, 109, 39); Fill(p, 291, 103, "51720"); Click(p, 356, 103);
            Fill(p, 279, 163, "101"); Refused(p, 340, 163);                       // connections over 100
            Fill(p, 279, 163, "8"); Fill(p, 279, 195, ""); Refused(p, 340, 195);  // no accept time
            // A value of 601 in the field at y 229 is refused as well; it is then set back to 120.
            Fill(p, 279, 195, "10"); Fill(p, 279, 229, "601"); Refused(p, 340, 229);
            Fill(p, 279, 229, "120"); Refused(p, 325, 262);                       // no language chosen
            // Every Save was refused, so parameter.xml was never written.
            Assert.False(File.Exists(Path.Combine(dir, "parameter.xml")));
        }

        [Fact]
        public void StartListensOnEveryPortAndCreatesTheFolders()
        {
            // StartConfigured waits only for the server port; the two HTTP listeners can come up
            // later, so they are polled.
            StartConfigured();
            Programs.WaitFor(() => Listening(ServerPort) && Listening(UploadPort) && Listening(HttpPort), 30, "the listeners");
            // A bare GET without any device data gets each port's error reply, which shows which
            // handler is behind each port.
            Assert.StartsWith("####,ERROR_CODE=1,", Programs.Get("http://127.0.0.1:" + UploadPort + "/UPLOAD/"));
            Assert.StartsWith("$$$$,ERROR_CODE=1", Programs.Get("http://127.0.0.1:" + HttpPort + "/UPDATE/"));
            // Each line of NetFwOpenPorts.txt is compared without its last comma field, in file
            // order: port 80, the upload port, the HTTP port, then the server port.
            Assert.Equal("Web_WELLAREN_Port,80 Web_WELLAREN_Port,51713 Web_WELLAREN_Port,51712 IP_AcceptServer_WELLAREN_0,51710",
                string.Join(" ", File.ReadAllLines(Path.Combine(dir, "NetFwOpenPorts.txt")).Select(l => l.Substring(0, l.LastIndexOf(',')))));
            Assert.Contains("ClientVersion=1.3.0.0", File.ReadAllText(Path.Combine(dir, "VsSrv.ini")));
            // The folder name is passed as the assert message, so a failure shows which folder is
            // missing.
            foreach (string folder in new[] { "BIN", "ErrRec", "ALARM", "TEMPBIN", "TextRec", "BackBIN", "log", "MergerPath", "HttpRecieving",
                "HttpErrFiles", "HttpRecieved", "V9_Data", "HTTP_Data", "HttpFirmware", "firmware" })
                Assert.True(Directory.Exists(Path.Combine(dir, folder)), folder);
        }

        [Fact]
        public void StopAppendsTheListToTheLogAndClearsIt()
        {
            string main = StartConfigured();
            // Alt+t stops and Alt+s starts the service (see Menu).
            Menu(main, "t");
            Programs.WaitFor(() => !Listening(ServerPort) && Log().Contains("Service stopped"), 30, "the stop");
            Assert.Contains(",Listening port:" + ServerPort + ",", Log());
            Menu(main, "s");
            Programs.WaitFor(() => Listening(ServerPort), 30, "the second start");
            Menu(main, "t");
            // Log entries from both runs have to be there, so the second stop must add its lines
            // to the log rather than replace the earlier ones.
            Programs.WaitFor(() => Regex.Matches(Log(), "Service stopped").Count == 2, 30, "the second stop");
            Assert.Equal(2, Regex.Matches(Log(), "Service started").Count);
        }

        [Fact]
        public void VersionShowsTheDialog()
        {
            Menu(StartConfigured(), "v");
            // The version dialog's title is "IP_DataReceiver" followed by a version number; Return
            // closes it.
            Xdo("key --window " + Window("IP_DataReceiver [0-9.]+") + " Return");
            Programs.WaitFor(() => Xdo("search --onlyvisible --name \"^IP_DataReceiver [0-9.]+$\"") == "", 30, "the dialog to close");
        }

        [Fact]
        public void ExitSavesTheFileNumber()
        {
            string main = StartConfigured();
            Menu(main, "t");
            Programs.WaitFor(() => !Listening(ServerPort), 30, "the stop");
            // While the server runs, FileNumber 3 is written over the 7 it started with.
            Programs.WriteParameter(dir, ServerPort, fileNumber: 3);
            Menu(main, "x");
            Assert.True(server.WaitForExit(30000));
            // After Alt+x the file holds 7 again, so on exit the program writes the number it
            // holds rather than keep what is on disk.
            Assert.Equal("7", Regex.Match(File.ReadAllText(Path.Combine(dir, "parameter.xml")), "<FileNumber>(.*)</FileNumber>").Groups[1].Value);
        }

        void StartServer()
        {
            // A single start with no retry: on a first run no listener comes up that StartUntil
            // could wait for.
            server = Programs.Start(Path.Combine(dir, "IP_DataReceiver.exe"), dir);
        }

        string StartConfigured()
        {
            // FileNumber 7 is the value that ExitSavesTheFileNumber expects back.
            Programs.WriteParameter(dir, ServerPort, fileNumber: 7);
            File.WriteAllText(Path.Combine(dir, "VsSrv.ini"), "[Options]\r\nHttpPort=" + UploadPort + "\r\nHttpPort2=" + HttpPort + "\r\n");
            // StartUntil starts the program once more if its port is not listening within 30 s.
            server = Programs.StartUntil(Path.Combine(dir, "IP_DataReceiver.exe"), dir, () => Listening(ServerPort), "the start");
            return Window("IP Data Receiver");
        }

        string OpenParameterOnFirstStart()
        {
            StartServer();
            Xdo("key --window " + Window("prompt") + " Return");
            return Window("Parameter");
        }

        string Log()
        {
            // All Log_*.txt files are joined, so counts span every log file the server has
            // written.
            return string.Concat(Directory.GetFiles(Path.Combine(dir, "log"), "Log_*.txt").Select(File.ReadAllText));
        }

        /// <summary>Save shows a message; once it is closed, the field at (x, y) is pink.</summary>
        void Refused(string p, int x, int y)
        {
            // (427, 341) is the Save button, the same point used in the save test.
            Click(p, 427, 341);
            Window("OK");
            Xdo("key Return");
            Programs.WaitFor(() => Xdo("search --onlyvisible --name \"^OK$\"") == "", 30, "the message to close");
            // Gives the field time to repaint in its new colour before the screen is read.
            Thread.Sleep(500);
            string[] g = Geometry(p);
            // ImageMagick's import crops a 1x1 area of the root window at the window origin plus
            // the scaled offset; txt:- prints that pixel with its hex colour, and #FFC0CB is pink.
            string pixel = Programs.Run("import", "-window root -crop 1x1+" + (int.Parse(g[0]) + Scaled(p, x)) + "+" + (int.Parse(g[1]) + Scaled(p, y)) + " -depth 8 txt:-");
            Assert.Contains("#FFC0CB", pixel);
        }

        /// <summary>Presses Alt with the menu item's mnemonic in the main window.</summary>
        static void Menu(string main, string key)
        {
            // The keys go to whichever window has focus, so focus is set first and given time to
            // land.
            Xdo("windowfocus " + main);
            Thread.Sleep(300);
            Xdo("key alt+" + key);
        }

        static void Fill(string window, int x, int y, string text)
        {
            Click(window, x, y);
            // Ctrl+A then BackSpace empties the field; with empty text the field is only cleared.
            Xdo("key ctrl+a BackSpace");
            if (text != "")
                Xdo("type --delay 50 " + text);
        }

        /// <summary>Clicks at a point given in the dialog's designed coordinates (482 wide).</summary>
        static void Click(string window, int x, int y)
        {
            // The coordinates are relative to the window; the sleep lets the UI react before the
            // next action.
            Xdo("mousemove --window " + window + " " + Scaled(window, x) + " " + Scaled(window, y) + " click 1");
            Thread.Sleep(400);
        }

        static int Scaled(string window, int designed)
        {
            // For example, a window shown 723 wide scales designed x 341 to 341 * 723 / 482 =
            // 511.5, which Math.Round turns into 512 (to even).
            return (int)Math.Round(designed * double.Parse(Geometry(window)[2], CultureInfo.InvariantCulture) / 482);
        }

        /// <summary>X, Y and WIDTH of a window.</summary>
        static string[] Geometry(string window)
        {
            string shell = Xdo("getwindowgeometry --shell " + window);
            // The pattern is anchored at the start of a line, so "X=" cannot match inside another
            // key; a missing key gives "", which int.Parse would reject.
            return new[] { "X", "Y", "WIDTH" }.Select(k => Regex.Match(shell, "^" + k + "=(\\d+)", RegexOptions.Multiline).Groups[1].Value).ToArray();
        }

        static string Window(string name)
        {
            string id = "";
            // The pattern is anchored at both ends to match the whole title; when several windows
            // match, the first id is used.
            Programs.WaitFor(() => (id = Xdo("search --onlyvisible --name \"^" + name + "$\"").Split('\n')[0]) != "", 30, "window " + name);
            // Lets the new window finish showing before it gets clicks or keys.
            Thread.Sleep(1000);
            return id;
        }

        static bool Listening(int port)
        {
            // Only the IPv4 table is read. Field 1 is the local address in hex with the port after
            // the colon, and field 3 is the state, where 0A means listening; for example 51710
            // gives ":C9FE". The header line never ends that way.
            return File.ReadAllLines("/proc/net/tcp").Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Any(f => f[1].EndsWith(":" + port.ToString("X4")) && f[3] == "0A");
        }

        static string Xdo(string args)
        {
            // The output is trimmed, so a search that finds no window gives "".
            return Programs.Run("xdotool", args);
        }

    }
}
