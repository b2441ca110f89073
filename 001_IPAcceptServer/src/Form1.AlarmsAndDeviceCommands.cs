/*
 * Turns stored binary files into upload payloads and runs the alarm part of a per-connection
 * device exchange over a `TcpClient`. `BinFileHeadInfo_WifiToHTTPII` rebuilds a file's 64-byte
 * header into a 128-byte header, puts 16 zero bytes in front and appends the file's body. Two
 * scanners look under `xmlPath\ALARM\<company>` for the first file whose name starts with a device
 * ID followed by '_'. One loads it into the `Client`; the other returns it as hex text. After an
 * alarm is sent, the steps run as a chain: `SendAlarm`, then `CheckTime`, then `ReadEEPROM`, then
 * `ReadFlash` or `WriteEEPROM`. Each step advances `clientConn.FrameNum` and moves on only when
 * the reply's byte 5 is zero; any failure ends in `FinishClient`.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Net;
using System.Net.NetworkInformation;
using Newtonsoft.Json;

namespace IP_AcceptServer
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// WIFI HTTP 2.0 の報警BIN 
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private Byte[] BinFileHeadInfo_WifiToHTTPII(string fileName)
        {
            // Output header of 128 bytes: serial at 0 or 48, type and package bytes at 16–19,
            // model name at 24, module name at 32, markers and length at 0x40–0x47, and the
            // display name at 80–127.
            Byte[] HeadInfo = new Byte[128];
            Byte[] tmpHeadInfo;
            Byte[] tmpBinData;
            Byte[] HeadAndData;

            // FileStream を作成して、ファイル内容を空のタンパインに読み込む 
            System.IO.FileStream myFileStream = new System.IO.FileStream(fileName.ToString(),
                System.IO.FileMode.Open, System.IO.FileAccess.Read);
            // The whole file is read into memory. A file shorter than 0x40 bytes makes the header
            // copy or the body array size fail.
            Byte[] myFileContentary = new Byte[myFileStream.Length];
            myFileStream.Read(myFileContentary, 0, (int)myFileStream.Length);

            myFileStream.Close();

            tmpHeadInfo = new Byte[0x40];
            Array.Copy(myFileContentary, 0x00, tmpHeadInfo, 0x00, 0x40);

            // Everything after the 64-byte header is the body, which is passed through unchanged.
            tmpBinData = new Byte[myFileContentary.Length - 0x40];
            Array.Copy(myFileContentary, 0x40, tmpBinData, 0x00, tmpBinData.Length);

            //myFileContentary解放
            myFileContentary = null;

            // The 48-byte name buffer joins header bytes 0x20–0x3F (32 bytes) with header bytes
            // 0x00–0x0F (16 bytes), in that order.
            HeadAndData = new Byte[48];
            Array.Copy(tmpHeadInfo, 0x20, HeadAndData, 0x00, 0x20);
            Array.Copy(tmpHeadInfo, 0x00, HeadAndData, 0x20, 0x10);

            string sPname = null;

            // Finds the first zero byte and zeroes everything after it, so leftover bytes past a
            // terminator never reach the name.
            int i = 0;
            for (; i < 48; i++)
            {
                if (HeadAndData[i] == 0)
                {
                    break;
                }
            }
            if (i < 48)
            {
                for (int j = i; j < 48; j++)
                {
                    HeadAndData[j] = 0;
                }

            }


            // Control bytes, the zeros just written, a fixed set of punctuation bytes and 0xFF all
            // become spaces. The `Trim` below then removes them from both ends.
            for (i = 0; i < 48; i++)
                if (HeadAndData[i] < 0x20 || HeadAndData[i] == 0x5C || HeadAndData[i] == 0x2F
                    || HeadAndData[i] == 0x3A || HeadAndData[i] == 0x2A || HeadAndData[i] == 0x3F
                    || HeadAndData[i] == 0x22 || HeadAndData[i] == 0x3C || HeadAndData[i] == 0x3E
                    || HeadAndData[i] == 0x7C || HeadAndData[i] == 0x5F || HeadAndData[i] == 0xFF)
                    HeadAndData[i] = 0x20;

            // `utf8_probability` picks the decoder. Above 80 the bytes are read as UTF-8;
            // otherwise the system default code page is used. The name is then re-encoded as UTF-8
            // either way.
            int iRet = utf8_probability(HeadAndData);
            if (iRet > 80)
            {
                sPname = System.Text.Encoding.UTF8.GetString(HeadAndData).Trim();
            }
            else
            {
                sPname = System.Text.Encoding.Default.GetString(HeadAndData).Trim();
            }
            Byte[] bytPname = System.Text.Encoding.UTF8.GetBytes(sPname);

            int bytPnameLen = 0;

            // Re-encoding can lengthen the text, so it is cut to 48 bytes. 80 + 48 = 128 keeps it
            // inside `HeadInfo`.
            if (bytPname.Length > 48)
                bytPnameLen = 48;
            else
                bytPnameLen = bytPname.Length;

            Array.Copy(bytPname, 0x00, HeadInfo, 80, bytPnameLen);

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            // Source bytes 27 and 26 are copied in swapped order; bytes 18 and 19 are cleared.
            HeadInfo[16] = tmpHeadInfo[27];     //type
            HeadInfo[17] = tmpHeadInfo[26];     //package number
            HeadInfo[18] = 0x00;
            HeadInfo[19] = 0x00;

            // Source header byte 16 selects the ASCII model name written at offset 24. Values
            // above 15 fall to the default.
            Byte BinWifi_Type = tmpHeadInfo[16];  //機種分類

            switch (BinWifi_Type)
            {
                case 0: sPname = "PC"; break;
                case 1: sPname = "IPETH"; break;
                case 2: sPname = "IPDLGPRS"; break;
                case 3: sPname = "IPWIFI"; break;
                case 4: sPname = "V8GPRS"; break;
                case 5: sPname = "V6GPRS"; break;
                case 6: sPname = "V6GPRS15"; break;
                case 7: sPname = "V6GPRSMA"; break;
                case 8: sPname = "V6GPRSMB"; break;
                case 9: sPname = "V6BLUE15"; break;
                case 10: sPname = "IP2GPRS"; break;
                case 11: sPname = "IP23G"; break;
                case 12: sPname = "IP2WIFI"; break;
                case 13: sPname = "IP2ETH"; break;
                case 14: sPname = "VT51S"; break;
                case 15: sPname = "V9WiFi"; break;
                default: sPname = "unknow"; break;
            }

            //機種分類
            bytPname = System.Text.Encoding.ASCII.GetBytes(sPname);
            Array.Copy(bytPname, 0x00, HeadInfo, 24, bytPname.Length);

            // A fixed ASCII module name is written at offset 32 for every file.
            bytPname = System.Text.Encoding.ASCII.GetBytes("ESP12F");

            Array.Copy(bytPname, 0x00, HeadInfo, 32, bytPname.Length);

            //製造番号
            if (BinWifi_Type == 0)
            {
                // Type 0 uses the six source bytes 26–31 as 12 uppercase hex characters at offset
                // 0. For example, 01 02 03 0A 0B 0C gives "0102030A0B0C".
                HeadAndData = new Byte[6];

                Array.Copy(tmpHeadInfo, 26, HeadAndData, 0, 6);

                sPname = BitConverter.ToString(HeadAndData).Replace("-", "");

                bytPname = System.Text.Encoding.ASCII.GetBytes(sPname);


                Array.Copy(bytPname, 0x00, HeadInfo, 0, bytPname.Length);
            }
            else
            {
                // Other types use source bytes 28–31. The first two become four hex characters,
                // then "-", then the last two as a big-endian number padded to five digits. For
                // example, 12 34 00 2A gives "1234-00042", written at offset 48.
                HeadAndData = new Byte[4];

                Array.Copy(tmpHeadInfo, 28, HeadAndData, 0x00, 4);

                sb = new System.Text.StringBuilder();

                String jiuqin = BitConverter.ToString(HeadAndData).Replace("-", "");
                sb.Append(jiuqin.Substring(0, 4));
                sb.Append("-");

                int itmp = HeadAndData[2] * 256 + HeadAndData[3];
                int icount = itmp.ToString().Length;
                // Adds one '0' for each missing digit below five. A value with five digits, up to
                // 65535, gets no padding.
                for (int k = 5; k > icount; k--)
                {
                    sb.Append("0");
                }

                sb.Append(itmp.ToString());

                sPname = sb.ToString();

                bytPname = System.Text.Encoding.ASCII.GetBytes(sPname);

                Array.Copy(bytPname, 0x00, HeadInfo, 48, bytPname.Length);
            }

            //full DataSize

            HeadInfo[0x40] = 0;
            // Together with the zero at 0x40 just above, bytes 0x40–0x43 become 00 01 00 01.
            HeadInfo[0x41] = 1;
            HeadInfo[0x42] = 0;
            HeadInfo[0x43] = 1;

            // A fresh 16-byte array stays all zero and becomes the payload's leading block.
            tmpHeadInfo = new Byte[16];

            Byte[] ToServerBytes = new Byte[HeadInfo.Length + tmpBinData.Length + 16];

            // The length excludes the 16-byte block: 128 + body length. For a 1000-byte body that
            // is 1128 = 0x468.
            int allLenth = ToServerBytes.Length - 16;

            // Stored big-endian; the byte casts keep only the low 8 bits of each quotient. So 1128
            // is written as 00 00 04 68.
            HeadInfo[0x44] = (Byte)(allLenth / 0x1000000);
            HeadInfo[0x45] = (Byte)(allLenth / 0x10000);
            HeadInfo[0x46] = (Byte)(allLenth / 0x100);
            HeadInfo[0x47] = (Byte)(allLenth);


            // Final layout: 16 zero bytes, the 128-byte header, then the body.
            Array.Copy(tmpHeadInfo, 0x00, ToServerBytes, 0x00, tmpHeadInfo.Length);
            Array.Copy(HeadInfo, 0x00, ToServerBytes, 0x10, HeadInfo.Length);
            Array.Copy(tmpBinData, 0x00, ToServerBytes, 0x10 + HeadInfo.Length, tmpBinData.Length);


            return ToServerBytes;
        }
        /// <summary>
        /// Loads the device's alarm file into `clientConn.AlarmBuff` and `clientConn.AlarmFile`.
        /// `AlarmBuff` is cleared first, so it stays null when the folder or a matching file is
        /// missing.
        /// </summary>
        private void ScanAlarmFile(Client clientConn, string DeviceID)
        {
            System.Collections.ArrayList subFileList = new System.Collections.ArrayList();

            string Path = xmlPath + "\\ALARM\\" + clientConn.ClientName;
            clientConn.AlarmBuff = null;
            if (!System.IO.Directory.Exists(Path))
            {
                return;
            }

            System.IO.DirectoryInfo theFolder = new System.IO.DirectoryInfo(Path);

            // Replaces the shared `myBinList` field with an empty list; nothing here adds to it.
            myBinList = new System.Collections.ArrayList();

            foreach (System.IO.FileInfo NextFile in theFolder.GetFiles())
            {
                subFileList.Add(NextFile.Name);

            }

            for (int i = 0; i < subFileList.Count; i++)
            {
                // A file matches when the text before its first '_' equals `DeviceID`. A name
                // without '_' is compared whole. The first match in `GetFiles` order wins and the
                // scan stops.
                string[] tmp = subFileList[i].ToString().Split('_');
                if (DeviceID == tmp[0].ToString())
                {
                    clientConn.AlarmFile = subFileList[i].ToString();

                    System.IO.FileStream myFileStream = new System.IO.FileStream(Path + "\\" + clientConn.AlarmFile, System.IO.FileMode.Open,
                        System.IO.FileAccess.Read);

                    clientConn.AlarmBuff = new Byte[myFileStream.Length];
                    myFileStream.Read(clientConn.AlarmBuff, 0, (int)myFileStream.Length);

                    myFileStream.Close();
                    return;
                }
            }
        }

        /// <summary>
        /// Same search as `ScanAlarmFile`, but returns the file as uppercase hex with no separators
        /// and reports the name through `AlarmFile`. It returns "FFFF" when the folder or a match
        /// is missing, and `AlarmFile` is then left as passed in.
        /// </summary>
        private string ScanAlarmFileHTTP(string company, string DeviceID, ref string AlarmFile)
        {
            System.Collections.ArrayList subFileList = new System.Collections.ArrayList();
            string Path = xmlPath + "\\ALARM\\" + company;

            string FileData = null;

            if (!System.IO.Directory.Exists(Path))
            {
                return "FFFF";
            }

            System.IO.DirectoryInfo theFolder = new System.IO.DirectoryInfo(Path);

            myBinList = new System.Collections.ArrayList();

            foreach (System.IO.FileInfo NextFile in theFolder.GetFiles())
            {
                subFileList.Add(NextFile.Name);

            }
            Byte[] AlarmBuff = null;
            for (int i = 0; i < subFileList.Count; i++)
            {
                string[] tmp = subFileList[i].ToString().Split('_');
                if (DeviceID == tmp[0].ToString())
                {
                    AlarmFile = subFileList[i].ToString();

                    System.IO.FileStream myFileStream = new System.IO.FileStream(Path + "\\" + AlarmFile, System.IO.FileMode.Open,
                        System.IO.FileAccess.Read);

                    AlarmBuff = new Byte[myFileStream.Length];
                    myFileStream.Read(AlarmBuff, 0, (int)myFileStream.Length);
                    myFileStream.Close();
                    break;
                }
            }

            if (AlarmBuff == null)
            {
                FileData = "FFFF";
            }
            else
            {
                // `BitConverter.ToString` gives "0A-FF" for bytes 0x0A 0xFF, and joining the
                // pieces gives "0AFF". An empty file gives an empty string, not "FFFF".
                string str = BitConverter.ToString(AlarmBuff);

                string[] tmp = str.Split('-');

                for (int i = 0; i < tmp.Length; i++)
                {
                    FileData += tmp[i];
                }
            }

            return FileData;
        }

        /// <summary>
        /// First step of the chain after alarm data is ready. It sends command 0xE1, built by
        /// `Command.SendAlarm` from the `Client` state, and moves on to `CheckTime` only when the
        /// device answers with status byte 5 equal to zero.
        /// </summary>
        private void SendAlarm(TcpClient client, bool Finished, Client clientConn,
              NetworkStream clientStream, bool HaveData, byte[] tmpReceiveData)
        {
            Command myCommand = new Command();
            clientConn.FrameNum = GetFrameNum(clientConn.FrameNum);
            clientConn.Command = 0xe1;
            bool Sucess = true;

            byte[] myMsg = myCommand.SendAlarm(clientConn);

            try
            {
                // A short pause before each write. The same write, log and finish pattern repeats
                // in every step.
                System.Threading.Thread.Sleep(100);
                clientStream.Write(myMsg, 0, myMsg.Length);
            }
            catch (Exception err)
            {
                Sucess = false;
                int ErrCode = 0;
                // The socket error code is taken only when the inner exception is a
                // `SocketException`; otherwise 0 is logged.
                if (err.InnerException is SocketException)
                {
                    System.Net.Sockets.SocketException Errinfo = (SocketException)err.InnerException;
                    ErrCode = Errinfo.ErrorCode;
                }
                // `Invoke` runs the log on the UI thread and blocks this thread until it is done.
                this.Invoke(new AddListItem(BackGroundLog), new object[]
                    { td.SendCommandErr , clientConn.IP ,
                "client.Connected=" + client.Connected.ToString() + " ErrCode="+ ErrCode.ToString()+
                " " + err.Message});

                FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, err.Message);
                return;
            }
            try
            {
                // Any error from switching the socket to blocking mode is ignored, and the reply
                // is still read.
                client.Client.Blocking = true;
            }
            catch
            {

            }
            System.Threading.Thread.Sleep(500);
            // A nonzero return from `ReceiveMessage` ends the connection with that code as the
            // reason.
            int ret = ReceiveMessage(clientConn, clientStream);
            if (ret != 0)
            {
                Sucess = false;
                FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ret.ToString());
                return;
            }
            else
            {
                //报警文件取得成功，删除
                if (clientConn.AlarmFile != null && clientConn.ReceiveBuffer[5] == 0)
                {
                    // On a zero status the delivered alarm file is deleted, so the next scan will
                    // not send it again.
                    string alarmPath = xmlPath + "\\ALARM\\" + clientConn.ClientName;

                    File.Delete(alarmPath + "\\" + clientConn.AlarmFile);
                }

                // The OK notice is posted on a background thread only on a zero status, so it does
                // not hold up the exchange with the device.
                SendAlarm alarmData = new SendAlarm();
                alarmData.company = clientConn.ClientName;
                alarmData.ipdl_mode = "IPDL-II-Ethernet";
                alarmData.ipdl_id = clientConn.ProbeID;
                alarmData.state = "OK";
                Thread myThread = new Thread(NoticeToServerSendAlarmOK);
                myThread.IsBackground = true;
                if (clientConn.ReceiveBuffer[5] == 0)
                    myThread.Start(alarmData);

                myMsg = null;
                if (Sucess)
                {
                    // A nonzero status byte is logged as an answer error and ends the session.
                    if (clientConn.ReceiveBuffer[5] != 0)
                    {
                        this.Invoke(new AddListItem(BackGroundLog), new object[]
                    { "send alarm" , clientConn.IP , td.AnsErr });
                        Sucess = false;
                        FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, "");
                    }
                    else
                    {
                        CheckTime(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData);
                    }
                }
            }
        }

        /// <summary>
        /// Sends command 0xCC, built by `Command.setTime`, using the same send and receive pattern.
        /// On a zero status it moves on to `ReadEEPROM`.
        /// </summary>
        private void CheckTime(TcpClient client, bool Finished, Client clientConn,
               NetworkStream clientStream, bool HaveData, byte[] tmpReceiveData)
        {
            Command myCommand = new Command();
            clientConn.FrameNum = GetFrameNum(clientConn.FrameNum);
            clientConn.Command = 0xcc;
            bool Sucess = true;

            byte[] myMsg = myCommand.setTime(clientConn);

            try
            {
                System.Threading.Thread.Sleep(100);
                clientStream.Write(myMsg, 0, myMsg.Length);
            }
            catch (Exception err)
            {
                Sucess = false;
                int ErrCode = 0;
                if (err.InnerException is SocketException)
                {
                    System.Net.Sockets.SocketException Errinfo = (SocketException)err.InnerException;
                    ErrCode = Errinfo.ErrorCode;
                }
                this.Invoke(new AddListItem(BackGroundLog), new object[]
                    { td.SendCommandErr , clientConn.IP ,
                "client.Connected=" + client.Connected.ToString() + " ErrCode="+ ErrCode.ToString()+
                " " + err.Message});

                FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, err.Message);
                return;
            }
            try
            {
                client.Client.Blocking = true;
            }
            catch
            {

            }
            System.Threading.Thread.Sleep(500);
            int ret = ReceiveMessage(clientConn, clientStream);
            if (ret != 0)
            {
                Sucess = false;
                FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ret.ToString());
                return;
            }
            else
            {
                myMsg = null;
                if (Sucess)
                {
                    if (clientConn.ReceiveBuffer[5] != 0)
                    {
                        this.Invoke(new AddListItem(BackGroundLog), new object[]
                    { "check clock" , clientConn.IP , td.AnsErr });
                        Sucess = false;
                        FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, "");
                    }
                    else
                    {
                        ReadEEPROM(client, Finished, clientConn, clientStream,
                            HaveData, tmpReceiveData);
                    }
                }
            }
        }

        /// <summary>
        /// Sends command 0xE0 and reads two big-endian 32-bit pointers from the reply: start at
        /// bytes 5–8 and end at bytes 9–12. It reconciles them with the saved `StartPoint`,
        /// `EndPoint` and `NowPoint`, records them in the data file, then picks the next step.
        /// </summary>
        private void ReadEEPROM(TcpClient client, bool Finished, Client clientConn,
            NetworkStream clientStream, bool HaveData, byte[] tmpReceiveData)
        {
            byte[] myMsg = null;
            bool Sucess = true;
            clientConn.FrameNum = GetFrameNum(clientConn.FrameNum);
            clientConn.Command = 0xe0;
            Command myCommand = new Command();
            myMsg = myCommand.readEEPROM(clientConn);

            try
            {
                System.Threading.Thread.Sleep(100);
                clientStream.Write(myMsg, 0, myMsg.Length);
            }
            catch (Exception err)
            {
                Sucess = false;
                int ErrCode = 0;
                if (err.InnerException is SocketException)
                {
                    System.Net.Sockets.SocketException Errinfo = (SocketException)err.InnerException;
                    ErrCode = Errinfo.ErrorCode;
                }
                this.Invoke(new AddListItem(BackGroundLog), new object[]
                    { td.SendCommandErr , clientConn.IP ,
                "client.Connected=" + client.Connected.ToString() + " ErrCode="+ ErrCode.ToString()+
                " " + err.Message});

                FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, err.Message);
                return;
            }


            try
            {
                client.Client.Blocking = true;
            }
            catch
            {

            }
            System.Threading.Thread.Sleep(100);
            int ret = ReceiveMessage(clientConn, clientStream);
            if (ret != 0)
            {
                Sucess = false;
                FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ret.ToString());
                return;
            }
            else
            {
                myMsg = null;
                if (Sucess)
                {
                    byte[] Start = new Byte[4];
                    byte[] End = new Byte[4];
                    // A 12-byte record: start, end, then a read position that is first set to
                    // start and may be replaced by `NowPoint` below.
                    byte[] tmpS0 = new Byte[12];
                    Array.Copy(clientConn.ReceiveBuffer, 5, Start, 0, 4);
                    Array.Copy(clientConn.ReceiveBuffer, 9, End, 0, 4);
                    Array.Copy(clientConn.ReceiveBuffer, 5, tmpS0, 0, 8);
                    Array.Copy(Start, 0, tmpS0, 8, 4);


                    // Both points zero is taken as no saved state, so the device's range is taken
                    // as is and reading begins at its start.
                    if (clientConn.StartPoint == 0 && clientConn.EndPoint == 0)
                    {
                        clientConn.StartPoint = (UInt32)Start[0] << 24 | (UInt32)Start[1] << 16 | (UInt32)Start[2] << 8 | (UInt32)Start[3];
                        clientConn.EndPoint = (UInt32)End[0] << 24 | (UInt32)End[1] << 16 | (UInt32)End[2] << 8 | (UInt32)End[3];
                        clientConn.NowPoint = clientConn.StartPoint;
                    }
                    else
                    {
                        UInt32 StartT = (UInt32)Start[0] << 24 | (UInt32)Start[1] << 16 | (UInt32)Start[2] << 8 | (UInt32)Start[3];
                        UInt32 EndT = (UInt32)End[0] << 24 | (UInt32)End[1] << 16 | (UInt32)End[2] << 8 | (UInt32)End[3];

                        // The saved state is kept when the start is unchanged and the end has
                        // grown, or when the start is unchanged, the new end is at or below the
                        // start (wrapped) and the saved end was at or above the saved start. For
                        // example, saved 0x100–0x500 with a reply of 0x100–0x800 keeps `NowPoint`
                        // and updates the end to 0x800.
                        if ((clientConn.StartPoint == StartT && clientConn.EndPoint <= EndT)
                            || ((clientConn.StartPoint == StartT && EndT <= StartT)
                            && clientConn.EndPoint >= clientConn.StartPoint))
                        {
                            //起始位置不变，截至位置已改变，说明EEPROM内容发生变化，需修改文件头
                            //起始位置不变，截至位置已改变，说明flush已发生，需修改文件头

                            clientConn.EndPoint = EndT;
                            //写FILEHEAD

                            byte[] tmpEp = new byte[4];
                            // The current read position goes big-endian into the record's last
                            // four bytes, so the file header resumes from there rather than from
                            // the start.
                            tmpEp[0] = (byte)(clientConn.NowPoint >> 24);
                            tmpEp[1] = (byte)(clientConn.NowPoint >> 16);
                            tmpEp[2] = (byte)(clientConn.NowPoint >> 8);
                            tmpEp[3] = (byte)clientConn.NowPoint;

                            Array.Copy(tmpEp, 0, tmpS0, 8, 4);

                            tmpEp = null;
                        }
                        else
                        {
                            //log restart
                            File.Delete(clientConn.FileName);
                            // After the old data file is deleted, a new header is written before
                            // the points are reset to the device's range.
                            WriteFileHead(clientConn);

                            clientConn.StartPoint = StartT;
                            clientConn.EndPoint = EndT;
                            clientConn.NowPoint = clientConn.StartPoint;
                        }
                    }
                    Start = null;
                    End = null;

                    // The record is written at offset 0 of the receive data file.
                    WriteReceiveDataFile(clientConn, tmpS0, 0);

                    // Type 0x0F goes straight to the flash read without the range check.
                    if (clientConn.Type == 0x0f) //V9WiFI
                    {
                        ReadFlash(client, Finished, clientConn, clientStream
                              , HaveData, tmpReceiveData);
                    }
                    else
                    {
                        // When `EndPoint` or `NowPoint` lies outside `FlashStart`..`FlashSize`,
                        // reading is skipped. `NowPoint` is set to the end and the pointer is
                        // written back with `WriteEEPROM` instead of reading flash.
                        if (clientConn.EndPoint > clientConn.FlashSize ||
                           clientConn.EndPoint < clientConn.FlashStart
                            || clientConn.NowPoint < clientConn.FlashStart
                            || clientConn.NowPoint > clientConn.FlashSize
                           )
                        {
                            clientConn.NowPoint = clientConn.EndPoint;
                            WriteEEPROM(client, Finished, clientConn, clientStream
                                  , HaveData, tmpReceiveData);
                        }
                        else
                        {
                            ReadFlash(client, Finished, clientConn, clientStream
                              , HaveData, tmpReceiveData);
                        }
                    }
                }
            }
        }
    }
}
