/*
 * Runs a tray form that keeps a set of per-company SQLite patrol databases up to date: it plans
 * scheduled patrol windows, backs up and prunes each database, and imports the record files that
 * scanners leave in the TextRec folder. Loading the form starts the service. That start opens the
 * main database, reads the plan time and backup folder from VsSrv.ini, runs one backup and one
 * full plan, and then creates two System.Timers timers. The 53-second timer plans and backs up
 * once a day after the configured time. The 500 ms timer takes one .Rec file at a time: it plans
 * for that file's company, loads the file's lines into tbl_temp_record, matches them to scheduled
 * windows, and writes tbl_record, check updates, scanner rows, download-log rows and event
 * reports. The analysis and drowPlan flags keep the two kinds of work from starting while the
 * other runs, and every routine reuses the shared conn field for whichever company database it
 * opened last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using System.Xml;
using Microsoft.VisualBasic;

namespace ValnoTro
{
    public partial class MainForm : Form
    {

        /// <summary>
        /// Win32 call that writes key=val under [section] in an ini file. button1_Click uses it to
        /// store the plan time and the backup folder in VsSrv.ini next to the executable.
        /// </summary>
        [DllImport("kernel32")]
        private static extern bool WritePrivateProfileString(string section, string key, string val, string iniPath);

        /// <summary>
        /// Win32 call that copies the value of key into retVal, at most size characters, and falls
        /// back to def when the key is absent. Every caller passes an empty default, so a missing
        /// key reads back as an empty string.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(String section, String key, String def, StringBuilder retVal, int size, String filePath);

        /// <summary>
        /// pictureBox1_Click flips this. While it is true, both timers are enabled and the settings
        /// controls (time picker, path box and both buttons) are disabled.
        /// </summary>
        bool serverIsRun = false;//服务运作标示
        /// <summary>
        /// The hour and minute of the AutoPlan value, parsed when the service starts.
        /// timer_Table_Tick compares them with the clock, so a new value saved by button1_Click
        /// only takes effect at the next start.
        /// </summary>
        int hour = 0;//自动进行计划表时间
        int minute = 0;
        /// <summary>
        /// Base folder for VsSrv.ini, errLog.txt, Analysis.txt and the TextRec, RecBack, ErrRec,
        /// BackBIN and AppLang folders.
        /// </summary>
        string exePath = Application.StartupPath;
        // 为解析类创建的目录列表
        List<string> listName = new List<string>();
        // 解析目录中的数据
        bool analysis = false;
        // 解析线程在工作时，一次只计划一个计划表
        bool drowPlan = false;
        /// <summary>
        /// Dates in yyyy-MM-dd form on which the daily plan has already started. Entries are only
        /// ever added, so the list grows by one per planned day and a date is never planned twice
        /// by the timer.
        /// </summary>
        List<string> ExcuteDate = new List<string>();//计划表计划当日多计划表请求
        System.Timers.Timer drawTime;
        System.Timers.Timer analysisTime;
        /// <summary>
        /// The company database currently in use. PlanExcute, BackUpDB, Analysis and button1_Click
        /// each point it at a new file. get_table_seq, get_chkp_by_seq, getTagTypeName and
        /// get_site_id open and close whatever it points at, so it must be closed when they are
        /// called.
        /// </summary>
        SQLiteConnection conn;
        /// <summary>
        /// The main database that holds tbl_user, tbl_company and tbl_tagTotleCount. It is created
        /// when the service starts and opened and closed around each query.
        /// </summary>
        SQLiteConnection connMain;

        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads, so planning and parsing can
        /// run off the UI thread. With the cross-thread check switched off below, control access
        /// from those threads raises no exception.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            // 不检测线程安全
            Control.CheckForIllegalCrossThreadCalls = false;
        }
        // 主窗体加载

        #region private void MainForm_Load(object sender, EventArgs e)
        private void MainForm_Load(object sender, EventArgs e)
        {
            // Replaces the designer caption with one built from the assembly's product version.
            this.Text = "WELLAREN Analyzer(Stand) " + Application.ProductVersion;
            // Mono raises Load again whenever ShowInTaskbar re-creates the window; Windows raises it once.
            this.Load -= new System.EventHandler(this.MainForm_Load);
            // These handlers are attached here rather than in the designer. Load detaches itself,
            // so they are attached only once.
            this.nicon.Click += new EventHandler(nicon_Click);
            this.SizeChanged += new System.EventHandler(this.Form1_SizeChanged);

            // php 乱码问题
            DirectoryInfo mydir = new DirectoryInfo(System.Windows.Forms.Application.StartupPath);
            // The web application's config file is found under the parent of the start-up folder.
            // If it exists, a leading UTF-8 byte-order mark (EF BB BF) is stripped from it in
            // place.
            string mainfiles = mydir.Parent.FullName + "\\nginx-1.2.4\\yii\\vgt\\protected\\config\\main.php";
            if (File.Exists(mainfiles))
            {
                // The file is opened read-write so the same stream can be rewritten. The whole
                // file is read into memory first, so the three-byte check and the rewrite both
                // work from that copy.
                FileStream fileStream = new FileStream(mainfiles, FileMode.Open, FileAccess.ReadWrite);
                byte[] sourcecode = new byte[fileStream.Length];
                fileStream.Read(sourcecode, 0, (int)fileStream.Length);
                BinaryWriter fileWriter = null;
                // When the mark is present, the rest of the file is written back from offset 0.
                // Example: a 100-byte file gets 97 bytes written at offset 0.
                if (sourcecode[0] == 0xEF && sourcecode[1] == 0xBB && sourcecode[2] == 0xBF)
                {
                    fileWriter = new BinaryWriter(fileStream);
                    fileWriter.Seek(0, SeekOrigin.Begin);
                    fileWriter.Write(sourcecode, 3, sourcecode.Length - 3);
                    // Truncating is needed because writing 97 bytes over 100 would otherwise leave
                    // the last three old bytes at the end of the file.
                    fileStream.SetLength(sourcecode.Length - 3);
                    // Closing the BinaryWriter also closes fileStream, so the later
                    // fileStream.Close only has an effect when no mark was found.
                    fileWriter.Close();
                    fileWriter = null;
                }
                fileStream.Close();
                fileStream = null;
            }
            //开机自动启动
            pictureBox1_Click(sender, e);
        }
        # endregion

        // 服务启动/暂停
        #region private void pictureBox1_Click(object sender, EventArgs e)
        private void pictureBox1_Click(object sender, EventArgs e)
        {
            // Stop branch. It only disables the timers, so a tick that is already running finishes
            // its current plan or file. The timers exist here because serverIsRun only becomes
            // true in the start branch, which creates them.
            if (this.serverIsRun)
            {
                // The image is loaded from a path relative to the current directory, not from the
                // resources the designer used.
                pictureBox1.ImageLocation = "start.jpg";
                serverIsRun = false;
                drawTime.Enabled = false;
                analysisTime.Enabled = false;

                // The settings controls are re-enabled only while the service is stopped, so
                // changes made with button1 are saved while no timer work is running.
                dtp.Enabled = true;
                button1.Enabled = true;
                tbPath.Enabled = true;
                btnSel.Enabled = true;
            }
            else
            {

                serviceStartTime = DateTime.Now;
                DirectoryInfo mydir = new DirectoryInfo(System.Windows.Forms.Application.StartupPath);
                // Builds the main database path: the start-up folder's parent plus the fixed
                // relative path to VSOGP_Main.db.
                string connStr = mydir.Parent.FullName;
                connStr += "\\nginx-1.2.4\\yii\\DB\\VSOGP_Main.db";
                pictureBox1.ImageLocation = "stop.jpg";
                serverIsRun = true;
                // Both busy flags are cleared so the new timers can act at once.
                analysis = false;
                drowPlan = false;
                dtp.Enabled = false;
                button1.Enabled = false;
                tbPath.Enabled = false;
                btnSel.Enabled = false;
                // A new main connection is built on every start. It stays closed until each query
                // opens it.
                connMain = new SQLiteConnection("Data Source=" + connStr);
                StringBuilder temp = new StringBuilder(200);
                // AutoPlan is expected as hour:minute. Example: "02:30" gives hour 2 and minute
                // 30. An empty value, or one with no colon, throws here before the timers are
                // created.
                GetPrivateProfileString("Options ", "AutoPlan", "", temp, 200, exePath + "\\VsSrv.ini");
                hour = Convert.ToInt32(temp.ToString().Split(':')[0]);
                minute = Convert.ToInt32(temp.ToString().Split(':')[1]);
                // DateTime.Parse of a time-only string gives today's date at that time. Only the
                // time part matters, because the picker shows time only.
                dtp.Value = DateTime.Parse(temp.ToString());
                // Resets the buffer's length so the second read starts from an empty builder.
                temp.Remove(0, temp.Length);
                // The backup folder is only shown here. BackUpDB reads the same key again on each
                // run.
                GetPrivateProfileString("Options ", "WELLARENBackup", "", temp, 200, exePath + "\\VsSrv.ini");
                tbPath.Text = temp.ToString();
                // At start the backup runs first and then a full plan for all companies (type 1).
                // Both run synchronously inside the click, before any timer exists.
                BackUpDB();
                PlanExcute(1, null);
                // 53 seconds is under a minute, so every clock minute gets at least one tick. Each
                // minute of the plan window can therefore trigger the daily plan.
                drawTime = new System.Timers.Timer(53000);
                drawTime.Elapsed += new System.Timers.ElapsedEventHandler(timer_Table_Tick);
                drawTime.AutoReset = true; //设置是执行一次（false）还是一直执行(true)； 
                drawTime.Enabled = true; //是否执行System.Timers.Timer.Elapsed事件；
                // The 500 ms poll looks for record files. The handler turns the timer off while it
                // handles one file, so the next file is not picked up mid-parse.
                analysisTime = new System.Timers.Timer(500);
                analysisTime.Elapsed += new System.Timers.ElapsedEventHandler(timer_Analysis_Tick);
                analysisTime.AutoReset = true; //设置是执行一次（false）还是一直执行(true)； 
                analysisTime.Enabled = true; //是否执行System.Timers.Timer.Elapsed事件；
            }
        }
        #endregion
        DateTime serviceStartTime;
        // 画计划表触发器
        #region private void timer_Table_Tick(object sender, EventArgs e)
        private void timer_Table_Tick(object sender, EventArgs e)
        {
            // Plans once per day. The date must not be in ExcuteDate, the hour must equal hour,
            // and the minute must be strictly greater than minute. Example with 02:30: a tick at
            // 02:30:40 does nothing, one at 02:31:10 plans, and from 03:00 the day is missed. If a
            // plan or parse is running for that whole hour, no plan happens that day.
            DateTime currentTimeP = DateTime.Now;
            if (ExcuteDate.Contains(DateTime.Now.ToString("yyyy-MM-dd")))
            { }
            else if (currentTimeP.Hour == hour && currentTimeP.Minute > minute)
            {
                if (!this.drowPlan)
                {
                    if (!this.analysis)//没有在解析，才计划
                    {
                        // The date is recorded before planning. PlanExcute logs its errors and
                        // returns, so a failed plan is not retried that day.
                        ExcuteDate.Add(DateTime.Now.ToString("yyyy-MM-dd"));
                        // The timer is stopped while planning and backing up. Enabling it again
                        // restarts its 53-second interval.
                        drawTime.Enabled = false;
                        PlanExcute(1, null);
                        // The daily order is plan then backup, the reverse of the order used at
                        // service start.
                        BackUpDB();
                        drawTime.Enabled = true;
                    }
                }
            }
        }
        #endregion

        #region private void PlanExcute(int type, string name)
        /// <summary>
        /// Generates schedule windows. Type 1 covers every company database. Type 2 covers only the
        /// company named by the file name before its first underscore. For each database, activated
        /// schedules whose latest_date is on or before tomorrow get tbl_sch_chk rows, plus
        /// tbl_sch_chk_chkp rows per checkpoint, for each qualifying date from latest_date through
        /// tomorrow. latest_date is then moved forward so the next run starts after the planned
        /// range.
        /// </summary>
        private void PlanExcute(int type, string name)
        {
            // drowPlan stays true for the whole run. Analysis ticks wait while it is set, and the
            // daily timer skips.
            this.drowPlan = true;
            // Holds the path of the database being planned, so the error log names the database
            // where planning stopped.
            string client_db = null;
            try
            {
                connMain.Open();
                SQLiteCommand sqlcm = new SQLiteCommand();
                sqlcm.Connection = connMain;
                StringBuilder sb = new StringBuilder();
                // Company databases come from the main database's tbl_user rows that match the
                // type and role values in this query, ordered by db_name.
                sb.Append("SELECT db_name FROM tbl_user WHERE type = 3 AND role_id = 1 ");
                if (type == 2)
                {
                    // For type 2, the company is the file name's text before the first underscore.
                    // Example: "...\TextRec\ABC_0001.Rec" gives "ABC". Quotes are doubled so the
                    // name stays inside its literal.
                    string[] tempName = name.Split('\\', '/');
                    string tmpname = tempName[tempName.Length - 1];
                    string companyName = tmpname.Split('_')[0];
                    sb.Append(" AND company_id = (SELECT id FROM tbl_company WHERE name='").Append(companyName.Replace("'", "''")).Append("') ");
                }
                sb.Append(" ORDER BY db_name ");
                sqlcm.CommandText = sb.ToString();

                SQLiteDataReader sqlrd = sqlcm.ExecuteReader();
                List<string> connList = new List<string>();
                DirectoryInfo mydir = new DirectoryInfo(Application.StartupPath);
                string dbFilePath = mydir.Parent.FullName;
                dbFilePath += "\\nginx-1.2.4\\yii\\vgt\\protected\\data\\";
                // The shared VSOGP.db is planned first whenever it exists, even for type 2. Listed
                // databases whose file is missing are skipped silently.
                if (File.Exists(dbFilePath + "VSOGP.db"))
                    connList.Add(dbFilePath + "VSOGP.db");
                while (sqlrd.Read())
                {
                    if (File.Exists(dbFilePath + sqlrd.GetString(0) + ".db"))
                        connList.Add(dbFilePath + sqlrd.GetString(0) + ".db");
                }
                sqlrd.Close();
                connMain.Close();

                for (int i = 0; i < connList.Count; i++)
                {
                    // The shared conn field is repointed for each database. get_table_seq below
                    // reads from this same database.
                    conn = new SQLiteConnection("Data Source=" + connList[i] + ";");
                    conn.Open();
                    SQLiteCommand cm = new SQLiteCommand();
                    cm.Connection = conn;
                    // 当前日期的下一天 进行计划
                    // 排程表被更改，更新latest_date为当前日期+1天，重新计划
                    DateTime currentTime = DateTime.Now;

                    client_db = connList[i];

                    // The cutoff is tomorrow's date. Schedules whose latest_date is on or before
                    // it still have days to plan.
                    currentTime = currentTime.AddDays(1);
                    string currentDate = currentTime.ToString("yyyy-MM-dd");

                    StringBuilder table_sb = new StringBuilder();
                    // One row per schedule checkpoint: schedule columns, detail window and tag
                    // name. Ordering by schedule id then detail id keeps each schedule's rows
                    // together, which the grouping loop below depends on.
                    table_sb.Append("SELECT a.id, a.site_id, a.start_time, a.end_time, a.tolerance, a.Sunday, a.Monday, a.Tuesday, a.Wednesday, a.Thursday,");
                    table_sb.Append("a.Friday, a.Saturday, a.latest_date, a.equ_distribution, a.duration, a.[group_id], a.[guard_id0],");
                    table_sb.Append("a.type, a.start_date, a.end_date, a.wmStart, a.wmEnd, a.loopDuration,");
                    table_sb.Append("b.[begin_time], b.[end_time], b.[button_id], c.name ");
                    table_sb.Append("FROM tbl_sch a, tbl_sch_detail b, tbl_ibutton c ");
                    table_sb.Append("WHERE a.activated = 1 AND a.latest_date <= '").Append(currentDate).Append("' ");
                    // When end_date is set, a schedule is only selected while latest_date has not
                    // passed it. Without end_date the condition is always true.
                    table_sb.Append("AND CASE WHEN a.[end_date] is not null then  a.latest_date <= a.end_date else 1=1 end  ");
                    // Details without a begin or end time are excluded. A schedule with no usable
                    // detail does not appear at all and its latest_date is not changed.
                    table_sb.Append("AND a.[id]= b.[sch_id] AND b.[button_id] = c.[button_id] AND b.[begin_time] is not null AND b.[end_time] is not null ");
                    table_sb.Append("ORDER BY a.[id], b.[id] ");
                    cm.CommandText = table_sb.ToString();
                    table_sb.Remove(0, table_sb.Length);
                    SQLiteDataReader table_sqlrd = cm.ExecuteReader();
                    List<string[]> schs = new List<string[]>();
                    List<string[]> points = new List<string[]>();
                    // Maps schedule id to its list of checkpoint arrays (detail begin, detail end,
                    // button id, tag name).
                    Hashtable tHash = new Hashtable();
                    int tableId = 0;
                    int detailCount = 0;

                    // Groups rows by schedule id. When the id changes, the previous id's points
                    // are stored. detailCount is non-zero once any row has been read, so the very
                    // first change stores nothing. Example: rows for ids 5, 5, 7 store two points
                    // under 5 when the 7 row arrives, and the 7 group is stored after the loop.
                    while (table_sqlrd.Read())
                    {
                        if (tableId != table_sqlrd.GetInt32(0))
                        {
                            if (detailCount != 0)
                            {
                                tHash.Add(tableId, points);
                                points = new List<string[]>();
                            }
                            tableId = table_sqlrd.GetInt32(0);
                            // Schedule array layout: 0 id, 1 site, 2 start time, 3 end time, 4
                            // tolerance, 5 to 11 the Sunday to Saturday flags as "True"/"False",
                            // 12 latest_date, 13 equ_distribution, 14 duration, 15 group, 16
                            // guard, 17 type, 18 start_date, 19 end_date, 20 wmStart, 21 wmEnd, 22
                            // loopDuration.
                            string[] sch = new string[23];
                            sch[0] = table_sqlrd.GetInt32(0).ToString();
                            sch[1] = table_sqlrd.GetInt32(1).ToString();
                            sch[2] = table_sqlrd.IsDBNull(2) ? null : table_sqlrd.GetString(2);
                            sch[3] = table_sqlrd.IsDBNull(3) ? null : table_sqlrd.GetString(3);
                            sch[4] = table_sqlrd.GetInt32(4).ToString();
                            sch[5] = table_sqlrd.GetBoolean(5).ToString();
                            sch[6] = table_sqlrd.GetBoolean(6).ToString();
                            sch[7] = table_sqlrd.GetBoolean(7).ToString();
                            sch[8] = table_sqlrd.GetBoolean(8).ToString();
                            sch[9] = table_sqlrd.GetBoolean(9).ToString();
                            sch[10] = table_sqlrd.GetBoolean(10).ToString();
                            sch[11] = table_sqlrd.GetBoolean(11).ToString();
                            // latest_date is stored as text in the current culture and parsed back
                            // with Convert.ToDateTime in the same culture below.
                            sch[12] = table_sqlrd.GetDateTime(12).ToString();
                            sch[13] = table_sqlrd.GetBoolean(13).ToString();
                            sch[14] = table_sqlrd.GetInt32(14).ToString();
                            sch[15] = table_sqlrd.IsDBNull(15) ? null : table_sqlrd.GetInt32(15).ToString();
                            sch[16] = table_sqlrd.IsDBNull(16) ? null : table_sqlrd.GetString(16);
                            // A schedule with no type is treated as type 0, the weekly-flag
                            // schedule.
                            sch[17] = table_sqlrd.IsDBNull(17) ? "0" : table_sqlrd.GetInt32(17).ToString();
                            sch[18] = table_sqlrd.GetString(18);
                            sch[19] = table_sqlrd.IsDBNull(19) ? null : table_sqlrd.GetString(19);
                            sch[20] = table_sqlrd.IsDBNull(20) ? null : table_sqlrd.GetInt32(20).ToString();
                            sch[21] = table_sqlrd.IsDBNull(21) ? null : table_sqlrd.GetInt32(21).ToString();
                            sch[22] = table_sqlrd.IsDBNull(22) ? null : table_sqlrd.GetInt32(22).ToString();

                            schs.Add(sch);
                        }
                        string[] linePoint = new string[4];
                        linePoint[0] = table_sqlrd.IsDBNull(23) ? null : table_sqlrd.GetString(23);
                        linePoint[1] = table_sqlrd.IsDBNull(24) ? null : table_sqlrd.GetString(24);
                        linePoint[2] = table_sqlrd.GetString(25);
                        linePoint[3] = table_sqlrd.GetString(26);
                        points.Add(linePoint);
                        detailCount++;
                    }
                    // Stores the last group. When the query returned nothing, this stores an empty
                    // list under id 0, and no schedule uses that entry.
                    tHash.Add(tableId, points);
                    table_sqlrd.Close();
                    // conn is closed before get_table_seq, which opens it itself.
                    conn.Close();
                    // loop处理
                    List<string> sqlList = new List<string>();
                    int schCount = schs.Count;
                    // runEndTime is midnight two days ahead and is used as an exclusive bound, so
                    // planning reaches the end of tomorrow.
                    DateTime runTime = DateTime.Now;
                    runTime = runTime.Date;
                    DateTime runEndTime = runTime.AddDays(2);
                    // New tbl_sch_chk ids are predicted from the AUTOINCREMENT counter in
                    // sqlite_sequence plus one, and increased per insert, so the checkpoint rows
                    // can name their parent before any insert runs. This only holds while nothing
                    // else inserts into tbl_sch_chk of this database before the batch commits.
                    int nextSeq = get_table_seq("tbl_sch_chk") + 1;
                    for (int k = 0; k < schCount; k++)
                    {
                        // Lets the form handle pending window messages between schedules, which
                        // matters when planning runs on the UI thread at service start.
                        System.Windows.Forms.Application.DoEvents();
                        string outDate = "False";//排程表不属于今天输出false
                        // d is the number of days from latest_date up to the exclusive end.
                        // Example: latest_date 2024-05-08 and today 2024-05-10 give an end of
                        // 05-12 and d = 4, so 05-08 through 05-11 are examined.
                        runTime = Convert.ToDateTime(schs[k][12]);
                        DateTime date1 = runTime.Date;
                        TimeSpan days = runEndTime - date1;
                        int d = days.Days;
                        runTime = Convert.ToDateTime(schs[k][12]);
                        string runLDate = runTime.ToString("yyyy-MM-dd");
                        int count = 0;
                        // Each pass examines one date. count rises on every path, including the
                        // end_date skip, so the loop always ends after d passes.
                        while (count < d)
                        {
                            string dateWeek = date1.DayOfWeek.ToString();
                            //判断排程表哪些日子执行
                            if (schs[k][17] == "0")
                            {
                                switch (dateWeek)
                                {
                                    case "Monday":
                                        outDate = schs[k][6];
                                        break;
                                    case "Tuesday":
                                        outDate = schs[k][7];
                                        break;
                                    case "Wednesday":
                                        outDate = schs[k][8];
                                        break;
                                    case "Thursday":
                                        outDate = schs[k][9];
                                        break;
                                    case "Friday":
                                        outDate = schs[k][10];
                                        break;
                                    case "Saturday":
                                        outDate = schs[k][11];
                                        break;
                                    case "Sunday":
                                        outDate = schs[k][5];
                                        break;
                                }
                            }
                            else if (schs[k][17] == "1")
                            {
                                // Type 1 plans the one weekday whose number (0 = Sunday through 6
                                // = Saturday) equals wmStart. Example: wmStart "3" plans
                                // Wednesdays. Every other day is set to a value that is not
                                // "True", and only "True" is planned.
                                switch (dateWeek)
                                {
                                    case "Monday":
                                        if (schs[k][20] == "1")
                                        {
                                            outDate = "True";
                                        }
                                        else
                                        {
                                            outDate = "Flase";
                                        }
                                        break;
                                    case "Tuesday":
                                        if (schs[k][20] == "2")
                                        {
                                            outDate = "True";
                                        }
                                        else
                                        {
                                            outDate = "Flase";
                                        }
                                        break;
                                    case "Wednesday":
                                        if (schs[k][20] == "3")
                                        {
                                            outDate = "True";
                                        }
                                        else
                                        {
                                            outDate = "Flase";
                                        }
                                        break;
                                    case "Thursday":
                                        if (schs[k][20] == "4")
                                        {
                                            outDate = "True";
                                        }
                                        else
                                        {
                                            outDate = "Flase";
                                        }
                                        break;
                                    case "Friday":
                                        if (schs[k][20] == "5")
                                        {
                                            outDate = "True";
                                        }
                                        else
                                        {
                                            outDate = "Flase";
                                        }
                                        break;
                                    case "Saturday":
                                        if (schs[k][20] == "6")
                                        {
                                            outDate = "True";
                                        }
                                        else
                                        {
                                            outDate = "Flase";
                                        }
                                        break;
                                    case "Sunday":
                                        if (schs[k][20] == "0")
                                        {
                                            outDate = "True";
                                        }
                                        else
                                        {
                                            outDate = "Flase";
                                        }
                                        break;
                                }
                            }
                            else if (schs[k][17] == "2")
                            {
                                // Type 2 is monthly: wmStart is a day of the month, and 29 is
                                // replaced by the month's last day. Example: a "29" schedule runs
                                // on 02-28 in 2023 and on 04-30 in April. Values 30 and 31 are
                                // taken literally, so they skip months that lack that day.
                                int dateday = 0;
                                if (schs[k][20] == "29")
                                {
                                    // Last day of the month: first of the month, plus one month,
                                    // minus one day. Example: 2024-02-14 gives 02-01, then 03-01,
                                    // then 02-29, so dateday is 29.
                                    DateTime monthEnd = date1.AddDays(1 - date1.Day);
                                    monthEnd = monthEnd.AddMonths(1);
                                    monthEnd = monthEnd.AddDays(-1);
                                    dateday = monthEnd.Day;
                                }
                                else
                                {
                                    dateday = Convert.ToInt32(schs[k][20]);
                                }
                                if (date1.Day == dateday)
                                {
                                    outDate = "True";
                                }
                                else
                                {
                                    outDate = "Flase";
                                }
                            }
                            else if (schs[k][17] == "3")
                            {
                                // Type 3 plans only the date held in runLDate. Each window moves
                                // runLDate to the next window's start, so one pass can chain
                                // several windows.
                                DateTime latestDate = Convert.ToDateTime(runLDate);
                                if (latestDate.Date == date1.Date)
                                {
                                    outDate = "True";
                                }
                                else
                                {
                                    outDate = "Flase";
                                }
                            }
                            if (outDate == "True")
                            {
                                //日程计划表的开始时间
                                DateTime outStartTime = new DateTime();
                                DateTime outEndTime = new DateTime();
                                // Type 0 window: the start time on the planned date up to the end
                                // time. When the start time is later than the end time, the end
                                // falls on the next day. Example: 22:00–06:00 planned on the 5th
                                // runs from the 5th 22:00 to the 6th 06:00.
                                if (schs[k][17] == "0")
                                {
                                    // The start time is attached to the planned date. The start
                                    // and end are also parsed as times of day alone, only to
                                    // compare them.
                                    outStartTime = Convert.ToDateTime(date1.ToString("yyyy-MM-dd") + " " + schs[k][2]);
                                    DateTime schStart = Convert.ToDateTime(schs[k][2]);
                                    DateTime schEnd = Convert.ToDateTime(schs[k][3]);
                                    if (schStart > schEnd)
                                    {
                                        DateTime nextDay = date1.AddDays(1);
                                        outEndTime = Convert.ToDateTime(nextDay.ToString("yyyy-MM-dd") + " " + schs[k][3]);
                                    }
                                    else
                                    {
                                        outEndTime = Convert.ToDateTime(date1.ToString("yyyy-MM-dd") + " " + schs[k][3]);
                                    }
                                }
                                else if (schs[k][17] == "1")
                                {
                                    //日程计划表的开始时间
                                    outStartTime = Convert.ToDateTime(date1.ToString("yyyy-MM-dd") + " 00:00:00");
                                    // Type 1 window: midnight of the start weekday through
                                    // 23:59:59 of the wmEnd weekday. Example: wmStart 5 (Friday)
                                    // and wmEnd 1 (Monday) give dayadd -4, wrapped to 3, so the
                                    // window runs from Friday 00:00 to Monday 23:59:59. runLDate
                                    // becomes the end date.
                                    int wmEnd = Convert.ToInt32(schs[k][21]);
                                    int dayadd = wmEnd - Convert.ToInt32(schs[k][20]);
                                    if (dayadd < 0)
                                    {
                                        dayadd = 7 + dayadd;
                                    }
                                    outEndTime = Convert.ToDateTime(date1.ToString("yyyy-MM-dd") + " 23:59:59");
                                    outEndTime = outEndTime.AddDays(dayadd);
                                    runLDate = outEndTime.ToString("yyyy-MM-dd");
                                }
                                else if (schs[k][17] == "2")
                                {
                                    //日程计划表的开始时间
                                    outStartTime = Convert.ToDateTime(date1.ToString("yyyy-MM-dd") + " 00:00:00");
                                    // Type 2 window: midnight of the start day through 23:59:59 of
                                    // the end day. An end of 29 means the month's last day, as
                                    // above. When the end day is on or after today's day, the
                                    // window stays in this month.
                                    int endDay = 0;
                                    if (schs[k][21] == "29")
                                    {
                                        DateTime monthEnd = date1.AddDays(1 - date1.Day);
                                        monthEnd = monthEnd.AddMonths(1);
                                        monthEnd = monthEnd.AddDays(-1);
                                        endDay = monthEnd.Day;
                                    }
                                    else
                                    {
                                        endDay = Convert.ToInt32(schs[k][21]);
                                    }
                                    int dayadd = endDay - (date1.Day);
                                    if (dayadd < 0)
                                    {
                                        // When the end day is before the start day, the window
                                        // crosses into the next month. Example: start 2024-01-25
                                        // with endDay 5: 02-25 minus 25 days gives 01-31, plus 6
                                        // days gives 02-06 00:00, minus one second gives 02-05
                                        // 23:59:59.
                                        DateTime nextMonth = outStartTime.AddMonths(1);
                                        DateTime monthEnd = nextMonth.AddDays(-outStartTime.Day);

                                        outEndTime = monthEnd.AddDays(endDay + 1);
                                        outEndTime = outEndTime.AddSeconds(-1);
                                    }
                                    else
                                    {
                                        outEndTime = Convert.ToDateTime(date1.ToString("yyyy-MM-dd") + " 23:59:59");
                                        outEndTime = outEndTime.AddDays(dayadd);
                                    }
                                    runLDate = outEndTime.ToString("yyyy-MM-dd");
                                }
                                else if (schs[k][17] == "3")
                                {
                                    //日程计划表的开始时间
                                    outStartTime = Convert.ToDateTime(date1.ToString("yyyy-MM-dd") + " 00:00:00");
                                    // Type 3 window: counts forward from the start day, one day at
                                    // a time, until loopDuration weekday-flagged days have been
                                    // counted. The window ends one second before the day after the
                                    // last counted day. Example: Monday to Friday flagged,
                                    // loopDuration 3, start Thursday: Thursday, Friday and Monday
                                    // are counted, so the window ends Monday 23:59:59.
                                    DateTime day = outStartTime;
                                    int flaggedDays = 0;
                                    while (true)
                                    {
                                        string outDatepd = "False";//排程表不属于今天输出false
                                        string dateWeek1 = day.DayOfWeek.ToString();
                                        switch (dateWeek1)
                                        {
                                            case "Monday":
                                                outDatepd = schs[k][6];
                                                break;
                                            case "Tuesday":
                                                outDatepd = schs[k][7];
                                                break;
                                            case "Wednesday":
                                                outDatepd = schs[k][8];
                                                break;
                                            case "Thursday":
                                                outDatepd = schs[k][9];
                                                break;
                                            case "Friday":
                                                outDatepd = schs[k][10];
                                                break;
                                            case "Saturday":
                                                outDatepd = schs[k][11];
                                                break;
                                            case "Sunday":
                                                outDatepd = schs[k][5];
                                                break;
                                        }
                                        if (outDatepd == "True")
                                        {
                                            flaggedDays++;
                                        }
                                        day = day.AddDays(1);

                                        // A null loopDuration converts to 0, which ends the window
                                        // after the first day examined.
                                        if (flaggedDays >= Convert.ToInt32(schs[k][22]))
                                        {
                                            outEndTime = day.AddSeconds(-1);
                                            // After the window ends, moves forward to the next
                                            // flagged day, which becomes runLDate and so the start
                                            // of the next window. In the example above, Tuesday is
                                            // flagged, so runLDate becomes that Tuesday.
                                            while (true)
                                            {
                                                string outDatepd1 = "False";//排程表不属于今天输出false
                                                string dateWeek2 = day.DayOfWeek.ToString();
                                                switch (dateWeek2)
                                                {
                                                    case "Monday":
                                                        outDatepd1 = schs[k][6];
                                                        break;
                                                    case "Tuesday":
                                                        outDatepd1 = schs[k][7];
                                                        break;
                                                    case "Wednesday":
                                                        outDatepd1 = schs[k][8];
                                                        break;
                                                    case "Thursday":
                                                        outDatepd1 = schs[k][9];
                                                        break;
                                                    case "Friday":
                                                        outDatepd1 = schs[k][10];
                                                        break;
                                                    case "Saturday":
                                                        outDatepd1 = schs[k][11];
                                                        break;
                                                    case "Sunday":
                                                        outDatepd1 = schs[k][5];
                                                        break;
                                                }
                                                if (outDatepd1 == "True")
                                                {
                                                    break;
                                                }
                                                day = day.AddDays(1);
                                            }
                                            runLDate = day.ToString("yyyy-MM-dd");
                                            break;
                                        }
                                    }
                                }

                                // Once the planned day has passed end_date, no window is produced,
                                // but the day still counts.
                                if (schs[k][19] != null)
                                {
                                    if (date1 > Convert.ToDateTime(schs[k][19]).Date)
                                    {
                                        count++;
                                        continue;
                                    }
                                }
                                // Every schedule in schs has a stored group, so this lookup finds
                                // a list.
                                List<string[]> chkPointsList = (List<string[]>)tHash[Convert.ToInt32(schs[k][0])];

                                // The predicted id of the tbl_sch_chk row built next. Its
                                // checkpoint rows below refer to it.
                                int chk_id = nextSeq;
                                nextSeq += 1;
                                table_sb.Append("INSERT INTO tbl_sch_chk(schedule_id, schedule_type, begin_time, end_time, omision_count, ");
                                table_sb.Append("overtime_count, elapsed_time, event_count,site_id, chkp_cnt, sch_guard_id, sch_group_id) VALUES(");
                                table_sb.Append(schs[k][0]); // schedule id
                                table_sb.Append(", ").Append(schs[k][17]); // schedule type
                                table_sb.Append(", '").Append(outStartTime.ToString("yyyy-MM-dd HH:mm:ss")).Append("'");
                                table_sb.Append(", '").Append(outEndTime.ToString("yyyy-MM-dd HH:mm:ss")).Append("'");
                                // omision_count starts at the checkpoint count, so every
                                // checkpoint counts as missed until Analysis matches a scan to it
                                // and lowers the count.
                                table_sb.Append(", ").Append(chkPointsList.Count); // omision count
                                table_sb.Append(", 0,0,0,").Append(schs[k][1]); // site id
                                table_sb.Append(", ").Append(chkPointsList.Count); // chkp count 
                                // The guard id is quoted and escaped. The group id is numeric and
                                // appended as is. Both become NULL when the schedule has none.
                                if (schs[k][16] != null) table_sb.Append(", '").Append(SqlText(schs[k][16])).Append("'");
                                else table_sb.Append(", NULL"); // guard id
                                if (schs[k][15] != null) table_sb.Append(", ").Append(schs[k][15]);
                                else table_sb.Append(", NULL"); // group id
                                table_sb.Append("); ");
                                sqlList.Add(table_sb.ToString()); // 保存该sql
                                table_sb.Remove(0, table_sb.Length);

                                int chkpCount = chkPointsList.Count;
                                for (int m = 0; m < chkpCount; m++)
                                {
                                    // The checkpoint window is the detail's begin and end times of
                                    // day placed on the planned date. The tolerance is added, cut
                                    // to time of day, then taken off again. Example: begin 08:00,
                                    // end 09:00, tolerance 5 on 2024-05-10 gives 05-10 08:00 to
                                    // 05-10 09:00.
                                    DateTime startTime = Convert.ToDateTime(chkPointsList[m][0]).AddMinutes(Convert.ToInt32(schs[k][4]));
                                    DateTime endTime = Convert.ToDateTime(chkPointsList[m][1]).AddMinutes(-Convert.ToInt32(schs[k][4]));
                                    string startTimeStrList = startTime.ToString("yyyy-MM-dd HH:mm:ss").Split(' ')[1];
                                    string endTimeStrList = endTime.ToString("yyyy-MM-dd HH:mm:ss").Split(' ')[1];
                                    DateTime startTimeDateList = Convert.ToDateTime(date1.ToString("yyyy-MM-dd") + " " + startTimeStrList).AddMinutes(-Convert.ToInt32(schs[k][4]));
                                    DateTime endTimeDateList = Convert.ToDateTime(date1.ToString("yyyy-MM-dd") + " " + endTimeStrList).AddMinutes(Convert.ToInt32(schs[k][4]));

                                    // A window whose start is later than its end ends on the next
                                    // day. Example: 22:00 to 02:00 on the 10th runs from the 10th
                                    // 22:00 to the 11th 02:00.
                                    if (startTimeDateList > endTimeDateList) endTimeDateList = endTimeDateList.AddDays(1);
                                    table_sb.Append("INSERT INTO tbl_sch_chk_chkp(sch_chk_id, checkpoint_id, omited, overtime, begin_time,");
                                    table_sb.Append("end_time, site_id, tag_name, sch_guard_id, sch_group_id) VALUES(");
                                    table_sb.Append(chk_id);
                                    // Each checkpoint row is keyed by the button id and starts as
                                    // missed (omited 1) and not late (overtime 0). Analysis
                                    // changes these when a scan matches.
                                    table_sb.Append(", '").Append(SqlText(chkPointsList[m][2])).Append("'");
                                    table_sb.Append(", 1,0");
                                    table_sb.Append(", '").Append(startTimeDateList.ToString("yyyy-MM-dd HH:mm:ss")).Append("'");
                                    // Type 0 checkpoints keep their own end time. The other types
                                    // end with the whole window, so a scan anywhere in a multi-day
                                    // window counts.
                                    if (schs[k][17] == "0") table_sb.Append(", '").Append(endTimeDateList.ToString("yyyy-MM-dd HH:mm:ss")).Append("'");
                                    else table_sb.Append(", '").Append(outEndTime.ToString("yyyy-MM-dd HH:mm:ss")).Append("'");
                                    table_sb.Append(", ").Append(schs[k][1]);
                                    table_sb.Append(", '").Append(chkPointsList[m][3].Replace("'", "''")).Append("'");
                                    if (schs[k][16] != null) table_sb.Append(", '").Append(SqlText(schs[k][16])).Append("'");
                                    else table_sb.Append(", NULL"); // guard id
                                    if (schs[k][15] != null) table_sb.Append(", ").Append(schs[k][15]);
                                    else table_sb.Append(", NULL"); // group id
                                    table_sb.Append(");");
                                    sqlList.Add(table_sb.ToString()); // 保存该sql
                                    table_sb.Remove(0, table_sb.Length);
                                }
                            }
                            // Moves to the next date. The end_date skip above continues without
                            // this step, but the loop still ends because count rises there too.
                            date1 = date1.AddDays(1);
                            count++;
                        }
                        // Types 1 to 3 store runLDate: the last window's end date for types 1 and
                        // 2, the next start for type 3, and the original date when no window was
                        // produced. Type 0 stores the day after tomorrow. Example: on 05-10 it
                        // stores 05-12, so the next run starts there.
                        if (schs[k][17] != "0")
                        {
                            table_sb.Append("UPDATE tbl_sch SET latest_date = '").Append(runLDate).Append("' WHERE ID=").Append(schs[k][0]).Append("; ");
                        }
                        else
                        {
                            table_sb.Append("UPDATE tbl_sch SET latest_date = '").Append(DateTime.Now.AddDays(2).ToString("yyyy-MM-dd")).Append("' WHERE ID=").Append(schs[k][0]).Append("; ");
                        }
                        sqlList.Add(table_sb.ToString()); // 保存该sql
                        table_sb.Remove(0, table_sb.Length);
                        // Statements pile up per database and are written in one transaction once
                        // there are more than 5000. The count is checked only after a whole
                        // schedule, so a batch can be larger than 5000.
                        if (sqlList.Count > 5000)
                        {
                            conn.Open();
                            SQLiteTransaction tran = conn.BeginTransaction();
                            cm.CommandText = "select count(*) from tbl_config;";
                            cm.Transaction = tran;

                            //将循环所拼写的sql语句提交执行
                            try
                            {
                                //执行插入
                                for (int m = 0; m < sqlList.Count; m++)
                                {
                                    cm.CommandText = sqlList[m];
                                    cm.ExecuteNonQuery();
                                }

                                tran.Commit();
                            }
                            catch
                            {
                                tran.Rollback();
                                // The rolled-back rows free their ids, so later ids are predicted anew.
                                conn.Close();
                                nextSeq = get_table_seq("tbl_sch_chk") + 1;
                            }
                            finally
                            {
                                // The list is emptied even after a rollback, so the rolled-back
                                // windows are dropped. Their schedules' latest_date updates were
                                // in the same batch, so those dates are planned again next time.
                                sqlList.Clear();
                                //连接一定要放在Finally 里面, 无论成功, 失败, 出错都要断开连接
                                conn.Close();
                            }
                        }
                    } // end for

                    // The rest of the statements are written once per database. A failure here is
                    // rolled back silently, and latest_date stays unchanged for every schedule in
                    // the batch, so those dates are planned again on the next run.
                    if (sqlList.Count > 0)
                    {
                        conn.Open();
                        SQLiteTransaction tran = conn.BeginTransaction();
                        cm.CommandText = "select count(*) from tbl_config;";
                        cm.Transaction = tran;
                        //将循环所拼写的sql语句提交执行
                        try
                        {
                            //执行插入
                            for (int m = 0; m < sqlList.Count; m++)
                            {
                                cm.CommandText = sqlList[m];
                                cm.ExecuteNonQuery();
                            }
                            tran.Commit();
                        }
                        catch
                        {
                            tran.Rollback();
                        }
                        finally
                        {
                            sqlList.Clear();
                            //连接一定要放在Finally 里面, 无论成功, 失败, 出错都要断开连接
                            conn.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other exception ends planning for this run, so the remaining databases are
                // skipped until the next plan.
                conn.Close();
                connMain.Close();
                string fileName = exePath + "\\errLog.txt";
                string errMsg = DateTime.Now + "   " + client_db + "  画计划表:"+ex.Message;
                if (!File.Exists(fileName))
                {
                    // File.Create makes an empty file, or truncates an existing one, and Close
                    // releases the handle before appending.
                    File.Create(fileName).Close();
                }
                else
                {
                    FileInfo myfile = new FileInfo(fileName);
                    // The size is counted in whole megabytes by integer division, so the log is
                    // only reset from 6 MB up. Example: 5.9 MB gives 5 and is kept; 6.0 MB gives 6
                    // and is emptied.
                    int sizeMB = (int)(myfile.Length / 1024 / 1024);
                    if (sizeMB > 5)
                    {
                        File.Create(fileName).Close();
                    }
                }
                using (StreamWriter sw = File.AppendText(fileName))
                {
                    sw.WriteLine(errMsg);
                }
            }
            // Cleared after both success and a logged error, so the timers can act again.
            drowPlan = false;
        }
        #endregion

        #region private void BackUpDB()
        /// <summary>
        /// Backs up and prunes each company database. Companies come from tbl_company here, while
        /// PlanExcute takes databases from tbl_user. For each one, tbl_config decides whether a
        /// backup is due. A due database is copied to the backup folder, loses rows older than its
        /// keep period, gets a new latest_back_date and is vacuumed. Files older than 30 days in
        /// BackBIN and RecBack are deleted at the end. drowPlan is set for the whole run, so
        /// parsing waits.
        /// </summary>
        private void BackUpDB()
        {
            this.drowPlan = true;
            try
            {
                connMain.Open();
                SQLiteCommand sqlcm = new SQLiteCommand();
                sqlcm.Connection = connMain;
                StringBuilder sb = new StringBuilder();
                sb.Append("SELECT a.name,a.db_name FROM tbl_company a order  by id");
                sqlcm.CommandText = sb.ToString();
                SQLiteDataReader sqlrd = sqlcm.ExecuteReader();
                List<string> connList = new List<string>();
                // Filled in step with connList, so the same index gives a database file and its
                // company name.
                List<string> companyList = new List<string>();
                DirectoryInfo mydir = new DirectoryInfo(System.Windows.Forms.Application.StartupPath);
                string dbFilePath = mydir.Parent.FullName;
                dbFilePath += "\\nginx-1.2.4\\yii\\vgt\\protected\\data\\";
                while (sqlrd.Read())
                {
                    if (File.Exists(dbFilePath + sqlrd.GetString(1) + ".db"))
                    {
                        connList.Add(dbFilePath + sqlrd.GetString(1) + ".db");//链接文件名
                        companyList.Add(sqlrd.GetString(0));//公司名
                    }
                }
                sqlrd.Close();
                connMain.Close();
                string iniPath = exePath + "\\VsSrv.ini";
                StringBuilder temp = new StringBuilder(500);
                // The backup folder comes from the ini file. An empty value falls back to the
                // fixed default folder on drive C, which is created if missing.
                GetPrivateProfileString("Options ", "WELLARENBackup", "", temp, 500, iniPath);
                string backPath = temp.ToString();
                if (backPath == "")
                {
                    backPath = "C:\\WELLARENBack";
                    if (!Directory.Exists(backPath))
                    {
                        Directory.CreateDirectory(backPath);
                    }
                }

                for (int j = 0; j < connList.Count; j++)
                {
                    conn = new SQLiteConnection("Data Source=" + connList[j] + ";");
                    // Each database has its own try, so a failing database is logged and the loop
                    // goes on to the next.
                    try
                    {
                        // 备份数据库
                        DateTime currentTime = DateTime.Now;
                        string currentDate = currentTime.ToString("yyyy-MM-dd");
                        StringBuilder sb1 = new StringBuilder();
                        sb1.Append("SELECT a.vacuum_period, a.latest_back_date, a.backCycle, a.dbBackPath ");
                        sb1.Append("FROM tbl_config a ");
                        conn.Open();
                        SQLiteCommand cmm = new SQLiteCommand();
                        cmm.Connection = conn;
                        cmm.CommandText = sb1.ToString();
                        sb1.Remove(0, sb1.Length);
                        SQLiteDataReader sqlrdd = cmm.ExecuteReader();
                        int vacuumPeriod = 0;
                        string latestBackDate = null;
                        int backCycle = -1;
                        // Only the last tbl_config row counts. When the table is empty,
                        // vacuumPeriod stays 0, backCycle stays -1 (so no default is written) and
                        // latestBackDate stays null.
                        while (sqlrdd.Read())
                        {
                            // vacuum_period is the months kept when pruning, and backCycle the
                            // days between backups.
                            vacuumPeriod = sqlrdd.IsDBNull(0) ? 0 : sqlrdd.GetInt32(0);
                            latestBackDate = sqlrdd.IsDBNull(1) ? null : sqlrdd.GetDateTime(1).ToString();
                            backCycle = sqlrdd.IsDBNull(2) ? 0 : sqlrdd.GetInt32(2);
                        }
                        sqlrdd.Close();
                        // Zero defaults are written to the table. This run still uses a zero
                        // backup interval, but prunes by the default 3 months.
                        if (vacuumPeriod == 0)
                        {
                            vacuumPeriod = 3;
                            sb1.Append("UPDATE tbl_config SET vacuum_period = 3;");
                            cmm.CommandText = sb1.ToString();
                            sb1.Remove(0, sb1.Length);
                            cmm.ExecuteNonQuery();
                        }
                        if (backCycle == 0)
                        {
                            sb1.Append("UPDATE tbl_config SET backCycle = 30;");
                            cmm.CommandText = sb1.ToString();
                            sb1.Remove(0, sb1.Length);
                            cmm.ExecuteNonQuery();
                        }
                        conn.Close();
                        // When no backup date is stored, only today is written. The first copy
                        // therefore comes backCycle days later, not now.
                        if (latestBackDate == null)
                        {
                            sb1.Append("UPDATE tbl_config SET latest_back_date = '").Append(DateTime.Now.ToString("yyyy-MM-dd")).Append("';");
                            conn.Open();
                            cmm.Connection = conn;
                            cmm.CommandText = sb1.ToString();
                            cmm.ExecuteNonQuery();
                            sb1.Remove(0, sb1.Length);
                            conn.Close();
                        }
                        else
                        {
                            DateTime lastBackup = Convert.ToDateTime(latestBackDate);
                            // Example: a last backup on 2024-04-01 with backCycle 30 gives
                            // 2024-05-01 00:00, so any run from then on backs up. A cycle of 0
                            // makes every run due.
                            DateTime nextBackup = lastBackup.AddDays(backCycle);
                            if (nextBackup <= DateTime.Now)
                            {
                                string path = connList[j];
                                string coName = companyList[j];
                                // The backup name is the company name, "_VSOGP_" and a timestamp
                                // down to ten-millionths of a second. A same-named file is deleted
                                // first because File.Copy without overwrite throws when the target
                                // exists.
                                string fileSuffix = "_VSOGP_" + DateTime.Now.ToString("yyyyMMddHHmmfffffff") + ".db";
                                if (!Directory.Exists(backPath))
                                {
                                    Directory.CreateDirectory(backPath);
                                }
                                if (File.Exists(backPath + "\\" + coName + fileSuffix))
                                {
                                    File.Delete(backPath + "\\" + coName + fileSuffix);
                                }
                                // The copy is made before the deletes, so the backup still holds
                                // the rows that are about to be pruned.
                                File.Copy(path, backPath + "\\" + coName + fileSuffix);
                                // The cutoff is vacuumPeriod months before today. Example:
                                // 2024-05-10 with vacuumPeriod 3 gives 2024-02-10.
                                DateTime time1 = Convert.ToDateTime(currentDate);
                                time1 = time1.AddMonths(-vacuumPeriod);
                                string time2 = time1.ToString("yyyy-MM-dd");
                                // Deletes in dependency order: records of old download logs, then
                                // the logs, then old records by scan time; checkpoint rows of old
                                // checks, then the checks, then leftover checkpoint rows by their
                                // own begin time; then old event reports. Then the backup date is
                                // stamped and tbl_tmp is emptied, all as one statement run in one
                                // transaction.
                                sb1.Append("DELETE FROM tbl_record WHERE dl_log_id in (select id FROM tbl_download_log WHERE download_time < '").Append(time2).Append("');");
                                sb1.Append("DELETE FROM tbl_download_log WHERE download_time < '").Append(time2).Append("'; ");
                                sb1.Append("DELETE FROM tbl_record WHERE scan_time< '").Append(time2).Append("'; ");
                                sb1.Append("DELETE FROM tbl_sch_chk_chkp where sch_chk_id in (select id FROM tbl_sch_chk WHERE begin_time < '").Append(time2).Append("'); ");
                                sb1.Append("DELETE FROM tbl_sch_chk WHERE begin_time < '").Append(time2).Append("'; ");
                                sb1.Append("DELETE FROM tbl_sch_chk_chkp where begin_time < '").Append(time2).Append("'; ");
                                sb1.Append("DELETE FROM tbl_eventReport WHERE scan_time < '").Append(time2).Append("'; ");
                                sb1.Append("UPDATE tbl_config SET latest_back_date = '").Append(DateTime.Now.ToString("yyyy-MM-dd")).Append("' ;");
                                sb1.Append("Delete From tbl_tmp;");
                                conn.Open();
                                SQLiteTransaction tran = conn.BeginTransaction();
                                try
                                {
                                    cmm.CommandText = "select count(*) from tbl_config;";
                                    cmm.Transaction = tran;
                                    cmm.CommandText = sb1.ToString();
                                    sb1.Remove(0, sb1.Length);
                                    cmm.ExecuteNonQuery();
                                    tran.Commit();
                                    // VACUUM runs after the commit because SQLite cannot vacuum
                                    // inside a transaction. It gives back the space the deletes
                                    // freed.
                                    cmm.CommandText = "vacuum;";
                                    cmm.ExecuteNonQuery();
                                }
                                catch
                                {
                                    // A rollback also undoes the date stamp, so the next run tries
                                    // the prune again. The file copy already made stays. The
                                    // rethrow reaches the per-database catch below.
                                    tran.Rollback();
                                    throw;
                                }
                                finally
                                {
                                    conn.Close();
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // This log write appends without the 5 MB check used by the outer
                        // handlers.
                        conn.Close();
                        // 数据库出现异常
                        using (StreamWriter sw = File.AppendText(exePath + "\\errLog.txt"))
                        {
                            sw.WriteLine(DateTime.Now + "   " + connList[j] + "  备份数据库:" + ex.Message);
                        }
                    }
                }
                // Deletes files in BackBIN last written more than 30 days ago.
                // DirectoryInfo.GetFiles throws when the folder is missing, which sends control to
                // the outer catch and skips the RecBack cleanup.
                string path1 = exePath + "\\BackBIN";
                DirectoryInfo dir = new DirectoryInfo(path1);
                FileInfo[] fileinfo = dir.GetFiles("*.*");
                DateTime nowDateTime = DateTime.Now;
                foreach (FileInfo fileinfo1 in fileinfo)
                {
                    TimeSpan t = nowDateTime.Subtract(fileinfo1.LastWriteTime);
                    // Example: a file last written 30.5 days ago is deleted, and one written 29
                    // days ago is kept. A file that cannot be deleted is skipped silently.
                    if (t.TotalDays > 30)
                    {
                        try
                        {
                            fileinfo1.Delete();
                        }
                        catch 
                        { 
                        }                        
                    }
                } 
                // RecBack holds record files that have been parsed, so each is kept for about 30
                // days after it was last written.
                path1 = exePath + "\\RecBack";
                dir = new DirectoryInfo(path1);
                fileinfo = dir.GetFiles("*.*");
                foreach (FileInfo fileinfo1 in fileinfo)
                {
                    TimeSpan t = nowDateTime.Subtract(fileinfo1.LastWriteTime);
                    if (t.TotalDays > 30)
                    {
                        try
                        {
                            fileinfo1.Delete();
                        }
                        catch 
                        { 
                        }                                                    
                    }
                } 
            }
            catch (Exception ex)
            {
                // conn may still point at the last company database tried, so both connections are
                // closed before logging.
                conn.Close();
                connMain.Close();
                string fileName = exePath + "\\errLog.txt";                
                string errMsg = DateTime.Now + "  备份数据库:" + ex.Message;                
                if (!File.Exists(fileName))
                {
                    File.Create(fileName).Close();
                }
                else
                {
                    FileInfo myfile = new FileInfo(fileName);
                    int sizeMB = (int)(myfile.Length / 1024 / 1024);
                    if (sizeMB > 5)
                    {
                        File.Create(fileName).Close();
                    }
                }
                using (StreamWriter sw = File.AppendText(fileName))
                {
                    sw.WriteLine(errMsg);
                }
            }
            drowPlan = false;
        }
        #endregion

        #region private List<string []> get_chkp_by_seq(string siteId)
        /// <summary>
        /// Returns the checkpoints of one site from the current conn database, in sequence order,
        /// as site id, button id and tag name. The sequence column is read but not copied out. conn
        /// must be closed on entry because the method opens it.
        /// </summary>
        private List<string[]> get_chkp_by_seq(string siteId)
        {
            List<string[]> list = new List<string[]>();

            conn.Open();
            SQLiteCommand cmm = new SQLiteCommand();
            cmm.Connection = conn;

            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT site_id, tbl_site_checkpoint.[button_id] AS button_id, tbl_ibutton.[name] AS descript, sequence ");
            sb.Append("FROM tbl_site_checkpoint, tbl_ibutton ");
            sb.Append("WHERE (site_id=@siteId) AND (tbl_site_checkpoint.[button_id]=tbl_ibutton.[button_id]) ORDER BY sequence ");
            cmm.CommandText = sb.ToString();
            // The site id is bound as a parameter, so no quoting is needed.
            cmm.Parameters.AddWithValue("@siteId", siteId);
            SQLiteDataReader sqlrd = cmm.ExecuteReader();
            while (sqlrd.Read())
            {
                string[] point = new string[3];
                point[0] = sqlrd.GetInt32(0).ToString();
                point[1] = sqlrd.GetString(1);
                point[2] = sqlrd.GetString(2) == null ? null : sqlrd.GetString(2);
                list.Add(point);
            }
            sqlrd.Close();
            conn.Close();

            return list;
        }
        #endregion

        #region private int get_table_seq(string tableName)
        /// <summary>
        /// Returns the AUTOINCREMENT counter of one table, which is the largest id ever handed out,
        /// or 0 when the table has never received a row. Example: a last id of 120 returns 120, and
        /// callers use 121 for the next row. conn must be closed on entry, because opening an
        /// already open SQLiteConnection throws.
        /// </summary>
        private int get_table_seq(string tableName)
        {
            conn.Open();
            SQLiteCommand cmm = new SQLiteCommand();
            cmm.Connection = conn;

            cmm.CommandText = "SELECT name, seq FROM sqlite_sequence WHERE name = @name";
            cmm.Parameters.AddWithValue("@name", tableName);
            SQLiteDataReader sqlrd = cmm.ExecuteReader();
            int seq = 0;
            while (sqlrd.Read())
            {
                seq = sqlrd.GetInt32(1);
            }
            sqlrd.Close();
            conn.Close();
            return seq;
        }
        #endregion
        #region private void timer_Analysis_Tick(object sender, EventArgs e)
        /// <summary>
        /// Refills the queue from TextRec's *.Rec files only when it is empty, then handles just
        /// the first file per tick. Analysis removes that file, so later ticks take the rest in
        /// listing order before the folder is read again.
        /// </summary>
        private void timer_Analysis_Tick(object sender, EventArgs e)
        {
            // 获取需要解析的文件列表到listName
            if (listName.Count == 0)
            {
                DirectoryInfo fatherPath = new DirectoryInfo(exePath + "\\TextRec");
                foreach (FileInfo chiildPath in fatherPath.GetFiles("*.Rec"))
                {
                    // Each add is locked, matching the locked removal in Analysis.
                    lock (listName)
                    {
                        listName.Add(chiildPath.FullName);//加入到列表中
                    }
                }
            }
            if (listName.Count > 0)
            {
                if (!this.analysis)//没有在解析，才计划
                {
                    if (!this.drowPlan)//没有在画计划表才解析
                    {
                        // The timer is off while one file is handled. The file's company is
                        // planned first, so windows up to tomorrow exist before its scans are
                        // matched against them.
                        analysisTime.Enabled = false;
                        PlanExcute(2, listName[0]);
                        Analysis(listName[0]);
                        analysisTime.Enabled = true;
                    }
                }
            }
        }
        #endregion

        #region private void Analysis(string fileName)
        /// <summary>
        /// Imports one record file. It picks the company database from the file name, adds any
        /// missing columns and event tags, and loads the file's lines into tbl_temp_record. It then
        /// assigns employees and sites to those rows and matches checkpoint scans to scheduled
        /// windows in pages of 1000. Finally it writes tbl_record rows, check updates, download-log
        /// and scanner rows and event reports, moves the file to RecBack and drops it from the
        /// queue. Any thrown error moves the file to ErrRec instead.
        /// </summary>
        private void Analysis(string fileName)
        {
            // 解析线程在工作时，一次只计划一个计划表
            this.analysis = true;
            StringBuilder sb = new StringBuilder();
            string client_name = "";//公司名
            // Both tables are rebuilt for every page. pendingChkpHash maps button id plus site id
            // to checkpoint rows that are still missed or late. lineTagHash maps the same key to
            // all windows from view_sch_chk.
            Hashtable pendingChkpHash = new Hashtable();
            Hashtable lineTagHash = new Hashtable();
            // One entry per run of records in the same month, holding the month text and the
            // record count. The page loop uses these counts to step through tbl_temp_record.
            List<string[]> cntlist = new List<string[]>();
            // 用于存储扫描器型号
            string scanner_model = null;
            // 扫描器编号
            string scanner_id = null;
            // 扫描器有效期
            string scanner_deadline = null;
            // 记录中检点编号的长度
            int tagLength = 0;
            // 下载器编号及型号
            string ipdownloader_id = null;
            string ipdownloader_model = null;
            // 记录扫描器最近下载数据的时间
            string temp_DT = null;
            // 记录记录数条数
            int temp_recordCount = 0;
            // 扫描器的锁停状态
            string scanner_lock = null;
            string info = null;
            string timestamp = null;
            string employee_time = null;
            string club = null;
            string gEmployeeId = null;
            string gEmployeeName = null;
            string schChkIds = null;
            string pointId = null;
            string pointName = null;
            // 记录每条记录的类型，0：检点，1：事件报告，2：监控员工，4：未注册的tag
            int tempCategory = 4;
            // Unregistered tags get names "1 new tag", "2 new tag" and so on, numbered across the
            // whole file.
            int tmpTagNewId = 1;
            // Check ids matched by the latest checkpoint scan. Event records that follow are
            // attached to the same checks.
            string lastSchChkIds = null;
            int download_log_id = 0;
            // 记录tbl_temp_record表中记录的序号
            int tmpRecordId = 0;
            // 记录监控员工点检记录的序号
            int guardRecordId = 0;
            int cnt = 0;
            string abbreviation = null;
            string ipdownloader_abbreviation = null;

            SQLiteCommand cm = new SQLiteCommand();
            SQLiteTransaction tran;
            // A missing file skips all parsing. The cleanup after the if still drops it from the
            // queue.
            if (File.Exists(fileName))
            {
                try
                {
                    List<string> sqlList = new List<string>();

                    string[] fileLines = File.ReadAllLines(fileName);//记录数据保存在数组中
                    string[] fileArray = fileName.Split('\\', '/');
                    string tmpDbName = fileArray[fileArray.Length - 1];
                    // The company is the file name's text before the first underscore, with quotes
                    // doubled for the literals below. Example: "ABC_0001.Rec" gives "ABC".
                    client_name = tmpDbName.Split('_')[0];
                    client_name = client_name.Replace("'", "''");
                    // 第一行记录扫描器型号
                    scanner_model = fileLines[0].Split('=')[1];
                    connMain.Open();
                    sb.Append("SELECT a.id, b.db_name FROM tbl_company a, tbl_user b WHERE a.name ='")
                               .Append(client_name).Append("' AND a.id = b.company_id limit 0,1 ");
                    SQLiteCommand cc = new SQLiteCommand();
                    cc.Connection = connMain;
                    cc.CommandText = sb.ToString();
                    sb.Remove(0, sb.Length);
                    SQLiteDataReader ssqlrdd = cc.ExecuteReader();
                    int company_id = 0;
                    string db_name = null;
                    // Only the first user row of the company is read, because of the limit. With
                    // no match, db_name stays null.
                    while (ssqlrdd.Read())
                    {
                        company_id = ssqlrdd.GetInt32(0);
                        db_name = ssqlrdd.GetString(1);
                    } ssqlrdd.Close();
                    connMain.Close();
                    DirectoryInfo mydirr = new DirectoryInfo(Application.StartupPath);
                    string dbFilePathh = mydirr.Parent.FullName;
                    dbFilePathh += "\\nginx-1.2.4\\yii\\vgt\\protected\\data\\";
                    // Database choice: the company's own file when a user row names one, else the
                    // shared VSOGP.db, else a fresh VSOGP.db copied from the empty template. A
                    // missing template makes File.Copy throw, and the file goes to ErrRec.
                    if (db_name != null)
                    {
                        conn = new SQLiteConnection("Data Source=" + dbFilePathh + db_name + ".db;");
                    }
                    else if (File.Exists(dbFilePathh + "VSOGP.db"))
                    {
                        conn = new SQLiteConnection("Data Source=" + dbFilePathh + "VSOGP.db;");
                    }
                    else
                    {
                        File.Copy(dbFilePathh + "VSOGP_空.db", dbFilePathh + "VSOGP.db");
                        conn = new SQLiteConnection("Data Source=" + dbFilePathh + "VSOGP.db;");
                    }
                    if (conn.State != ConnectionState.Open)
                    {
                        conn.Open();
                    }
                    // 尝试升级数据库
                    string alterSql = "select count(*) from sqlite_master where tbl_name='tbl_record' and type='table' and sql like '%association%';";
                    cm.Connection = conn;
                    cm.CommandText = alterSql;
                    SQLiteDataReader alterSqlrdd = cm.ExecuteReader();
                    int flag = 0;
                    while (alterSqlrdd.Read())
                    {
                        flag = alterSqlrdd.GetInt32(0);
                    } alterSqlrdd.Close();
                    if (flag == 0) //增加字段信息
                    {
                        alterSql = "ALTER TABLE 'tbl_record' ADD [association] INTEGER DEFAULT 0;";
                        cm.CommandText = alterSql;
                        cm.ExecuteNonQuery();
                        alterSql = "ALTER TABLE 'tbl_temp_record' ADD [association] INTEGER DEFAULT 0;";
                        cm.CommandText = alterSql;
                        cm.ExecuteNonQuery();
                    }

                    alterSql = "select count(*) from sqlite_master where tbl_name='tbl_record' and type='table' and sql like '%descript%';";
                    cm.CommandText = alterSql;
                    alterSqlrdd = cm.ExecuteReader();
                    flag = 0;
                    while (alterSqlrdd.Read())
                    {
                        flag = alterSqlrdd.GetInt32(0);
                    } alterSqlrdd.Close();
                    if (flag == 0) //增加字段信息
                    {
                        alterSql = "ALTER TABLE 'tbl_record' ADD [descript] VARCHAR(128) DEFAULT NULL;";
                        cm.CommandText = alterSql;
                        cm.ExecuteNonQuery();
                        alterSql = "ALTER TABLE 'tbl_temp_record' ADD [descript] VARCHAR(128) DEFAULT NULL;";
                        cm.CommandText = alterSql;
                        cm.ExecuteNonQuery();
                        alterSql = "ALTER TABLE 'tbl_eventReport' ADD [descript] VARCHAR(128) DEFAULT NULL;";
                        cm.CommandText = alterSql;
                        cm.ExecuteNonQuery();
                    }

                    alterSql = "select count(*) from sqlite_master where tbl_name='tbl_scanner' and type='table' and sql like '%employee_id%';";
                    cm.CommandText = alterSql;
                    alterSqlrdd = cm.ExecuteReader();
                    flag = 0;
                    while (alterSqlrdd.Read())
                    {
                        flag = alterSqlrdd.GetInt32(0);
                    } alterSqlrdd.Close();
                    if (flag == 0) //增加字段信息
                    {
                        alterSql = "ALTER TABLE 'tbl_scanner' ADD [employee_id] VARCHAR(16) DEFAULT NULL;";
                        cm.CommandText = alterSql;
                        cm.ExecuteNonQuery();
                        alterSql = "ALTER TABLE 'tbl_scanner' ADD [employee_time] DATETIME;";
                        cm.CommandText = alterSql;
                        cm.ExecuteNonQuery();
                    }
                    // When no IMPACT tag exists, a fixed set of event tags is inserted in one
                    // command: IMPACT with category 11, the rest with category 1. The category
                    // update below reads these rows.
                    alterSql = "select count(*) from tbl_ibutton where button_id='IMPACT' ;";
                    cm.CommandText = alterSql;
                    alterSqlrdd = cm.ExecuteReader();
                    flag = 0;
                    while (alterSqlrdd.Read())
                    {
                        flag = alterSqlrdd.GetInt32(0);
                    } alterSqlrdd.Close();
                    if (flag == 0) //增加字段信息
                    {
                        sb.Append("insert into tbl_ibutton (button_id,name,descript,category) values ('IMPACT','impact','impact',11);");
                        sb.Append("insert into tbl_ibutton (button_id,name,descript,category) values ('MANDOWN',\t'mandown','mandown',1);");
                        sb.Append("insert into tbl_ibutton (button_id,name,descript,category) values ('TILT','tilt','tilt',1);");
                        sb.Append("insert into tbl_ibutton (button_id,name,descript,category) values ('FFFFFFFFFFB0','low battery','low battery',1);");
                        sb.Append("insert into tbl_ibutton (button_id,name,descript,category) values ('FFFFFFFFFFB1','CHARGING', 'battery charging',1);");
                        sb.Append("insert into tbl_ibutton (button_id,name,descript,category) values ('RESET','reset',\t'reset',1);");
                        sb.Append("insert into tbl_ibutton (button_id,name,descript,category) values ('POWERON',\t'poweron','poweron',1);");
                        sb.Append("insert into tbl_ibutton (button_id,name,descript,category) values ('POWEROFF',\t'power off','power off',1);");
                        sb.Append("insert into tbl_ibutton (button_id,name,descript,category) values ('FFFFFFFFFFB2','parameter change','parameter change',1);");
                        sb.Append("insert into tbl_ibutton (button_id,name,descript,category) values ('CALLME','callme','callme',1);");
                        sb.Append("insert into tbl_ibutton (button_id,name,descript,category) values ('PANIC',\t'panic','panic',1);");
                        sb.Append("insert into tbl_ibutton (button_id,name,descript,category) values ('INCOMING','incoming','incoming',1);");
                        sb.Append("insert into tbl_ibutton (button_id,name,descript,category) values ('OUTGOING','outgoing','outgoing',1);");
                        sb.Append("insert into tbl_ibutton (button_id,name,descript,category) values ('UNAUTHORIZED','unauthorized','unauthorized',1);");
                        sb.Append("insert into tbl_ibutton (button_id,name,descript,category) values ('GPS','GPS location','GPS location',1);");
                        sb.Append("insert into tbl_ibutton (button_id,name,descript,category) values ('ALARM','alarm','alarm',1);");
                        sb.Append("insert into tbl_ibutton (button_id,name,descript,category) values ('ENDALARM','end alarm','end alarm',1);");
                        sb.Append("insert into tbl_ibutton (button_id,name,descript,category) values ('FFFFFFFFFF0A',' user-defined event',' user-defined event',1);");
                        cm.CommandText = sb.ToString();
                        cm.ExecuteNonQuery();
                        sb.Remove(0, sb.Length);
                    }
                    conn.Close();
                    // These two models go to V9RecordToOtherVersion, which fills tbl_temp_record
                    // and cntlist itself and returns the header values through ref. It also moves
                    // the file to RecBack, so the file is gone once it returns. The lock state is
                    // fixed at 0 for them.
                    if (scanner_model == "V9" || scanner_model == "V9WiFi")
                    {
                        V9RecordToOtherVersion(client_name, fileLines, fileName, ref conn, ref cntlist, ref scanner_id, ref temp_recordCount, ref temp_DT, ref scanner_deadline, ref download_log_id, ref abbreviation);
                        scanner_lock = "0";
                    }
                    else
                    {
                        // 第二行记录扫描器编号
                        scanner_id = fileLines[1].Split('=')[1];
                        abbreviation = GetMark(scanner_model.Trim());
                        // 第三行记录扫描器有效期
                        scanner_deadline = fileLines[2].Split('=')[1];
                        // 第四行记录检点编号的长度
                        tagLength = Convert.ToInt32(fileLines[3].Split('=')[1]);
                        // 第五、六行记录下载器编号及型号
                        ipdownloader_id = fileLines[4].Split('=')[1];
                        ipdownloader_model = fileLines[5].Split('=')[1];
                        ipdownloader_abbreviation = GetMark(ipdownloader_model.Trim());
                        //第八行记录记录数条数
                        temp_recordCount = Convert.ToInt32(fileLines[7].Split('=')[1]);
                        // 第九行记录扫描器最近数下载数据时间
                        temp_DT = fileLines[8].Split('=')[1];
                        // 第十行记录扫描器的锁停状态
                        scanner_lock = fileLines[9].Split('=')[1];
                        // For IP_RECORD files the downloader's model and mark replace the
                        // scanner's, so tbl_scanner stores the downloader's model for this scanner
                        // id.
                        if (scanner_model.Trim() == "IP_RECORD")
                        {
                            abbreviation = ipdownloader_abbreviation;
                            scanner_model = ipdownloader_model.Trim();
                        }
                        //更新tbl_tagTotleCount表
                        connMain.Open();
                        sb.Append("SELECT id FROM tbl_tagTotleCount WHERE companyName = '").Append(client_name).Append("' ");
                        cm.Connection = connMain;
                        cm.CommandText = sb.ToString();
                        sb.Remove(0, sb.Length);
                        SQLiteDataReader countRd = cm.ExecuteReader();
                        int countId = 0;
                        while (countRd.Read())
                        {
                            countId = countRd.GetInt32(0);
                        }
                        countRd.Close();
                        if (countId == 0)
                        {
                            sb.Append("INSERT INTO tbl_tagTotleCount(companyName, tagCnt) VALUES('").Append(client_name);
                            sb.Append("', ").Append(temp_recordCount).Append("); ");
                        }
                        else
                        {
                            //总计数加上接收到的个数
                            sb.Append("UPDATE tbl_tagTotleCount SET tagCnt = tagCnt + ").Append(temp_recordCount).Append(" WHERE id = ").Append(countId);
                        }
                        cm.Connection = connMain;
                        cm.CommandText = sb.ToString();
                        sb.Remove(0, sb.Length);
                        cm.ExecuteNonQuery();
                        connMain.Close();

                        // 查询当前下载日志的id,稍后该id 就是下面插入的tbl_record的dl_log_id
                        download_log_id = get_table_seq("tbl_download_log") + 1;
                        // 获取tbl_record表 id序列的最大值 之后插入的数据是最大值+1
                        int tableRecordSeq = get_table_seq("tbl_record");
                        // Emptying the temp table is the first statement of the same transaction
                        // as the new rows, so a rollback leaves the old contents in place.
                        sb.Append("DELETE FROM tbl_temp_record;");
                        sqlList.Add(sb.ToString());
                        sb.Remove(0, sb.Length);
                        int dayCount = 0;
                        string temp_date = null;
                        // 从第11行开始是扫描数据
                        for (int i = 10; i < fileLines.Length; i++)
                        {
                            // A line no longer than a tag, such as a download marker's Lockstate=0, holds no time.
                            if (!string.IsNullOrEmpty(fileLines[i]) && fileLines[i].Length > tagLength)
                            {
                                // A record line is tagLength characters of tag, one separator,
                                // then the timestamp. Example: with tagLength 12, "0000012345AB
                                // 2024-05-10 08:03:15" gives the tag "0000012345AB" and that time.
                                info = fileLines[i].Substring(0, tagLength);
                                timestamp = fileLines[i].Substring(tagLength + 1, fileLines[i].Length - tagLength - 1);
                                // Lines whose remainder is not a date are dropped. The month key
                                // is the first seven characters, such as "2024-05", so dates are
                                // expected year first.
                                if (Information.IsDate(timestamp))
                                {
                                    if (temp_date == null)
                                    {
                                        //记录最初的年月
                                        temp_date = timestamp.Substring(0, 7);
                                        dayCount += 1;
                                    }
                                    else
                                    {
                                        //记录非最初的年月
                                        if (temp_date != timestamp.Substring(0, 7))
                                        {
                                            string[] dateC = new string[2];
                                            dateC[0] = temp_date;
                                            dateC[1] = dayCount.ToString();
                                            cntlist.Add(dateC);
                                            dayCount = 1;
                                            temp_date = timestamp.Substring(0, 7);
                                        }
                                        else
                                        {
                                            dayCount += 1;
                                        }
                                    }
                                    sb.Append("INSERT INTO tbl_temp_record(button_id, scan_time, record_id, category) VALUES(");
                                    sb.Append("'").Append(SqlText(info)).Append("'");
                                    sb.Append(", '").Append(SqlText(timestamp)).Append("'");
                                    // record_id is the next predicted tbl_record id. Category 4 is
                                    // a placeholder until the update below.
                                    sb.Append(", ").Append(tableRecordSeq += 1).Append(", 4); ");
                                    sqlList.Add(sb.ToString());
                                    sb.Remove(0, sb.Length);
                                }
                            }
                        } // end for
                        if (temp_date != null)
                        {
                            string[] dateC = new string[2];
                            dateC[0] = temp_date;
                            dateC[1] = dayCount.ToString();
                            cntlist.Add(dateC);
                        }

                        fileLines = null;
                        // Sets each temp row's category from tbl_ibutton, or 4 when the tag is
                        // unknown or has no category. tag_name also comes from tbl_ibutton.
                        // site_id becomes "id," when exactly one site uses the tag and 0
                        // otherwise, and site_name is set only in the single-site case. The
                        // trailing comma lets later code split the text and ignore the empty last
                        // piece.
                        sb.Append("UPDATE tbl_temp_record SET ");
                        sb.Append("category = case when (SELECT case when a.category is null then 4 else a.category end FROM tbl_ibutton a WHERE a.button_id = tbl_temp_record.button_id) is null then 4 else ");
                        sb.Append("(SELECT case when a.category is null then 4 else a.category end FROM tbl_ibutton a WHERE a.button_id = tbl_temp_record.button_id) end,");
                        sb.Append("tag_name = (SELECT a.name FROM tbl_ibutton a WHERE a.button_id = tbl_temp_record.button_id), ");
                        sb.Append("site_id = (SELECT CASE WHEN COUNT(*) = 1 THEN a.site_id ||',' ELSE 0 END  FROM tbl_site_checkpoint a WHERE a.button_id = tbl_temp_record.button_id), ");
                        sb.Append("site_name = (SELECT CASE WHEN COUNT(*) = 1 THEN b.name ELSE NULL END FROM tbl_site_checkpoint a, tbl_site b WHERE a.button_id = tbl_temp_record.button_id AND a.site_id = b.id); ");
                        sqlList.Add(sb.ToString());
                        sb.Remove(0, sb.Length);
                        // The whole temp load commits as one transaction. A failure rolls back and
                        // rethrows, so the file goes to ErrRec.
                        conn.Open();
                        tran = conn.BeginTransaction();
                        cm.Connection = conn;
                        cm.CommandText = "select count(*) from tbl_config;";
                        cm.Transaction = tran;
                        try
                        {
                            for (int i = 0; i < sqlList.Count; i++)
                            {
                                cm.CommandText = sqlList[i];
                                cm.ExecuteNonQuery();
                            }
                            tran.Commit();
                        }
                        catch
                        {
                            tran.Rollback();
                            throw;
                        }
                        finally
                        {
                            sqlList.Clear();
                            conn.Close();
                        }
                    }

                    // For these models, the employee last stored for the scanner is loaded.
                    // Records before the first clock-in in this file are given that employee.
                    if (scanner_model == "V6_GPRS_EM" || scanner_model == "V9" || scanner_model == "V9WiFi")
                    {
                        // 查询该扫描器最近的一次员工的id
                        sb.Append("SELECT a.employee_id, a.employee_time,b.name FROM tbl_scanner a inner join tbl_ibutton b on a.employee_id = b.[button_id]  WHERE a.scanner_id = '").Append(SqlText(scanner_id)).Append("';");
                        conn.Open();
                        cm.Connection = conn;
                        cm.CommandText = sb.ToString();
                        sb.Remove(0, sb.Length);
                        SQLiteDataReader sqlrdd = cm.ExecuteReader();
                        while (sqlrdd.Read())
                        {
                            // 获取监控员工id，上次上班打卡时间
                            gEmployeeId = sqlrdd.IsDBNull(0) ? null : sqlrdd.GetString(0);
                            employee_time = sqlrdd.IsDBNull(1) ? null : sqlrdd.GetDateTime(1).ToString("yyyy-MM-dd HH:mm:ss");
                            gEmployeeName = sqlrdd.IsDBNull(2) ? null : sqlrdd.GetString(2);
                        }
                        sqlrdd.Close();
                        conn.Close();
                    }
                    // 获取这批数据新增监控员工打卡的地点(新增在第一个之前的数据是以第一个为准) 粗略处理
                    // 通过打卡时间确定插在哪
                    sb.Append("SELECT id, button_id, scan_time FROM tbl_temp_record WHERE category = 2;");
                    conn.Open();
                    cm.CommandText = sb.ToString();
                    sb.Remove(0, sb.Length);
                    SQLiteDataReader sqlrdd11 = cm.ExecuteReader();
                    List<string[]> list = new List<string[]>();
                    guardRecordId = 0;
                    string[] guardGroup = new string[2];
                    // 监控员工上班打卡的时间
                    DateTime employeeTime = DateTime.Now;
                    // 记录点检点的时间
                    DateTime scanTempTime = DateTime.Now;
                    while (sqlrdd11.Read())
                    {
                        tmpRecordId = sqlrdd11.GetInt32(0);
                        scanTempTime = sqlrdd11.GetDateTime(2);
                        // 新增上班打卡在最前面，不确定是哪个监控员工打的卡
                        if (guardRecordId == 0)
                        {
                            guardRecordId = tmpRecordId;
                            guardGroup[0] = tmpRecordId.ToString();
                            guardGroup[1] = sqlrdd11.GetString(1) + ",";
                            employeeTime = sqlrdd11.GetDateTime(2);
                            scanTempTime = employeeTime;
                        }
                        else
                        {
                            // 如果记录是连续的，且扫描时间相差两分钟以内
                            if (guardRecordId == tmpRecordId - 1 && scanTempTime < employeeTime.AddMinutes(2))
                            {
                                guardRecordId = tmpRecordId;
                                guardGroup[1] = guardGroup[1] + sqlrdd11.GetString(1) + ",";
                                employeeTime = scanTempTime;
                            }
                            else
                            {
                                list.Add(guardGroup);
                                guardGroup = new string[2];
                                guardGroup[0] = tmpRecordId.ToString();
                                guardGroup[1] = sqlrdd11.GetString(1) + ",";
                                guardRecordId = tmpRecordId;
                                employeeTime = scanTempTime;
                            }
                        }
                    }
                    // The last open group is added only if at least one clock-in was read.
                    if (guardGroup[0] != null)
                    {
                        list.Add(guardGroup);
                    }
                    sqlrdd11.Close();
                    conn.Close();

                    // For the employee-tracking models, the stored employee covers every record
                    // when no clock-in was found. Otherwise it covers the records before the first
                    // group. The value ends with a comma like the group lists.
                    if (scanner_model == "V6_GPRS_EM" || scanner_model == "V9" || scanner_model == "V9WiFi")
                    {
                        if (list.Count == 0)
                        {
                            if (gEmployeeId != null)
                            {
                                sb.Append("UPDATE tbl_temp_record SET guard_id = '").Append(SqlText(gEmployeeId + ","));
                                sb.Append("'");
                                sqlList.Add(sb.ToString());
                                sb.Remove(0, sb.Length);
                            }
                        }
                        else
                        {
                            if (gEmployeeId != null)
                            {
                                sb.Append("UPDATE tbl_temp_record SET guard_id = '").Append(SqlText(gEmployeeId + ","));
                                sb.Append("' WHERE id >= 0 ").Append(" AND id <").Append(list[0][0]).Append(";");
                                sqlList.Add(sb.ToString());
                                sb.Remove(0, sb.Length);
                            }
                        }
                    }
                    // 根据一批数据中上班打卡记录确定监控员工在这批记录如何变化的
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (i + 1 < list.Count)
                        {
                            sb.Append("UPDATE tbl_temp_record SET guard_id = '").Append(SqlText(list[i][1]));
                            sb.Append("' WHERE id >=").Append(list[i][0]).Append(" AND id <").Append(list[i + 1][0]).Append(";");
                            sqlList.Add(sb.ToString());
                            sb.Remove(0, sb.Length);
                        }
                        else
                        {
                            sb.Append("UPDATE tbl_temp_record SET guard_id = '").Append(SqlText(list[i][1]));
                            sb.Append("' WHERE id >=").Append(list[i][0]).Append(";");
                            sqlList.Add(sb.ToString());
                            sb.Remove(0, sb.Length);
                        }
                    }

                    //执行上班打卡记录的处理
                    conn.Open();
                    tran = conn.BeginTransaction();
                    cm.Connection = conn;
                    cm.CommandText = "select count(*) from tbl_config;";
                    cm.Transaction = tran;
                    try
                    {
                        for (int i = 0; i < sqlList.Count; i++)
                        {
                            cm.CommandText = sqlList[i];
                            cm.ExecuteNonQuery();
                        }
                        tran.Commit();
                    }
                    catch
                    {
                        tran.Rollback();
                        //文件解析失败
                    }
                    finally
                    {
                        sqlList.Clear();
                        conn.Close();
                    }

                    // Checkpoint records with no employee and no single site take the first site
                    // linked to their tag.
                    sb.Append("UPDATE tbl_temp_record SET site_id = (SELECT a.site_id ||','  FROM tbl_site_checkpoint a WHERE a.button_id = tbl_temp_record.button_id limit 0,1),");
                    sb.Append("site_name = (SELECT b.name FROM tbl_site_checkpoint a, tbl_site b WHERE a.button_id = tbl_temp_record.button_id AND a.site_id = b.id limit 0,1) ");
                    sb.Append("WHERE guard_id IS NULL AND category = 0 AND site_id = 0;");
                    cm.CommandText = sb.ToString();
                    sb.Remove(0, sb.Length);
                    conn.Open();
                    cm.ExecuteNonQuery();
                    conn.Close();
                    // 查询temp_record表中category为0的guard_id，一排一排处理
                    sb.Append("SELECT id, button_id, guard_id, scan_time FROM tbl_temp_record WHERE guard_id IS NOT NULL AND category=0 AND site_id = 0;");
                    conn.Open();
                    cm.Connection = conn;
                    cm.CommandText = sb.ToString();
                    sb.Remove(0, sb.Length);
                    SQLiteDataReader sqlrd1 = cm.ExecuteReader();
                    List<string[]> lineTagList = new List<string[]>();
                    while (sqlrd1.Read())
                    {
                        string[] lineTag = new string[4];
                        lineTag[0] = sqlrd1.GetInt32(0).ToString();
                        lineTag[1] = sqlrd1.GetString(1);
                        lineTag[2] = sqlrd1.GetString(2);
                        lineTag[3] = sqlrd1.GetDateTime(3).ToString("yyyy-MM-dd HH:mm:ss");
                        lineTagList.Add(lineTag);
                    }
                    sqlrd1.Close();
                    conn.Close();
                    if (lineTagList.Count > 0)
                    {
                        // 获取无Site的tag点检项对应的site_id
                        conn.Open();
                        for (int i = 0; i < lineTagList.Count; i++)
                        {
                            sb.Append("SELECT a.[site_id], b.[name] FROM view_sch_chk a, tbl_site b ");
                            sb.Append("WHERE a.[site_id] = b.[id] AND a.[checkpoint_id] = '").Append(SqlText(lineTagList[i][1])).Append("' ");
                            sb.Append("AND a.[begin_time] <= '").Append(SqlText(lineTagList[i][3])).Append("' ");
                            sb.Append("AND a.[end_time] >= '").Append(SqlText(lineTagList[i][3])).Append("' ");
                            // A window matches when its guard id followed by a comma appears in
                            // the record's employee list, or when its group holds one of the
                            // listed employees. Example: the list "A,B," matches a window for
                            // guard "B".
                            sb.Append("AND ('").Append(SqlText(lineTagList[i][2])).Append("' like '%' || a.[sch_guard_id] || ',%' ");
                            sb.Append("OR a.[group_id] in (SELECT group_id FROM tbl_patrolman WHERE '").Append(SqlText(lineTagList[i][2])).Append("' ");
                            sb.Append(" like '%' || button_id || '%')) ORDER BY a.[site_id] ;");
                            cm.CommandText = sb.ToString();
                            sb.Remove(0, sb.Length);
                            SQLiteDataReader sqlrdd1 = cm.ExecuteReader();
                            int lineCnt = 0;
                            string lineId = null;
                            string lineName = null;
                            int key = 0;
                            // Rows come ordered by site, and each new site id is appended, giving
                            // text such as "3,7," with matching names. lineCnt becomes 1 when at
                            // least one window matched.
                            while (sqlrdd1.Read())
                            {
                                if (key != sqlrdd1.GetInt32(0))
                                {
                                    key = sqlrdd1.GetInt32(0);
                                    lineId += sqlrdd1.GetInt32(0) + ",";
                                    lineName += sqlrdd1.GetString(1) + ",";
                                    lineCnt = 1;
                                }
                            }
                            sqlrdd1.Close();
                            // This update is always queued. When nothing matched, the fallback
                            // queued right after it overwrites the site with the tag's first
                            // linked site, because it runs later in the same batch.
                            sb.Append("UPDATE tbl_temp_record SET site_id = '").Append(lineId);
                            sb.Append("', site_name='").Append(SqlText(lineName));
                            sb.Append("' WHERE id=").Append(lineTagList[i][0]).Append("; ");
                            sqlList.Add(sb.ToString());
                            sb.Remove(0, sb.Length);
                            if (lineCnt == 0)
                            {
                                sb.Append("UPDATE tbl_temp_record SET site_id = (SELECT a.site_id ||','  FROM tbl_site_checkpoint a WHERE a.button_id = tbl_temp_record.button_id limit 0,1),");
                                sb.Append("site_name = (SELECT b.name FROM tbl_site_checkpoint a, tbl_site b WHERE a.button_id = tbl_temp_record.button_id AND a.site_id = b.id limit 0,1) ");
                                sb.Append("WHERE id=").Append(lineTagList[i][0]).Append("; ");
                                sqlList.Add(sb.ToString());
                                sb.Remove(0, sb.Length);
                            }
                        }
                        // conn was opened before the lookup loop and is still open here, so the
                        // transaction runs on that connection.
                        tran = conn.BeginTransaction();
                        cm.Connection = conn;
                        cm.CommandText = "select count(*) from tbl_config;";
                        cm.Transaction = tran;
                        try
                        {
                            for (int i = 0; i < sqlList.Count; i++)
                            {
                                cm.CommandText = sqlList[i];
                                cm.ExecuteNonQuery();
                            }
                            tran.Commit();
                        }
                        catch
                        {
                            tran.Rollback();
                            //文件解析失败
                        }
                        finally
                        {
                            sqlList.Clear();
                            conn.Close();
                        }
                    }

                    //处理检点、事件信息且计算检点状态
                    int c = 0;
                    // Pages through tbl_temp_record by offset c, at most 1000 rows per page, using
                    // the month counts. This covers every row only while their total equals the
                    // temp row count. Example: counts 1500 and 300 give the pages (0,1000),
                    // (1000,500) and (1500,300).
                    for (int i = 0; i < cntlist.Count; i++)
                    {
                        cnt = Convert.ToInt32(cntlist[i][1]);
                        int limitnum = 0;
                        while (cnt > 0)
                        {
                            if (cnt > 1000) { limitnum = 1000; }
                            else { limitnum = cnt; }
                            pendingChkpHash = new Hashtable();
                            lineTagHash = new Hashtable();
                            System.Windows.Forms.Application.DoEvents();
                            sb.Append("SELECT a.button_id, a.scan_time, a.category, a.tag_name, a.site_id, a.site_name, a.record_id, a.guard_id, ");
                            // group_id is taken from a patrolman whose button id, followed by a
                            // comma, appears in the employee list. When several match, SQLite
                            // takes the first row of the subquery.
                            sb.Append("(SELECT group_id FROM  tbl_patrolman WHERE a.[guard_id] like '%' || button_id || ',%' ) as group_id,a.descript ");
                            sb.Append("FROM tbl_temp_record a ");
                            sb.Append("ORDER BY id limit ").Append(c).Append(",").Append(limitnum);
                            conn.Open();
                            cm.CommandText = sb.ToString();
                            sb.Remove(0, sb.Length);
                            SQLiteDataReader sqlrd = cm.ExecuteReader();//查询出的该批次的所有数据
                            List<string[]> lineList = new List<string[]>();
                            while (sqlrd.Read())
                            {
                                // Page row layout: 0 button id, 1 scan time, 2 category, 3 tag
                                // name, 4 site list ("0" when null), 5 site name, 6 record_id, 7
                                // employee list, 8 group, 9 descript.
                                string[] line = new string[10];
                                line[0] = sqlrd.GetString(0);
                                line[1] = sqlrd.GetDateTime(1).ToString("yyyy-MM-dd HH:mm:ss");
                                line[2] = sqlrd.GetInt32(2).ToString();
                                line[3] = sqlrd.IsDBNull(3) ? null : sqlrd.GetString(3);
                                line[4] = sqlrd.IsDBNull(4) ? "0" : sqlrd.GetString(4);
                                line[5] = sqlrd.IsDBNull(5) ? null : sqlrd.GetString(5);
                                line[6] = sqlrd.GetInt32(6).ToString();
                                line[7] = sqlrd.IsDBNull(7) ? null : sqlrd.GetString(7);
                                line[8] = sqlrd.IsDBNull(8) ? null : sqlrd.GetInt32(8).ToString();
                                line[9] = sqlrd.IsDBNull(9) ? null : sqlrd.GetString(9);
                                lineList.Add(line);
                            }
                            sqlrd.Close();

                            // Collects the distinct site ids of the page to narrow the window
                            // queries. The empty piece after the trailing comma is skipped, and a
                            // bare "0" has no comma, so it adds nothing.
                            sb.Append("SELECT site_id FROM tbl_temp_record order by id limit ").Append(c).Append(",").Append(limitnum);
                            cm.CommandText = sb.ToString();
                            sb.Remove(0, sb.Length);
                            SQLiteDataReader sqlrdd = cm.ExecuteReader();
                            List<int> siteIdList = new List<int>();
                            while (sqlrdd.Read())
                            {
                                string site_id_stream = sqlrdd.IsDBNull(0) ? null : sqlrdd.GetString(0);
                                if (site_id_stream != null)
                                {
                                    string[] tmpTaskDoneSiteSet = site_id_stream.Split(',');
                                    for (int j = 0; j < tmpTaskDoneSiteSet.Length - 1; j++)
                                    {
                                        if (!siteIdList.Contains(Convert.ToInt32(tmpTaskDoneSiteSet[j])))
                                        {
                                            siteIdList.Add(Convert.ToInt32(tmpTaskDoneSiteSet[j]));
                                        }
                                    }
                                }
                            }
                            sqlrdd.Close();

                            // Loads windows that are still missed or late and begin within one
                            // month of the page's earliest or latest scan. They are grouped by
                            // button id plus site id. With no site ids collected, every site is
                            // included.
                            sb.Append("SELECT sch_chk_id, checkpoint_id, omited, overtime, begin_time, end_time, site_id FROM tbl_sch_chk_chkp ");
                            sb.Append("WHERE 1=1 ");
                            if (siteIdList.Count != 0)
                            {
                                sb.Append("AND site_id in ( ");
                                for (int j = 0; j < siteIdList.Count; j++)
                                {
                                    if (j != 0) sb.Append(",");
                                    sb.Append(siteIdList[j]);
                                }
                                sb.Append(")");
                            }
                            sb.Append(" AND begin_time >= (SELECT datetime(min(scan_time),'-1 month') FROM (SELECT scan_time FROM tbl_temp_record ");
                            sb.Append(" order by id limit ").Append(c).Append(",").Append(limitnum).Append(")");
                            sb.Append(") AND begin_time <= (SELECT datetime(max(scan_time), '+1 month') FROM (SELECT scan_time FROM tbl_temp_record ");
                            sb.Append(" order by id limit ").Append(c).Append(",").Append(limitnum).Append(")");
                            sb.Append(") AND (omited = 1 OR overtime = 1)  ORDER BY checkpoint_id, site_id ");
                            cm.CommandText = sb.ToString();
                            sb.Remove(0, sb.Length);
                            SQLiteDataReader sqlrdd3 = cm.ExecuteReader();// 选出有可能与当前打卡相关的所有检点
                            string pointKey = null;
                            int key = 0;
                            List<string[]> linePoints = new List<string[]>();
                            while (sqlrdd3.Read())
                            {
                                string[] linePoint = new string[5];
                                // Same grouping pattern as in PlanExcute: the sort on checkpoint
                                // and site keeps each key's rows together, and key marks that a
                                // group is open. Example key: button "AB12" at site 5 gives
                                // "AB125".
                                if (pointKey != sqlrdd3.GetString(1) + sqlrdd3.GetInt32(6).ToString())
                                {
                                    if (key != 0)
                                    {
                                        pendingChkpHash.Add(pointKey, linePoints);
                                        linePoints = new List<string[]>();
                                    }
                                    pointKey = sqlrdd3.GetString(1) + sqlrdd3.GetInt32(6).ToString();
                                }
                                linePoint[0] = sqlrdd3.GetInt32(0).ToString();
                                linePoint[1] = sqlrdd3.GetBoolean(2).ToString();
                                linePoint[2] = sqlrdd3.GetBoolean(3).ToString();
                                linePoint[3] = sqlrdd3.GetDateTime(4).ToString();
                                linePoint[4] = sqlrdd3.GetDateTime(5).ToString();
                                linePoints.Add(linePoint);
                                if (key == 0)
                                {
                                    key++;
                                }
                            }
                            sqlrdd3.Close();
                            if (pointKey != null)
                            {
                                pendingChkpHash.Add(pointKey, linePoints);
                            }
                            linePoints = null;
                            // Loads all windows in the same range from the view, whatever their
                            // state, ordered by start. A scan that matches no pending window is
                            // then checked against these to mark it late.
                            sb.Append("SELECT sch_chk_id, checkpoint_id, begin_time, end_time, omited, site_id FROM view_sch_chk ");
                            sb.Append("WHERE 1=1 ");
                            if (siteIdList.Count != 0)
                            {
                                sb.Append("AND site_id in ( ");
                                for (int j = 0; j < siteIdList.Count; j++)
                                {
                                    if (j != 0) sb.Append(",");
                                    sb.Append(siteIdList[j]);
                                }
                                sb.Append(")");
                            }
                            sb.Append(" AND begin_time >= (SELECT datetime(min(scan_time),'-1 month') FROM (SELECT scan_time FROM tbl_temp_record ");
                            sb.Append(" order by id limit ").Append(c).Append(",").Append(limitnum).Append(")");
                            sb.Append(") AND begin_time <= (SELECT datetime(max(scan_time), '+1 month') FROM (SELECT scan_time FROM tbl_temp_record ");
                            sb.Append(" order by id limit ").Append(c).Append(",").Append(limitnum).Append(")");
                            sb.Append(") ORDER BY checkpoint_id, site_id, begin_time ");
                            cm.CommandText = sb.ToString();
                            sb.Remove(0, sb.Length);
                            SQLiteDataReader sqlrdd7 = cm.ExecuteReader();
                            pointKey = null;
                            key = 0;
                            List<string[]> lineOwnPoints = new List<string[]>();
                            while (sqlrdd7.Read())
                            {
                                string[] linePoint = new string[4];
                                if (pointKey != sqlrdd7.GetString(1) + sqlrdd7.GetInt32(5).ToString())
                                {
                                    if (key != 0)
                                    {
                                        lineTagHash.Add(pointKey, lineOwnPoints);
                                        lineOwnPoints = new List<string[]>();
                                    }
                                    pointKey = sqlrdd7.GetString(1) + sqlrdd7.GetInt32(5).ToString();
                                }
                                linePoint[0] = sqlrdd7.GetInt32(0).ToString();
                                linePoint[1] = sqlrdd7.GetDateTime(2).ToString();
                                linePoint[2] = sqlrdd7.GetDateTime(3).ToString();
                                linePoint[3] = sqlrdd7.GetBoolean(4).ToString();
                                lineOwnPoints.Add(linePoint);
                                if (key == 0)
                                {
                                    key++;
                                }
                            }
                            sqlrdd7.Close();
                            conn.Close();
                            if (pointKey != null)
                            {
                                lineTagHash.Add(pointKey, lineOwnPoints);
                            }
                            lineOwnPoints = null;

                            // c moves to the next page before this page is processed. The queries
                            // above already used the old offset.
                            c = c + limitnum;
                            System.Windows.Forms.Application.DoEvents();
                            //处理第二部分（检点state字段的处理及完成检点的插入）
                            for (int j = 0; j < lineList.Count; j++)
                            {
                                string[] lineTwoState = null;
                                info = lineList[j][0];
                                timestamp = lineList[j][1];
                                tempCategory = Convert.ToInt32(lineList[j][2]);
                                string categoryName = category_name(tempCategory);
                                if (tempCategory == 4)
                                {
                                    club = (tmpTagNewId++).ToString() + " new tag";
                                }
                                else
                                {
                                    club = lineList[j][3];
                                }
                                // 1 means on time. It becomes 0 only when a scan is matched
                                // through the fallback windows below.
                                int state = 1;//正常点检：1   晚到：0
                                schChkIds = null;
                                // An employee clock-in replaces the employee id and time. Later
                                // records use that time, and tbl_scanner gets the last clock-in in
                                // the file.
                                if (tempCategory == 2)
                                {
                                    gEmployeeId = info;
                                    employee_time = timestamp;
                                }
                                //只有类型是检点的才需要处理
                                if (tempCategory == 0)
                                {

                                    // For each listed site, the first pending window whose range
                                    // holds the scan time is claimed. Its flags are copied into
                                    // lineTwoState and then cleared in memory, so a second scan in
                                    // the same page cannot claim it again. schChkIds gathers ids
                                    // across sites.
                                    if (lineList[j][4] != null)
                                    {
                                        //对一次检点多个记录的分析
                                        string[] lineTasksId = lineList[j][4].Split(',');
                                        for (int m = 0; m < lineTasksId.Length - 1; m++)
                                        {
                                            if (pendingChkpHash.Contains(info + lineTasksId[m]))
                                            {
                                                List<string[]> chkPoints = (List<string[]>)pendingChkpHash[info + lineTasksId[m]];
                                                for (int n = 0; n < chkPoints.Count; n++)
                                                {
                                                    if (chkPoints[n][1] == "True" || chkPoints[n][2] == "True")
                                                    {
                                                        if (Convert.ToDateTime(timestamp) >= Convert.ToDateTime(chkPoints[n][3]) && Convert.ToDateTime(timestamp) < Convert.ToDateTime(chkPoints[n][4]))
                                                        {
                                                            schChkIds += chkPoints[n][0] + ",";
                                                            lineTwoState = new string[2];
                                                            lineTwoState[0] = chkPoints[n][1];
                                                            lineTwoState[1] = chkPoints[n][2];
                                                            chkPoints[n][1] = "False";
                                                            chkPoints[n][2] = "False";
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            // Only when no site has matched yet: a window still
                                            // flagged as missed in the view rows and holding the
                                            // scan time is claimed, and the scan counts as late.
                                            if (schChkIds == null)//上面遍历完，没有找到需要的检点
                                            {
                                                if (lineTagHash.Contains(info + lineTasksId[m]))
                                                {
                                                    List<string[]> lineTapePoints = (List<string[]>)lineTagHash[info + lineTasksId[m]];
                                                    for (int n = 0; n < lineTapePoints.Count; n++)
                                                    {
                                                        if (lineTapePoints[n][3] == "True")
                                                        {
                                                            if (Convert.ToDateTime(timestamp) >= Convert.ToDateTime(lineTapePoints[n][1]) && Convert.ToDateTime(timestamp) < Convert.ToDateTime(lineTapePoints[n][2]))
                                                            {
                                                                schChkIds += lineTapePoints[n][0] + ",";
                                                                lineTwoState = new string[2];
                                                                lineTwoState[0] = lineTapePoints[n][3];
                                                                lineTwoState[1] = "False";
                                                                lineTapePoints[n][3] = "False";
                                                                state = 0;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            // The site list and name are kept from the latest
                                            // checkpoint record. They carry over to the following
                                            // non-checkpoint records, across pages too, because
                                            // they are only set here.
                                            pointId = lineList[j][4];
                                            pointName = lineList[j][5];
                                            lastSchChkIds = schChkIds;
                                        }
                                    }
                                }
                                // Event records reuse the checks of the latest checkpoint scan.
                                // Other categories use their own matches, which are null unless
                                // they are checkpoints.
                                string recordSchChkIds = null;
                                if (tempCategory == 1)
                                {
                                    recordSchChkIds = lastSchChkIds;
                                }
                                else
                                {
                                    recordSchChkIds = schChkIds;
                                }
                                sb.Append("INSERT INTO tbl_record(scanner_id, button_id, employee_id, employee_time, group_id, scan_time, ");
                                sb.Append("category, category_name, tag_name, sch_chk_id, site_id, site_name, dl_log_id,descript) VALUES(");
                                sb.Append("'").Append(SqlText(scanner_id)).Append("'");
                                sb.Append(",'").Append(SqlText(info)).Append("'");
                                // Without an employee list, the employee id, employee time and
                                // group are all NULL.
                                if (lineList[j][7] == null)
                                {
                                    sb.Append(",NULL,NULL,NULL");
                                }
                                else
                                {
                                    sb.Append(",'").Append(SqlText(lineList[j][7])).Append("'");
                                    sb.Append(",'").Append(SqlText(employee_time)).Append("'");
                                    if (lineList[j][8] == null)
                                    {
                                        sb.Append(",NULL");
                                    }
                                    else
                                    {
                                        sb.Append(",").Append(lineList[j][8]);
                                    }
                                }
                                sb.Append(",'").Append(SqlText(timestamp)).Append("'");
                                sb.Append(",").Append(tempCategory);
                                sb.Append(",'").Append(categoryName).Append("'");
                                sb.Append(",'").Append(club.Replace("'", "''")).Append("'");
                                if (recordSchChkIds == null)
                                {
                                    sb.Append(",NULL");
                                }
                                else
                                {
                                    // The id list keeps its trailing comma in sch_chk_id, such as
                                    // "12,15,".
                                    sb.Append(",'").Append(recordSchChkIds).Append("'");
                                }
                                if (pointId == null)
                                {
                                    sb.Append(",NULL, NULL");
                                }
                                else
                                {
                                    sb.Append(",'").Append(SqlText(pointId)).Append("'");
                                    sb.Append(",'").Append(pointName.Replace("'", "''")).Append("'");
                                }
                                sb.Append(",").Append(download_log_id).Append(" ");
                                if (lineList[j][9] != null)
                                {
                                    sb.Append(",'").Append(SqlText(lineList[j][9])).Append("' );");
                                }
                                else
                                {
                                    sb.Append(",null ").Append(" );");
                                }
                                sqlList.Add(sb.ToString()); // 保存该sql
                                sb.Remove(0, sb.Length);

                                // For a claimed window that was missed: the checkpoint is marked
                                // scanned, overtime is set from state, omision_count drops by one
                                // but not below zero, and a late scan adds to overtime_count.
                                // Guard and group are only filled where they are still null.
                                if (tempCategory == 0)
                                {
                                    if (schChkIds != null)
                                    {
                                        if (lineTwoState != null)
                                        {
                                            if (lineTwoState[0] == "True")
                                            {
                                                sb.Append("UPDATE tbl_sch_chk_chkp SET scaner_id = '").Append(SqlText(scanner_id)).Append("'");
                                                if (lineList[j][7] != null)
                                                {
                                                    string grpGuardId = lineList[j][7].Split(',')[0];
                                                    sb.Append(", group_id = (SELECT group_id FROM tbl_patrolman WHERE button_id = '").Append(SqlText(grpGuardId)).Append("')");
                                                }
                                                sb.Append(", guard_id = '").Append(SqlText(lineList[j][7])).Append("'");
                                                sb.Append(", omited=0, scan_time='").Append(SqlText(timestamp)).Append("'");
                                                sb.Append(", record_id=").Append(lineList[j][6]);
                                                if (state == 1)
                                                {
                                                    sb.Append(", overtime = 0 ");
                                                }
                                                else
                                                {
                                                    sb.Append(", overtime = 1 ");
                                                }
                                                // Remove drops the trailing comma for the IN list,
                                                // so "12,15," becomes "12,15".
                                                sb.Append("WHERE sch_chk_id in (").Append(schChkIds.Remove(schChkIds.Length - 1, 1)).Append(") AND checkpoint_id='").Append(SqlText(info)).Append("'; ");
                                                sqlList.Add(sb.ToString()); // 保存该sql
                                                sb.Remove(0, sb.Length);

                                                sb.Append("UPDATE tbl_sch_chk SET guard_id = CASE WHEN guard_id IS NULL THEN '").Append(SqlText(lineList[j][7]));
                                                sb.Append("' ELSE guard_id END, omision_count = case when omision_count == 0 then 0 else omision_count -1 end ");
                                                if (lineList[j][7] != null)
                                                {
                                                    string grpGuardId = lineList[j][7].Split(',')[0];
                                                    sb.Append(", group_id = CASE WHEN group_id IS NULL THEN (SELECT group_id FROM tbl_patrolman WHERE button_id = '").Append(SqlText(grpGuardId)).Append("') ELSE group_id END ");
                                                }
                                                if (state == 0)
                                                {
                                                    sb.Append(", overtime_count = overtime_count + 1 ");
                                                }
                                                sb.Append("WHERE id in (").Append(schChkIds.Remove(schChkIds.Length - 1, 1)).Append("); ");
                                                sqlList.Add(sb.ToString()); // 保存该sql
                                                sb.Remove(0, sb.Length);
                                            }
                                            else
                                            {
                                                // For a claimed window that was only late: an
                                                // on-time scan clears overtime on the checkpoint and
                                                // takes one off overtime_count. A late scan changes
                                                // only guard and group.
                                                if (lineTwoState[1] == "True" && state == 1)
                                                {
                                                    sb.Append("UPDATE tbl_sch_chk_chkp SET scaner_id = '").Append(SqlText(scanner_id)).Append("'");
                                                    if (lineList[j][7] != null)
                                                    {
                                                        string grpGuardId = lineList[j][7].Split(',')[0];
                                                        sb.Append(", group_id = (SELECT group_id FROM tbl_patrolman WHERE button_id = '").Append(SqlText(grpGuardId)).Append("')");
                                                    }
                                                    sb.Append(", guard_id = '").Append(SqlText(lineList[j][7])).Append("'");
                                                    sb.Append(", omited=0, scan_time='").Append(SqlText(timestamp)).Append("'");
                                                    sb.Append(", record_id=").Append(lineList[j][6]);
                                                    sb.Append(", overtime = 0 ");
                                                    sb.Append("WHERE sch_chk_id in (").Append(schChkIds.Remove(schChkIds.Length - 1, 1)).Append(") AND checkpoint_id='").Append(SqlText(info)).Append("'; ");
                                                    sqlList.Add(sb.ToString()); // 保存该sql
                                                    sb.Remove(0, sb.Length);
                                                }

                                                sb.Append("UPDATE tbl_sch_chk SET guard_id = CASE WHEN guard_id IS NULL THEN '").Append(SqlText(lineList[j][7]));
                                                sb.Append("' ELSE guard_id END ");
                                                if (lineList[j][7] != null)
                                                {
                                                    string grpGuardId = lineList[j][7].Split(',')[0];
                                                    sb.Append(", group_id = CASE WHEN group_id IS NULL THEN (SELECT group_id FROM tbl_patrolman WHERE button_id = '").Append(SqlText(grpGuardId)).Append("') ELSE group_id END ");
                                                }
                                                if (lineTwoState[1] == "True" && state == 1)
                                                {
                                                    sb.Append(",overtime_count = overtime_count -1 ");
                                                }
                                                sb.Append("WHERE id in (").Append(schChkIds.Remove(schChkIds.Length - 1, 1)).Append("); ");
                                                sqlList.Add(sb.ToString()); // 保存该sql
                                                sb.Remove(0, sb.Length);
                                            }

                                            // elapsed_time is the minutes between the earliest and
                                            // latest checkpoint scan of the checks, from the
                                            // julianday difference times 1440, rounded. Example:
                                            // 08:00 and 08:45 give 0.03125 × 1440 = 45.
                                            sb.Append("UPDATE tbl_sch_chk SET elapsed_time = (select round (( julianday(max(scan_time)) - julianday(min(scan_time)))*1440) AS mdiff ");
                                            sb.Append("FROM tbl_sch_chk_chkp WHERE sch_chk_id in (").Append(schChkIds.Remove(schChkIds.Length - 1, 1));
                                            sb.Append(")) WHERE id in (").Append(schChkIds.Remove(schChkIds.Length - 1, 1)).Append("); ");
                                            sqlList.Add(sb.ToString()); // 保存该sql
                                            sb.Remove(0, sb.Length);
                                        }
                                    }
                                }
                                else if (tempCategory == 1)
                                {
                                    // Events add one to event_count of the current or most recent
                                    // checks. With neither, the IN list is empty, which SQLite
                                    // accepts and which updates no rows.
                                    sb.Append("UPDATE tbl_sch_chk SET event_count = event_count + 1 WHERE id in (");
                                    if (schChkIds != null)
                                    {
                                        sb.Append(schChkIds.Substring(0, schChkIds.Length - 1)).Append("); ");
                                    }
                                    else if (lastSchChkIds != null)
                                    {
                                        sb.Append(lastSchChkIds.Substring(0, lastSchChkIds.Length - 1)).Append("); ");
                                    }
                                    else
                                    {
                                        sb.Append(lastSchChkIds).Append("); ");
                                    }
                                    sqlList.Add(sb.ToString());
                                    sb.Remove(0, sb.Length);
                                }
                                else if (tempCategory == 4)
                                {
                                    // Unregistered tags are also logged to tbl_tmp with their
                                    // generated name.
                                    sb.Append("INSERT INTO tbl_tmp(button_id, category, name, scantime) VALUES(");
                                    sb.Append("'").Append(SqlText(info)).Append("'"); //button_id
                                    sb.Append(", 4"); // category
                                    sb.Append(",'").Append(club.Replace("'", "''")).Append("'"); // name
                                    sb.Append(",'").Append(SqlText(timestamp)).Append("'); "); //scantime
                                    sqlList.Add(sb.ToString()); // 保存该sql
                                    sb.Remove(0, sb.Length);
                                }
                                // Statements are written once more than 5000 are queued. A failure
                                // rethrows, sending the file to ErrRec, but earlier committed
                                // pages stay in the database.
                                if (sqlList.Count > 5000)
                                {
                                    conn.Open();
                                    tran = conn.BeginTransaction();
                                    cm = new SQLiteCommand();
                                    cm.Connection = conn;
                                    cm.CommandText = "select count(*) from tbl_config;";
                                    cm.Transaction = tran;
                                    try
                                    {
                                        for (int f = 0; f < sqlList.Count; f++)
                                        {
                                            cm.CommandText = sqlList[f];
                                            cm.ExecuteNonQuery();
                                        }
                                        tran.Commit();
                                    }
                                    catch
                                    {
                                        tran.Rollback();
                                        //文件解析失败
                                        throw;
                                    }
                                    finally
                                    {
                                        sqlList.Clear();
                                        conn.Close();
                                    }
                                }
                            }
                            //执行完这次limit
                            cnt = cnt - 1000;
                        }
                    }

                    // 记录下载日志并更新扫描器信息
                    if (cntlist.Count > 0)
                    {
                        DateTime downloadTime = DateTime.Now;
                        sb.Append("INSERT INTO tbl_download_log(scanner_id, ipdownloader_id, download_time, ipdownloader_time, uploadCount) VALUES(");
                        sb.Append("'").Append(SqlText(scanner_id)).Append("'");
                        if (string.IsNullOrEmpty(ipdownloader_id))
                        {
                            // With no downloader id, as for the models parsed by
                            // V9RecordToOtherVersion, the downloader column is NULL.
                            sb.Append(", NULL, '").Append(downloadTime.ToString("yyyy-MM-dd HH:mm:ss")).Append("',").Append("'").Append(SqlText(temp_DT)).Append("',").Append(temp_recordCount).Append("); ");
                        }
                        else
                        {
                            sb.Append(",'").Append(SqlText(ipdownloader_id)).Append("'");
                            sb.Append(", '").Append(downloadTime.ToString("yyyy-MM-dd HH:mm:ss")).Append("'");
                            sb.Append(", '").Append(SqlText(temp_DT)).Append("',").Append(temp_recordCount).Append(");");
                        }
                        sqlList.Add(sb.ToString());
                        sb.Remove(0, sb.Length);

                        sb.Append("SELECT COUNT(*) as cnt FROM tbl_scanner WHERE scanner_id = '").Append(SqlText(scanner_id)).Append("'");
                        conn.Open();
                        cm = new SQLiteCommand();
                        cm.Connection = conn;
                        cm.CommandText = sb.ToString();
                        sb.Remove(0, sb.Length);
                        SQLiteDataReader scannerRd = cm.ExecuteReader();
                        int scannerCount = 0;
                        while (scannerRd.Read())
                        {
                            scannerCount = scannerRd.GetInt32(0);
                        }
                        scannerRd.Close();
                        conn.Close();
                        // A new scanner is inserted and a known one updated. A lock state of "0"
                        // stores 0 and anything else stores 1. The deadline is stored as NULL for
                        // the two special strings in the condition. The mark comes from GetMark.
                        if (scannerCount == 0)
                        {
                            sb.Append("INSERT INTO tbl_scanner(scanner_id, model, download_time, lockstate, deadline,abbreviation");
                            if (scanner_model == "V6_GPRS_EM" || scanner_model == "V9" || scanner_model == "V9WiFi")
                            {
                                sb.Append(", employee_id, employee_time ");
                            }
                            sb.Append(") VALUES (");
                            sb.Append("'").Append(SqlText(scanner_id)).Append("'");
                            sb.Append(", '").Append(SqlText(scanner_model)).Append("'");
                            sb.Append(", '").Append(downloadTime.ToString("yyyy-MM-dd HH:mm:ss")).Append("'");
                            if (scanner_lock == "0")
                            {
                                sb.Append(", 0");
                            }
                            else
                            {
                                sb.Append(", 1");
                            }
                            if (scanner_deadline == "20FF-FF-FF" || scanner_deadline == "2000-00-00")
                            {
                                sb.Append(", NULL ");
                            }
                            else
                            {
                                sb.Append(", '").Append(SqlText(scanner_deadline)).Append("' ");
                            }
                            sb.Append(", '").Append(SqlText(abbreviation)).Append("'");
                            // Employee columns are written only for the employee-tracking models.
                            // When no employee is known, a new row gets NULLs and an existing row
                            // keeps its values.
                            if (scanner_model == "V6_GPRS_EM" || scanner_model == "V9" || scanner_model == "V9WiFi")
                            {
                                if (gEmployeeId != null)
                                {
                                    sb.Append(", '").Append(SqlText(gEmployeeId)).Append("', '").Append(SqlText(employee_time)).Append("' ");
                                }
                                else
                                {
                                    sb.Append(", NULL, NULL");
                                }
                            }
                            sb.Append(");");
                            sqlList.Add(sb.ToString());
                            sb.Remove(0, sb.Length);
                        }
                        else
                        {
                            sb.Append("UPDATE tbl_scanner SET download_time = ");
                            sb.Append(" '").Append(downloadTime.ToString("yyyy-MM-dd HH:mm:ss")).Append("'");
                            if (scanner_lock == "0")
                            {
                                sb.Append(", lockstate =0 ");
                            }
                            else
                            {
                                sb.Append(", lockstate =1 ");
                            }
                            if (scanner_deadline != "20FF-FF-FF" && scanner_deadline != "2000-00-00")
                            {
                                sb.Append(", deadline='").Append(SqlText(scanner_deadline)).Append("' ");
                            }
                            else
                            {
                                sb.Append(", deadline=null ");
                            }
                            if (scanner_model == "V6_GPRS_EM" || scanner_model == "V9" || scanner_model == "V9WiFi")
                            {
                                if (gEmployeeId != null)
                                {
                                    sb.Append(", employee_id='").Append(SqlText(gEmployeeId)).Append("', employee_time='").Append(SqlText(employee_time)).Append("' ");
                                }
                            }
                            sb.Append("WHERE scanner_id = '").Append(SqlText(scanner_id)).Append("'; ");
                            sqlList.Add(sb.ToString());
                            sb.Remove(0, sb.Length);
                        }
                        // A downloader with its own id also gets a tbl_scanner row, inserted or
                        // with its download time refreshed.
                        if (!string.IsNullOrEmpty(ipdownloader_id) && ipdownloader_id != scanner_id)
                        {
                            sb.Append("SELECT COUNT(*) as cnt FROM tbl_scanner WHERE scanner_id = '").Append(SqlText(ipdownloader_id)).Append("'");
                            conn.Open();
                            cm = new SQLiteCommand();
                            cm.Connection = conn;
                            cm.CommandText = sb.ToString();
                            scannerRd = cm.ExecuteReader();
                            sb.Remove(0, sb.Length);
                            scannerCount = 0;
                            while (scannerRd.Read())
                            {
                                scannerCount = scannerRd.GetInt32(0);
                            }
                            scannerRd.Close();
                            conn.Close();
                            if (scannerCount == 0)
                            {
                                sb.Append("INSERT INTO tbl_scanner(scanner_id, model, download_time, abbreviation) VALUES (");
                                sb.Append("'").Append(SqlText(ipdownloader_id)).Append("'");
                                sb.Append(",'").Append(SqlText(ipdownloader_model)).Append("'");
                                sb.Append(", '").Append(downloadTime.ToString("yyyy-MM-dd HH:mm:ss")).Append("' ");
                                sb.Append(", '").Append(SqlText(ipdownloader_abbreviation)).Append("');");
                                sqlList.Add(sb.ToString());
                                sb.Remove(0, sb.Length);
                            }
                            else
                            {
                                sb.Append("UPDATE tbl_scanner SET download_time = '").Append(downloadTime.ToString("yyyy-MM-dd HH:mm:ss")).Append("' ");
                                sb.Append("WHERE scanner_id = '").Append(SqlText(ipdownloader_id)).Append("'; ");
                                sqlList.Add(sb.ToString());
                                sb.Remove(0, sb.Length);
                            }
                        }
                    }
                    // The download log and scanner statements commit together. A failure rethrows,
                    // so the file goes to ErrRec.
                    if (sqlList.Count > 0)
                    {
                        conn.Open();
                        tran = conn.BeginTransaction();
                        cm = new SQLiteCommand();
                        cm.Connection = conn;
                        cm.CommandText = "select count(*) from tbl_config;";
                        cm.Transaction = tran;
                        try
                        {
                            for (int i = 0; i < sqlList.Count; i++)
                            {
                                cm.CommandText = sqlList[i];
                                cm.ExecuteNonQuery();
                            }
                            tran.Commit();
                        }
                        catch
                        {
                            tran.Rollback();
                            throw;
                        }
                        finally
                        {
                            sqlList.Clear();
                            conn.Close();
                        }
                    }

                    // 生成事件报告
                    sb.Remove(0, sb.Length);
                    // Finds this file's event records through the predicted download-log id, to
                    // build one event report for each.
                    sb.Append("SELECT id FROM tbl_record WHERE category = 1 AND dl_log_id=").Append(download_log_id).Append(";");
                    conn.Open();
                    cm = new SQLiteCommand();
                    cm.Connection = conn;
                    cm.CommandText = sb.ToString();
                    sb.Remove(0, sb.Length);
                    SQLiteDataReader eventRd = cm.ExecuteReader();
                    StringBuilder eventIds = new StringBuilder();
                    while (eventRd.Read())
                    {
                        eventIds.Append(eventRd.GetInt32(0)).Append(",");
                    }
                    eventRd.Close();
                    conn.Close();
                    if (!string.IsNullOrEmpty(eventIds.ToString()))
                    {
                        string idList = eventIds.ToString().Substring(0, eventIds.ToString().Length - 1);
                        sb.Append("SELECT a.site_name, a.employee_id, a.scan_time, a.tag_name,");
                        // For each event, the subqueries fetch the checkpoint records before and
                        // after it at the same site text. The previous one is the highest smaller
                        // id, and each gives name, time and employee list.
                        sb.Append("(SELECT tag_name FROM tbl_record b WHERE a.[id] > b.id and b.[site_id] = a.site_id and b.category = 0 order by id desc limit 0,1) as lastName,");
                        sb.Append("(SELECT scan_time FROM tbl_record b WHERE a.[id] > b.id and b.[site_id] = a.site_id and b.category = 0 order by id desc limit 0,1) as lastScantime,");
                        sb.Append("(SELECT employee_id FROM tbl_record b WHERE a.[id] > b.id and b.[site_id] = a.site_id and b.category = 0 order by id desc limit 0,1) as lastemp,");
                        sb.Append("(SELECT tag_name FROM tbl_record b WHERE a.[id] < b.id and b.[site_id] = a.site_id and b.category = 0  limit 0,1) as nextName,");
                        sb.Append("(SELECT scan_time FROM tbl_record b WHERE a.[id] < b.id and b.[site_id] = a.site_id and b.category = 0  limit 0,1) as nextScantime,");
                        sb.Append("(SELECT employee_id FROM tbl_record b WHERE a.[id] < b.id and b.[site_id] = a.site_id and b.category = 0  limit 0,1) as nextemp,a.descript ");
                        sb.Append("FROM tbl_record a ");
                        sb.Append("WHERE id IN (").Append(idList).Append(");");
                        conn.Open();
                        cm = new SQLiteCommand();
                        cm.Connection = conn;
                        cm.CommandText = sb.ToString();
                        sb.Remove(0, sb.Length);
                        eventRd = cm.ExecuteReader();
                        List<string[]> eventList = new List<string[]>();
                        while (eventRd.Read())
                        {
                            string[] eventInfo = new string[11];
                            eventInfo[0] = eventRd.IsDBNull(0) ? null : eventRd.GetString(0);
                            eventInfo[1] = eventRd.IsDBNull(1) ? null : eventRd.GetString(1);
                            eventInfo[2] = eventRd.GetDateTime(2).ToString("yyyy-MM-dd HH:mm:ss");
                            eventInfo[3] = eventRd.IsDBNull(3) ? null : eventRd.GetString(3);
                            eventInfo[4] = eventRd.IsDBNull(4) ? null : eventRd.GetString(4);
                            eventInfo[5] = eventRd.IsDBNull(5) ? null : eventRd.GetDateTime(5).ToString("yyyy-MM-dd HH:mm:ss");
                            eventInfo[6] = eventRd.IsDBNull(6) ? null : eventRd.GetString(6);
                            eventInfo[7] = eventRd.IsDBNull(7) ? null : eventRd.GetString(7);
                            eventInfo[8] = eventRd.IsDBNull(8) ? null : eventRd.GetDateTime(8).ToString("yyyy-MM-dd HH:mm:ss");
                            eventInfo[9] = eventRd.IsDBNull(9) ? null : eventRd.GetString(9);
                            eventInfo[10] = eventRd.IsDBNull(10) ? null : eventRd.GetString(10);
                            eventList.Add(eventInfo);
                        }
                        eventRd.Close();
                        // Employee tag ids get a trailing comma so they match the comma-ended
                        // employee lists. Example: "B," is found in "A,B,".
                        sb.Append("SELECT button_id || ',' as button_id, name FROM tbl_ibutton WHERE category = 2;");
                        cm = new SQLiteCommand();
                        cm.Connection = conn;
                        cm.CommandText = sb.ToString();
                        sb.Remove(0, sb.Length);
                        eventRd = cm.ExecuteReader();
                        List<string[]> employeeList = new List<string[]>();
                        while (eventRd.Read())
                        {
                            string[] employee = new string[2];
                            employee[0] = eventRd.GetString(0);
                            employee[1] = eventRd.GetString(1);
                            employeeList.Add(employee);
                        }
                        eventRd.Close();
                        conn.Close();
                        for (int i = 0; i < eventList.Count; i++)
                        {
                            string employeeName = null;
                            sb.Append("INSERT INTO tbl_eventReport(eventName, scanner_id, employeeName, site_name, lastPoint, lastPtime, lastPEmployeeName, nextPoint, nextPtime, nextPEmployeeName, scan_time,descript) ");
                            sb.Append(" VALUES('").Append(SqlText(eventList[i][3])).Append("'");
                            sb.Append(", '").Append(SqlText(scanner_id)).Append("'");
                            if (eventList[i][1] == null)
                            {
                                sb.Append(", NULL");
                            }
                            else
                            {
                                employeeName = null;
                                for (int m = 0; m < employeeList.Count; m++)
                                {
                                    if (eventList[i][1].Contains(employeeList[m][0]))
                                    {
                                        // Matching names are joined with ", ", and the last two
                                        // characters are cut, giving for example "NameA, NameB".
                                        employeeName += employeeList[m][1] + ", ";
                                    }
                                }
                                employeeName = employeeName.Substring(0, employeeName.Length - 2);
                                sb.Append(", '").Append(SqlText(employeeName)).Append("'");
                            }
                            sb.Append(",'").Append(SqlText(eventList[i][0])).Append("'");
                            sb.Append(",'").Append(SqlText(eventList[i][4])).Append("'");
                            sb.Append(",'").Append(SqlText(eventList[i][5])).Append("'");
                            if (eventList[i][6] == null)
                            {
                                sb.Append(", NULL");
                            }
                            else
                            {
                                employeeName = null;
                                for (int m = 0; m < employeeList.Count; m++)
                                {
                                    if (eventList[i][6].Contains(employeeList[m][0]))
                                    {
                                        employeeName += employeeList[m][1] + ", ";
                                    }
                                }
                                employeeName = employeeName.Substring(0, employeeName.Length - 2);
                                sb.Append(", '").Append(SqlText(employeeName)).Append("'");
                            }
                            sb.Append(",'").Append(SqlText(eventList[i][7])).Append("'");
                            sb.Append(",'").Append(SqlText(eventList[i][8])).Append("'");
                            if (eventList[i][9] == null)
                            {
                                sb.Append(", NULL");
                            }
                            else
                            {
                                employeeName = null;
                                for (int m = 0; m < employeeList.Count; m++)
                                {
                                    if (eventList[i][9].Contains(employeeList[m][0]))
                                    {
                                        employeeName += employeeList[m][1] + ", ";
                                    }
                                }
                                employeeName = employeeName.Substring(0, employeeName.Length - 2);
                                sb.Append(", '").Append(SqlText(employeeName)).Append("'");
                            }
                            sb.Append(", '").Append(SqlText(eventList[i][2])).Append("' ");
                            if (eventList[i][10] == null)
                            {
                                sb.Append(", null);");
                            }
                            else
                            {
                                sb.Append(", '").Append(SqlText(eventList[i][10])).Append("');");
                            }
                            sqlList.Add(sb.ToString());
                            sb.Remove(0, sb.Length);
                        }
                    }
                    // Event reports commit together. A failure is rolled back silently, and the
                    // file still counts as parsed.
                    if (sqlList.Count > 0)
                    {
                        conn.Open();
                        tran = conn.BeginTransaction();
                        cm = new SQLiteCommand();
                        cm.Connection = conn;
                        cm.CommandText = "select count(*) from tbl_config;";
                        cm.Transaction = tran;
                        try
                        {
                            for (int i = 0; i < sqlList.Count; i++)
                            {
                                cm.CommandText = sqlList[i];
                                cm.ExecuteNonQuery();
                            }
                            tran.Commit();
                        }
                        catch
                        {
                            tran.Rollback();
                        }
                        finally
                        {
                            sqlList.Clear();
                            conn.Close();
                        }
                    }
                }
                catch
                {
                    // Any failure moves the file to ErrRec, overwriting a file of the same name,
                    // so it is not retried. A V9 file its parser already moved to RecBack is taken
                    // from there.
                    connMain.Close();
                    // conn and connMain may be open wherever the failure happened, so both are
                    // closed before the file is moved.
                    conn.Close();
                    lock (listName)
                    {
                        // listName[0] is the file timer_Analysis_Tick passed in, so its short name
                        // is also fileName's.
                        string[] pt = listName[0].Split('\\', '/');
                        string nametemp = pt[pt.Length - 1];
                        if (!Directory.Exists(exePath + "\\ErrRec"))
                        {
                            Directory.CreateDirectory(exePath + "\\ErrRec");
                        }
                        if (File.Exists(exePath + "\\ErrRec\\" + nametemp))
                        {
                            File.Delete(exePath + "\\ErrRec\\" + nametemp);
                        }
                        string source = File.Exists(fileName) ? fileName : exePath + "\\RecBack\\" + nametemp;
                        File.Copy(source, exePath + "\\ErrRec\\" + nametemp, true);
                        File.Delete(source);
                    }
                }
            }
            // Reached after success and after the catch. A file that is still in TextRec is copied
            // into RecBack, replacing any file of the same name, and then deleted. A file the
            // catch already moved is not touched.
            string[] nameParts = fileName.Split('\\', '/');
            string shortName = nameParts[nameParts.Length - 1];
            //数据插入数据库后，将其移动到数据库备份文件件中，并删除解析文件夹中的数据
            if (!Directory.Exists(exePath + "\\RecBack"))
            {
                Directory.CreateDirectory(exePath + "\\RecBack");
            }
            if (File.Exists(fileName))
            {
                File.Copy(fileName, exePath + "\\RecBack\\" + shortName, true);
                File.Delete(fileName);
            }
            conn.Close();
            analysis = false;
            GC.Collect();
            lock (listName)
            {
                // The file leaves the queue after success and failure alike, so each listed file
                // is attempted once.
                listName.RemoveAt(0);
            }

            analysis = false;
            GC.Collect();
        }
        #endregion

        #region private string[] getTagTypeName(string TagId)
        /// <summary>
        /// Returns the category and name of one tag from the current conn database, from the last
        /// row read, or null when the tag is unknown. conn must be closed on entry.
        /// </summary>
        private string[] getTagTypeName(string TagId)
        {
            string[] typeName = null;

            conn.Open();
            SQLiteCommand cmm = new SQLiteCommand();
            cmm.Connection = conn;

            StringBuilder sb1 = new StringBuilder();
            sb1.Append("SELECT category, name FROM tbl_ibutton WHERE button_id = @tagId ");
            cmm.CommandText = sb1.ToString();
            cmm.Parameters.AddWithValue("@tagId", TagId);
            SQLiteDataReader sqlrd = cmm.ExecuteReader();
            while (sqlrd.Read())
            {
                typeName = new string[2];
                typeName[0] = sqlrd.GetInt32(0).ToString();
                typeName[1] = sqlrd.GetString(1);
            }
            sqlrd.Close();
            conn.Close();
            return typeName;
        }
        #endregion

        #region private string category_name(int cate_id)
        /// <summary>
        /// Maps a record category to the label stored in tbl_record. Values without a case, 4
        /// included, give "Unregister Tag".
        /// </summary>
        private string category_name(int cate_id)
        {
            string category_name = "Unregister Tag";
            switch (cate_id)
            {
                case 0: category_name = "Checkpoint"; break;
                case 1: category_name = "Event"; break;
                case 2: category_name = "Employee"; break;
                case 8: category_name = "Set_Clock_Record"; break;
                case 9: category_name = "New_Clock_Record"; break;
                case 10: category_name = "Reset"; break;
                case 11: category_name = "Impact"; break;
                case 12: category_name = "Low battery"; break;
            }
            return category_name;
        }
        #endregion

        #region private static string SqlText(string value)
        /// <summary>
        /// Doubles single quotes so a value can sit inside a SQL literal, and passes null through.
        /// Example: "O'Hara" gives "O''Hara". StringBuilder.Append of null adds nothing, so a null
        /// value between quotes becomes ''.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        #endregion

        // 通过检点ID号获取检点点检的检点但至多返回一个站点
        #region private string[] get_site_id(string TagId)
        private string[] get_site_id(string TagId)
        {
            string[] siteId = null;
            // Returns one site id and name for a tag from the current conn database. When several
            // sites use the tag, the last row read wins, and the result is null when none do. conn
            // must be closed on entry.
            conn.Open();
            SQLiteCommand cmm = new SQLiteCommand();
            cmm.Connection = conn;
            StringBuilder sb1 = new StringBuilder();
            sb1.Append("SELECT a.site_id, b.name FROM tbl_site_checkpoint a, tbl_site b ");
            sb1.Append("WHERE a.site_id = b.id and a.button_id=@tagId ");
            cmm.CommandText = sb1.ToString();
            cmm.Parameters.AddWithValue("@tagId", TagId);
            SQLiteDataReader sqlrd = cmm.ExecuteReader();
            while (sqlrd.Read())
            {
                siteId = new string[2];
                siteId[0] = sqlrd.GetInt32(0).ToString();
                siteId[1] = sqlrd.GetString(1);
            }
            sqlrd.Close();
            conn.Close();
            return siteId;
        }
        #endregion

        #region private void Form1_SizeChanged(object sender, EventArgs e)
        /// <summary>
        /// Minimizing hides the taskbar button and shows the tray icon, so the form is reached only
        /// from the tray.
        /// </summary>
        private void Form1_SizeChanged(object sender, EventArgs e)
        {
            if (this.WindowState == FormWindowState.Minimized)
            {
                ShowInTaskbar = false;//最小化时主任务栏不显示
                nicon.Visible = true;
            }

        }
        #endregion

        #region private void nicon_Click(object sender, EventArgs e)
        private void nicon_Click(object sender, EventArgs e)
        {
            // Hidden from the taskbar means minimized to the tray: Mono reports a window that ShowInTaskbar re-created while minimized as Normal.
            if (this.WindowState == FormWindowState.Minimized || !ShowInTaskbar)
            {
                // Restoring hides the tray icon and shows the taskbar button again. Activate
                // brings the window to the front.
                this.WindowState = FormWindowState.Normal;
                nicon.Visible = false;
                ShowInTaskbar = true;

                this.Activate();
            }
        }
        # endregion

        // 设置计划表和备份数据库
        #region private void button1_Click(object sender, EventArgs e)
        private void button1_Click(object sender, EventArgs e)
        {
            // Saves the picker's time as hour:minute. The split takes the first two
            // colon-separated parts of the displayed text. Example: "14:30:00" stores "14:30". The
            // new time is used only after the service restarts, because hour and minute are read
            // at start.
            string s = dtp.Text;
            var hour = s.Split(':')[0];
            var minute = s.Split(':')[1];
            WritePrivateProfileString("Options", "AutoPlan", hour + ":" + minute, Application.StartupPath + "\\VsSrv.ini");
            WritePrivateProfileString("Options", "WELLARENBackup", tbPath.Text.Trim(), Application.StartupPath + "\\VsSrv.ini");
            // connMain exists because the service started when the form loaded. This button is
            // only enabled after a stop.
            connMain.Open();
            SQLiteCommand sqlcm = new SQLiteCommand();
            sqlcm.Connection = connMain;
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT a.name,a.db_name FROM tbl_company a order  by id ");
            sqlcm.CommandText = sb.ToString();
            SQLiteDataReader sqlrd = sqlcm.ExecuteReader();
            List<string> connList = new List<string>();
            DirectoryInfo mydir = new DirectoryInfo(System.Windows.Forms.Application.StartupPath);
            string dbFilePath = mydir.Parent.FullName;
            dbFilePath += "\\nginx-1.2.4\\yii\\vgt\\protected\\data\\";
            while (sqlrd.Read())
            {
                if (File.Exists(dbFilePath + sqlrd.GetString(1) + ".db"))
                {
                    connList.Add(dbFilePath + sqlrd.GetString(1) + ".db");
                }
            }
            sqlrd.Close();
            connMain.Close();

            for (int j = 0; j < connList.Count; j++)
            {
                // Writes the backup folder into dbBackPath of every company database that exists.
                // The value is bound as a parameter, so no quoting is needed.
                conn = new SQLiteConnection("Data Source=" + connList[j] + ";");
                conn.Open();
                SQLiteCommand cmm = new SQLiteCommand();
                cmm.Connection = conn;
                cmm.CommandText = "UPDATE tbl_config SET dbBackPath=@path;";
                cmm.Parameters.AddWithValue("@path", tbPath.Text.Trim());
                cmm.ExecuteNonQuery();
                conn.Close();
            }
        }
        #endregion

        #region private void btnSel_Click(object sender, EventArgs e)
        private void btnSel_Click(object sender, EventArgs e)
        {
            // Fills the path box only when the dialog returns a path. Nothing is saved until Save
            // is clicked.
            FolderDialog fd = new FolderDialog();
            fd.DisplayDialog();
            if (!string.IsNullOrEmpty(fd.Path))
            {
                tbPath.Text = fd.Path;
            }
        }
        #endregion

        #region private void GetAppLang(string company_lang, ref AppLanguage appLang)
        /// <summary>
        /// Fills appLang from AppLang\&lt;lang&gt;.xml. The XPath "Parameter" selects the root
        /// element when it has that name, and each child element whose name has a case sets the
        /// matching text. Some names map to other properties, such as BatteryMsg to LowBatteryMsg.
        /// Unknown names are ignored. When the file is missing, appLang keeps the values it was
        /// created with.
        /// </summary>
        private void GetAppLang(string company_lang, ref AppLanguage appLang)
        {
            string xmlPath = exePath + "\\AppLang\\" + company_lang + ".xml";
            if (File.Exists(xmlPath))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(xmlPath);
                XmlNodeList nodeList1 = doc.SelectNodes("Parameter");
                foreach (XmlNode node1 in nodeList1)
                {
                    XmlElement xe = (XmlElement)node1;//将子节点类型转换为xmlElement类型 
                    XmlNodeList nodeList = xe.ChildNodes;//获取Parameter节点的所有子节点 
                    foreach (XmlNode xmlNode in nodeList)
                    {
                        XmlElement xe1 = (XmlElement)xmlNode;
                        switch (xe1.Name) 
                        {
                            case "HaveEvents":
                                appLang.HaveEvents = xe1.InnerText;
                                break;
                            case "Location":
                                appLang.Location = xe1.InnerText;
                                break;
                            case "ViewLocation":
                                appLang.ViewLocation = xe1.InnerText;
                                break;
                            case "Name":
                                appLang.Name = xe1.InnerText;
                                break;
                            case "Address":
                                appLang.Address = xe1.InnerText;
                                break;
                            case "MobilePhone":
                                appLang.MobilePhone = xe1.InnerText;
                                break;
                            case "HaveMissedCheckpointCount":
                                appLang.HaveMissedCheckpointCount = xe1.InnerText;
                                break;
                            case "LastCheckpoint":
                                appLang.LastCheckpoint = xe1.InnerText;
                                break;
                            case "HaveMissedCheckpoint":
                                appLang.HaveMissedCheckpoint = xe1.InnerText;
                                break;
                            case "PatrolRemind":
                                appLang.PatrolRemind = xe1.InnerText;
                                break;
                            case "MissedCheckpoint":
                                appLang.MissedCheckpoint = xe1.InnerText;
                                break;
                            case "NoMissingCheckpoint":
                                appLang.NoMissingCheckpoint = xe1.InnerText;
                                break;
                            case "PlanTime":
                                appLang.PlanTime = xe1.InnerText;
                                break;
                            case "HaveBeenPatrol":
                                appLang.HaveBeenPatrol = xe1.InnerText;
                                break;
                            case "NotStartedPatrol":
                                appLang.NotStartedPatrol = xe1.InnerText;
                                break;
                            case "HaveBegunPatrol":
                                appLang.HaveBegunPatrol = xe1.InnerText;
                                break;
                            case "Text":
                                appLang.Text = xe1.InnerText;
                                break;
                            case "Gps":
                                appLang.Gps = xe1.InnerText;
                                break;
                            case "Barcode":
                                appLang.Barcode = xe1.InnerText;
                                break;
                            case "Voice":
                                appLang.Voice = xe1.InnerText;
                                break;
                            case "Qrcode":
                                appLang.Qrcode = xe1.InnerText;
                                break;
                            case "Video":
                                appLang.Video = xe1.InnerText;
                                break;
                            case "Photo":
                                appLang.Photo = xe1.InnerText;
                                break;
                            case "Sign":
                                appLang.Sign = xe1.InnerText;
                                break;
                            case "Titl":
                                appLang.Titl = xe1.InnerText;
                                break;
                            case "Unauthorized":
                                appLang.Unauthorized = xe1.InnerText;
                                break;
                            case "Change":
                                appLang.Change = xe1.InnerText;
                                break;
                            case "Poweroff":
                                appLang.Poweroff = xe1.InnerText;
                                break;
                            case "Poweron":
                                appLang.Poweron = xe1.InnerText;
                                break;
                            case "Charging":
                                appLang.Charging = xe1.InnerText;
                                break;
                            case "Reset":
                                appLang.Reset = xe1.InnerText;
                                break;
                            case "Undefined":
                                appLang.Undefined = xe1.InnerText;
                                break;
                            case "Checkpoint":
                                appLang.Checkpoint = xe1.InnerText;
                                break;
                            case "Incoming":
                                appLang.Incoming = xe1.InnerText;
                                break;
                            case "Outgoing":
                                appLang.Outgoing = xe1.InnerText;
                                break;
                            case "Checkin":
                                appLang.Checkin = xe1.InnerText;
                                break;
                            case "Checkout":
                                appLang.Checkout = xe1.InnerText;
                                break;
                            case "EventCount":
                                appLang.Eventcount = xe1.InnerText;
                                break;
                            case "EndAlarm":
                                appLang.EndAlarm = xe1.InnerText;
                                break;
                            case "Alarm":
                                appLang.Alarm = xe1.InnerText;
                                break;
                            case "Callme":
                                appLang.Callme = xe1.InnerText;
                                break;
                            case "Panic":
                                appLang.Panic = xe1.InnerText;
                                break;
                            case "Mandown":
                                appLang.Mandown = xe1.InnerText;
                                break;
                            case "ScannerDescript":
                                appLang.ScannerDescript = xe1.InnerText;
                                break;
                            case "RecordCount":
                                appLang.RecordCount = xe1.InnerText;
                                break;
                            case "Scanner":
                                appLang.Scanner = xe1.InnerText;
                                break;
                            case "From":
                                appLang.From = xe1.InnerText;
                                break;
                            case "EventName":
                                appLang.EventName = xe1.InnerText;
                                break;
                            case "Time":
                                appLang.Time = xe1.InnerText;
                                break;
                            case "LineName":
                                appLang.LineName = xe1.InnerText;
                                break;
                            case "Emp":
                                appLang.Emp = xe1.InnerText;
                                break;
                            case "Client":
                                appLang.Client = xe1.InnerText;
                                break;
                            case "ImpactMsg":
                                appLang.ImpactMsg = xe1.InnerText;
                                break;
                            case "Impact":
                                appLang.Impact = xe1.InnerText;
                                break;
                            case "Upload":
                                appLang.Upload = xe1.InnerText;
                                break;
                            case "BatteryMsg":
                                appLang.LowBatteryMsg = xe1.InnerText;
                                break;
                            case "Battery":
                                appLang.LowBattery = xe1.InnerText;
                                break;
                            case "EventTitle":
                                appLang.EventTitle = xe1.InnerText;
                                break;
                        }
                    }
                }
            }
        }
        #endregion

        #region private string GetDescript(string[] tempRecord, AppLanguage appLang)
        /// <summary>
        /// Builds a GPS description from rec[5] as latitude and rec[4] as longitude, both parsed in
        /// the current culture. Example: "22.5" and "114.1" give the Gps label plus ":22.5,114.1".
        /// When the latitude does not parse, the text "null" is returned, which the caller writes
        /// as SQL NULL. When only the longitude fails, the text ends with a bare comma.
        /// </summary>
        private string GetDescript(string[] tempRecord, AppLanguage appLang)
        {
            string descript = "null";
            double lat = 0;
            double lng = 0;
            string str_lat = "null";
            string str_lng = "null";
            double t;
            if (Double.TryParse(tempRecord[5], out t))
            {
                lat = Double.Parse(tempRecord[5]);
                str_lat = lat.ToString();
            }
            else
            {
                lat = 0;
                str_lat = "";
            }

            if (Double.TryParse(tempRecord[4], out t))
            {
                lng = Double.Parse(tempRecord[4]);
                str_lng = lng.ToString();
            }
            else
            {
                lng = 0;
                str_lng = "";
            }
            if (str_lat != "")
            {
                descript = appLang.Gps + ":" + str_lat + "," + str_lng;
            }
            return descript;
        }
        #endregion

        #region private void V9RecordToOtherVersion(...)
        private void V9RecordToOtherVersion(string client_name, string[] record, string fileName, ref SQLiteConnection conn, ref List<string[]> listCnt, ref string scanner_id, ref int recordCount, ref string scanner_time, ref string deadline, ref int download_log_id, ref string abbreviation)
        {
            StringBuilder sb = new StringBuilder();
            string scanner_model = record[0].Split('=')[1];
            scanner_id = record[1].Split('=')[1];
            abbreviation = GetMark(scanner_model.Trim());
            string ip = record[2].Split('=')[1];
            string ssid = record[3].Split('=')[1];
            string p_deadline = record[4].Split('=')[1];
            deadline = record[5].Split('=')[1];
            string mac = record[6].Split('=')[1];
            string i_button_mac = record[7].Split('=')[1];
            string easy_configure = record[8].Split('=')[1];
            recordCount = Convert.ToInt32(record[9].Split('=')[1]);
            scanner_time = record[10].Split('=')[1];
            string l_lock = record[11].Split('=')[1];
            string info = null;
            string timestamp = null;
            string club = null;
            string tmpCompanyLang = null;

            List<string> sqlList = new List<string>();
            SQLiteCommand cm = new SQLiteCommand();
            // 查询公司数据库及语言
            connMain.Open();
            sb.Append("SELECT a.id, b.db_name,b.lang FROM tbl_company a, tbl_user b WHERE a.name ='")
            .Append(client_name).Append("' AND a.id = b.company_id limit 0,1 ");
            cm.Connection = connMain;
            cm.CommandText = sb.ToString();
            sb.Remove(0, sb.Length);
            SQLiteDataReader sqlrdd = cm.ExecuteReader();
            int company_id = 0;
            string db_name = null;
            while (sqlrdd.Read())
            {
                company_id = sqlrdd.GetInt32(0);
                db_name = sqlrdd.GetString(1);
                // A company without a language gets the fixed default code. When no company row is
                // found at all, the code stays null, no language file matches, and the labels keep
                // their initial values.
                tmpCompanyLang = sqlrdd.IsDBNull(2) ? "zh_cn" : sqlrdd.GetString(2);
            } sqlrdd.Close();
            AppLanguage appLang = new AppLanguage();
            GetAppLang(tmpCompanyLang, ref appLang);
            //更新tbl_tagTotleCount表
            sb.Append("SELECT id FROM tbl_tagTotleCount WHERE companyName = '")
                              .Append(client_name).Append("' ");
            cm.Connection = connMain;
            cm.CommandText = sb.ToString();
            sb.Remove(0, sb.Length);
            SQLiteDataReader sqlrdd1 = cm.ExecuteReader();
            int countId = 0;
            while (sqlrdd1.Read())
            {
                countId = sqlrdd1.GetInt32(0);
            }
            sqlrdd1.Close();
            // The company's tag total rises by the header's record count, as in the other path,
            // and is committed at once.
            if (countId == 0)
            {
                sb.Append("INSERT INTO tbl_tagTotleCount(companyName, tagCnt) VALUES('").Append(client_name);
                sb.Append("', ").Append(recordCount).Append("); ");
            }
            else
            {
                sb.Append("UPDATE tbl_tagTotleCount SET tagCnt = tagCnt + ").Append(recordCount).Append(" WHERE id = ").Append(countId);
                //总计数加上接收到的个数
            }
            cm.Connection = connMain;
            cm.CommandText = sb.ToString();
            sb.Remove(0, sb.Length);
            cm.ExecuteNonQuery();
            connMain.Close();
            // 查询当前下载日志的id,稍后该id 就是插入的tbl_record的dl_log_id
            download_log_id = get_table_seq("tbl_download_log") + 1;
            int tableRecordSeq = get_table_seq("tbl_record");
            try
            {
                conn.Open();
                sb.Append("DELETE FROM tbl_temp_record;");

                cm.Connection = conn;
                cm.CommandText = sb.ToString();
                sb.Remove(0, sb.Length);
                // The temp table is emptied straight away, outside the transaction below, so it
                // stays empty even if the inserts later fail.
                cm.ExecuteNonQuery();
                int association = 0;
                string temp_date = null;
                int dayCount = 0;
                // 默认为未注册的tag
                int category = 4;
                string descript = "null";
                string cellnum2 = null;
                string cellType2 = null;
                for (int i = 12; i < record.Length; i++)
                {
                    if (!string.IsNullOrEmpty(record[i]))
                    {
                        string[] rec = record[i].Split(',');
                        info = rec[1];
                        descript = "null";
                        // Each line's first field is a two-character code that chooses the record
                        // category (4 for tag scans and unknown codes, 1 or 11 for events) and the
                        // label stored as tag_name. The call codes also keep fields 3 and 4 in
                        // descript, and the position codes build descript with GetDescript.
                        switch (rec[0])
                        {
                            case "01":
                                category = 4;
                                club = "null";
                                break;
                            case "12":
                                category = 4;
                                club = "null";
                                break;
                            case "02":
                                category = 11;
                                club = appLang.Impact;
                                break;
                            case "03":
                                category = 1;
                                club = appLang.Mandown;
                                break;
                            case "04":
                                category = 1;
                                club = appLang.Titl;
                                break;
                            case "05":
                                category = 1;
                                club = appLang.LowBattery;
                                break;
                            case "06":
                                category = 1;
                                club = appLang.Charging;
                                break;
                            case "07":
                                category = 1;
                                club = appLang.Reset;
                                break;
                            case "08":
                                category = 1;
                                club = appLang.Poweron;
                                break;
                            case "09":
                                category = 1;
                                club = appLang.Poweroff;
                                break;
                            case "0A":
                                category = 1;
                                club = appLang.Change;
                                break;
                            case "0B":
                                category = 1;
                                club = appLang.Callme;
                                break;
                            case "0C":
                                category = 11;
                                club = appLang.Panic;
                                break;
                            case "0D":
                                category = 1;
                                club = appLang.Outgoing;
                                cellnum2 = rec[3];
                                cellType2 = rec[4];
                                descript = cellnum2 + "," + cellType2;
                                break;
                            case "0E":
                                category = 1;
                                club = appLang.Incoming;
                                cellnum2 = rec[3];
                                cellType2 = rec[4];
                                descript = cellnum2 + "," + cellType2;
                                break;
                            case "0F":
                                category = 1;
                                club = appLang.Unauthorized;
                                cellnum2 = rec[3];
                                cellType2 = rec[4];
                                descript = cellnum2;
                                break;
                            case "10":
                                category = 1;
                                club = appLang.Alarm;
                                break;
                            case "11":
                                category = 1;
                                club = appLang.EndAlarm;
                                break;
                            case "47":
                                category = 1;
                                club = appLang.Gps;
                                break;
                            case "48":
                                category = 4;
                                club = "null";
                                descript = GetDescript(rec, appLang);
                                break;
                            case "49":
                                category = 1;
                                club = appLang.Impact;
                                descript = GetDescript(rec, appLang);
                                break;
                            case "4A":
                                category = 1;
                                club = appLang.Mandown;
                                descript = GetDescript(rec, appLang);
                                break;
                            case "4B":
                                category = 1;
                                club = appLang.Callme;
                                descript = GetDescript(rec, appLang);
                                break;
                            case "4C":
                                category = 1;
                                club = appLang.Panic;
                                descript = GetDescript(rec, appLang);
                                break;
                            case "50":
                                category = 1;
                                club = appLang.Gps;
                                descript = GetDescript(rec, appLang);
                                break;
                            case "51":
                                category = 4;
                                club = "null";
                                break;
                            case "52":
                                category = 11;
                                club = appLang.Impact;
                                descript = GetDescript(rec, appLang);
                                break;
                            case "53":
                                category = 1;
                                club = appLang.Mandown;
                                descript = GetDescript(rec, appLang);
                                break;
                            case "54":
                                category = 1;
                                club = appLang.Callme;
                                descript = GetDescript(rec, appLang);
                                break;
                            case "55":
                                category = 1;
                                club = appLang.Panic;
                                descript = GetDescript(rec, appLang);
                                break;
                            default:
                                category = 4;
                                club = "null";
                                break;
                        }
                        // Only lines whose third field is a date are kept, and the month grouping
                        // works the same way as in Analysis.
                        timestamp = rec[2].Trim();
                        if (Information.IsDate(timestamp))
                        {
                            if (temp_date == null)
                            {
                                temp_date = timestamp.Substring(0, 7);
                                dayCount += 1;
                            }
                            else
                            {
                                if (temp_date != timestamp.Substring(0, 7))
                                {
                                    string[] dateC = new string[2];
                                    dateC[0] = temp_date;
                                    dateC[1] = dayCount.ToString();
                                    listCnt.Add(dateC);
                                    dayCount = 1;
                                    temp_date = timestamp.Substring(0, 7);
                                }
                                else
                                {
                                    dayCount += 1;
                                }
                            }
                            // The optional eighth field sets association. It is 0 when the field
                            // is absent or not a number.
                            if (rec.Length > 7)
                            {
                                if (int.TryParse(rec[7], out association))
                                {
                                    association = int.Parse(rec[7]);
                                }
                                else
                                {
                                    association = 0;
                                }
                            }
                            else
                            {
                                association = 0;
                            }

                            sb.Append("INSERT INTO tbl_temp_record(button_id,descript, scan_time, record_id, category,association,tag_name) VALUES(");
                            sb.Append("'").Append(SqlText(info)).Append("'");
                            // The literal text "null" is written unquoted, which stores SQL NULL.
                            // Any other text is escaped and quoted.
                            if (descript == "null")
                            {
                                sb.Append(", ").Append(descript).Append("");
                            }
                            else
                            {
                                sb.Append(", '").Append(SqlText(descript)).Append("'");
                            }
                            sb.Append(", '").Append(SqlText(timestamp)).Append("'");
                            sb.Append(", ").Append(tableRecordSeq += 1).Append(" ");
                            sb.Append(",").Append(category.ToString()).Append(" ");
                            sb.Append(",").Append(association.ToString()).Append(" ");
                            if (club == "null")
                            {
                                sb.Append(", ").Append(club).Append(");");
                            }
                            else
                            {
                                sb.Append(", '").Append(SqlText(club)).Append("');");
                            }
                            sqlList.Add(sb.ToString()); // 保存该sql
                            sb.Remove(0, sb.Length);
                        }
                    }
                } // end for

                sb.Append("UPDATE tbl_temp_record SET ");
                sb.Append("category = case when (SELECT case when a.category is null then 4 else a.category end FROM tbl_ibutton a WHERE a.button_id = tbl_temp_record.button_id) is null then 4 else ");
                sb.Append("(SELECT case when a.category is null then 4 else a.category end FROM tbl_ibutton a WHERE a.button_id = tbl_temp_record.button_id) end,");

                // Category and site are set as in the other path, but tag_name is left alone here
                // so the label chosen above stays.
                sb.Append("site_id = (SELECT CASE WHEN COUNT(*) = 1 THEN a.site_id ||',' ELSE 0 END  FROM tbl_site_checkpoint a WHERE a.button_id = tbl_temp_record.button_id), ");
                sb.Append("site_name = (SELECT CASE WHEN COUNT(*) = 1 THEN b.name ELSE NULL END FROM tbl_site_checkpoint a, tbl_site b WHERE a.button_id = tbl_temp_record.button_id AND a.site_id = b.id); ");
                sqlList.Add(sb.ToString()); // 保存该sql
                sb.Remove(0, sb.Length);

                // Rows still without a label, other than unregistered tags, take the registered
                // tag's name.
                sqlList.Add("update tbl_temp_record set tag_name = (select name from tbl_ibutton a where a.button_id = tbl_temp_record.button_id) where tag_name is null and category != 4");
                sb.Remove(0, sb.Length);
                // The transaction runs on the connection opened before the DELETE above. A failure
                // rolls back, closes and rethrows into this method's catch.
                SQLiteTransaction tran = conn.BeginTransaction();
                if (sqlList.Count > 0)
                {
                    cm = new SQLiteCommand();
                    cm.Connection = conn;
                    cm.CommandText = "select count(*) from tbl_config;";
                    cm.Transaction = tran;
                    try
                    {
                        for (int j = 0; j < sqlList.Count; j++)
                        {
                            cm.CommandText = sqlList[j];
                            cm.ExecuteNonQuery();
                        }
                        tran.Commit();
                    }
                    catch
                    {
                        tran.Rollback();
                        throw;
                    }
                    finally
                    {
                        sqlList.Clear();
                        conn.Close();
                    }
                }
                // The last month group is added only after the rows commit, so a failed load adds
                // no final count.
                if (temp_date != null)
                {
                    string[] dateC = new string[2];
                    dateC[0] = temp_date;
                    dateC[1] = dayCount.ToString();
                    listCnt.Add(dateC);
                }
            }
            catch (Exception ex)
            {
                // The error is logged to Analysis.txt with the file path. The copy to ErrRec
                // overwrites a file of the same name.
                string mes = "";
                mes = DateTime.Now + "\r\n" + fileName + "   V9RecordToOtherVersion" + ex.Message + "\r\n";
                string logPath = exePath + "\\Analysis.txt";
                using (StreamWriter sw = File.AppendText(logPath))
                {
                    sw.WriteLine(mes);
                }

                if (conn != null) conn.Close();
                String[] pathParts = fileName.Split('\\', '/');
                string filename = pathParts[pathParts.Length - 1];
                if (!Directory.Exists(exePath + "\\ErrRec"))
                {
                    Directory.CreateDirectory(exePath + "\\ErrRec");
                }
                if (File.Exists(fileName))
                {
                    File.Copy(fileName, exePath + "\\ErrRec\\" + filename, true);
                }
            }
            // Runs after success and failure alike. The file moves to RecBack, so Analysis finds
            // it gone and skips its own move.
            String[] nameParts = fileName.Split('\\', '/');
            string shortName = nameParts[nameParts.Length - 1];
            if (!Directory.Exists(exePath + "\\RecBack"))
            {
                Directory.CreateDirectory(exePath + "\\RecBack");
            }
            if (File.Exists(fileName))
            {
                File.Copy(fileName, exePath + "\\RecBack\\" + shortName, true);
                File.Delete(fileName);
            }
            GC.Collect();
        }
        #endregion

        #region private string GetMark(string scanner_model)
        /// <summary>
        /// Maps a model name to the short mark stored in tbl_scanner.abbreviation. Example:
        /// "V9WiFi" gives "9W". An unknown model is returned unchanged, and null falls to the
        /// default and stays null.
        /// </summary>
        private string GetMark(string scanner_model)
        {
            string mark = null;
            switch (scanner_model)
            {
                case "V51": 
                    mark = "51"; 
                    break;
                case "52i": 
                    mark = "5i"; 
                    break;
                case "V1": 
                    mark = "V1"; 
                    break;
                case "V52": 
                    mark = "52"; 
                    break;
                case "V5": 
                    mark = "V5"; 
                    break;
                case "V31": 
                    mark = "31"; 
                    break;
                case "V32": 
                    mark = "32"; 
                    break;
                case "IPDL-II-Ethernet": 
                    mark = "E2"; 
                    break;
                case "IPDL_II_2G": 
                    mark = "G2"; 
                    break;
                case "V6_GPRS_EM": 
                    mark = "6G"; 
                    break;
                case "V6": 
                    mark = "V6"; 
                    break;
                case "V9": 
                    mark = "V9"; 
                    break;
                case "IPDL_Ethernet": 
                    mark = "E1"; 
                    break;
                case "IPDL_GPRS": 
                    mark = "G1"; 
                    break;
                case "IPDL_WIFI": 
                    mark = "W1"; 
                    break;
                case "V1i": 
                    mark = "1i"; 
                    break;
                case "IP_RECORD": 
                    mark = "DL"; 
                    break;
                case "V8GPRS": 
                    mark = "V8"; 
                    break;
                case "JWM5000V4": 
                    mark = "W4"; 
                    break;
                case "V9WiFi": 
                    mark = "9W"; 
                    break;
                case "IPDL_II_WIFI": 
                    mark = "W2"; 
                    break;
                default : 
                    mark = scanner_model; 
                    break;
            }
            return mark;
        }
        #endregion
    }
}
