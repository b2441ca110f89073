using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using System.Xml;
using NetFwTypeLib;
using Newtonsoft.Json;

namespace IP_AcceptServer
{
    /// <summary>
    /// 日志委托: 在界面线程上向listView1添加一行
    /// </summary>
    public delegate void AddListItem(string a, string b, string c);

    public partial class Form1 : Form
    {
        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
        private static extern bool WritePrivateProfileString(string section, string key, string val, string iniPath);

        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        private static extern int GetPrivateProfileString(string section, string key,
            string def, StringBuilder retVal, int size, string filePath);

        #region 字段
        //接收文件的目录, 在启动服务时设置
        private string filePath, ErrPath, tempPath, textFilePath, backBinPath, logPath;
        private string MergerPath, HttpErrFiles, HttpRecieved, V9_Data, HTTP_Data, HttpFirmwarePath;
        //VsSrv.ini 设置
        private string NginxPort, NewIP, NewPort, ServerIP;
        private int analyseBIN;
        //parameter.xml 设置
        private string[] listenIP;
        private int maxClientCount, maxNoDataReceivedTime, maxAcceptTime, againSendCount;
        private string lang;
        private int BinFileNumber;
        private Hashtable clientTable;
        //监听
        private TcpListener[] listener;
        private Thread trListener, trHttpListener;
        private HttpListener httpUploadlistener, httpUpdatelistener;
        private bool serverIsRun = false;
        //已连接的客户端
        private ArrayList clientList = new ArrayList();
        private List<Client> ListClient = new List<Client>();
        private List<string> probeList = new List<string>();
        private int clientCount = 0;
        //待解析的文件
        private ArrayList myBinList, myBinListV9, myBinListHTTP;
        private System.Timers.Timer timerAnalyse;
        private object analyseLock = new object();
        #endregion

        /// <summary>
        /// 待解析的文件
        /// </summary>
        public class BINFile
        {
            public string binFile;
        }

        public Form1()
        {
            InitializeComponent();
            // 不检测线程安全 (lClientCount is written from the listener threads)
            Control.CheckForIllegalCrossThreadCalls = false;
            xmlPath = Application.StartupPath;
            // 没有参数文件时用英文
            string pathTM = xmlPath + "\\parameter.xml";
            string tmpLang = "en-US";
            if (File.Exists(pathTM))
            {
                tmpLang = XMLClass.Read(pathTM, "Parameter", "Lang");
            }
            SetString(tmpLang);
            // Stop writes the list to the log folder, and the first start (no parameter.xml) runs
            // Stop before Start has set the folders.
            logPath = xmlPath + "\\log\\";
            Directory.CreateDirectory(logPath);
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            //开机自动启动
            StartMenuItem_Click(sender, e);
        }

        #region 界面语言
        /// <summary>
        /// Loads the texts of the language ("en-US" or "en-US(English)") from
        /// language\&lt;code&gt;_TextDisplay.xml, whose elements are named as TextDisplay's
        /// properties, and shows them.
        /// </summary>
        public void SetString(string lang)
        {
            this.lang = lang.Split('(')[0];
            XmlDocument doc = new XmlDocument();
            using (FileStream fs = new FileStream(xmlPath + "\\language\\" + this.lang + "_TextDisplay.xml", FileMode.Open, FileAccess.Read))
            {
                doc.Load(fs);
            }
            td = JsonConvert.DeserializeObject<TextDisplay>(JsonConvert.SerializeXmlNode(doc.DocumentElement, Newtonsoft.Json.Formatting.None, true));
            this.Text = td.FormName;
            StartMenuItem.Text = td.MenuStart;
            StopMenuItem.Text = td.MenuStop;
            ParamMenuItem.Text = td.MenuParam;
            VerMenuItem.Text = td.MenuVer;
            ExitMenuItem.Text = td.MenuExit;
            chNowTime.Text = td.NowTime;
            chClientName.Text = td.ClientName;
            chTaskState.Text = td.TaskState;
            chRemark.Text = td.Remark;
            lConnectCount.Text = td.ConnectCount;
        }
        #endregion

        #region 日志
        /// <summary>
        /// 在listView1中添加一行: 当前时间和三个文本
        /// </summary>
        private void BackGroundLog(string a, string b, string c)
        {
            ListViewItem item = new ListViewItem(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            item.SubItems.Add(a);
            item.SubItems.Add(b);
            item.SubItems.Add(c);
            listView1.Items.Add(item);
        }
        #endregion

        #region 防火墙
        /// <summary>
        /// 在Windows防火墙中打开端口 (an open port of the same number and protocol is replaced)
        /// </summary>
        private void NetFwAddPorts(string name, int port, string protocol)
        {
            INetFwMgr netFwMgr = new NetFwMgr();
            INetFwOpenPort objPort = new NetFwOpenPort();
            objPort.Name = name;
            objPort.Port = port;
            if (protocol.ToUpper() == "TCP")
            {
                objPort.Protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_TCP;
            }
            else
            {
                objPort.Protocol = NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP;
            }
            objPort.Scope = NET_FW_SCOPE_.NET_FW_SCOPE_ALL;
            objPort.Enabled = true;
            netFwMgr.LocalPolicy.CurrentProfile.GloballyOpenPorts.Add(objPort);
        }
        #endregion

        #region HTTP固件
        /// <summary>
        /// Lists the firmware files for HTTP devices. Each is named like CheckVersion's .Rom files:
        /// &lt;DeviceName&gt;_H&lt;hardware&gt;_F&lt;firmware&gt;_U&lt;usertype&gt;_M&lt;module&gt;.Rom, the versions in hex,
        /// e.g. V9_H01_F13_U00_MEC20.Rom for module EC20. DeviceName is the name the upload gives the
        /// model (IPDL-II-GPRS, V9, ...). The file ends in the 16-byte MD5 of the rest.
        /// </summary>
        private void GetFirmware(string path)
        {
            List<FirmwareVersion> list = new List<FirmwareVersion>();
            foreach (string strfile in Directory.GetFiles(path, "*.Rom"))
            {
                string[] arr = Path.GetFileNameWithoutExtension(strfile).Split('_');
                if (arr.Length != 5)
                {
                    continue;
                }
                FirmwareVersion fv = new FirmwareVersion();
                fv.DeviceName = arr[0];
                fv.Hardware = Convert.ToByte(arr[1].Remove(0, 1), 16);
                fv.Firmware = Convert.ToByte(arr[2].Remove(0, 1), 16);
                fv.UserType = Convert.ToByte(arr[3].Remove(0, 1), 16);
                fv.Module = arr[4].Remove(0, 1);
                fv.Len = (int)new FileInfo(strfile).Length - 16;
                fv.File = Path.GetFileName(strfile);
                list.Add(fv);
            }
            firmware = list.ToArray();
        }
        #endregion

        #region 编码
        /// <summary>
        /// Likelihood (0..100) that the bytes are UTF-8: the share of the non-ASCII bytes that
        /// form valid 2- and 3-byte sequences. All-ASCII text and a share below 98 (95 with more
        /// than 30 such bytes) give 0.
        /// </summary>
        public int utf8_probability(byte[] rawtext)
        {
            int score = 0;
            int goodbytes = 0, asciibytes = 0;
            int rawtextlen = rawtext.Length;
            for (int i = 0; i < rawtextlen; i++)
            {
                if (rawtext[i] < 0x80)
                {
                    asciibytes++;
                }
                else if (rawtext[i] >= 0xC0 && rawtext[i] <= 0xDF && i + 1 < rawtextlen &&
                    rawtext[i + 1] >= 0x80 && rawtext[i + 1] <= 0xBF)
                {
                    goodbytes += 2;
                    i++;
                }
                else if (rawtext[i] >= 0xE0 && rawtext[i] <= 0xEF && i + 2 < rawtextlen &&
                    rawtext[i + 1] >= 0x80 && rawtext[i + 1] <= 0xBF &&
                    rawtext[i + 2] >= 0x80 && rawtext[i + 2] <= 0xBF)
                {
                    goodbytes += 3;
                    i += 2;
                }
            }
            if (asciibytes == rawtextlen)
            {
                return 0;
            }
            score = (int)(100 * ((float)goodbytes / (float)(rawtextlen - asciibytes)));
            if (score > 98 || (score > 95 && goodbytes > 30))
            {
                return score;
            }
            return 0;
        }
        #endregion

        #region 解析定时器
        /// <summary>
        /// Hands the queued files to their decoders, the oldest of each queue per tick. A tick that
        /// comes while the last one is still decoding leaves at once, so files go one at a time.
        /// </summary>
        private void timerAnalyse_Tick(object sender, ElapsedEventArgs e)
        {
            if (!Monitor.TryEnter(analyseLock))
            {
                return;
            }
            try
            {
                BINFile bf = TakeBINFile(myBinList);
                if (bf != null)
                {
                    AnalysisFilePath(bf);
                }
                bf = TakeBINFile(myBinListV9);
                if (bf != null)
                {
                    AnalysisFilePath_V9(bf);
                }
                bf = TakeBINFile(myBinListHTTP);
                if (bf != null)
                {
                    AnalysisFilePath_HTTP(bf);
                }
            }
            finally
            {
                Monitor.Exit(analyseLock);
            }
        }

        private BINFile TakeBINFile(ArrayList binList)
        {
            lock (binList)
            {
                if (binList.Count == 0)
                {
                    return null;
                }
                BINFile bf = new BINFile();
                bf.binFile = (string)binList[0];
                binList.RemoveAt(0);
                return bf;
            }
        }
        #endregion
    }
}
