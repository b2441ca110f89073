/*
 * Builds a temporary tree shaped like build/: bin with its language, AppLang and www folders, the
 * main database with a company and a user row added, and a company database copied from the empty
 * template, all under one ini and one parameter.xml. One test checks that monitor.exe starts both
 * programs and restarts only the one that is killed; the other sends one device frame by HTTP
 * upload and follows it into the company database. Dispose kills every program run from this bin
 * and deletes the tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Xunit;

namespace ProgramTests
{
    /// <summary>
    /// The parts together, in a copy of build/ (bin and the analyzer's databases beside it) whose
    /// VsSrv.ini and parameter.xml serve both the server and the analyzer, with company ACME known to
    /// the main DB.
    /// </summary>
    public class SystemTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "system-" + Guid.NewGuid().ToString("N"));
        readonly string bin, companyDb;

        public SystemTests()
        {
            bin = Path.Combine(root, "bin");
            // The parent of BinDir is build/, the source of the databases; TrimEnd guards against
            // a trailing slash, which would make GetDirectoryName return bin itself.
            string build = Path.GetDirectoryName(Programs.BinDir.TrimEnd('/'));
            Programs.CopyBin(bin, "language", "AppLang", "www");
            string data = Path.Combine(root, "nginx-1.2.4", "yii"), mainDb = Path.Combine(data, "DB", "VSOGP_Main.db");
            string companies = Path.Combine(data, "vgt", "protected", "data");
            Directory.CreateDirectory(Path.GetDirectoryName(mainDb));
            Directory.CreateDirectory(companies);
            File.Copy(Path.Combine(build, "nginx-1.2.4", "yii", "DB", "VSOGP_Main.db"), mainDb);
            companyDb = Path.Combine(companies, "acme.db");
            File.Copy(Path.Combine(build, "nginx-1.2.4", "yii", "vgt", "protected", "data", "VSOGP_空.db"), companyDb);
            // db_name 'acme' matches the acme.db file copied above, and company 902 ties the user
            // row to that company.
            AnalyzerTests.Sql(mainDb, "INSERT INTO tbl_company(id,name,db_name) VALUES(902,'ACME','acme');"
                + "INSERT INTO tbl_user(company_id,type,role_id,db_name) VALUES(902,3,1,'acme');");
            // Backups go inside root, so Dispose removes them as well; Server points at NginxPort,
            // and the upload test posts to HttpPort 51922.
            File.WriteAllText(Path.Combine(bin, "VsSrv.ini"), "[Options]\r\nAutoPlan=23:30\r\nWELLARENBackup=" + root + "/back\r\n"
                + "NginxPort=51923\r\nHttpPort=51922\r\nHttpPort2=51924\r\nServer=http://127.0.0.1:51923\r\n");
            Programs.WriteParameter(bin, 51920);
        }

        public void Dispose()
        {
            // monitor is killed first, so it cannot start new copies while the other two are
            // killed.
            foreach (string name in new[] { "monitor", "IP_DataReceiver", "WELLARENAnalyzer" })
                Programs.KillAll(name, bin);
            Directory.Delete(root, true);
        }

        [Fact]
        public void TheWatchdogStartsBothProgramsAndRestartsAKilledOne()
        {
            // The monitor process is not kept; Dispose finds it by its command line.
            Programs.Start("monitor.exe", bin);
            Programs.WaitFor(() => Programs.Pids("IP_DataReceiver", bin).Length == 1 && Programs.Pids("WELLARENAnalyzer", bin).Length == 1, 20, "both programs");
            int server = Programs.Pids("IP_DataReceiver", bin)[0], analyzer = Programs.Pids("WELLARENAnalyzer", bin)[0];
            Process.GetProcessById(server).Kill();
            // The restart is seen as a server pid that differs from the one killed.
            Programs.WaitFor(() => Programs.Pids("IP_DataReceiver", bin).Any(pid => pid != server), 15, "the server's restart");
            // A further pass of the loop starts nothing while both run.
            Thread.Sleep(11000);
            // Exactly one server and the same analyzer pid show that nothing else was started or
            // restarted.
            Assert.Single(Programs.Pids("IP_DataReceiver", bin));
            Assert.Equal(new[] { analyzer }, Programs.Pids("WELLARENAnalyzer", bin));
        }

        [Fact]
        public void ADeviceUploadEndsUpInTheCompanyDb()
        {
            Programs.Start("IP_DataReceiver.exe", bin);
            Programs.Start("WELLARENAnalyzer.exe", bin);
            byte[] frame = HttpDeviceTests.Frame("IP2GPRS", 1, 1, 0x10, HttpDeviceTests.Group);
            // The upload is retried until the server's HTTP port accepts it, for up to 30 s.
            Programs.WaitFor(() =>
            {
                try { using (var web = new WebClient()) web.UploadData("http://127.0.0.1:51922/UPLOAD/", frame); return true; }
                catch (WebException) { return false; }
            }, 30, "the upload");
            // Sql returns the query output as text, so the count is compared as "1".
            Programs.WaitFor(() => AnalyzerTests.Sql(companyDb, "SELECT count(*) FROM tbl_record WHERE button_id='123456789ABC'") == "1", 60, "the record in acme.db");
            // The file moves to RecBack once its records are in.
            Programs.WaitFor(() => Directory.Exists(Path.Combine(bin, "RecBack")) && Directory.GetFiles(Path.Combine(bin, "RecBack"), "ACME_*.Rec").Length == 1, 10, "the file in RecBack");
            // Once analyzed, the record file no longer stays in TextRec.
            Assert.Empty(Directory.GetFiles(Path.Combine(bin, "TextRec")));
        }
    }
}
