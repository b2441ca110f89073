/*
 * Drives the analyzer executable end to end against real SQLite files. The constructor first kills
 * any running copy. It then writes the ini, adds a company row to the main DB, and builds that
 * company's DB from the template with one site, one checkpoint and a daily schedule. Dispose kills
 * every process the test started and writes back the saved main DB bytes and ini, and removes the
 * record files. The tests drop record files into TextRec, start the analyzer, and poll folders and
 * tables through the sqlite3 shell until the expected state appears. Clicks go through xdotool at
 * fixed offsets inside a window found by its title.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace ProgramTests
{
    /// <summary>
    /// Runs the analyzer as its Main starts it, on a company TESTCO (DB testco.db) added to the main DB
    /// that the build made; clicks go through xdotool. Each test puts back the main DB and VsSrv.ini.
    /// </summary>
    public class AnalyzerTests : IDisposable
    {
        /// <summary>
        /// The folder is resolved from the bin folder and ends in a slash, so the paths below are
        /// built by plain concatenation.
        /// </summary>
        static readonly string Data = Path.GetFullPath(Path.Combine(Programs.BinDir, "..", "nginx-1.2.4", "yii")) + "/";
        static readonly string MainDb = Data + "DB/VSOGP_Main.db", CoDir = Data + "vgt/protected/data/";
        static readonly string CoDb = CoDir + "testco.db", Ini = Path.Combine(Programs.BinDir, "VsSrv.ini");
        /// <summary>
        /// Today's date, taken once when the class is first used and shared by every test. The
        /// schedule, plan and record tables are compared against it.
        /// </summary>
        static readonly string D = DateTime.Now.ToString("yyyy-MM-dd");
        /// <summary>
        /// The ini and main DB are read in field initializers, before the constructor changes them,
        /// so Dispose can write back the exact bytes it found. A missing ini is kept as null, and
        /// Dispose deletes the ini again in that case.
        /// </summary>
        readonly string savedIni = File.Exists(Ini) ? File.ReadAllText(Ini) : null;
        readonly byte[] savedMain = File.ReadAllBytes(MainDb);
        /// <summary>
        /// Each test instance gets a fresh backup folder. It is written into the ini as
        /// WELLARENBackup, and Dispose deletes it whole.
        /// </summary>
        readonly string back = Path.Combine(Path.GetTempPath(), "analyzer-back-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// These are kept in fields so Dispose can stop them even when an assertion in the test
        /// throws.
        /// </summary>
        Process app, wm, tray;

        public AnalyzerTests()
        {
            // Any analyzer already running from the bin folder is killed first, so only the one
            // this test starts reads the folders and DBs.
            Programs.KillAll("WELLARENAnalyzer", Programs.BinDir);
            // Drop moves files into TextRec, and the backup test puts an old file into BackBIN.
            foreach (string dir in new[] { "TextRec", "BackBIN" })
                Directory.CreateDirectory(Path.Combine(Programs.BinDir, dir));
            // A fixed AutoPlan value; the Save test later checks that it survives a rewrite of the
            // ini.
            WriteIni("23:30");
            // Company 901, named TESTCO with db_name testco, is what sends files named TESTCO_*
            // into testco.db in the tests below. Dispose restores the main DB bytes, so these rows
            // are gone afterwards.
            Sql(MainDb, "INSERT INTO tbl_company(id,name,db_name) VALUES(901,'TESTCO','testco');"
                + "INSERT INTO tbl_user(company_id,type,role_id,db_name) VALUES(901,3,1,'testco');");
            // The company DB starts as a copy of the template in the same folder, overwriting any
            // testco.db left behind.
            File.Copy(CoDir + "VSOGP_空.db", CoDb, true);
            // A checkpoint at the site Gate, planned 08:00-09:00 every day from today.
            Sql(CoDb, "UPDATE tbl_config SET vacuum_period=3, latest_back_date=date('now'), backCycle=30;"
                + "INSERT INTO tbl_site VALUES(1,'Gate'); INSERT INTO tbl_ibutton VALUES('0000A1B2C3D4','Front door',NULL,0);"
                + "INSERT INTO tbl_site_checkpoint VALUES(1,'0000A1B2C3D4',1);" + Schedule(1));
        }

        public void Dispose()
        {
            // The processes are stopped before the files are restored, so nothing still started by
            // the test writes into them afterwards.
            Stop(app);
            Stop(wm);
            Stop(tray);
            File.WriteAllBytes(MainDb, savedMain);
            if (savedIni == null) File.Delete(Ini); else File.WriteAllText(Ini, savedIni);
            File.Delete(CoDb);
            if (Directory.Exists(back)) Directory.Delete(back, true);
            // Only names matching T*_*.Rec are removed, which covers the TESTCO_ and TNOBODY_
            // files the tests drop; other files in these folders stay.
            foreach (string dir in new[] { "TextRec", "RecBack", "ErrRec" })
                if (Directory.Exists(Path.Combine(Programs.BinDir, dir)))
                    foreach (string f in Directory.GetFiles(Path.Combine(Programs.BinDir, dir), "T*_*.Rec"))
                        File.Delete(f);
        }

        /// <summary>
        /// Builds SQL for one schedule with the given id at site 1, running 08:00 to 09:00 on all
        /// seven weekdays from today, plus one detail row for the checkpoint tag. Id 1 is added by
        /// the constructor and id 2 by the AutoPlan test.
        /// </summary>
        static string Schedule(int id) =>
            "INSERT INTO tbl_sch(id,site_id,start_time,end_time,Sunday,Monday,Tuesday,Wednesday,Thursday,Friday,Saturday,"
            + "latest_date,type,start_date) VALUES(" + id + ",1,'08:00','09:00',1,1,1,1,1,1,1,'" + D + "',0,'" + D + "');"
            + "INSERT INTO tbl_sch_detail VALUES(" + id + "," + id + ",'0000A1B2C3D4','08:00','09:00');";

        /// <summary>
        /// The ini holds only the Options section with AutoPlan and the backup folder, using CRLF
        /// line ends.
        /// </summary>
        void WriteIni(string autoPlan) =>
            File.WriteAllText(Ini, "[Options]\r\nAutoPlan=" + autoPlan + "\r\nWELLARENBackup=" + back + "\r\n");

        /// <summary>A plain reader file for the company: its header, then one "tag time" line per scan.</summary>
        static string Plain(params string[] scans) =>
            "Type=V51\r\nReaderID=0A1B-00300\r\nDeadline=20FF-FF-FF\r\nTagIDLen=12\r\nIPDL_ID=\r\nIPDL_MODEL=\r\nFromIP=127.0.0.1\r\n"
            + "Records=" + scans.Length + "\r\nDownload_Time=" + D + " 09:00:00\r\nLockstate=0\r\n" + string.Join("\r\n", scans) + "\r\n";

        /// <summary>Writes the file beside TextRec, then moves it in whole.</summary>
        static void Drop(string name, string text)
        {
            // The file is written outside TextRec and then moved in, so any file that appears in
            // TextRec already holds all its text.
            string tmp = Path.Combine(Programs.BinDir, name);
            File.WriteAllText(tmp, text);
            File.Move(tmp, Path.Combine(Programs.BinDir, "TextRec", name));
        }

        static bool In(string dir, string name) => File.Exists(Path.Combine(Programs.BinDir, dir, name));

        /// <summary>
        /// Runs the sqlite3 shell with a 5000 ms busy timeout, so a query waits while the analyzer
        /// holds a lock. The assertions compare the shell's text output, with rows on separate
        /// lines and columns joined by |.
        /// </summary>
        internal static string Sql(string db, string sql) => Programs.Run("sqlite3", "-cmd \".timeout 5000\" \"" + db + "\"", sql);

        /// <summary>
        /// Returns the id of the first visible window whose name matches the pattern, or an empty
        /// string when none is shown. The pattern is a regular expression, so ^Save$ matches only
        /// that exact title.
        /// </summary>
        static string Window(string name) => Programs.Run("xdotool", "search --onlyvisible --name \"" + name + "\"").Split('\n')[0];

        /// <summary>
        /// x and y are relative to the found window, not the screen.
        /// </summary>
        static void Click(string name, int x, int y) =>
            Programs.Run("xdotool", "mousemove --window " + Window(name) + " " + x + " " + y + " click 1");

        /// <summary>Starts the exe and waits for its window and for the plan that the start on load makes.</summary>
        void StartAnalyzer()
        {
            // Ready means the main window is visible and the plan table tbl_sch_chk has at least
            // one row, which the analyzer creates from the schedules when it starts. The extra
            // second lets the start finish.
            app = Programs.StartUntil("WELLARENAnalyzer.exe", null, () => Window("Analyzer.Stand") != "" && Sql(CoDb, "SELECT count(*) FROM tbl_sch_chk") != "0", "the start");
            Thread.Sleep(1000);
        }

        static void Stop(Process p)
        {
            // p is null when the test never started that process; the wait for exit is capped at 5
            // s.
            if (p != null && !p.HasExited) { p.Kill(); p.WaitForExit(5000); }
        }

        /// <summary>
        /// The picture at (150, 70) toggles the service: a click stops a running service and starts
        /// a stopped one.
        /// </summary>
        static void ClickPicture() { Click("Analyzer.Stand", 150, 70); Thread.Sleep(1000); }

        [Fact]
        public void StartsOnLoadAndThePictureStopsAndRestartsIt()
        {
            StartAnalyzer();
            // After this click the service is stopped, so a file dropped now must still be in
            // TextRec three seconds later.
            ClickPicture();
            Drop("TESTCO_1.Rec", Plain("0000A1B2C3D4 " + D + " 08:30:00"));
            Thread.Sleep(3000);
            Assert.True(In("TextRec", "TESTCO_1.Rec"));
            // The second click restarts the service, which must process the file and move it to
            // RecBack within 20 s.
            ClickPicture();
            Programs.WaitFor(() => In("RecBack", "TESTCO_1.Rec"), 20, "the file in RecBack");
        }

        [Fact]
        public void PlansTheWindowsAtStartAndAgainDailyAtAutoPlan()
        {
            // The table timer fires 53 s after the start; it must fall in the AutoPlan hour, past its minute.
            while (DateTime.Now.Minute == 0 || DateTime.Now.Minute == 59) Thread.Sleep(1000);
            // AutoPlan is set one minute before now without zero padding. For example, at 14:08 it
            // writes 14:7. Minute 0 was skipped above because it would give -1, and minute 59
            // because the timer 53 s later could fall in the next hour.
            WriteIni(DateTime.Now.Hour + ":" + (DateTime.Now.Minute - 1));
            StartAnalyzer();
            // At start the single schedule was planned twice, once for today and once for tomorrow
            // at 08:00, and each plan has one checkpoint.
            Assert.Equal(D + " 08:00:00|1\n" + DateTime.Now.AddDays(1).ToString("yyyy-MM-dd") + " 08:00:00|1",
                Sql(CoDb, "SELECT begin_time, chkp_cnt FROM tbl_sch_chk ORDER BY id"));
            // A schedule added after the start is planned only by the daily run at AutoPlan. The
            // 75 s wait covers the table timer's 53 s.
            Sql(CoDb, Schedule(2));
            Programs.WaitFor(() => Sql(CoDb, "SELECT count(*) FROM tbl_sch_chk WHERE schedule_id=2") == "2", 75, "the daily plan");
        }

        [Fact]
        public void AnalysesPlainAndV9FilesIntoTheCompanyDbAndCountsTheTags()
        {
            Drop("TESTCO_1.Rec", Plain("0000A1B2C3D4 " + D + " 08:30:00"));
            // The V9 data line is a number, a word in place of a tag id, and a time.
            Drop("TESTCO_2.Rec", "Type=V9\r\nReaderID=0A1B-00900\r\nFirmware=\r\nHardware=\r\nPurchase=\r\nDeadline=2099-12-31\r\n"
                + "IMEI=\r\nModel=\r\nFromIP=127.0.0.1\r\nRecords=1\r\nDownload_Time=" + D + " 09:00:00\r\nUserType=0\r\n"
                + "02,IMPACT," + D + " 08:40:00\r\n");
            StartAnalyzer();
            Programs.WaitFor(() => In("RecBack", "TESTCO_1.Rec") && In("RecBack", "TESTCO_2.Rec"), 30, "both files in RecBack");
            Programs.WaitFor(() => Sql(CoDb, "SELECT count(*) FROM tbl_record") == "2", 10, "two records");
            // The plain scan matched the planned checkpoint, so it carries the tag name, the site
            // and the plan id 1 followed by a comma. The V9 IMPACT record gets the stored text
            // shown here, with neither a plan nor a site.
            Assert.Equal("0A1B-00300|0000A1B2C3D4|Front door|1,|Gate\n0A1B-00900|IMPACT|撞击||",
                Sql(CoDb, "SELECT scanner_id, button_id, tag_name, sch_chk_id, site_name FROM tbl_record ORDER BY scanner_id"));
            // The checkpoint row of plan 1 is marked omited 0 and records reader 0A1B-00300 as the
            // scanner.
            Assert.Equal("0|0A1B-00300", Sql(CoDb, "SELECT omited, scaner_id FROM tbl_sch_chk_chkp WHERE sch_chk_id=1"));
            // The company's tag total in the main DB counts both records.
            Assert.Equal("2", Sql(MainDb, "SELECT tagCnt FROM tbl_tagTotleCount WHERE companyName='TESTCO'"));
            Assert.False(In("TextRec", "TESTCO_1.Rec") || In("TextRec", "TESTCO_2.Rec"));
        }

        [Fact]
        public void BacksUpAndPrunesEachCompanyDbIntoTheIniFolder()
        {
            // The last backup was 31 days ago, past backCycle 30, so the start backs up. Of the
            // two records, the year-old one is outside the 3-month vacuum_period set in the
            // constructor and the other is current.
            Sql(CoDb, "UPDATE tbl_config SET latest_back_date=date('now','-31 days');"
                + "INSERT INTO tbl_record(scan_time) VALUES(datetime('now','-1 year')); INSERT INTO tbl_record(scan_time) VALUES(datetime('now'));");
            // This BackBIN file, dated 40 days back, must be deleted by the same run.
            string old = Path.Combine(Programs.BinDir, "BackBIN", "T_old.bin");
            File.WriteAllText(old, "");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-40));
            StartAnalyzer();
            string[] copies = Directory.GetFiles(back, "TESTCO_VSOGP_*.db");
            Assert.Single(copies);
            // The copy is taken before pruning, so it still has both records.
            Assert.Equal("2", Sql(copies[0], "SELECT count(*) FROM tbl_record"));
            // After pruning one record is left and the backup date is today.
            Assert.Equal("1|" + D, Sql(CoDb, "SELECT (SELECT count(*) FROM tbl_record), latest_back_date FROM tbl_config"));
            Assert.False(File.Exists(old));
            // A NULL vacuum_period prunes by its default of 3 months and is set to it; a restart backs up again.
            ClickPicture();
            // Between the two clicks the service is stopped while vacuum_period is cleared and the
            // backup date is set back again. The new month-old record lies inside 3 months and
            // stays, which leaves 2.
            Sql(CoDb, "UPDATE tbl_config SET vacuum_period=NULL, latest_back_date=date('now','-31 days');"
                + "INSERT INTO tbl_record(scan_time) VALUES(datetime('now','-1 month'));");
            ClickPicture();
            Programs.WaitFor(() => Sql(CoDb, "SELECT latest_back_date FROM tbl_config") == D, 10, "the second backup");
            Assert.Equal("2|3", Sql(CoDb, "SELECT (SELECT count(*) FROM tbl_record), vacuum_period FROM tbl_config"));
        }

        [Fact]
        public void SaveWritesTheIniAndThePathIntoEveryCompanyDb()
        {
            StartAnalyzer();
            ClickPicture();
            // The ini is replaced while the window is open. Save must keep this line and also
            // write back the AutoPlan and backup folder loaded at start.
            File.WriteAllText(Ini, "[Options]\r\nNginxPort=18081\r\n");
            Click("^Save$", 10, 10);
            // Save also stores the backup folder in the company DB's config.
            Programs.WaitFor(() => Sql(CoDb, "SELECT dbBackPath FROM tbl_config") == back, 10, "dbBackPath");
            string ini = File.ReadAllText(Ini);
            Assert.Contains("NginxPort=18081", ini);
            Assert.Contains("AutoPlan=23:30", ini);
            Assert.Contains("WELLARENBackup=" + back, ini);
        }

        [Fact]
        public void SelectFillsThePathBoxFromTheFolderDialog()
        {
            StartAnalyzer();
            ClickPicture();
            Click("^Select$", 10, 10);
            Programs.WaitFor(() => Window("Browse For Folder") != "", 10, "the folder dialog");
            Click("Browse For Folder", 100, 84); // the node of the home folder
            Click("^OK$", 10, 10);
            Programs.WaitFor(() => Window("Browse For Folder") == "", 10, "the dialog to close");
            Click("^Save$", 10, 10);
            string home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            // The folder picked in the dialog, the user's home, must reach the ini as
            // WELLARENBackup after Save.
            Programs.WaitFor(() => Array.IndexOf(File.ReadAllLines(Ini), "WELLARENBackup=" + home) >= 0, 10, "the home folder in the ini");
        }

        [Fact]
        public void TheTrayIconRestoresTheMinimizedWindow()
        {
            // A desktop with a system tray: icewm without its task bar, whose tray drops an icon that is
            // shown a second time, and trayer as the tray.
            string config = Path.Combine(back, "icewm");
            // The preferences go inside the backup folder, so Dispose deletes them with it.
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, "preferences"), "ShowTaskBar=0\n");
            var icewm = new ProcessStartInfo("icewm") { UseShellExecute = false };
            // ICEWM_PRIVCFG makes icewm read the private preferences written above.
            icewm.EnvironmentVariables["ICEWM_PRIVCFG"] = config;
            wm = Process.Start(icewm);
            tray = Process.Start(new ProcessStartInfo("trayer", "--edge top --align left --widthtype pixel --width 24 --height 24") { UseShellExecute = false });
            Thread.Sleep(2000);
            StartAnalyzer();
            // Two rounds check that the icon still restores the window after it has already done
            // so once.
            for (int round = 0; round < 2; round++)
            {
                Programs.Run("xdotool", "windowminimize " + Window("Analyzer.Stand"));
                Programs.WaitFor(() => Window("Analyzer.Stand") == "", 10, "the window to hide");
                Thread.Sleep(1000); // the icon's docking in the tray
                // The tray's window is named panel, and the analyzer's icon docks at (12, 12)
                // inside it.
                Click("^panel$", 12, 12);
                Programs.WaitFor(() => Window("Analyzer.Stand") != "", 10, "the window back");
                // The service still runs.
                Drop("TESTCO_" + round + ".Rec", Plain("0000A1B2C3D4 " + D + " 08:30:00"));
                Programs.WaitFor(() => In("RecBack", "TESTCO_" + round + ".Rec"), 20, "the file in RecBack");
            }
        }

        [Fact]
        public void AFileThatFailsGoesToErrRec()
        {
            // TagIDLen is not a number, so the file cannot be read and must end in ErrRec, with no
            // records written.
            Drop("TESTCO_1.Rec", Plain("0000A1B2C3D4 " + D + " 08:30:00").Replace("TagIDLen=12", "TagIDLen=twelve"));
            StartAnalyzer();
            Programs.WaitFor(() => In("ErrRec", "TESTCO_1.Rec"), 20, "the file in ErrRec");
            Assert.False(In("TextRec", "TESTCO_1.Rec") || In("RecBack", "TESTCO_1.Rec"));
            Assert.Equal("0", Sql(CoDb, "SELECT count(*) FROM tbl_record"));
            // So does one whose rows the DB refuses: in the temp table, or in tbl_record for a plain and a V9 file.
            Sql(CoDb, "CREATE TRIGGER refuse BEFORE INSERT ON tbl_temp_record BEGIN SELECT RAISE(ABORT, 'refused'); END;");
            Drop("TESTCO_2.Rec", Plain("0000A1B2C3D4 " + D + " 08:30:00"));
            Programs.WaitFor(() => In("ErrRec", "TESTCO_2.Rec"), 20, "the temp table's refusal in ErrRec");
            // The trigger moves to tbl_record, so both file types now pass the temp table and fail
            // at the final insert.
            Sql(CoDb, "DROP TRIGGER refuse; CREATE TRIGGER refuse BEFORE INSERT ON tbl_record BEGIN SELECT RAISE(ABORT, 'refused'); END;");
            Drop("TESTCO_3.Rec", "Type=V9\r\nReaderID=0A1B-00900\r\nFirmware=\r\nHardware=\r\nPurchase=\r\nDeadline=2099-12-31\r\nIMEI=\r\n"
                + "Model=\r\nFromIP=127.0.0.1\r\nRecords=1\r\nDownload_Time=" + D + " 09:00:00\r\nUserType=0\r\n02,IMPACT," + D + " 08:40:00\r\n");
            Drop("TESTCO_4.Rec", Plain("0000A1B2C3D4 " + D + " 08:30:00"));
            Programs.WaitFor(() => In("ErrRec", "TESTCO_3.Rec") && In("ErrRec", "TESTCO_4.Rec"), 20, "tbl_record's refusals in ErrRec");
            Assert.False(In("RecBack", "TESTCO_2.Rec") || In("RecBack", "TESTCO_3.Rec") || In("RecBack", "TESTCO_4.Rec"));
        }

        [Fact]
        public void ADownloadMarkerAmidTheDataIsPassedOver()
        {
            // 001 writes a Download_Time and a Lockstate line at each download marker of a device's log.
            Drop("TESTCO_1.Rec", Plain("0000A1B2C3D4 " + D + " 08:30:00", "Download_Time=" + D + " 08:35:00", "Lockstate=0",
                "0000A1B2C3D4 " + D + " 08:40:00"));
            StartAnalyzer();
            Programs.WaitFor(() => In("RecBack", "TESTCO_1.Rec"), 20, "the file in RecBack");
            // Only the two scans become records; the Download_Time and Lockstate lines between
            // them produce none.
            Assert.Equal(D + " 08:30:00\n" + D + " 08:40:00", Sql(CoDb, "SELECT scan_time FROM tbl_record ORDER BY scan_time"));
        }

        [Fact]
        public void AnUnknownCompanyGoesToVsogpDbMadeFromTheTemplate()
        {
            // Any existing VSOGP.db is moved aside so the analyzer has to make a new one from the
            // template; finally puts it back.
            string vsogp = CoDir + "VSOGP.db", kept = vsogp + ".kept";
            if (File.Exists(vsogp)) File.Move(vsogp, kept);
            try
            {
                Drop("TNOBODY_1.Rec", Plain("0000A1B2C3D4 " + D + " 08:30:00"));
                StartAnalyzer();
                Programs.WaitFor(() => In("RecBack", "TNOBODY_1.Rec"), 20, "the file in RecBack");
                // The record of the unknown company lands in VSOGP.db with category 4, and
                // testco.db stays empty.
                Assert.Equal("0A1B-00300|4", Sql(vsogp, "SELECT scanner_id, category FROM tbl_record"));
                Assert.Equal("0", Sql(CoDb, "SELECT count(*) FROM tbl_record"));
            }
            finally
            {
                // The analyzer is stopped before the file is deleted, so it no longer has the file
                // open.
                Stop(app);
                File.Delete(vsogp);
                if (File.Exists(kept)) File.Move(kept, vsogp);
            }
        }

        [Fact]
        public void AnEventReportNamesEveryEmployeeOnDuty()
        {
            // The fourth column is 2 for the two named tags and 1 for the event tag, while the
            // checkpoint tag added in the constructor has 0.
            Sql(CoDb, "INSERT INTO tbl_ibutton VALUES('00000000E001','Bob',NULL,2),('00000000E002','Ann',NULL,2),('0000000EV001','Broken window',NULL,1);");
            Drop("TESTCO_1.Rec", Plain("00000000E001 " + D + " 08:10:00", "00000000E002 " + D + " 08:11:00",
                "0000A1B2C3D4 " + D + " 08:30:00", "0000000EV001 " + D + " 08:40:00"));
            StartAnalyzer();
            Programs.WaitFor(() => In("RecBack", "TESTCO_1.Rec"), 20, "the file in RecBack");
            // The event row lists both tags scanned before it, joined by ", ", along with the site
            // and the last checkpoint passed before the event.
            Assert.Equal("Broken window|Bob, Ann|Gate|Front door",
                Sql(CoDb, "SELECT eventName, employeeName, site_name, lastPoint FROM tbl_eventReport"));
        }

        [Fact]
        public void LoadStripsTheByteOrderMarkFromMainPhp()
        {
            string config = Data + "vgt/protected/config/", php = config + "main.php";
            Directory.CreateDirectory(config);
            // UTF8Encoding(true) writes the byte order mark before the text.
            File.WriteAllText(php, "<?php\nreturn array();\n", new UTF8Encoding(true));
            try
            {
                StartAnalyzer();
                Assert.Equal("<?php\nreturn array();\n", File.ReadAllText(php, new UTF8Encoding(false)));
            }
            finally
            {
                Directory.Delete(config, true);
            }
        }
    }
}
