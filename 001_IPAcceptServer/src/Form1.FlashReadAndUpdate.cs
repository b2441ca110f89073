/*
 * Runs a per-connection exchange over a NetworkStream in which the server sends numbered command
 * frames and waits for each reply. It pulls the unread span between NowPoint and EndPoint in
 * chunks, hands the stored chunks to WriteDataAndPoint, sends one command built by writeEEPROM,
 * pushes a checked update file frame by frame, and ends with a request that may open a receive
 * loop. ReadFlash calls WriteEEPROM after reading, or calls CheckUpdate directly when there is
 * nothing to read; WriteEEPROM calls CheckUpdate, and CheckUpdate calls OtherRequest. All state is
 * shared through the Client object: FrameNum and Command are set before each Command builder call,
 * ReceiveBuffer is filled by ReceiveMessage, and NowPoint records read progress. When a stage
 * fails, that stage calls FinishClient, sets its local OKAndContinue to false, and does not call
 * the next stage.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace IP_AcceptServer
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// 读取全部数据
        /// </summary>
        /// <param name="client"></param>
        /// <param name="Finished"></param>
        /// <param name="clientConn"></param>
        /// <param name="clientStream"></param>
        /// <param name="HaveData"></param>
        /// <param name="tmpReceiveData"></param>
        void ReadFlash(TcpClient client,
                                bool Finished,
                                Client clientConn,
                                NetworkStream clientStream,
                                Boolean HaveData,
                                byte[] tmpReceiveData)
        {
            // Reads the span from NowPoint up to EndPoint, one readFlash request per chunk of at
            // most UpLoadNum bytes. When NowPoint is past EndPoint, the span wraps: it reads from
            // NowPoint to FlashSize, then from FlashStart to EndPoint. Each reply's payload is
            // copied into clientConn.Buffer, and NowPoint advances after each stored chunk. The
            // buffer is flushed through WriteDataAndPoint at the 2 MiB threshold and at the end of
            // each pass.
            Byte[] data = null;
            // Scratch space used only to drain stray bytes before a resend; what is read into it
            // is never parsed.
            Byte[] tmpReceive = new Byte[2000];
            // Once this is false, FinishClient has already been called for this connection. The
            // remaining chunk loops, the second pass and the WriteEEPROM call are then skipped, so
            // the session is not ended twice from here.
            bool OKAndContinue = true;

            // DataLen decides only whether anything must be read. The wrapped branch below
            // recomputes the lengths it actually requests from FlashSize and FlashStart.
            uint DataLen = 0;
            ushort uiTemp = 0;

            /*  获取数据长度并判断是否读取完毕  */
            if (clientConn.NowPoint <= clientConn.EndPoint)
            {
                // Plain case, for example NowPoint 400000 and EndPoint 402500 give DataLen 2500.
                // Equal pointers give 0, which takes the final else branch with nothing read.
                DataLen = clientConn.EndPoint - clientConn.NowPoint;
            }
            else
            {
                // The wrapped length is measured against fixed bounds chosen by Type. For Type 1,
                // NowPoint 2090000 and EndPoint 400000 give (2097152 - 2090000) + (400000 -
                // 393216) = 7152 + 6784 = 13936.
                switch (clientConn.Type)
                {
                    case 1:
                    case 2:
                    case 3:
                        DataLen = 2097152u - clientConn.NowPoint + (clientConn.EndPoint - 393216u);
                        break;
                    case 4:
                        DataLen = 1892864u - clientConn.NowPoint + (clientConn.EndPoint - 1572864u);
                        break;
                    case 5:
                    case 6:
                    case 7:
                    case 8:
                    case 9:
                        DataLen = 2097152u - clientConn.NowPoint + (clientConn.EndPoint - 1048576u);
                        break;
                    case 10:
                    case 11:
                    case 12:
                    case 13:
                    case 14:
                        DataLen = 2097152u - clientConn.NowPoint + (clientConn.EndPoint - 393216u);
                        break;
                    // An unlisted Type in the wrapped case yields 0. The session is then treated
                    // as having nothing to read: the file is deleted and CheckUpdate runs without
                    // any read or WriteEEPROM.
                    default:
                        DataLen = 0;
                        break;
                }
            }

            if (DataLen != 0)//不相等，需要读取数据
            {
            #region // clientConn.NowPoint <= clientConn.EndPoint

                if (clientConn.NowPoint <= clientConn.EndPoint)
                {
                    // Ceiling division. With DataLen 2500 and UpLoadNum 1024, (2500 + 1023) / 1024
                    // = 3 chunks.
                    clientConn.Count = (DataLen + clientConn.UpLoadNum - 1) / clientConn.UpLoadNum;

                    for (uint i = 0; i < clientConn.Count; i++)
                    {
                        // The frame number is renewed once per chunk, before the request bytes are
                        // built. A resend inside the inner loop writes the same data array again,
                        // so it repeats the same frame number.
                        clientConn.FrameNum = GetFrameNum(clientConn.FrameNum);
                        if (i == clientConn.Count - 1)
                        {
                            // The last chunk carries the remainder. In the example above it is
                            // 2500 - 1024 * 2 = 452. It never exceeds UpLoadNum, so the ushort
                            // cast keeps its value.
                            uiTemp = (ushort)(DataLen - clientConn.UpLoadNum * i);
                        }
                        else
                        {
                            uiTemp = clientConn.UpLoadNum;
                        }
                        //设置读取数据的命令
                        Thread.Sleep(100);
                        // Command is set on the shared connection object before readFlash is
                        // handed that object. This first pass also pauses 100 ms before every
                        // chunk request; the wrapped passes do not.
                        clientConn.Command = 170;
                        Command cmd = new Command();

                        data = cmd.readFlash(clientConn, uiTemp);

                        // At most two send-and-receive attempts are made per chunk. A successful
                        // receive breaks out with ReceiveBuffer holding the reply that is parsed
                        // after the loop.
                        for (int j = 0; j < 2; j++)
                        {
                            try
                            {
                                clientStream.Write(data, 0, data.Length); //向客户端发送数据
                            }
                            catch (System.Exception ec)
                            {
                                // A write failure on the second attempt ends the session, whatever
                                // the exception.
                                if (j == 1)
                                {
                                    OKAndContinue = false;
                                    FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ec.Message);
                                    break;
                                }
                                else//客户端已关闭
                                {
                                    #region
                                    // On the first attempt, the exception type is matched by name.
                                    // An inner SocketException with one of the listed codes ends
                                    // the session. Any other socket code is logged, and continue
                                    // resends the frame. An exception without an inner
                                    // SocketException falls through to the receive step below.
                                    if ((ec.InnerException != null) && (ec.InnerException.GetType().Name == "SocketException"))
                                    {
                                        SocketException socketException = (SocketException)ec.InnerException;
                                        switch (socketException.ErrorCode)
                                        {
                                            case 10052:
                                            case 10051:
                                            case 10053:
                                            case 10054:
                                            case 10058:
                                            case 10064:
                                            case 10004:
                                                OKAndContinue = false;
                                                FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ec.Message);
                                                break;
                                            default:
                                                break;
                                        }

                                        // This break leaves only the attempt loop; the
                                        // OKAndContinue check after it then leaves the chunk loop.
                                        if (OKAndContinue == false)
                                        {
                                            break;
                                        }
                                        AddListItem DisplayItem = new AddListItem(BackGroundLog);
                                        this.Invoke(DisplayItem, new object[] { td.SendCommandErr, clientConn.IP, ec.Message });
                                        continue;
                                    }
                                    #endregion
                                }
                            }

                            #region 接收
                            try
                            {
                                // The socket is switched to blocking before each receive, and a
                                // failure to switch is ignored. ReceiveMessage then reads from
                                // clientStream.
                                client.Client.Blocking = true;
                            }
                            catch
                            {
                            }

                            // Type 2 waits 20 ms before reading the reply; every other Type waits
                            // 10 ms.
                            if (clientConn.Type == 2)
                            {
                                Thread.Sleep(20);
                            }
                            else
                            {
                                Thread.Sleep(10);
                            }

                            // Zero means a reply is in ReceiveBuffer. Any other value is an error
                            // code, and its text is what FinishClient gets as the message.
                            int ErrorCode = ReceiveMessage(clientConn, clientStream);//接收客户端数据

                            if (ErrorCode != 0)
                            {
                                AddListItem DisplayItem = new AddListItem(BackGroundLog);
                                // Code 6 ends the session even on the first attempt. Other codes
                                // end it only on the second attempt; on the first they lead to a
                                // logged resend.
                                if (j == 1 || (ErrorCode == 6)) //重新发送命令仍然接收错误，显示并发送退出
                                {
                                    OKAndContinue = false;
                                    FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ErrorCode.ToString());
                                    break;
                                }
                                else//重发命令
                                {
                                    this.Invoke(DisplayItem, new object[] { td.SendAgain, clientConn.IP, ErrorCode.ToString() });
                                    try
                                    {
                                        // Before resending, this waits a second and reads up to
                                        // 2000 pending bytes into tmpReceive, discarding them.
                                        // That keeps them from sitting in the stream ahead of the
                                        // reply to the resent frame.
                                        Thread.Sleep(1000);
                                        int NowReadLen = 0;
                                        // The read is attempted only when DataAvailable reports
                                        // pending bytes, so this drain does not block on an empty
                                        // stream.
                                        if ((clientStream.DataAvailable) && (clientStream.CanRead))
                                        {
                                            NowReadLen = clientStream.Read(tmpReceive, 0, 2000);
                                            AddListItem DisplayItem2 = new AddListItem(BackGroundLog);
                                            this.Invoke(DisplayItem2, new object[] { td.SendAgain + "CheckTime 读取了：" + NowReadLen.ToString(), clientConn.IP, "clientStream.DataAvailable:" + clientStream.DataAvailable });
                                        }
                                    }
                                    catch (System.Exception ec)
                                    {
                                        this.Invoke(DisplayItem, new object[] { td.SendCommandErr, clientConn.IP, ec.Message });
                                    }
                                }
                            }
                            else//发送成功，跳出发送循环
                            {
                                break;
                            }

                            #endregion
                        }
                        if (OKAndContinue)
                        {
                            int DataGramLen = 0;
                            // The payload length is big-endian in reply bytes 5 and 6, and the
                            // payload starts at offset 7. For example, 0x04 and 0x00 give 4 * 256
                            // + 0 = 1024 bytes.
                            DataGramLen = clientConn.ReceiveBuffer[5] * 256 + clientConn.ReceiveBuffer[6];
                            // A length larger than the bytes after the 7-byte header ends the
                            // session with AnsErr, before Array.Copy could run past the buffer.
                            if (DataGramLen > clientConn.ReceiveBuffer.Length - 7)
                            {
                                OKAndContinue = false;
                                FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, td.AnsErr);
                                break;
                            }
                            // BufferLen counts payload bytes added to Buffer since the last flush
                            // and drives the 2 MiB threshold below.
                            clientConn.BufferLen += DataGramLen;
                            byte[] tmpClientData = new Byte[DataGramLen];

                            // A fresh array is added per chunk, so later replies overwriting
                            // ReceiveBuffer do not change the stored payloads.
                            Array.Copy(clientConn.ReceiveBuffer, 7, tmpClientData, 0, DataGramLen);
                            clientConn.Buffer.Add(tmpClientData);
                            tmpClientData = null;

                            HaveData = true;

                            // On the last chunk NowPoint snaps to EndPoint rather than adding
                            // UpLoadNum. The last chunk is usually shorter: with 2500 bytes,
                            // NowPoint goes +1024, +1024, then straight to EndPoint instead of
                            // +1024.
                            if (i == (clientConn.Count - 1))
                                clientConn.NowPoint = clientConn.EndPoint;
                            else
                                clientConn.NowPoint += clientConn.UpLoadNum;

                            // Flushing happens once more than 2 * 1024 * 1024 = 2097152 bytes are
                            // buffered, or on the last chunk. In between, chunks only accumulate
                            // in Buffer.
                            if ((clientConn.BufferLen > 2 * 1024 * 1024) || (i == (clientConn.Count - 1)))
                            {
                                WriteDataAndPoint(clientConn);
                                HaveData = false;
                            }
                        }
                        else
                        {
                            break;
                        }

                    }
                }
            #endregion
                else//clientConn.NowPoint > clientConn.EndPoint
                {
                    #region
                    #region // 1111
                    // In the wrapped case, the first pass reads FlashSize - NowPoint bytes,
                    // frame by frame, from the current NowPoint.
                    DataLen = clientConn.FlashSize - clientConn.NowPoint;
                    // Same ceiling division as the plain case. With FlashSize 2097152 and NowPoint
                    // 2095000 there are 2152 bytes, in three chunks of 1024, 1024 and 104.
                    clientConn.Count = (DataLen + clientConn.UpLoadNum - 1) / clientConn.UpLoadNum;

                    for (uint i = 0; i < clientConn.Count; i++)
                    {
                        clientConn.FrameNum = GetFrameNum(clientConn.FrameNum);
                        if (i == (clientConn.Count - 1))
                            uiTemp = (ushort)(DataLen - clientConn.UpLoadNum * i);
                        else
                            uiTemp = clientConn.UpLoadNum;

                        // Unlike the plain pass, no 100 ms pause precedes the request here; only
                        // the 10 or 20 ms wait before reading the reply remains.
                        clientConn.Command = 170;
                        Command cmd = new Command();

                        data = cmd.readFlash(clientConn, uiTemp);

                        // Same two-attempt send-and-receive scheme as the plain pass, with the
                        // same handling of listed socket codes and of receive code 6.
                        for (int j = 0; j < 2; j++)
                        {
                            try
                            {
                                clientStream.Write(data, 0, data.Length); //向客户端发送数据
                            }
                            catch (System.Exception ec)
                            {
                                if (j == 1)
                                {
                                    OKAndContinue = false;
                                    FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ec.Message);
                                    break;
                                }
                                else//客户端已关闭
                                {
                                    #region
                                    if ((ec.InnerException != null) && (ec.InnerException.GetType().Name == "SocketException"))
                                    {
                                        SocketException socketException = (SocketException)ec.InnerException;
                                        switch (socketException.ErrorCode)
                                        {
                                            case 10052:
                                            case 10051:
                                            case 10053:
                                            case 10054:
                                            case 10058:
                                            case 10064:
                                            case 10004:
                                                OKAndContinue = false;
                                                FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ec.Message);
                                                break;
                                            default:
                                                break;
                                        }

                                        if (OKAndContinue == false)
                                        {
                                            break;
                                        }
                                        AddListItem DisplayItem = new AddListItem(BackGroundLog);
                                        this.Invoke(DisplayItem, new object[] { td.SendCommandErr, clientConn.IP, ec.Message });
                                        continue;
                                    }
                                    #endregion
                                }
                            }
                            #region 接收
                            try
                            {
                                client.Client.Blocking = true;
                            }catch
                            {
                            }

                            if (clientConn.Type == 2)
                            {
                                Thread.Sleep(20);
                            }
                            else
                            {
                                Thread.Sleep(10);
                            }

                            int ErrorCode = ReceiveMessage(clientConn, clientStream);//接收客户端数据
                            if (ErrorCode != 0)
                            {
                                // Code 6, or any error on the second attempt, ends the session.
                                // Otherwise the frame is resent after a drain.
                                if (j == 1 || (ErrorCode == 6)) //重新发送命令仍然接收错误，显示并发送退出
                                {
                                    OKAndContinue = false;
                                    FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ErrorCode.ToString());
                                    break;
                                }
                                else//重发命令
                                {
                                    AddListItem DisplayItem = new AddListItem(BackGroundLog);
                                    this.Invoke(DisplayItem, new object[] { td.SendAgain, clientConn.IP, ErrorCode.ToString() });

                                    // Unlike the plain pass, this drain calls Read without
                                    // checking DataAvailable. On the blocking socket it waits for
                                    // data, within the stream's read timeout, and any exception
                                    // from it is swallowed.
                                    Thread.Sleep(1000);

                                    int NowReadLen = 0;
                                    try
                                    {
                                        NowReadLen = clientStream.Read(tmpReceive, 0, 2000);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            else//发送成功，跳出发送循环
                            {
                                break;
                            }
                            #endregion

                        }
                        if (OKAndContinue)
                        {
                            int DataGramLen = 0;
                            // Same header parsing as the plain pass: a big-endian length in bytes
                            // 5 and 6, with the payload from offset 7.
                            DataGramLen = clientConn.ReceiveBuffer[5] * 256 + clientConn.ReceiveBuffer[6];
                            if (DataGramLen > clientConn.ReceiveBuffer.Length - 7)
                            {
                                OKAndContinue = false;
                                FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, td.AnsErr);
                                break;
                            }
                            clientConn.BufferLen += DataGramLen;
                            byte[] tmpClientData = new Byte[DataGramLen];

                            Array.Copy(clientConn.ReceiveBuffer, 7, tmpClientData, 0, DataGramLen);
                            clientConn.Buffer.Add(tmpClientData);
                            tmpClientData = null;

                            HaveData = true;

                            // The first pass ends at the top of flash, so a resume goes on from FlashStart.
                            if (i == (clientConn.Count - 1))
                                clientConn.NowPoint = clientConn.FlashSize;
                            else
                                clientConn.NowPoint += clientConn.UpLoadNum;

                            // The flush is also forced on the last chunk of this pass. Everything
                            // read up to FlashSize is therefore handed to WriteDataAndPoint before
                            // the second pass starts filling Buffer again.
                            if ((clientConn.BufferLen > 1024 * 1024 * 2) || (i == (clientConn.Count - 1)))
                            {
                                WriteDataAndPoint(clientConn);

                                HaveData = false;
                            }

                            #endregion 1111
                        }
                        else
                        {
                            break;
                        }
                    }

                    // The second pass runs only if the first pass ended without calling
                    // FinishClient.
                    if (OKAndContinue)
                    {
                    #region ///////   3333333333333333333333333333333333333333333333       /////////////

                        // The second pass reads EndPoint - FlashStart bytes, with NowPoint
                        // restarted at FlashStart. Example: FlashStart 393216 and EndPoint 396432
                        // give 3216 bytes, which is 4 frames of 1024 with a last frame of 144.
                        DataLen = clientConn.EndPoint - clientConn.FlashStart;

                        clientConn.Count = (DataLen + clientConn.UpLoadNum - 1) / clientConn.UpLoadNum;
                        // NowPoint restarts at FlashStart before the first request of this pass.
                        // If EndPoint equals FlashStart, DataLen and Count are 0: no request is
                        // sent, and WriteEEPROM still follows.
                        clientConn.NowPoint = clientConn.FlashStart;

                        for (uint i = 0; i < clientConn.Count; i++)
                        {
                            // The frame number keeps counting from the first pass; it is not reset
                            // between passes.
                            clientConn.FrameNum = GetFrameNum(clientConn.FrameNum);
                            if (i == (clientConn.Count - 1))
                                uiTemp = (ushort)(DataLen - clientConn.UpLoadNum * i);
                            else
                                uiTemp = clientConn.UpLoadNum;

                            clientConn.Command = 170;
                            Command cmd = new Command();

                            data = cmd.readFlash(clientConn, uiTemp);

                            for (int j = 0; j < 6; j++)
                            {
                                try
                                {
                                    clientStream.Write(data, 0, data.Length); //向客户端发送数据
                                }
                                catch (System.Exception ec)
                                {
                                    if (j == 1)
                                    {
                                        OKAndContinue = false;
                                        FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ec.Message);
                                        break;
                                    }
                                    else//客户端已关闭
                                    {
                                        #region
                                        if ((ec.InnerException != null) && (ec.InnerException.GetType().Name == "SocketException"))
                                        {
                                            SocketException socketException = (SocketException)ec.InnerException;
                                            switch (socketException.ErrorCode)
                                            {
                                                case 10052:
                                                case 10051:
                                                case 10053:
                                                case 10054:
                                                case 10058:
                                                case 10064:
                                                case 10004:
                                                    OKAndContinue = false;
                                                    FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ec.Message);
                                                    break;
                                                default:
                                                    break;
                                            }

                                            if (OKAndContinue == false)
                                            {
                                                break;
                                            }
                                            AddListItem DisplayItem = new AddListItem(BackGroundLog);
                                            this.Invoke(DisplayItem, new object[] { td.SendCommandErr, clientConn.IP, ec.Message });
                                            continue;
                                        }
                                        #endregion
                                    }
                                }

                                #region 接收
                                try
                                {
                                    client.Client.Blocking = true;
                                }catch
                                {
                                }

                                if (clientConn.Type == 2)
                                {
                                    Thread.Sleep(20);
                                }
                                else
                                {
                                    Thread.Sleep(10);
                                }

                                // Same wait-then-receive step as the earlier passes; a zero result
                                // breaks out with the reply in ReceiveBuffer.
                                int ErrorCode = ReceiveMessage(clientConn, clientStream);//接收客户端数据

                                if (ErrorCode != 0)
                                {
                                    if (j == 1 || (ErrorCode == 6)) //重新发送命令仍然接收错误，显示并发送退出
                                    {
                                        OKAndContinue = false;
                                        FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ErrorCode.ToString());
                                        break;
                                    }
                                    else//重发命令
                                    {
                                        AddListItem DisplayItem = new AddListItem(BackGroundLog);
                                        this.Invoke(DisplayItem, new object[] { td.SendAgain, clientConn.IP, ErrorCode.ToString() });

                                        Thread.Sleep(1000);

                                        int NowReadLen = 0;
                                        try
                                        {
                                            NowReadLen = clientStream.Read(tmpReceive, 0, 2000);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                                else//发送成功，跳出发送循环
                                {
                                    break;
                                }

                                #endregion
                            }
                            if (OKAndContinue)
                            {
                                int DataGramLen = 0;
                                DataGramLen = clientConn.ReceiveBuffer[5] * 256 + clientConn.ReceiveBuffer[6];
                                if (DataGramLen > clientConn.ReceiveBuffer.Length - 7)
                                {
                                    OKAndContinue = false;
                                    FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, td.AnsErr);
                                    break;
                                }
                                clientConn.BufferLen += DataGramLen;
                                byte[] tmpClientData = new Byte[DataGramLen];

                                Array.Copy(clientConn.ReceiveBuffer, 7, tmpClientData, 0, DataGramLen);

                                clientConn.Buffer.Add(tmpClientData);
                                tmpClientData = null;

                                HaveData = true;

                                // The final chunk of the second pass leaves NowPoint equal to
                                // EndPoint, which closes the wrapped read.
                                if (i == (clientConn.Count - 1))
                                    clientConn.NowPoint = clientConn.EndPoint;
                                else
                                    clientConn.NowPoint += clientConn.UpLoadNum;

                                if ((clientConn.BufferLen > 1024 * 1024 * 2) || (i == (clientConn.Count - 1)))
                                {
                                    WriteDataAndPoint(clientConn);
                                    HaveData = false;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                #endregion ///3333333333333333333333333333333333333333333333333
                    }
                    #endregion
                }

                // Reached after the plain branch or the wrapped branch, whether or not a failure
                // occurred along the way.
                data = null;
                tmpReceive = null;

                // WriteEEPROM runs only when every chunk was stored. A failed path has already
                // called FinishClient, and the chain stops here.
                if (OKAndContinue)
                {
                    WriteEEPROM(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData);
                }
            }
            else//数据相等，直接过去
            {
            #region // 数据相等，直接过去

                // Nothing is read when the span is empty. The file named by clientConn.FileName is
                // deleted, and the session moves straight to CheckUpdate without a WriteEEPROM
                // step.
                data = null;
                tmpReceive = null;

                File.Delete(clientConn.FileName);

                CheckUpdate(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData);
            #endregion
            }
        }



        //写空间和启动标志
        void WriteEEPROM(TcpClient client,
                                        bool Finished,
                                        Client clientConn,
                                        NetworkStream clientStream,
                                        Boolean HaveData,
                                        byte[] tmpReceiveData)
        {
            // Sends one frame built by writeEEPROM and reads one reply, with no resend on failure,
            // unlike the read loops. A reply status of 255 in byte 5 ends the session with AnsErr;
            // any other status passes control to CheckUpdate.
            byte[] data = null;
            Boolean OKAndContinue = true;

            // A new frame number and Command 225 are set on the shared object before writeEEPROM
            // is handed it.
            clientConn.FrameNum = GetFrameNum(clientConn.FrameNum);
            clientConn.Command = 225;
            Command cmd = new Command();

            data = cmd.writeEEPROM(clientConn);

            try
            {
                // Waits 100 ms before the single write of this frame.
                Thread.Sleep(100);
                clientStream.Write(data, 0, data.Length); //向客户端发送数据
            }
            catch (System.Exception ec)//客户端已关闭
            {
                OKAndContinue = false;
                // The logged code stays 0 when the exception carries no inner SocketException. The
                // log line also records client.Connected at the moment of failure.
                int ErrorCode = 0;
                if ((ec.InnerException != null) && (ec.InnerException.GetType().Name == "SocketException"))
                {
                    SocketException socketException = (SocketException)ec.InnerException;
                    ErrorCode = socketException.ErrorCode;
                }
                AddListItem DisplayItem = new AddListItem(BackGroundLog);
                this.Invoke(DisplayItem, new object[] { td.SendCommandErr, clientConn.IP, "client.Connected=" + client.Connected.ToString() + " ErrCode=" + ErrorCode.ToString() + " " + ec.Message });
                FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ec.Message);
                return;
            }

            try
            {
                // As elsewhere, the socket is set to blocking before the receive, and a failure to
                // set it is ignored.
                client.Client.Blocking = true;
            }
            catch
            {
            }
            int ErrorCode1 = ReceiveMessage(clientConn, clientStream);//接收客户端数据

            // Any receive error ends the session here, since there is no second attempt.
            if (ErrorCode1 != 0)
            {
                OKAndContinue = false;
                FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ErrorCode1.ToString());
            }

            data = null;
            if (OKAndContinue)
            {
                // Byte 5 of the reply is read as a status, and 255 is handled as a refusal.
                if (clientConn.ReceiveBuffer[5] == 255)
                {
                    OKAndContinue = false;
                    FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, td.AnsErr);
                }

                if (OKAndContinue)
                {
                    // Finished is a by-value parameter, so setting it to true changes only the
                    // value that CheckUpdate and the calls after it receive.
                    Finished = true;
                    CheckUpdate(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData);
                }
            }
        }


        /// <summary>
        /// 读取更新文件
        /// </summary>
        /// <param name="client"></param>
        /// <param name="Finished"></param>
        /// <param name="clientConn"></param>
        /// <param name="clientStream"></param>
        /// <param name="HaveData"></param>
        /// <param name="tmpReceiveData"></param>
        void CheckUpdate(TcpClient client,
                                bool Finished,
                                Client clientConn,
                                NetworkStream clientStream,
                                Boolean HaveData,
                                byte[] tmpReceiveData)
        {
            // Looks up an update file via CheckVersion and loads it. It reorders two pairs of
            // 256-byte blocks and splits off a 16-byte MD5 trailer. It checks the type bytes and
            // the digest, then sends the data in 209 frames, removing acknowledged bytes from the
            // front of DownLoadData. A missing file or a failed check sends nothing, and
            // OtherRequest still runs.
            Byte[] data = null;
            byte[] tmpReceive = new Byte[2000];
            Boolean OKAndContinue = true;

            // A null or empty name means no update, and control falls straight through to
            // OtherRequest.
            string FileName = CheckVersion(clientConn);

            if (String.IsNullOrEmpty(FileName) == false)
            {
                string LocationFile = FileName;
                // The whole file is read with one Read call of the file's length. The stream is
                // closed right after, before any parsing.
                FileStream fsLocationFile = new FileStream(LocationFile.ToString(), FileMode.Open, FileAccess.Read);
                Byte[] FileData = new byte[fsLocationFile.Length];

                fsLocationFile.Read(FileData, 0, (int)fsLocationFile.Length);
                fsLocationFile.Close();

            ////////交换256字节数据块//////////    
                Byte[] tmpArray = new Byte[256];
                // Two block swaps: bytes 0–255 trade places with 256–511, then 512–767 trade
                // places with 1280–1535. The file must be at least 1536 bytes long, or Array.Copy
                // throws. The digest below is computed after these swaps, over the reordered
                // bytes.
                Array.Copy(FileData, 256, tmpArray, 0, 256);
                Array.Copy(FileData, 0, FileData, 256, 256);
                Array.Copy(tmpArray, 0, FileData, 0, 256);

                Array.Copy(FileData, 512, tmpArray, 0, 256);
                Array.Copy(FileData, 1280, FileData, 512, 256);
                Array.Copy(tmpArray, 0, FileData, 1280, 256);


                // The last 16 bytes are kept aside as the expected MD5; DataBuffer holds
                // everything before them.
                Byte[] DataBuffer = new Byte[FileData.Length - 16];
                Array.Copy(FileData, 0, DataBuffer, 0, FileData.Length - 16);

                bool FileTypeCorrect = true;

                // Types 1 to 4 each require a fixed pair of values at DataBuffer offsets 4 and 5.
                // Any other Type, including 0, skips this check.
                if (clientConn.Type != 0)
                {
                    if (clientConn.Type == 1)
                    {
                        if ((DataBuffer[4] != 0x49) || (DataBuffer[5] != 0x01))
                        {
                            FileTypeCorrect = false;
                        }
                    }
                    else if (clientConn.Type == 2)
                    {
                        if ((DataBuffer[4] != 0x49) || (DataBuffer[5] != 0x02))
                        {
                            FileTypeCorrect = false;
                        }
                    }
                    else if (clientConn.Type == 3)
                    {
                        if ((DataBuffer[4] != 0x49) || (DataBuffer[5] != 0x03))
                        {
                            FileTypeCorrect = false;
                        }
                    }
                    else if (clientConn.Type == 4)
                    {
                        if ((DataBuffer[4] != 0x56) || (DataBuffer[5] != 0x38))
                        {
                            FileTypeCorrect = false;
                        }
                    }
                }

                if (FileTypeCorrect)
                {
                    // The MD5 of DataBuffer must match the 16-byte trailer byte for byte. A
                    // mismatch, like a wrong type, clears FileTypeCorrect but leaves OKAndContinue
                    // true. Nothing is sent, and OtherRequest still follows.
                    Byte[] sendMD5 = Algorithm.GetMD5(DataBuffer);

                    for (int j = 0; j < 16; j++)
                    {
                        if (sendMD5[j] != FileData[FileData.Length - 16 + j])
                        {
                            FileTypeCorrect = false;
                            break;
                        }
                    }

                    if (FileTypeCorrect)
                    {
                        // DownLoadData starts as a full copy of the payload and shrinks from the
                        // front as frames are acknowledged.
                        clientConn.DownLoadData = new Byte[DataBuffer.Length];
                        Array.Copy(DataBuffer, 0, clientConn.DownLoadData, 0, DataBuffer.Length);

                        // Count includes a final frame that carries no data. With MaxSize 1034
                        // each full frame carries 1024 bytes. Then 3000 bytes give 3000 / 1024 + 2
                        // = 4 frames (1024, 1024, 952, empty), and 2048 bytes give 2048 / 1024 + 1
                        // = 3 frames (1024, 1024, empty).
                        if ((clientConn.DownLoadData.Length) % (clientConn.MaxSize - 10) == 0)
                        {
                            clientConn.Count = (uint)(clientConn.DownLoadData.Length / (clientConn.MaxSize - 10) + 1);
                        }
                        else
                        {
                            clientConn.Count = (uint)(clientConn.DownLoadData.Length / (clientConn.MaxSize - 10) + 2);
                        }
                        ushort uiTemp = 0;
                        for (int i = 0; i < clientConn.Count; i++)
                        {
                            // uiTemp is the payload length plus 4. Full frames use MaxSize - 6,
                            // that is 1024 + 4 with MaxSize 1034. The frame with two left uses the
                            // remaining length + 4, and the empty last frame does not use uiTemp.
                            if ((clientConn.Count - i) > 2)
                            {
                                uiTemp = (ushort)(clientConn.MaxSize - 6);
                            }
                            else if ((clientConn.Count - i) == 2)
                            {
                                uiTemp = (ushort)(clientConn.DownLoadData.Length + 4);
                            }
                            
                            clientConn.FrameNum = GetFrameNum(clientConn.FrameNum);
                            clientConn.Command = 209;
                            Command cmd = new Command();

                            // The payload is taken from offset 0 of DownLoadData. That holds
                            // because an acknowledged full frame is trimmed off the front of
                            // DownLoadData after its reply.
                            if ((clientConn.Count - i) >= 2)
                            {
                                Byte[] tmpBuffer = new Byte[uiTemp - 4];
                                Array.Copy(clientConn.DownLoadData, 0, tmpBuffer, 0, (uiTemp - 4));
                                data = cmd.writeFlash(clientConn, uiTemp, tmpBuffer);
                            }
                            else
                            {
                                // The last frame is built without a payload argument.
                                data = cmd.writeFlash(clientConn);
                            }


                            // Same two-attempt send-and-receive scheme as the read loops, except
                            // that there is no short wait before receiving.
                            for (int j = 0; j < 2; j++)
                            {
                                try
                                {
                                    clientStream.Write(data, 0, data.Length); //向客户端发送数据
                                }
                                catch (System.Exception ec)
                                {
                                    if (j == 1)
                                    {
                                        OKAndContinue = false;
                                        FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ec.Message);
                                        break;
                                    }
                                    else//客户端已关闭
                                    {
                                        #region
                                        if ((ec.InnerException != null) && (ec.InnerException.GetType().Name == "SocketException"))
                                        {
                                            SocketException socketException = (SocketException)ec.InnerException;
                                            switch (socketException.ErrorCode)
                                            {
                                                case 10052:
                                                case 10051:
                                                case 10053:
                                                case 10054:
                                                case 10058:
                                                case 10064:
                                                case 10004:
                                                    OKAndContinue = false;
                                                    FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ec.Message);
                                                    break;
                                                default:
                                                    break;
                                            }

                                            if (OKAndContinue == false)
                                            {
                                                break;
                                            }
                                            AddListItem DisplayItem = new AddListItem(BackGroundLog);
                                            this.Invoke(DisplayItem, new object[] { td.SendCommandErr, clientConn.IP, ec.Message });
                                            continue;
                                        }
                                        #endregion
                                    }
                                }

                                #region 接收
                                try
                                {
                                    client.Client.Blocking = true;
                                }catch
                                {
                                }

                                int ErrorCode = ReceiveMessage(clientConn, clientStream);//接收客户端数据

                                if (ErrorCode != 0)
                                {
                                    if (j == 1 || (ErrorCode == 6)) //重新发送命令仍然接收错误，显示并发送退出
                                    {
                                        OKAndContinue = false;
                                        FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ErrorCode.ToString());
                                        break;
                                    }
                                    else//重发命令
                                    {
                                        AddListItem DisplayItem = new AddListItem(BackGroundLog);
                                        this.Invoke(DisplayItem, new object[] { td.SendAgain, clientConn.IP, ErrorCode.ToString() });
                                        try
                                        {
                                            Thread.Sleep(1000);
                                            int NowReadLen = 0;
                                            // The drain reads only when DataAvailable reports
                                            // pending bytes, and the bytes read are discarded.
                                            if ((clientStream.DataAvailable) && (clientStream.CanRead))
                                            {
                                                NowReadLen = clientStream.Read(tmpReceive, 0, 2000);AddListItem DisplayItem2 = new AddListItem(BackGroundLog);
                                                this.Invoke(DisplayItem2, new object[] { td.SendAgain + "WriteFlash 读取了：" + NowReadLen.ToString(), clientConn.IP, "clientStream.DataAvailable:" + clientStream.DataAvailable });
                                            }

                                        }
                                        catch (System.Exception ec)
                                        {
                                            AddListItem DisplayItem3 = new AddListItem(BackGroundLog);
                                            this.Invoke(DisplayItem3, new object[] { td.SendCommandErr, clientConn.IP, ec.Message });
                                            // A socket error while draining, with one of the
                                            // listed disconnect codes, ends the session and the
                                            // resend loop.
                                            if ((ec.InnerException != null) && (ec.InnerException.GetType().Name == "SocketException"))
                                            {
                                                SocketException socketException = (SocketException)ec.InnerException;
                                                switch (socketException.ErrorCode)
                                                {
                                                    case 10052:
                                                    case 10051:
                                                    case 10053:
                                                    case 10054:
                                                    case 10058:
                                                    case 10064:
                                                    case 10004:
                                                        OKAndContinue = false;
                                                        FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ec.Message);
                                                        break;
                                                    default:
                                                        break;
                                                }
                                                if (OKAndContinue == false)
                                                {
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                else//发送成功，跳出发送循环
                                {
                                    // Trimming happens only after a successful reply and only for
                                    // full frames. With MaxSize 1034, a 3000-byte DownLoadData
                                    // becomes 1976 bytes, and DwnLoadPoint grows by 1024. A resend
                                    // before this point writes the same frame bytes again.
                                    if ((clientConn.Count - i) > 2)
                                    {
                                        //剩余的数据
                                        Byte[] tmpBuffer = new Byte[clientConn.DownLoadData.Length];
                                        Array.Copy(clientConn.DownLoadData, 0, tmpBuffer, 0, clientConn.DownLoadData.Length);

                                        clientConn.DownLoadData = null;
                                        clientConn.DownLoadData = new Byte[tmpBuffer.Length - clientConn.MaxSize + 10]; 
                                        Array.Copy(tmpBuffer, clientConn.MaxSize - 10, clientConn.DownLoadData, 0, (tmpBuffer.Length - clientConn.MaxSize + 10));

                                        clientConn.DwnLoadPoint += (uint)(clientConn.MaxSize - 10);
                                    }
                                    break;
                                }

                                #endregion
                            }
                            if (OKAndContinue)
                            {
                                // A reply status of 255 in byte 5 stops the transfer at this frame
                                // and ends the session with AnsErr.
                                if (clientConn.ReceiveBuffer[5] == 255)
                                {
                                    OKAndContinue = false;
                                    FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, td.AnsErr);
                                    break;
                                }
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
            }
            data = null;
            tmpReceive = null;
            // OtherRequest is reached when there is no update file, when the file failed its
            // checks, or after every frame was acknowledged.
            if (OKAndContinue)
            {
                OtherRequest(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData);
            }
        }

        //其它请求
        void OtherRequest(TcpClient client,
                                bool Finished,
                                Client clientConn,
                                NetworkStream clientStream,
                                Boolean HaveData,
                                byte[] tmpReceiveData)
        {
            // Sends a 160 request built by otherRequest and reads its reply status from byte 5.
            // Status 0 starts a receive loop with a read timeout that answers incoming frames.
            // Status 15 sends CloseConn, waits for one reply and ends the session. For any other
            // status the method returns without sending more or calling FinishClient.
            Byte[] tmpBuffer = new Byte[2000];

            byte[] data;
            Boolean OKAndContinue = true;

            clientConn.FrameNum = GetFrameNum(clientConn.FrameNum);
            clientConn.Command = 160;
            Command cmd = new Command();

            data = cmd.otherRequest(clientConn);

            try
            {
                // Waits 100 ms before the single write of this request; there is no resend.
                Thread.Sleep(100);
                clientStream.Write(data, 0, data.Length); //向客户端发送数据
            }
            catch (System.Exception ec)//客户端已关闭
            {
                OKAndContinue = false;
                int ErrorCode = 0;
                if ((ec.InnerException != null) && (ec.InnerException.GetType().Name == "SocketException"))
                {
                    SocketException socketException = (SocketException)ec.InnerException;
                    ErrorCode = socketException.ErrorCode;
                }
                AddListItem DisplayItem = new AddListItem(BackGroundLog);
                this.Invoke(DisplayItem, new object[] { td.SendCommandErr, clientConn.IP, "client.Connected=" + client.Connected.ToString() + " ErrCode=" + ErrorCode.ToString() + " " + ec.Message });
                FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ec.Message);
                return;
            }
            ////////////接收数据超时/////////
            if (OKAndContinue)
            {
            #region 接收数据超时
                try
                {
                    client.Client.Blocking = true;
                }
                catch
                {
                }

                int ErrorCode = ReceiveMessage(clientConn, clientStream);//接收客户端数据

                if (ErrorCode != 0)
                {
                    OKAndContinue = false;
                    FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ErrorCode.ToString());
                }
                if (OKAndContinue)
                {
                    // Byte 5 of the reply selects what follows: 0 enters the receive loop and 15
                    // closes the connection.
                    if (clientConn.ReceiveBuffer[5] == 0)
                    {
                        // ReadTimeout is in milliseconds and bounds how long each blocking read on
                        // clientStream can wait inside the loop below.
                        clientStream.ReadTimeout = maxNoDataReceivedTime;

                        // The loop ends only through a break: a receive error, or a failed write
                        // of the 176 answer. Both paths have called FinishClient.
                        while (true)
                        {
                            try
                            {
                                client.Client.Blocking = true;
                            }
                            catch 
                            {
                            }
                            ErrorCode = ReceiveMessage(clientConn, clientStream);//接收客户端数据

                            if (ErrorCode != 0)
                            {
                                OKAndContinue = false;
                                FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ErrorCode.ToString());
                                break;
                            }

                            ///接改方式///////
                            switch (clientConn.Command)
                            {
                                // The switch reads clientConn.Command as it stands after
                                // ReceiveMessage. Value 176 is answered with ErrorAns code 0 under
                                // Command 210. Any other value gets a CloseConn frame under
                                // Command 205, and the loop goes on receiving.
                                case 176:
                                    clientConn.FrameNum = GetFrameNum(clientConn.FrameNum);
                                    clientConn.Command = 210;
                                    cmd = new Command();

                                    data = cmd.ErrorAns(clientConn, 0);
                                    try
                                    {
                                        clientStream.Write(data, 0, data.Length); //向客户端发送数据
                                    }
                                    catch (System.Exception ec)//客户端已关闭
                                    {
                                        OKAndContinue = false;
                                        FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ec.Message);
                                    }
                                    break;
                                default:
                                    clientConn.FrameNum = GetFrameNum(clientConn.FrameNum);
                                    clientConn.Command = 205;
                                    cmd = new Command();

                                    data = cmd.CloseConn(clientConn);
                                    try
                                    {
                                        clientStream.Write(data, 0, data.Length); //向客户端发送数据
                                    }
                                    catch (System.Exception ec)//客户端已关闭
                                    {
                                        AddListItem DisplayItem = new AddListItem(BackGroundLog);
                                        this.Invoke(DisplayItem, new object[] { td.SendCommandErr, clientConn.IP, ec.Message });
                                        // This break leaves only the switch, and OKAndContinue
                                        // stays true. After a logged write failure here, the loop
                                        // therefore tries another receive.
                                        break;
                                    }
                                    break;
                            }

                            if (OKAndContinue == false)
                            {
                                break;
                            }
                        }
                    }
                    else if (clientConn.ReceiveBuffer[5] == 15)
                    {
                        // Status 15: sends CloseConn under Command 205 after a 100 ms pause, then
                        // waits for one reply.
                        clientConn.FrameNum = GetFrameNum(clientConn.FrameNum);
                        clientConn.Command = 205;
                        cmd = new Command();

                        data = cmd.CloseConn(clientConn);
                        try
                        {
                            Thread.Sleep(100);
                            clientStream.Write(data, 0, data.Length); //向客户端发送数据
                        }
                        catch (System.Exception ec)//客户端已关闭
                        {
                            OKAndContinue = false;
                            FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ec.Message);
                        }

                        if (OKAndContinue)
                        {
                            try
                            {
                                client.Client.Blocking = true;
                            }
                            catch
                            {
                            }

                            ErrorCode = ReceiveMessage(clientConn, clientStream);//接收客户端数据

                            // FinishClient is called whether or not the closing reply arrived:
                            // with the error code text on failure, or an empty message on success.
                            if (ErrorCode != 0)
                            {
                                FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, ErrorCode.ToString());
                            }
                            else
                            {
                                FinishClient(client, Finished, clientConn, clientStream, HaveData, tmpReceiveData, "");
                            }
                        }
                    }
                }
                #endregion
            }
        }
    }
}
