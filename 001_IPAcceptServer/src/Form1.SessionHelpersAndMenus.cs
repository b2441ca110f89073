/*
 * Runs the per-connection side of a TCP receiving server that lives on the main form, plus its
 * menu handlers and configuration reading. ReceiveMessage reads one framed command from a client
 * stream into that client's ReceiveBuffer and returns a status code. WriteFileHead,
 * WriteDataAndPoint and WriteReceiveDataFile keep a per-downloader temp .bin file whose first 12
 * bytes hold three big-endian pointers, so an interrupted upload can resume. FinishClient ends a
 * session: it either publishes the temp file to an output copy and a backup, or saves the buffered
 * chunks for later. clientList, ListClient, probeList and BinFileNumber are shared between
 * sessions; the counter is taken under the myBinList lock and saved to parameter.xml on stop and
 * on close.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Specialized;
using System.Runtime.InteropServices;

namespace IP_AcceptServer
{
    public partial class Form1 : System.Windows.Forms.Form
    {
        #region 关闭指定的客户端连接
        /// <summary>
        /// Ends one client session. The downloader id is left in probeList when the close reason is
        /// the duplicate-probe message, so the entry held by the other session with that id is
        /// kept. Only a session whose NewTcpConn is false touches files. A finished session
        /// publishes the temp file. An unfinished session that has data appends its buffered chunks
        /// for a later resume. The stream and socket are closed last, after the client is dropped
        /// from ListClient.
        /// </summary>
        private void FinishClient(TcpClient tc, bool Finished, Client clientConn, NetworkStream nks, bool HaveData, byte[] tmpReceiveData, string msg)
        {
            AddListItem BackGroundLogControl = BackGroundLog;
            // Invoke runs BackGroundLog synchronously on the UI thread, so this call blocks until
            // the log row is added.
            this.Invoke(BackGroundLogControl, new object[] { td.CloseTcp, clientConn.IP, msg });
            if (msg != "the probe Number has exists")
            {
                probeList.Remove(clientConn.DownloaderId); //将探头号从list中移除
            }
            lock (clientList)
            {
                clientList.Remove(tc);
            }
            lClientCount.Text = clientList.Count.ToString();
            if (!clientConn.NewTcpConn)
            {
                // Takes the next sequence number and advances BinFileNumber, the counter that
                // StopMenuItem_Click and Form1_FormClosing persist.
                int FileNumber = GetFileNumber();
                //完成数据传输
                if (Finished)
                {
                    #region 完成
                    string VsSrv = xmlPath + "\\VsSrv.ini";
                    // The output and backup names join the client name, a second-resolution
                    // timestamp and a fresh GUID. Two sessions for the same name that finish in
                    // the same second therefore still get distinct files.
                    string datFile = filePath + clientConn.ClientName + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid() + ".bin";
                    //备份文件
                    string BackbinFile = backBinPath + clientConn.ClientName + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid() + ".bin";

                    if (File.Exists(clientConn.FileName))
                    {
                        //更改文件头
                        byte[] nameField = new byte[48];
                        int i = 0;
                        for (i = 0; i < 48; i++)
                        {
                            nameField[i] = 0x20;
                        }
                        byte[] nameBytes = Encoding.UTF8.GetBytes(clientConn.ClientName);
                        int n = 0;
                        foreach (byte bMsg in nameBytes)
                        {
                            if (n < 48)
                            {
                                nameField[n] = bMsg;
                            }
                            n++;
                        }
                        FileStream fsBin = null;
                        BinaryWriter brBin = null;
                        try
                        {
                            //写BIN文件的数据
                            fsBin = new FileStream(clientConn.FileName, FileMode.Open, FileAccess.Write);
                            brBin = new BinaryWriter(fsBin);
                            brBin.Seek(0, SeekOrigin.Begin);
                            // Bytes 32..47 of the field go to file offset 0, and bytes 0..31 go to
                            // offset 32. For any name of 32 bytes or less, the first 16 file bytes
                            // become spaces. This replaces the 12 pointer bytes, so the published
                            // file no longer carries resume pointers.
                            brBin.Write(nameField, 32, 16); //更改编码
                            brBin.Seek(32, SeekOrigin.Begin);
                            brBin.Write(nameField, 0, 32);  //写入住院号
                            brBin.Close();
                            fsBin.Close();
                            brBin = null;
                            fsBin = null;
                        }
                        catch
                        {
                            // If the header cannot be opened or written, it stays as it was and
                            // the backup and output copies below still run.
                            brBin = null;
                            fsBin = null;
                        }
                        // The backup is made before the branch below, so it exists whichever way
                        // the file is handed on.
                        File.Copy(clientConn.FileName, BackbinFile, true); //备份文件

                        string value ;
                        // With analyseBIN equal to 0, the file is only copied and the NewBIN flag
                        // in VsSrv.ini is raised. Any other value copies it and starts a
                        // background analysis thread instead.
                        if (analyseBIN == 0)
                        {
                            File.Copy(clientConn.FileName, datFile, true);
                            Thread.Sleep(100);
                            //修改VsSrv.ini
                            StringBuilder temp2 = new StringBuilder(500);
                            // Reads Options/NewBIN into a 500-character buffer with an empty
                            // default. Only the exact value "0" is switched to "1"; any other
                            // value is left alone.
                            GetPrivateProfileString("Options", "NewBIN", "", temp2, 500, VsSrv);
                            value = temp2.ToString();
                            if (value == "0")
                            {
                                try
                                {
                                   WritePrivateProfileString("Options", "NewBIN", "1", VsSrv);
                                }
                                catch
                                {
                                }
                            }
                        }
                        else
                        {
                            File.Copy(clientConn.FileName, datFile, true);
                            BINFile binFile = new BINFile();
                            binFile.binFile = datFile;
                            // The thread gets a BINFile wrapper pointing at the output copy. Being
                            // a background thread, it does not keep the process alive on exit.
                            Thread threadBin = new Thread(new ParameterizedThreadStart(AnalysisFilePath));   //线程，去分析后面上传的数据文件
                            threadBin.Name = "AnalysisFile_BIN";
                            threadBin.IsBackground = true;
                            threadBin.Start(binFile);
                        }
                        // Removing the temp file makes the next session with this downloader id
                        // start a fresh 64-byte header in WriteFileHead instead of resuming.
                        File.Delete(clientConn.FileName);   //删除TEMP文件夹中的Bin文件
                    }
                    else
                    {
                        AddListItem BackGroundLogControl2 = BackGroundLog;
                        // Logs the missing temp file. Nothing is copied or deleted in this case.
                        this.Invoke(BackGroundLogControl2, new object[] { td.CloseTcp, clientConn.IP, "文件不存在：" + clientConn.FileName });
                    }
                    #endregion
                }
                else
                {
                    //异常情况寫入temp文件保存
                    if (HaveData)
                    {
                        // Appends the buffered chunks and current pointers to the temp file, so a
                        // later session with the same id resumes from them.
                        WriteDataAndPoint(clientConn);
                    }
                }
            }
            lock (clientList)
            {
                // ListClient is changed under the clientList lock, the same lock that guards
                // clientList itself.
                ListClient.Remove(clientConn);
            }
            Thread.Sleep(500);
            nks.Close();
            tc.Close();
            tmpReceiveData = null;
            nks = null;
            tc = null;
            clientConn = null;
        }
        #endregion
        #region 接收命令
        /// <summary>
        /// Reads one frame laid out as: byte 0 command, byte 1 its complement, bytes 2-3 big-endian
        /// payload length, byte 4 frame number, then the payload and one checksum byte, FrameLen+6
        /// bytes in all. It returns 0 when the frame is good. The error codes are 1 for a header
        /// checksum error, 2 for a frame number mismatch, 3 for a closed connection, 4 for a
        /// payload checksum error, 5 for an oversized frame, and 6 for an exception or a NewTcpConn
        /// client.
        /// </summary>
        private int ReceiveMessage(Client clientConn, NetworkStream clientStream)
        {
            int readSize = 0;             /*接收数据大小*/
            int receiveSize = 0;          /*已接收数据大小*/
            int readCount = 0;            /*读取次数*/
            // Size counts the header bytes still missing. Each read asks only for the remainder,
            // so the header never overruns into the payload.
            int Size = 5;                 /*接收数据大小*/
            // Scratch area where unwanted bytes are read and discarded after a rejected frame.
            byte[] bList = new byte[2000];
            bool isHead = false;
            if (clientConn.NewTcpConn)  /*接收数据状态为正在接收中*/
            {
                return 6;   /*客户端连接终止*/
            }
            //接收数据头（5个字节）
            try
            {
                while (true)
                {
                    // A Read of 0 bytes means the peer closed the connection. Partial reads are
                    // added up until all 5 header bytes are in ReceiveBuffer[0..4].
                    readSize = clientStream.Read(clientConn.ReceiveBuffer, receiveSize, Size);
                    if (readSize == 0)
                    {
                        return 3;   /*客户端连接终止*/
                    }
                    receiveSize = receiveSize + readSize;  //接收到的开始位置
                    Size = Size - readSize;       //剩余要接收的
                    readCount++;
                    if (receiveSize >= 5)
                    {
                        isHead = true;
                        break;
                    }
                }
            }
            catch (Exception exc)
            {
                AddListItem BackGroundLogControl = BackGroundLog;
                this.Invoke(BackGroundLogControl, new object[] { "Head ReceiveMessage ", clientConn.IP, "Exception:" + exc.ToString() });
                // NetworkStream wraps socket failures and timeouts in an IOException whose inner
                // SocketException carries the error code, which is logged as a second row.
                if (exc.InnerException != null)
                {
                    if (exc.InnerException.GetType().Name == "SocketException")
                    {
                        SocketException socketExc = (SocketException)exc.InnerException;
                        int iERRORCODE = socketExc.ErrorCode;
                        AddListItem BackGroundLogControl2 = BackGroundLog;
                        this.Invoke(BackGroundLogControl2, new object[] { "Head ReceiveMessage ", clientConn.IP, "SocketException ErrorCode:" + iERRORCODE.ToString() });
                    }
                }
                return 6;
            }
            if (!isHead)
                return 3;   /*客户端连接终止*/
            if (receiveSize == 0 || receiveSize < 5)
            {
                try//取流
                {
                    readSize = clientStream.Read(bList, receiveSize, clientConn.ReceiveBuffer[2] * 256 + clientConn.ReceiveBuffer[3]);
                }
                catch
                {
                }
                return 3;  /*断开客户端连接*/
            }
            // The byte sum wraps at 256, so a command byte and its complement always give 0xFF.
            // For example, 0xD2 + 0x2D = 0xFF.
            if ((byte)(clientConn.ReceiveBuffer[0] + clientConn.ReceiveBuffer[1]) != 0xff)   //校验和
            {
                AddListItem BackGroundLogControl = BackGroundLog;
                this.Invoke(BackGroundLogControl, new object[] { td.SendAgain, clientConn.IP, td.CommandCheckErr });
                return 1; /*命令校验和错*/
            }
            // The incoming frame number must equal the one already stored on the client. On a
            // mismatch, up to 600 pending bytes are read off and discarded so the rest of the bad
            // frame is dropped.
            if (clientConn.FrameNum != clientConn.ReceiveBuffer[4])  //包序号没有流
            {
                try//取走缓冲区数据
                {
                    readSize = clientStream.Read(bList, 0, 600);
                }
                catch
                {
                }
                return 2;    /*命令帧序号错*/
            }
            // The header values are stored on the client only after both header checks pass.
            clientConn.Command = clientConn.ReceiveBuffer[0]; //命令值范围(10,D0)
            clientConn.FrameLen = (ushort)(clientConn.ReceiveBuffer[2] * 256 + clientConn.ReceiveBuffer[3]); //数据包数量
            clientConn.FrameNum = clientConn.ReceiveBuffer[4];  //帧编号

            // A frame longer than ReceiveBuffer is refused. The declared payload is read into
            // bList and thrown away before returning 5.
            if (clientConn.FrameLen + 6 > clientConn.ReceiveBuffer.Length)  //如果数据包数量大于ClientConn.ReceiveBuffer时候
            {
                try//取走缓冲区数据
                {
                    readSize = clientStream.Read(bList, 0, clientConn.FrameLen);
                }
                catch
                {
                }
                return 5;   /*消息大小错*/
            }
            // Payload plus checksum byte. For FrameLen 10, 11 bytes are read into indices 5..15,
            // ending at receiveSize 16 = FrameLen+6.
            Size = clientConn.FrameLen + 1;  //数据包数量+校验位的空间大小

            try
            {
                //接收数据内容
                while (true)
                {
                    readSize = clientStream.Read(clientConn.ReceiveBuffer, receiveSize, Size);/*接收数据*/
                    if (readSize == 0)
                    {
                        return 3;      /*连接断开*/
                    }
                    receiveSize = readSize + receiveSize;  //接收的位置
                    Size = Size - readSize;                /*取剩余大小*/
                    readCount++;
                    if (receiveSize >= clientConn.FrameLen + 6) //TCPip时候读取数据完成
                    {
                        break;
                    }
                }
                if (readSize == 0)
                {
                    return 3;      /*连接断开*/
                }
                //进行包校验
                byte bCheck = 0x00;
                // The checksum is byte 0 plus bytes 2 through receiveSize-2, summed in a byte so
                // it wraps at 256; byte 1 is left out. For receiveSize 16, it sums index 0 and
                // 2..14 and compares the result with index 15.
                bCheck = clientConn.ReceiveBuffer[0];
                for (int i = 2; i < receiveSize - 1; i++)
                {
                    bCheck += clientConn.ReceiveBuffer[i];
                }
                if (bCheck != clientConn.ReceiveBuffer[receiveSize - 1])
                {
                    AddListItem BackGroundLogControl = BackGroundLog;
                    this.Invoke(BackGroundLogControl, new object[] { td.SendAgain, clientConn.IP, td.CheckErr });
                    return 4;        /*校验和错*/
                }
            }
            catch (Exception exc)
            {
                // Only exceptions with an inner exception are logged. Others return 6 without a
                // log row.
                if (exc.InnerException != null)
                {
                    AddListItem BackGroundLogControl = BackGroundLog;
                    this.Invoke(BackGroundLogControl, new object[] { "Data ReceiveMessage :", clientConn.IP, "Exception:" + exc.GetType().Name });
                    if (exc.InnerException.GetType().Name == "SocketException")
                    {
                        SocketException socketExc = (SocketException)exc.InnerException;
                        int iERRORCODE = socketExc.ErrorCode;
                        AddListItem BackGroundLogControl2 = BackGroundLog;
                        this.Invoke(BackGroundLogControl2, new object[] { "Data ReceiveMessage ", clientConn.IP, "SocketException ErrorCode:" + iERRORCODE.ToString() });
                    }
                }
                return 6;
            }
            return 0;
        }
        #endregion


        #region 写文件头
        /// <summary>
        /// Prepares the temp file temp\&lt;DownloaderId&gt;.bin. If the file exists, its first 12
        /// bytes are loaded back as StartPoint, EndPoint and NowPoint for a resume. Otherwise the
        /// file is created and given a 64-byte header: type at offset 16, IPv4 octets at 17..20,
        /// the id as 8 bytes at 24..31 and the name at 32..63. Bytes 0..11 stay zero until
        /// WriteDataAndPoint stores pointers there.
        /// </summary>
        private void WriteFileHead(Client clientConn)
        {
            if (clientConn.NewTcpConn)  /*接收数据状态为正在接收中*/
            {
            }
            else
            {
                clientConn.FileName = (tempPath + "\\" + clientConn.DownloaderId) + ".bin";
                if (File.Exists(clientConn.FileName))                //写数据、写指针
                {
                    #region 如果文件存在、说明不是开始位置

                    //指针文件
                    FileStream fs = new FileStream(clientConn.FileName, FileMode.Open, FileAccess.Read);
                    //将字节数组记录的point值写入到point
                    byte[] point = new byte[12];
                    fs.Read(point, 0, 12);
                    fs.Close();

                    // Each pointer is four big-endian bytes. For example, 00 00 01 00 reads as
                    // 256.
                    clientConn.StartPoint = ((uint)point[0] << 24 | (uint)point[1] << 16 | (uint)point[2] << 8 | (uint)point[3]);
                    clientConn.EndPoint = ((uint)point[4] << 24 | (uint)point[5] << 16 | (uint)point[6] << 8 | (uint)point[7]);
                    clientConn.NowPoint = ((uint)point[8] << 24 | (uint)point[9] << 16 | (uint)point[10] << 8 | (uint)point[11]);
                    #endregion
                }
                else
                {
                    #region 如果文件不存在，说明这个是开始位置
                    //以write方式打开文件
                    FileStream fs = new FileStream(clientConn.FileName, FileMode.Create);
                    fs.Close();
                    byte[] dataHead = new byte[64];

                    #region 写入文件头
                    dataHead[16] = clientConn.Type;// Client setType 数据体开始位置 写入上位机类型
                    //将ip地址转换成字节流
                    string[] strIP = null;

                    String strIPport = clientConn.IP.ToString();
                    // Expects "a.b.c.d:port". Without a ':', IndexOf returns -1 and Substring
                    // throws.
                    int cnt = strIPport.IndexOf(":");
                    String strIP2 = strIPport.Substring(0, cnt);
                    strIP = strIP2.Split('.');
                    byte[] bytIP = new byte[4];
                    for (int i = 0; i < strIP.Length; i++)
                    {
                        dataHead[17 + i] = Convert.ToByte(strIP[i]);   //写入字节流ip
                    }
                    //写入上位机编号
                    string sBuffer = null;
                    for (int j = 0; j < 8; j++)
                    {
                        // Each pair of hex characters of DownloaderId becomes one byte, so
                        // "0A1B..." gives 0x0A at offset 24 and 0x1B at 25. An id shorter than 16
                        // characters throws.
                        sBuffer = ("0x" + clientConn.DownloaderId.Substring(j * 2, 2));
                        dataHead[24 + j] = (byte)Convert.ToInt32(sBuffer, 16); //写入探头号
                    }
                    byte[] nameBytes = Encoding.UTF8.GetBytes(clientConn.ClientName);  //将探头号转换成字节流
                    int nameLen = 0;
                    // The name is cut at 32 bytes, which can split a multi-byte UTF-8 character at
                    // the end.
                    if (nameBytes.Length > 32)
                        nameLen = 32;
                    else
                        nameLen = nameBytes.Length;
                    Array.Copy(nameBytes, 0, dataHead, 32, nameLen); //写入字节流探头号
                    // The file was just created empty, so writing at offset 0 leaves it exactly 64
                    // bytes long.
                    WriteReceiveDataFile(clientConn, dataHead, 0);//把文件头写入要传的数据文件中
                    #endregion
                    fs = null;
                    #endregion
                }
            }
        }

        #endregion
        #region 写数据
        /// <summary>
        /// Opens the existing file (FileMode.Open) and writes the whole buffer at position,
        /// overwriting or extending the file. It returns false for a NewTcpConn client or when any
        /// exception is thrown, for example when the file is missing.
        /// </summary>
        private bool WriteReceiveDataFile(Client clientConn, byte[] buffter, int position)
        {
            FileStream fs = null;
            BinaryWriter br = null;

            if (clientConn.NewTcpConn)  /*接收数据状态为正在接收中*/
            {
                return false;
            }
            else
            {
                try
                {
                    //写入数据
                    fs = new FileStream(clientConn.FileName, FileMode.Open, FileAccess.Write);
                    br = new BinaryWriter(fs);
                    br.Seek(position, SeekOrigin.Begin);   //写入下一个数据的指针
                    br.Write(buffter, 0, buffter.Length);
                    br.Close();
                    fs.Close();

                    br = null;
                    fs = null;
                    return true;
                }
                catch
                {
                    br = null;
                    fs = null;
                    return false;
                }
            }
        }
        #endregion

        #region 写数据和指针
        /// <summary>
        /// Saves buffered data so a session can resume. The chunks in Buffer are joined into one
        /// array, appended at the file's current end, and then the three pointers are rewritten at
        /// offset 0. BufferLen must equal the total length of the chunks, or Array.Copy throws.
        /// </summary>
        private void WriteDataAndPoint(Client clientConn)
        {

            if (clientConn.NewTcpConn)  /*接收数据状态为正在接收中*/
            {
            }
            else
            {
                //BufferLen放到ArrayList下的每个byte[]的长度 ，buffer为arraylist，存储clientConn.ReceiveBuffer，每次token一次数组后面加一个
                byte[] dataByte = new Byte[clientConn.BufferLen];

                int temp = 0;
                for (int i = 0; i < clientConn.Buffer.Count; i++)
                {
                    Array.Copy(clientConn.Buffer[i], 0,
                                  dataByte, temp,
                                  clientConn.Buffer[i].Length);
                    temp += clientConn.Buffer[i].Length;
                }

               
                // When the file is missing, WriteFileHead also sets FileName and writes the
                // 64-byte header, so the data below lands after it.
                if (!File.Exists(clientConn.FileName))
                {
                    WriteFileHead(clientConn);        //写文件头
                }
                FileStream frTemp = new FileStream(clientConn.FileName, FileMode.Open, FileAccess.Read);
                // Appending at the current length keeps earlier saved chunks and the header in
                // place.
                int SavePosition = (int)frTemp.Length;//得到文件长度
                frTemp.Close();

                WriteReceiveDataFile(clientConn, dataByte, SavePosition);

                //保存指针
                byte[] dataTemp = new byte[3 * 4];
                // Big-endian, matching the way WriteFileHead reads them back. For example,
                // StartPoint 0x00012345 becomes 00 01 23 45.
                dataTemp[0] = (byte)(clientConn.StartPoint >> 24);
                dataTemp[1] = (byte)(clientConn.StartPoint >> 16);
                dataTemp[2] = (byte)(clientConn.StartPoint >> 8);
                dataTemp[3] = (byte)(clientConn.StartPoint);

                dataTemp[4] = (byte)(clientConn.EndPoint >> 24);
                dataTemp[5] = (byte)(clientConn.EndPoint >> 16);
                dataTemp[6] = (byte)(clientConn.EndPoint >> 8);
                dataTemp[7] = (byte)(clientConn.EndPoint);

                dataTemp[8] = (byte)(clientConn.NowPoint >> 24);
                dataTemp[9] = (byte)(clientConn.NowPoint >> 16);
                dataTemp[10] = (byte)(clientConn.NowPoint >> 8);
                dataTemp[11] = (byte)(clientConn.NowPoint);

                //写数据文件的文件头
                WriteReceiveDataFile(clientConn, dataTemp, 0);

                //清除缓存
                clientConn.Buffer = new List<byte[]>();
                clientConn.BufferLen = 0;
            }
        }

        #endregion
        #region 服务器繁忙
        /// <summary>
        /// Rejects a connection when the server is full. It sends the busy command built by
        /// BusySend(63) with read and write timeouts of maxAcceptTime milliseconds. If the reply
        /// header is a valid 0xD2 command, the reply is drained before the socket is closed. Every
        /// failure is swallowed and the socket is closed regardless.
        /// </summary>
        private void ServerBusy(Object p)
        {
            TcpClient tc = (TcpClient)p;
            string MyIpAndPort = tc.Client.RemoteEndPoint.ToString();
            NetworkStream nks = null;
            Command cmd = new Command();
            byte[] cmdbuf = cmd.BusySend(63);
            byte[] cmdbuf1 = null;
            bool sent = false;
            try
            {
                nks = tc.GetStream();
                nks.WriteTimeout = this.maxAcceptTime;
                nks.ReadTimeout = this.maxAcceptTime;
                try
                {
                    nks.Write(cmdbuf, 0, cmdbuf.Length);
                    sent = true;
                }
                catch
                {
                }
            }
            catch
            {
            }

            if (sent)
            {
                int count = 0, totalcount = 0;
                cmdbuf1 = new byte[56];
                bool readOk = false;
                try
                {
                    // One Read may return fewer than 5 bytes. In that case count stays below 5 and
                    // no draining happens.
                    count = nks.Read(cmdbuf1, 0, 5);
                    totalcount += count;
                    readOk = true;
                }
                catch
                {
                }

                if (readOk && count >= 5
                    && cmdbuf1[0] == 0xd2 && (byte)(cmdbuf1[0] + cmdbuf1[1]) == 0xff)
                {
                    int instrlen = (ushort)(cmdbuf1[2] * 256 + cmdbuf1[3]);
                    // Only short replies are drained: cmdbuf1 holds the 5-byte header, up to 50
                    // bytes and the checksum.
                    if (instrlen <= 50)
                    {
                        try
                        {
                            do
                            {
                                // Reads continue at totalcount. With the 50-byte limit, 5 + 50 + 1
                                // = 56 bytes fits cmdbuf1 exactly. The loop repeats while more
                                // bytes are already waiting on the socket.
                                count = nks.Read(cmdbuf1, totalcount, instrlen + 1);
                                totalcount += count;
                            } while (nks.DataAvailable);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            tc.Close();
            tc = null;
            cmdbuf1 = null;
        }
        #endregion
        #region 断开所有连接
        /// <summary>
        /// Closes every socket in clientList but leaves the entries in the list. The count is taken
        /// before the lock is entered.
        /// </summary>
        private void DisConnectAll()
        {
            int count = 0;
            count = clientList.Count;
            lClientCount.Text = "0";
            lock (clientList)
            {
                for (int i = 0; i < count; i++)
                {
                    TcpClient tc = (TcpClient)clientList[i];
                    tc.Close();
                }
            }
        }
        #endregion
        #region 初始化Client
        /// <summary>
        /// Resets a Client for a new connection and returns the same instance. Command 0xD0 and its
        /// complement 0x2F sum to 0xFF, matching the header check in ReceiveMessage. ReceiveBuffer
        /// is set to null, so it must be allocated before the next receive.
        /// </summary>
        private Client getInitClient(Client clientConn, string MyIpAndPort, bool flag)
        {
            clientConn.ClientName = "";
            clientConn.DownloaderId = null;
            clientConn.IP = MyIpAndPort;
            clientConn.Command = 0xd0;
            clientConn.NotCommand = (byte)(0xff - clientConn.Command);
            clientConn.FrameLen = 0;
            clientConn.FrameNum = 0;
            clientConn.Check = 0;
            clientConn.Login = flag;
            clientConn.Type = 0x00;
            clientConn.ReceiveBuffer = null;
            clientConn.Buffer = new List<byte[]>();
            clientConn.BufferLen = 0;
            clientConn.AgainSendCount = 0;
            return clientConn;
        }
        #endregion
        #region 获得frame num
        /// <summary>
        /// Next frame number, wrapping 255 to 0 so it fits the one-byte header field. For example,
        /// 254 gives 255 and 255 gives 0.
        /// </summary>
        private UInt16 GetFrameNum(UInt16 num)
        {
            UInt16 i = 0;
            if (num == 255)
            {
                i = 0;
            }
            else
            {
                i = (ushort)(num + 1);
            }
            return i;
        }
        #endregion

        #region 停止服务器
        /// <summary>
        /// Stops the server. It stops the HTTP listeners (any errors ignored), saves the BIN
        /// counter, stops each TCP listener, closes the sockets and clears the probe ids. It then
        /// resets the menus and the counter label, logs the stop once, appends the log view to the
        /// daily file and clears the view.
        /// </summary>
        private void StopMenuItem_Click(object sender, System.EventArgs e)
        {
            try
            {
                httpUploadlistener.Stop();
                httpUpdatelistener.Stop();

            }
            catch
            {

            }
            // Saving the counter lets BIN numbering continue from where it left off after a
            // restart.
            XMLClass.Update(xmlPath + "\\parameter.xml", "Parameter", "FileNumber", BinFileNumber.ToString());
            // listener is indexed in parallel with listenIP, which ReadXml fills from the
            // ServerPort entries.
            if (listenIP != null)
            {
                for (int i = 0; i < listenIP.Length; i++)
                {
                    if (listener[i] != null)
                    {
                        listener[i].Stop();
                    }
                }
            }
            DisConnectAll();
          
            probeList.Clear();
            ParamMenuItem.Enabled = true;
            StopMenuItem.Enabled = false;
            StartMenuItem.Enabled = true;
            ExitMenuItem.Enabled = true;
            clientCount = 0;
            lClientCount.Text = clientCount.ToString();
            // The stop message is logged only when the server was running, so a repeated stop adds
            // no row.
            if (serverIsRun == true)
            {
                serverIsRun = false;
                AddListItem BackGroundLogControl = BackGroundLog;
                this.Invoke(BackGroundLogControl, new object[] { td.BackSerStop, "", "" });
            }
            System.Text.StringBuilder logText = new System.Text.StringBuilder();
            // Each row becomes every column's text followed by a comma and ends with CRLF. Two
            // columns A and B give "A,B,\r\n".
            for (int i = 0; i < listView1.Items.Count; i++)//遍历给StringBuilder赋值
            {
                for (int j = 0; j < listView1.Columns.Count; j++)
                {
                    logText.Append(listView1.Items[i].SubItems[j].Text).Append(",");
                }
                logText.Append("\r\n");
            }

            //停止监听定时器
            if (timerAnalyse != null)
            {
                timerAnalyse.Dispose();
            }
            // Opens in append mode with one file per day, encoded as GB2312.
            StreamWriter logWriter = new StreamWriter(logPath + "\\Log_" + System.DateTime.Now.ToString("yyyy-MM-dd") + ".txt", true, Encoding.GetEncoding("gb2312"));
            logWriter.Write(logText.ToString());
            logText.Remove(0, logText.Length);  //clear                                       
            logWriter.Close();
            logWriter = null;
            listView1.Items.Clear();   //清空ListView

        }
        #endregion

        #region 上传到存储软件
        /// <summary>
        /// Posts the JSON as the form field "data" with WebClient.UploadValues and decodes the
        /// reply as UTF-8. Network errors propagate to the caller.
        /// </summary>
        private string UploadDate(string jsonPerLogin)
        {
            WebClient WC = new WebClient();
            string url = "";
            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("data", jsonPerLogin);
            byte[] retVal = WC.UploadValues(url, "POST", nvc);
            string strResult = Encoding.UTF8.GetString(retVal);//utf-8编码  
            return strResult;


        }
        #endregion

        #region 调用界面显示
        /// <summary>
        /// The dialog is modal and owned by this form, so it stays above it until closed.
        /// </summary>
        private void ParamMenuItem_Click(object sender, System.EventArgs e)
        {
            //更改界面
            Parameter p = new Parameter(td);
            p.Owner = this;
            p.ShowDialog();
        }

        private void VerMenuItem_Click(object sender, System.EventArgs e)
        {
            VersionForm v = new VersionForm(td);
            v.Owner = this;
            v.ShowDialog();
        }


        /// <summary>
        /// Closing the form raises Form1_FormClosing, which saves the BIN counter.
        /// </summary>
        private void ExitMenuItem_Click(object sender, System.EventArgs e)
        {
            this.Close();//关闭窗口
        }

        /// <summary>
        /// Saves the counter again here, so closing without pressing Stop still keeps the
        /// numbering.
        /// </summary>
        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            //保存下一个BIN文件的编号
            XMLClass.Update(xmlPath + "\\parameter.xml", "Parameter", "FileNumber", BinFileNumber.ToString());
        }
        #endregion

        #region 读取XML配置文件
        /// <summary>
        /// Loads the listen ports and limits from parameter.xml. Times are stored in seconds and
        /// kept in milliseconds, so MaxNoDataTime 30 becomes 30000. Lang keeps only the text before
        /// the first '(', so "English(en)" gives "English". Non-numeric values make Convert.ToInt32
        /// throw.
        /// </summary>
        private void ReadXml(string paraPath)
        {
            this.listenIP = XMLClass.ReadALL(paraPath, "Parameter", "ServerPort");
            this.maxClientCount = Convert.ToInt32(XMLClass.Read(paraPath, "Parameter", "ServerConnCount"));
            // The client table is sized to the configured maximum connection count.
            clientTable = new System.Collections.Hashtable(maxClientCount);
            this.maxNoDataReceivedTime = Convert.ToInt32(XMLClass.Read(paraPath, "Parameter", "MaxNoDataTime")) * 1000;
            this.maxAcceptTime = Convert.ToInt32(XMLClass.Read(paraPath, "Parameter", "MaxAcceptTime")) * 1000;
            this.againSendCount = Convert.ToInt32(XMLClass.Read(paraPath, "Parameter", "Count"));
            this.lang = XMLClass.Read(paraPath, "Parameter", "Lang").Split('(')[0];
        }
        #endregion

        #region 获得文件的序号
        /// <summary>
        /// Returns the current counter and then increments it under the myBinList lock, so
        /// concurrent sessions never get the same number. A counter of 7 returns 7 and leaves 8.
        /// </summary>
        private int GetFileNumber()
        {
            int num = 0;
            lock (myBinList)
            {
                num = BinFileNumber;
                BinFileNumber++;
            }
            return num;
        }
        #endregion

        #region 甄别软件版本
        /// <summary>  
        /// 寻找固件
        /// </summary>  
        /// <param name="client">客户端信息</param>
        /// <returns></returns>
        private string CheckVersion(Client client)
        {
            //3、4位设备
            string DeviceInfo3 = Convert.ToString(client.DeviceInfo[3], 16).PadLeft(2, '0');
            //2设备内部软件版本
            string DeviceInfo2 = Convert.ToString(client.DeviceInfo[2], 16).PadLeft(2, '0');
            //5扫描仪类型
            string ScannerType = Convert.ToString(client.ScannerType, 16).PadLeft(2, '0'); //ScannerType
            //6型号
            string ModelType = Convert.ToString(client.ModelType, 16).PadLeft(2, '0'); //ModelType
            //7自定义
            string UType = Convert.ToString(client.UType, 16).PadLeft(2, '0'); //UType;
            //8、9设备自编号
            byte[] DeviceFlag = new byte[2];
            Array.Copy(client.DeviceInfo, 4, DeviceFlag, 0, 2);   //ReceiveBuffer[4] 和 [5] 是  内部设备自编号                  
            StringBuilder SDeviceFlag = new StringBuilder();
            SDeviceFlag.Append(BitConverter.ToString(DeviceFlag).Replace("-", "")); //将字节数组转换成字符串,然后替换原来的连接符号
            SDeviceFlag.Append("-");
            int deviceNumber = client.DeviceInfo[6] * 256 + client.DeviceInfo[7]; //6、7内部设备自编号
            int templength = deviceNumber.ToString().Length;
            for (int i = 5; i > templength; i--) //di是设备号的长度5  ,长度是2
            {
                SDeviceFlag.Append(0);
            }
            SDeviceFlag.Append(deviceNumber);

            //扫描定位器类型分析		
            string path = xmlPath + "\\firmware";   //读取外延包
            string filterStr = null;
            // Maps the client type to the file-name prefix of its firmware. A type not listed
            // leaves filterStr null, so no file can match.
            if (client.Type == (int)FirMwareTypeEnum.pc)
            {
                filterStr = "PC";
            }
            else if (client.Type == (int)FirMwareTypeEnum.pd)
            {
                filterStr = "IP-Ethernet";
            }
            else if (client.Type == (int)FirMwareTypeEnum.pdg)
            {
                filterStr = "IP-GPRS";
            }
            else if (client.Type == (int)FirMwareTypeEnum.pdw)
            {
                filterStr = "IP-WIFI";
            }
            else if (client.Type == (int)FirMwareTypeEnum.v8)
            {
                filterStr = "V8-GPRS";
            }
            else if (client.Type == (int)FirMwareTypeEnum.v64)
            {
                filterStr = "V64-GPRS-EM";
            }
            else if (client.Type == (int)FirMwareTypeEnum.v65)
            {
                filterStr = "V65-GPRS-15693";
            }
            else if (client.Type == (int)FirMwareTypeEnum.v66)
            {
                filterStr = "V66-GPRS-M1A";
            }
            else if (client.Type == (int)FirMwareTypeEnum.v6)
            {
                filterStr = "V6-GPRS-M1B";
            }
            else if (client.Type == (int)FirMwareTypeEnum.v69)
            {
                filterStr = "V6-Bluetooth-15693";
            }
            else if (client.Type == (int)FirMwareTypeEnum.v512)
            {
                filterStr = "IPDL-II-GPRS";
            }
            else if (client.Type == (int)FirMwareTypeEnum.v513)
            {
                filterStr = "IPDL-II-3G";
            }
            else if (client.Type == (int)FirMwareTypeEnum.v514)
            {
                filterStr = "IPDL-II-WiFi";
            }
            else if (client.Type == (int)FirMwareTypeEnum.v515)
            {
                filterStr = "IPDL-II-Ethernet";
            }
            else if (client.Type == (int)FirMwareTypeEnum.v51s)
            {
                filterStr = "VT51S";
            }

            //run–3-2-EM_HW–5-M1A_HW6.Rom
            string romFile = null;
            string filePath = null;
            // Only *.Rom files in the firmware folder are checked. The hex strings above are
            // lowercase two-digit values, and the comparisons are case-sensitive.
            string[] filelist = Directory.GetFiles(path, "*.Rom");
            foreach (string strfile in filelist)
            {
                filePath = strfile;
                // Splitting on both separators takes the bare file name whichever slash the path
                // uses.
                string[] strArray = filePath.Split('\\', '/');
                string fileName = strArray[strArray.Length - 1];
                string[] arr = fileName.Split('_');   //RUN  V43  04 EM M1A  HW6.rom
                // The name is read as prefix_Xaa_Xbb_Xcc_Xdd_Xee.Rom, with the first character of
                // each later field dropped. A matching file with fewer than six '_' parts throws
                // IndexOutOfRangeException.
                if (arr[0] == filterStr )
                {
                    if (arr[1].Remove(0, 1) == DeviceInfo3)
                    {
                        if (arr[3].Remove(0, 1) == ScannerType)
                        {
                            if (arr[4].Remove(0, 1) == ModelType)
                            {
                                if (Path.GetFileNameWithoutExtension(arr[5]).Remove(0, 1) == UType)
                                {
                                    // The firmware version is compared as a decimal number. For
                                    // IP-WIFI_V43_X05_S0c_M01_U02.Rom, with DeviceInfo[3]=0x43,
                                    // ScannerType 0x0c, ModelType 0x01, UType 0x02 and
                                    // DeviceInfo[2]=0x04, every field matches and 5 > 4, so the
                                    // file qualifies.
                                    if (Convert.ToInt32(arr[2].Remove(0, 1)) > Convert.ToInt32(DeviceInfo2))
                                    {
                                        // Each qualifying file replaces the previous one, so the
                                        // last one enumerated wins. Directory.GetFiles does not
                                        // promise any order.
                                        romFile = filePath;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Returns null when no file in the folder qualifies.
            return romFile;
        }
        #endregion



    }
}
