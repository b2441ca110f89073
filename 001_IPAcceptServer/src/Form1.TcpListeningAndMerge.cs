/*
 * Reassembles uploaded chunk files into one BIN file, and accepts device connections up to the
 * point where a session's parameters have been read. MergeBIN gathers an IMEI's .Tmp chunks,
 * checks their numbering and joins them. It then either routes the merged file by device name to a
 * storage folder, or replaces its 144-byte header with a 64-byte one for parsing. Listening runs
 * one accept loop per listener slot and hands each socket to its own background thread. On that
 * thread, ClientTalkInfo and GetParam send a parameter request, decode the reply into a Client
 * record and pass the session on to alarm or time handling. Log lines reach the form through
 * Invoke of BackGroundLog.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IP_AcceptServer
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Takes an object argument, so it fits a parameterized thread start; a non-MergePath
        /// argument throws at the cast. On each path that returns normally, the chunks and the
        /// merged file are deleted; a bad set is copied to HttpErrFiles before it is deleted.
        /// </summary>
        private void MergeBIN(Object mergerPath)
        {
            MergePath mp = (MergePath)mergerPath;
            string pa = mp.path;
            string imei = mp.imei;
            int no;
            int all;
            bool flag = false;
            // Picks up every chunk whose name starts with the IMEI. The number of matches is
            // compared with the total written in each name, so one stray or missing chunk fails
            // the whole set.
            string[] oldFiles = Directory.GetFiles(pa + @"\", imei + "*.Tmp");
            // Name order must equal part order, because the check below requires the i-th sorted
            // file to carry part number i+1.
            Array.Sort(oldFiles);
            // A timestamp plus a GUID keeps two merges for the same IMEI in the same second from
            // colliding.
            string selFile = imei + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid() + ".BIN";
            // Created before validation, so a rejected set still leaves a partial file here; the
            // common cleanup at the end removes it.
            FileStream savefs = new FileStream(MergerPath + "\\" + selFile, FileMode.Create, FileAccess.Write);
            for (int i = 0; i < oldFiles.Length; i++)
            {
                // Takes the bare file name, splitting on both kinds of path separator.
                string[] s = oldFiles[i].Split('\\', '/');
                string name = s[s.Length - 1];
                string[] ss = name.Split('_');
                // Underscore field 2 is this chunk's number and the first three characters of
                // field 3 are the total; for a name like A_B_2_003.Tmp that gives no=2 and all=3.
                // A name with fewer fields, or with non-digits there, throws and leaves the
                // method.
                no = Convert.ToInt32(ss[2]);
                all = Convert.ToInt32(ss[3].Substring(0, 3));
                if (all != oldFiles.Length)//name 不是截至子文件名 或者单文件大小小于144（文件头大小+子文件名大小=144）
                {
                    // Any mismatch marks the set bad and stops copying further chunks.
                    flag = true;
                    break;
                }
                // Gaps or duplicates in the numbering land here, since position i must hold part
                // i+1.
                if (no != i + 1)
                {
                    flag = true;
                    break;
                }
                FileStream fs = new FileStream(oldFiles[i], FileMode.Open, FileAccess.Read);
                // A chunk no larger than 144 bytes has nothing beyond its header and name, so it
                // fails the set.
                if (fs.Length <= 144)
                {
                    flag = true;
                    fs.Close();
                    break;
                }
                byte[] fr;
                // Only the first chunk keeps its leading bytes; later chunks drop their first 128.
                // Three 1000-byte chunks therefore merge to 1000 + 872 + 872 = 2744 bytes.
                if (i == 0)
                {
                    fr = new byte[fs.Length];
                    fs.Read(fr, 0, (int)fs.Length);
                }
                else
                {
                    // Reads the whole chunk, then copies from offset 128 to the end.
                    fr = new byte[fs.Length - 128];
                    byte[] fr1 = new byte[fs.Length];
                    fs.Read(fr1, 0, (int)fs.Length);
                    Array.Copy(fr1, 128, fr, 0, fr.Length);
                }
                fs.Close();
                savefs.Write(fr, 0, fr.Length);
            }
            savefs.Close();
            if (flag)//不正常包 平移到错误文件夹
            {
                // Copies every chunk, including those after the one that failed. Each copy keeps
                // the name up to the first dot and adds a GUID, so repeated failures do not
                // overwrite each other.
                for (int i = 0; i < oldFiles.Length; i++)
                {
                    string[] s = (oldFiles[i].Split('\\', '/'));
                    string name = s[s.Length - 1];
                    string[] dName = name.Split('.');
                    File.Copy(oldFiles[i], HttpErrFiles + "\\" + dName[0] + "_" + Guid.NewGuid().ToString() + ".Tmp", true);
                }
            }
            else
            {
                // Every successful merge is archived unchanged to HttpRecieved first, whichever
                // branch follows.
                File.Copy(MergerPath + "\\" + selFile, HttpRecieved + "\\" + selFile, true);
                string realFile = imei + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid() + ".BIN";
                // The merged file is read back whole; its first 144 bytes are the source header
                // decoded below.
                FileStream savefss = new FileStream(MergerPath + "\\" + selFile, FileMode.Open, FileAccess.Read);
                byte[] sfs = new byte[savefss.Length];
                savefss.Read(sfs, 0, (int)savefss.Length);
                savefss.Close();
                // The new file is a 64-byte header followed by everything after source byte 144,
                // so a 2744-byte merge becomes 64 + 2600 = 2664 bytes. Header bytes that are never
                // set stay zero.
                byte[] nfs = new byte[64 + sfs.Length - 144];//重写BIN
                VersionInfo v = new VersionInfo();
                v.Method = "UPLOAD";
                byte[] tdata = new byte[16];
                // Source bytes 0–15 hold the IP as NUL-padded ASCII; Trim removes the padding.
                Array.Copy(sfs, 0, tdata, 0, 16);
                v.IP = Encoding.ASCII.GetString(tdata).Trim('\0');
                string[] si = v.IP.Split('.');
                // An address that is not dotted IPv4 leaves the four bytes 0.
                if (si.Length == 4)
                {
                    // A part that is not a number from 0 to 255 throws here.
                    nfs[17] = Convert.ToByte(si[0]);
                    nfs[18] = Convert.ToByte(si[1]);
                    nfs[19] = Convert.ToByte(si[2]);
                    nfs[20] = Convert.ToByte(si[3]);
                }
                // Bytes 16–31 hold the IMEI, bytes 32–34 hold single-byte values, and bytes 40–47
                // hold the device name that chooses the branch below.
                tdata = new byte[16];
                Array.Copy(sfs, 16, tdata, 0, 16);
                v.IMEI = Encoding.ASCII.GetString(tdata).Trim('\0');
                v.Hardware = sfs[32];//硬件版本
                v.Firmware = sfs[33];//固件版本
                v.UserType = sfs[34];//型号
                tdata = new byte[8];
                Array.Copy(sfs, 40, tdata, 0, 8);
                v.DeviceName = Encoding.ASCII.GetString(tdata).Trim('\0');
                if (analyseBIN == 1)//存储不解析
                {
                    switch (v.DeviceName)
                    {
                        // The copy and the list entry both happen inside the lock on myBinListV9,
                        // with the path added only after the copy exists. This case deletes the
                        // merged file and the chunks itself and returns.
                        case "V9":
                            lock (myBinListV9)
                            {
                                File.Copy(MergerPath + "\\" + selFile, V9_Data + "\\" + selFile, true);
                                myBinListV9.Add(V9_Data + "\\" + selFile);
                            }
                            File.Delete(MergerPath + "\\" + selFile);
                            for (int j = 0; j < oldFiles.Length; j++)
                                File.Delete(oldFiles[j]);
                            return;
                        case "PC":
                        case "IP2ETH":
                        case "IP2WIFI":
                        case "IP2GPRS":
                        case "IP23G":
                        case "IPGPRS":
                        case "IPETH":
                        case "IPWIFI":
                        case "V6GPRS":
                        case "V6GPRSMA":
                        case "V6GPRSMB":
                        case "V6GPRS15":
                            // These devices are copied to HTTP_Data and parsed on a new background
                            // thread, so the merge does not wait for parsing. The thread receives
                            // the path of the copy, not the merge folder's file.
                            File.Copy(MergerPath + "\\" + selFile, HTTP_Data + "\\" + selFile, true);
                            BINFile bf = new BINFile();
                            bf.binFile = HTTP_Data + "\\" + selFile;
                            Thread threadBin = new Thread(AnalysisFilePath_HTTP);
                            threadBin.Name = "AnalysisFile_HTTP";
                            threadBin.IsBackground = true;
                            threadBin.Start(bf);
                            break;
                        default:
                            // An unrecognised device name is kept in HttpErrFiles and is not
                            // parsed.
                            File.Copy(MergerPath + "\\" + selFile, HttpErrFiles + "\\" + selFile, true);
                            break;
                    }
                }
                else//解析BIN文件
                {
                    // Header byte 16 gets a type code and bytes 24–25 get a marker; IPETH gives
                    // 0x01, 'I', 0x01 and PC gives 0x00, 'P', 'C'. V9 leaves all three zero, and
                    // IP2ETH shares the default 0x0D with any unlisted name.
                    switch (v.DeviceName)
                    {
                        case "V9":
                            break;
                        case "PC":
                            nfs[16] = 0x00;
                            nfs[24] = (byte)'P';
                            nfs[25] = (byte)'C';
                            break;
                        case "V6GPRS":
                        case "V64":
                            nfs[16] = 0x05;
                            nfs[24] = (byte)'V';
                            nfs[25] = (byte)'6';
                            break;
                        case "IP2GPRS":
                            nfs[16] = 0x0A;
                            nfs[24] = (byte)'I';
                            nfs[25] = 0x0A;
                            break;
                        case "IPGPRS":
                            nfs[16] = 0x02;
                            nfs[24] = (byte)'I';
                            nfs[25] = 0x02;
                            break;
                        case "IPETH":
                            nfs[16] = 0x01;
                            nfs[24] = (byte)'I';
                            nfs[25] = 0x01;
                            break;
                        case "IP2ETH":
                        default:
                            nfs[16] = 0x0D;
                            nfs[24] = (byte)'I';
                            nfs[25] = 0x0D;
                            break;
                    }
                    // The two versions are stored in the opposite order from the source: firmware
                    // first, then hardware.
                    nfs[26] = v.Firmware;
                    nfs[27] = v.Hardware;
                    tdata = new byte[14];
                    Array.Copy(sfs, 64, tdata, 0, 14);
                    // Source bytes 64–77 hold a serial such as 0A1B-00300. Its first four
                    // characters are read as two hex bytes into 28–29, and the part after the dash
                    // as a big-endian 16-bit number into 30–31; 300 gives 1 and 44.
                    v.SerialNo = Encoding.ASCII.GetString(tdata).Trim('\0');
                    string[] ss = v.SerialNo.Split('-');
                    // A short or non-hex first part gives zero instead of stopping the rewrite.
                    try
                    {
                        nfs[28] = Convert.ToByte(ss[0].Substring(0, 2), 16);
                    }
                    catch { nfs[28] = 0x00; }
                    try
                    {
                        nfs[29] = Convert.ToByte(ss[0].Substring(2, 2), 16);
                    }
                    catch { nfs[29] = 0x00; }
                    // Without a dash the two bytes stay zero; a non-numeric second part throws.
                    if (ss.Length > 1)
                    {
                        int sb0 = Convert.ToInt32(ss[1]);
                        nfs[30] = (Byte)(sb0 / 256);
                        nfs[31] = (Byte)(sb0 % 256);
                    }
                    tdata = new byte[16];
                    Array.Copy(sfs, 48, tdata, 0, 16);
                    v.Module = Encoding.ASCII.GetString(tdata).Trim('\0');
                    // Source bytes 96–127 fill header bytes 32–63, and the payload from source
                    // byte 144 follows at offset 64.
                    Array.Copy(sfs, 96, nfs, 32, 32);
                    Array.Copy(sfs, 144, nfs, 64, sfs.Length - 144);
                    // Written in the merge folder first, then copied into filePath.
                    FileStream writefs = new FileStream(MergerPath + "\\" + realFile, FileMode.Create, FileAccess.Write);
                    BinaryWriter writeBin = new BinaryWriter(writefs);
                    writeBin.Seek(0, SeekOrigin.Begin);
                    writeBin.Write(nfs, 0, nfs.Length);
                    writeBin.Close();
                    writefs.Close();
                    writeBin = null;
                    sfs = null;
                    nfs = null;
                    File.Copy(MergerPath + "\\" + realFile, filePath + "\\" + realFile, true);
                    Thread.Sleep(50);
                    string iniCfg = xmlPath + "\\VsSrv.ini";
                    StringBuilder SB = new StringBuilder(500);
                    // NewBIN in the Options section of VsSrv.ini is switched from 0 to 1 after a
                    // file is delivered. A missing key reads as the empty default and is not
                    // written, and any value other than 0 is left as it is.
                    GetPrivateProfileString("Options", "NewBIN", "", SB, 500, iniCfg);
                    string nowBIN = SB.ToString();
                    if (nowBIN == "0")
                    {
                        WritePrivateProfileString("Options", "NewBIN", "1", iniCfg);
                    }
                    // Only the rewritten temporary file is removed here; the merged file and the
                    // chunks go in the common cleanup below.
                    File.Delete(MergerPath + "\\" + realFile);
                }
            }
            // Common cleanup for the error, store and parse paths; the V9 case returned earlier
            // after its own cleanup.
            File.Delete(MergerPath + "\\" + selFile);
            for (int i = 0; i < oldFiles.Length; i++)
                File.Delete(oldFiles[i]);
        }

        /// <summary>
        /// Accept loop for one listener slot. It ends when creating or starting the listener fails,
        /// or when accepting throws, for example because the listener was stopped.
        /// </summary>
        private void Listening(object hostIPAndLocalPort)//服务器等待连接
        {
            IpAndPort e = (IpAndPort)hostIPAndLocalPort;
            try
            {
                // A bad address string or an out-of-range port throws here; the error is logged
                // and the method returns without listening.
                listener[e.index] = new TcpListener(IPAddress.Parse(e.Ip), e.Port);
            }
            catch (Exception ce)
            {
                // Invoke runs BackGroundLog on the UI thread and waits for it, so this thread
                // blocks until the entry is added.
                AddListItem ali = new AddListItem(BackGroundLog);
                this.Invoke(ali, new Object[] { this.td.ListenPort + ":" + e.Port, "", ce.Message });
                return;
            }
            listener[e.index].Stop();
            try
            {
                listener[e.index].Start();
                AddListItem add = new AddListItem(BackGroundLog);
                // An empty message marks a successful start in the log.
                this.Invoke(add, new Object[] { this.td.ListenPort + ":" + e.Port, "", "" });
            }
            catch (Exception se)
            {
                AddListItem add = new AddListItem(BackGroundLog);
                this.Invoke(add, new Object[] { this.td.ListenPort + ":" + e.Port, "", se.Message });
                // On failure the slot is cleared, so it does not keep a listener that never
                // started.
                listener[e.index].Stop();
                listener[e.index] = null;
                return;
            }
            bool start = true;
            while (start)
            {
                try
                {
                    TcpClient connection = listener[e.index].AcceptTcpClient();//同步线程去监听Client连接，client之前等于null
                    connection.NoDelay = true;//立即发送数据包
                    // Linger enabled with a zero timeout makes closing the socket reset the
                    // connection at once, discarding unsent data.
                    connection.Client.LingerState = new LingerOption(true, 0);
                    // Both timeouts are in milliseconds and apply to blocking reads and writes on
                    // this client.
                    connection.ReceiveTimeout = maxAcceptTime;
                    connection.SendTimeout = maxAcceptTime;
                    // Below the limit, the client gets a session thread and is counted in
                    // clientList. At the limit, it is handed to ServerBusy and not counted.
                    if (clientList.Count < maxClientCount)
                    {
                        Thread messageThr = new Thread(ClientTalkInfo);//为连入的客户端建立一个线程
                        messageThr.IsBackground = true;
                        messageThr.Start(connection);
                        lock (clientList)
                        {
                            clientList.Add(connection);
                        }
                        lClientCount.Text = clientList.Count.ToString();//当前连接客户端数量
                    }
                    else
                    {
                        Thread messageThr = new Thread(ServerBusy);//为连入的客户端建立一个线程
                        messageThr.IsBackground = true;
                        messageThr.Start(connection);
                    }
                }
                catch (Exception se)
                {
                    // Any failure, including the exception accept throws once the listener is
                    // stopped, is logged; the listener is stopped and the loop ends.
                    AddListItem ali = new AddListItem(BackGroundLog);
                    this.Invoke(ali, new Object[] { this.td.ParamPort + ":" + e.Port, "", se.Message });
                    if (listener != null)
                        listener[e.index].Stop();
                    start = false;
                }
            }
        }

        private void ClientTalkInfo(object p)//TcpClient client
        {
            TcpClient client = (TcpClient)p;
            // The endpoint text is address:port; for IPv4 the first part of the split is the bare
            // address used for the location lookup.
            string msg = client.Client.RemoteEndPoint.ToString();//连接到服务器的客户端的IP地址和端口号
            string[] ss = msg.Split(':');
            string clientaaa = null;
            // The location lookup runs only when the data file exists in xmlPath; otherwise the
            // log entry gets a null location.
            if (File.Exists(xmlPath + "\\qqwry.dat"))
            {
                IPScanner ips = new IPScanner();
                ips.DataPath = xmlPath + "\\qqwry.dat";
                ips.IP = ss[0];
                clientaaa = ips.IPLocation();
                ips = null;
            }
            AddListItem add = new AddListItem(BackGroundLog);
            this.Invoke(add, new Object[] { this.td.ClientConnSuc, msg, clientaaa });
            bool Finished = false;  //接收数据包是否完整
            bool HaveData = false;
            byte[] tmpReceiveData = null;
            Client clientConn = new Client();
            clientConn = getInitClient(clientConn, msg, false);
            // 1024 bytes holds the first reply; GetParam later resizes the buffer to the length
            // the reply announces.
            Array.Resize(ref clientConn.ReceiveBuffer, 1024);
            NetworkStream clientStream = client.GetStream();
            // Finished, HaveData and tmpReceiveData start as false, false and null, and are passed
            // along through every later step of the session.
            GetParam(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData);
        }

        /// <summary>
        /// First exchange of a session: send the parameter request, decode the reply into
        /// clientConn, register the device, then hand off to SendAlarm or CheckTime. Each failure
        /// calls FinishClient with a reason and returns, so nothing after it runs for that client.
        /// </summary>
        void GetParam(TcpClient client, bool Finished, Client clientConn, NetworkStream clientStream, bool HaveData, byte[] tmpReceiveData)
        {
            bool sendOk = true;
            Command cmd = new Command();
            byte[] sendBuff = cmd.getParam(clientConn);
            Thread.Sleep(1000);
            try
            {
                // Setting timeouts on a stream that is already closed throws; FinishClient then
                // ends the session before anything is sent.
                clientStream.WriteTimeout = maxAcceptTime;
                clientStream.ReadTimeout = maxAcceptTime;
            }
            catch (Exception te)
            {
                sendOk = false;
                FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, te.Message);
            }
            if (!sendOk)
                return;
            try
            {
                Thread.Sleep(1000);
                clientStream.Write(sendBuff, 0, sendBuff.Length);
            }
            catch (Exception se)
            {
                // NetworkStream wraps socket failures in an IOException. The code of the inner
                // SocketException is logged, or 0 when there is none.
                int errCode = 0;
                if (se.InnerException != null && se.InnerException.GetType().Name == "SocketException")
                {
                    SocketException sockErr = (SocketException)se.InnerException;
                    errCode = sockErr.ErrorCode;
                }
                AddListItem add_err = new AddListItem(BackGroundLog);
                this.Invoke(add_err, new Object[] { this.td.SendCommandErr, clientConn.IP, "client.Connected=" + client.Connected.ToString() + " ErrCode=" + errCode.ToString() + " " + se.Message });
                FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, se.Message);
                return;
            }
            try
            {
                // A failure to switch to blocking mode is ignored, and the receive below still
                // runs.
                client.Client.Blocking = true;
            }
            catch { }
            Thread.Sleep(100);
            // Only a result of 0 lets the session continue; any other value ends it and is logged
            // as the reason.
            int recResult = ReceiveMessage(clientConn, clientStream);
            if (recResult != 0)
            {
                FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, recResult.ToString());
                return;
            }
            sendBuff = null;
            clientConn.AgainSendCount = 0;
            // Reply layout used below: bytes 2–3 big-endian length, 5 device type, 6–7 max size,
            // 8–9 count, 10–17 device identity, 19 flash size code, 20–27 two big-endian
            // addresses, 28–30 type bytes, and the name area from byte 37.
            clientConn.Type = clientConn.ReceiveBuffer[5];
            // Type 13 ignores bytes 6–7 and uses a fixed 266.
            if (clientConn.Type == 13)
            {
                clientConn.MaxSize = 266;
            }
            else
            {
                clientConn.MaxSize = (UInt16)(clientConn.ReceiveBuffer[6] * 0x100 + clientConn.ReceiveBuffer[7]);
            }
            // UpLoadNum is the count in bytes 8–9 minus 2; UpLoadNum + 8 is taken as the full
            // reply length.
            clientConn.UpLoadNum = (UInt16)(clientConn.ReceiveBuffer[8] * 0x100 + clientConn.ReceiveBuffer[9] - 2);//实时工况
            // An announced length of 80 means a 48-byte name area, otherwise 32, so the reply must
            // reach byte 85 or 69. For example, bytes 8–9 = 0x004F give UpLoadNum 77 and a total
            // of 85, just enough for the long form.
            int paramLength = (clientConn.ReceiveBuffer[2] * 256 + clientConn.ReceiveBuffer[3]) == 80 ? 37 + 48 : 37 + 32;
            if (clientConn.UpLoadNum + 8 < paramLength)
            {
                FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, "Parameter length " + (clientConn.UpLoadNum + 8).ToString() + " is too short!");
                return;
            }
            // Trims or extends both buffers to the full reply length; tmpReceiveData starts as
            // null, so this call creates it.
            Array.Resize(ref clientConn.ReceiveBuffer, clientConn.UpLoadNum + 8);
            Array.Resize(ref tmpReceiveData, clientConn.UpLoadNum + 8);
            byte[] db = new byte[8];
            Array.Copy(clientConn.ReceiveBuffer, 10, db, 0, 8);
            clientConn.DeviceInfo = db;
            // DownloaderId is the eight identity bytes as 16 hex digits without dashes; 01-02-…
            // becomes 0102….
            string b = BitConverter.ToString(db);
            string[] bb = b.Split('-');
            StringBuilder dvid = new StringBuilder();
            for (int i = 0; i < bb.Length; i++)
            {
                dvid.Append(bb[i]);
            }
            clientConn.DownloaderId = dvid.ToString();
            // Devices whose identity starts with these three bytes are refused before they are
            // registered.
            if (db[0] == 0x56 && db[1] == 0x38 && db[2] == 0x33)//V8 Gprs F33
            {
                FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, "V8 GPRS F33,Does not support this model!");
                return;
            }
            //主要是出现连接中途掉线，需要从此处跳出判断是否已经列表中存在
            bool IfClientHave = false;//如果同一个探针重新连接，则把原来连接的客户端清除
            // A reconnecting device keeps its old record. Every entry with the same DownloaderId
            // is flagged NewTcpConn and the new record is not added, though this session goes on
            // using it.
            for (int ic = 0; ic < ListClient.Count; ic++)
            {
                if (ListClient[ic].DownloaderId == clientConn.DownloaderId)
                {
                    ListClient[ic].NewTcpConn = true;
                    IfClientHave = true;
                }
            }
            if (!IfClientHave)
            {
                // The add to ListClient is done under the lock on clientList.
                lock (clientList)
                {
                    ListClient.Add(clientConn);
                }
            }
            // Added on every connection, whether or not the device was already known.
            probeList.Add(clientConn.DownloaderId);
            //根据掉入机型赋值配置区起始地址及大小
            switch (clientConn.Type)
            {
                // Types 5–9 and unlisted types take their flash size from byte 19. A code other
                // than 0x14 or 0x17 leaves FlashSize as getInitClient set it.
                case 0://PC 兼容
                    clientConn.FlashStart = 0x000000;
                    clientConn.FlashSize = 0xA00000;
                    break;
                case 4://V8 GPRS
                    clientConn.FlashStart = 0x180000;
                    clientConn.FlashSize = 0x1CE200;
                    break;
                case 5:
                case 6:
                case 7:
                case 8:
                case 9:
                    clientConn.FlashStart = 0x100000;
                    if (clientConn.ReceiveBuffer[19] == 0x14)
                    {
                        clientConn.FlashSize = 0x200000;
                    }
                    else if (clientConn.ReceiveBuffer[19] == 0x17)
                    {
                        clientConn.FlashSize = 0x1000000;
                    }
                    break;
                default:
                    clientConn.FlashStart = 0x060000;
                    if (clientConn.ReceiveBuffer[19] == 0x14)
                    {
                        clientConn.FlashSize = 0x200000;
                    }
                    else if (clientConn.ReceiveBuffer[19] == 0x17)
                    {
                        clientConn.FlashSize = 0x1000000;
                    }
                    break;
            }
            byte[] dPoint = new byte[4];
            Array.Copy(clientConn.ReceiveBuffer, 20, dPoint, 0, 4);
            // Bytes 20–23 are read as a big-endian 32-bit value; 00 12 34 56 gives 0x00123456.
            clientConn.DwnLoadPoint = (uint)(dPoint[0] << 24) | (uint)(dPoint[1] << 16) | (uint)(dPoint[2] << 8) | dPoint[3];
            byte[] updatePoint = new byte[4];
            Array.Copy(clientConn.ReceiveBuffer, 24, updatePoint, 0, 4);
            // Bytes 24–27 are decoded the same way.
            clientConn.UpdatePoint = (uint)(updatePoint[0] << 24) | (uint)(updatePoint[1] << 16) | (uint)(updatePoint[2] << 8) | updatePoint[3];
            clientConn.ScannerType = clientConn.ReceiveBuffer[28];
            clientConn.ModelType = clientConn.ReceiveBuffer[29];
            clientConn.UType = clientConn.ReceiveBuffer[30];
            // Same length rule as paramLength above: 80 selects the 48-byte name area.
            int clientLength = clientConn.ReceiveBuffer[2] * 256 + clientConn.ReceiveBuffer[3];
            int areaInfoLen = 0;
            if (clientLength == 80)
            {
                areaInfoLen = 48;
            }
            else
            {
                areaInfoLen = 32;
            }
            byte[] sAreaInfo = new byte[areaInfoLen];
            Array.Copy(clientConn.ReceiveBuffer, 37, sAreaInfo, 0, areaInfoLen);
            for (int i = 0; i < areaInfoLen; i++)
            {
                // Control bytes, characters not allowed in Windows file names, underscore and 0xFF
                // all become spaces before the name is decoded.
                if (sAreaInfo[i] < 0x20 || sAreaInfo[i] == '\\' || sAreaInfo[i] == '/' || sAreaInfo[i] == ':' || sAreaInfo[i] == '*' || sAreaInfo[i] == '?' || sAreaInfo[i] == '"' || sAreaInfo[i] == '<' || sAreaInfo[i] == '>' || sAreaInfo[i] == '|' || sAreaInfo[i] == '_' || sAreaInfo[i] == 0xff)
                    sAreaInfo[i] = 0x20;
            }
            // A score above 80 decodes the area as UTF-8; anything else uses Encoding.Default.
            int ifUtf8 = utf8_probability(sAreaInfo);
            Encoding coName;
            if (ifUtf8 > 80)
            {
                coName = Encoding.GetEncoding(65001);
                clientConn.ClientName = Encoding.UTF8.GetString(sAreaInfo).Trim();
            }
            else
            {
                coName = Encoding.Default;
                clientConn.ClientName = Encoding.Default.GetString(sAreaInfo).Trim();
            }
            clientConn.ClientName = clientConn.ClientName.Trim('\0');

            // Two hex digits each, for the log line: hardware comes from identity byte 3 and
            // firmware from byte 2.
            string hardware = Convert.ToString(clientConn.DeviceInfo[3], 16).PadLeft(2, '0');
            string firmware = Convert.ToString(clientConn.DeviceInfo[2], 16).PadLeft(2, '0');
            string scannerType = Convert.ToString(clientConn.ScannerType, 16).PadLeft(2, '0');
            string modelType = Convert.ToString(clientConn.ModelType, 16).PadLeft(2, '0');
            string uType = Convert.ToString(clientConn.UType, 16).PadLeft(2, '0');
            string devicetype = null;
            // Maps the type byte to a display name for the log; any other value shows as unkown.
            if (clientConn.Type == 0)
                devicetype = "PC";
            else if (clientConn.Type == 1)
                devicetype = "IP-Ethernet";
            else if (clientConn.Type == 2)
                devicetype = "IP-GPRS";
            else if (clientConn.Type == 3)
                devicetype = "IP-WIFI";
            else if (clientConn.Type == 4)
                devicetype = "V8-GPRS";
            else if (clientConn.Type == 5)
                devicetype = "V64-GPRS-EM";
            else if (clientConn.Type == 6)
                devicetype = "V65-GPRS-15693";
            else if (clientConn.Type == 7)
                devicetype = "V66-GPRS-M1A";
            else if (clientConn.Type == 8)
                devicetype = "V67-GPRS-M1B";
            else if (clientConn.Type == 9)
                devicetype = "V68-Bluetooth-15693";
            else if (clientConn.Type == 10)
                devicetype = "IPDL-II-GPRS";
            else if (clientConn.Type == 11)
                devicetype = "IPDL-II-3G";
            else if (clientConn.Type == 12)
                devicetype = "IPDL-II-WiFi";
            else if (clientConn.Type == 13)
                devicetype = "IPDL-II-Ethernet";
            else if (clientConn.Type == 14)
                devicetype = "VT51S";
            else if (clientConn.Type == 15)
                devicetype = "V9-WiFi";
            else
                devicetype = "unkown";
            // ProbeID is identity bytes 4–5 in hex, a dash, then bytes 6–7 as a decimal padded to
            // five digits. 0A 1B 01 2C gives 0A1B-00300, the same shape MergeBIN splits back into
            // four header bytes.
            byte[] devId = new byte[2];
            Array.Copy(clientConn.DeviceInfo, 4, devId, 0, 2);
            StringBuilder sb = new StringBuilder();
            sb.Append(BitConverter.ToString(devId).Replace("-", ""));
            sb.Append("-");
            int d = clientConn.DeviceInfo[6] * 256 + clientConn.DeviceInfo[7];
            int dLen = d.ToString().Length;
            // Adds one zero per missing digit; 65535 has five digits, so the number part is always
            // five wide.
            for (int d1 = 5; d1 > dLen; d1--)
            {
                sb.Append(0);
            }
            sb.Append(d.ToString());
            clientConn.ProbeID = sb.ToString();
            string else_info = "Type:" + devicetype + ";probeId:" + sb.ToString() + ";H:" + hardware + ";F:" + firmware + ";D:" + scannerType + ";M:" + modelType + ";U:" + uType;
            AddListItem add_dll = new AddListItem(BackGroundLog);
            this.Invoke(add_dll, new Object[] { "Company:" + clientConn.ClientName, clientConn.IP, else_info });
            // The file head is written before alarm data is looked up by ProbeID. A non-null
            // AlarmBuff sends the alarm first; otherwise the session goes on to the time check.
            WriteFileHead(clientConn);
            ScanAlarmFile(clientConn, sb.ToString());
            if (clientConn.AlarmBuff != null)
            {
                SendAlarm(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData);
            }
            else
                CheckTime(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData);
        }
    }
}
