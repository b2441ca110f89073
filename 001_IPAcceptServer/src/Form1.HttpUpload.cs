/*
 * Receives one frame of a device's multi-frame file upload over HTTP, parses its fixed binary
 * header, saves the frame as a numbered temporary piece file and answers with a comma-separated
 * status line ending in a two-hex-digit checksum. ProcessHttpUpload takes the listener context
 * boxed as an Object, and every log line it produces goes to the form through Invoke or
 * BeginInvoke. The form's fields supply the folders, the firmware table used to offer newer
 * firmware, and the domain, port and client version added to replies. When the last frame number
 * arrives, MergeBIN is started on a background thread with the receiving folder and the piece-name
 * prefix. Unless the alarm value is FFFF, the alarm is reported as OK through
 * NoticeToServerSendAlarmOK.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using System.Timers;
using System.Runtime.InteropServices;
using Newtonsoft.Json;

namespace IP_AcceptServer
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Source of the ClientConnSuc text that starts the connection log line.
        /// </summary>
        private TextDisplay td;
        /// <summary>
        /// Firmware table scanned in order; the first entry with the same device name, hardware and
        /// module and a higher firmware number is offered in the reply.
        /// </summary>
        private FirmwareVersion[] firmware;
        /// <summary>
        /// Base folder holding qqwry.dat for the IP location lookup and the ALARM\&lt;company&gt;
        /// folders whose alarm files are deleted after a reply is written.
        /// </summary>
        private string xmlPath;
        /// <summary>
        /// Folder where each frame is written as a .Tmp piece; MergeBIN receives it once the last
        /// frame is stored.
        /// </summary>
        private string HttpRecieving;
        /// <summary>
        /// Sent back as DOMAIN together with NewPortHttp; the literal text "null" means neither is
        /// added.
        /// </summary>
        private string NewDomain;
        private string NewPortHttp;
        /// <summary>
        /// Sent back as VERSION only to clients that report the device name PC.
        /// </summary>
        private Version ClientVersion;
        /// <summary>
        /// The context arrives as an Object; anything other than an HttpListenerContext leaves
        /// context null, and the first member access throws. Replies carry ERROR_CODE=1 for an
        /// empty body, ERROR_CODE=2 for a failed V9 check or a body that cannot be parsed, and
        /// ERROR_CODE=0 once the frame is saved.
        /// </summary>
        private void ProcessHttpUpload(Object obj)
        {
            HttpListenerContext context = obj as HttpListenerContext;

            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            Stream input = request.InputStream;
            string remote = request.RemoteEndPoint.ToString();

            string[] strIPPort = remote.Split(':');

            string City = null;
            // The location lookup is skipped when the data file is absent, which leaves City null
            // in the log line.
            if (File.Exists(xmlPath + "\\qqwry.dat"))
            {
                IPScanner scanner = new IPScanner();
                scanner.DataPath = xmlPath + "\\qqwry.dat";
                scanner.IP = strIPPort[0];
                City = scanner.IPLocation();
                scanner = null;
            }

            // Invoke blocks this worker until the form's thread has added the log line.
            Invoke(new AddListItem(BackGroundLog), td.ClientConnSuc + " UPLOAD", remote, City);
            VersionInfo device = new VersionInfo();

            byte[] buffer;
            TimeZone zone;
            DateTime zoneUTC;
            // ContentLength64 is -1 when the request declares no length, for example with chunked
            // bodies, so those requests are also answered with ERROR_CODE=1.
            if (request.ContentLength64 <= 0)
            {
                zone = TimeZone.CurrentTimeZone;
                zoneUTC = zone.ToUniversalTime(DateTime.Now);

                String outputString = "####,ERROR_CODE=1,";
                Invoke(new AddListItem(BackGroundLog), "Upload data length = 0", remote, "End.");
                byte[] outputBytes = System.Text.Encoding.Default.GetBytes(outputString);
                // The checksum is the byte sum modulo 256, appended as two uppercase hex digits
                // after the text it covers; bytes 0x80 and 0x90 sum to 0x110, which wraps to 0x10
                // and appends "10". The other replies below use the same scheme.
                byte sum = 0;
                for (int i = 0; i < outputBytes.Length; i++)
                {
                    sum += outputBytes[i];
                }

                string checksum = sum.ToString("X2");
                outputString += checksum;

                // The bytes are rebuilt from the extended string so that Content-Length includes
                // the two checksum characters.
                outputBytes = System.Text.Encoding.Default.GetBytes(outputString);
                response.ContentLength64 = outputBytes.Length;
                Stream output = response.OutputStream;
                output.Write(outputBytes, 0, outputBytes.Length);
                output.Close();
                input.Close();
                return;
            }

            // toread keeps the declared length for the RECEIVED field of the reply, while read and
            // remains track progress through the body.
            int buffersize = 0, remains = (int)request.ContentLength64;
            int read = 0, toread = remains;
            try
            {
                using (MemoryStream received = new MemoryStream())
                {
                    byte[] chunk = new byte[1024];
                    while (remains > 0)
                    {
                        // Each call reads at most 1024 bytes; at the tail, the declared length
                        // minus bytes read equals remains. A 2500-byte body read in full blocks
                        // takes 1024, 1024 and then 452.
                        if (remains > 1024)
                            buffersize = 1024;
                        else
                            buffersize = (int)request.ContentLength64 - read;

                        int n = input.Read(chunk, 0, buffersize);
                        // A zero-byte read stops the loop, and the shorter body is used as it is.
                        if (n == 0)
                            break;
                        received.Write(chunk, 0, n);
                        read += n;
                        remains -= n;
                    }
                    buffer = received.ToArray();
                }

                // A body that starts with "--" is handled as multipart form data: the payload
                // begins after the first blank line (CR LF CR LF) and ends just before the next CR
                // LF, and only those bytes are kept.
                if ((buffer[0] == '-') && (buffer[1] == '-'))
                {
                    int start = 0, end = 0;
                    for (int i = 0; i < buffer.Length - 4; i++)
                    {
                        if (buffer[i] == '\r' && buffer[i + 1] == '\n' && buffer[i + 2] == '\r' && buffer[i + 3] == '\n')
                        {
                            start = i + 4;
                            break;
                        }
                    }
                    for (int i = start; i < buffer.Length - 2; i++)
                    {
                        if (buffer[i] == '\r' && buffer[i + 1] == '\n')
                        {
                            // end is the last payload byte, one before the CR, so the copy length
                            // end - start + 1 stops short of the line break.
                            end = i - 1;
                            break;
                        }
                    }
                    byte[] temp = new byte[end - start + 1];
                    Array.Copy(buffer, start, temp, 0, temp.Length);
                    buffer = new byte[temp.Length];
                    Array.Copy(temp, 0, buffer, 0, temp.Length);
                }

                // Fixed header layout: IMEI in bytes 0-15, hardware, firmware, user type and
                // display in bytes 16-19, device code 24-31, module 32-47, serial number 48-61, V9
                // check bytes 62-63, frame number 64-65, frame count 66-67, total length 68-71 and
                // company 80-127, with frame data from byte 128. Trailing NUL padding is trimmed
                // from the text fields.
                device.Method = "UPLOAD";
                byte[] IMEIArray = new byte[16];
                Array.Copy(buffer, 0, IMEIArray, 0, 16);
                device.IMEI = Encoding.ASCII.GetString(IMEIArray).Trim('\0');
                device.Hardware = buffer[16];
                device.Firmware = buffer[17];
                device.UserType = buffer[18];
                device.Display = buffer[19];

                byte[] DeviceNameArray = new byte[8];
                Array.Copy(buffer, 24, DeviceNameArray, 0, 8);
                string DeviceNameStr = Encoding.ASCII.GetString(DeviceNameArray).Trim('\0');
                // Maps the short device code to the name used in logs, in the firmware lookup and
                // in the piece file name; any code not listed becomes "unknow".
                switch (DeviceNameStr)
                {
                    case "PC": device.DeviceName = DeviceNameStr; break;
                    case "IP2ETH": device.DeviceName = "IPDL-II-Ethernet"; break;
                    case "IP2WIFI": device.DeviceName = "IPDL-II-WiFi"; break;
                    case "IP2GPRS": device.DeviceName = "IPDL-II-GPRS"; break;
                    case "IP23G": device.DeviceName = "IPDL-II-3G"; break;
                    case "IPGPRS": device.DeviceName = "IP-GPRS"; break;
                    case "IPWIFI": device.DeviceName = "IP-WIFI"; break;
                    case "V9": device.DeviceName = "V9"; break;
                    case "V6GPRS": device.DeviceName = "V64-GPRS-EM"; break;
                    case "V6GPRSMA": device.DeviceName = "V67-GPRS-M1A"; break;
                    case "V6GPRSMB": device.DeviceName = "V68-GPRS-M1B"; break;
                    case "V6GPRS15": device.DeviceName = "V65-GPRS-15693"; break;
                    default: device.DeviceName = "unknow"; break;
                }
                // V9 frames from firmware 18 onward carry two checks over the bytes from offset
                // 128: byte 63 must equal their sum modulo 256, and byte 62 must equal their XOR.
                // Data bytes 0x03 and 0x05 give a sum of 0x08 and an XOR of 0x06. A body of
                // exactly 128 bytes skips the check.
                if (DeviceNameStr == "V9" && device.Firmware >= 18)
                {
                    if (buffer.Length > 128)
                    {
                        byte chksum = 0, chkdelta = buffer[128];
                        for (int i = 128; i < buffer.Length; i++)
                        {
                            chksum += buffer[i];
                        }
                        for (int i = 129; i < buffer.Length; i++)
                        {
                            chkdelta ^= buffer[i];
                        }
                        if (chksum != buffer[63] || chkdelta != buffer[62])
                        {
                            string outputErrorCheck = "####,ERROR_CODE=2,";
                            Invoke(new AddListItem(BackGroundLog), "check error", remote, "End.");
                            byte[] outputErrorCheckContent = System.Text.Encoding.Default.GetBytes(outputErrorCheck);
                            byte errorSum = 0;
                            for (int i = 0; i < outputErrorCheckContent.Length; i++)
                            {
                                errorSum += outputErrorCheckContent[i];
                            }

                            string errorChecksum = errorSum.ToString("X2");
                            outputErrorCheck += errorChecksum;

                            outputErrorCheckContent = System.Text.Encoding.Default.GetBytes(outputErrorCheck);
                            response.ContentLength64 = outputErrorCheckContent.Length;
                            Stream errorOutput = response.OutputStream;
                            errorOutput.Write(outputErrorCheckContent, 0, outputErrorCheckContent.Length);
                            errorOutput.Close();
                            input.Close();
                            return;
                        }
                    }
                }

                byte[] SerialNoArray = new byte[16];
                // Only 14 bytes are copied, so the V9 check bytes at 62-63 never enter the serial
                // number; the two unused zero bytes are trimmed.
                Array.Copy(buffer, 48, SerialNoArray, 0, 14);
                device.SerialNo = Encoding.ASCII.GetString(SerialNoArray).Trim('\0');
                // Frame fields are big-endian: bytes 0x01 0x2C give frame 300, and length bytes 00
                // 01 00 00 give 65536.
                device.FrameNum = buffer[64] * 256 + buffer[65];
                device.FrameSum = buffer[66] * 256 + buffer[67];
                device.TotalBytes = buffer[68] * 16777216 + buffer[69] * 65536 + buffer[70] * 256 + buffer[71];
                byte[] ModuleArray = new byte[16];
                Array.Copy(buffer, 32, ModuleArray, 0, 16);
                device.Module = Encoding.ASCII.GetString(ModuleArray).Trim('\0');
                byte[] CompanyArray = new byte[48];
                Array.Copy(buffer, 80, CompanyArray, 0, 48);
                // Control bytes, 0xFF and the characters \ / : * ? " < > | _ become spaces, so the
                // company text can be used as a folder name under ALARM.
                for (int i = 0; i < 48; i++)
                {
                    if (CompanyArray[i] < 32 || CompanyArray[i] == 92 || CompanyArray[i] == 47 || CompanyArray[i] == 58 ||
                      CompanyArray[i] == 42 || CompanyArray[i] == 63 || CompanyArray[i] == 34 || CompanyArray[i] == 60 ||
                      CompanyArray[i] == 62 || CompanyArray[i] == 124 || CompanyArray[i] == 95 || CompanyArray[i] == 255)
                        CompanyArray[i] = 32;
                }
                // utf8_probability scores the bytes. A score above 80 decodes them as UTF-8;
                // anything else uses Encoding.Default. Surrounding spaces are then trimmed.
                int isUTF8 = utf8_probability(CompanyArray);
                Encoding company_encode;
                if (isUTF8 > 80)    //是utf8编码
                {
                    company_encode = Encoding.GetEncoding(65001);
                    device.Company = Encoding.UTF8.GetString(CompanyArray).Trim();
                }
                else
                {
                    company_encode = Encoding.Default;
                    device.Company = Encoding.Default.GetString(CompanyArray).Trim();
                }

                string alarmFileName = null;
                // ScanAlarmFileHTTP supplies the alarm value for this company and serial number
                // and may set alarmFileName; when that name is non-null, the file is deleted only
                // after the reply has been written.
                device.ALARM = ScanAlarmFileHTTP(device.Company, device.SerialNo, ref alarmFileName);  //检查是否有报警数据

                String StrReceive;
                // PC clients are logged with a dotted hex version. Other devices list each header
                // field as two-digit hex together with their frame position.
                if (device.DeviceName == "PC")
                {
                    StrReceive = "device:" + device.DeviceName + ",MAC:" + device.IMEI +
                        ",Version:" + string.Format("{0:X}.", device.Hardware) + string.Format("{0:X}.", device.Firmware) +
                        string.Format("{0:X}.", device.UserType) + string.Format("{0:X}.", device.Display) + ",FileLength:" + device.TotalBytes;
                }
                else
                {
                    StrReceive = "device:" + device.DeviceName + ",SerialNo:" + device.SerialNo +
                        ",IMEI:" + device.IMEI +
                      ",Hardware:" + string.Format("{0:X2}", device.Hardware) + ",Firmware:" + string.Format("{0:X2}", device.Firmware) + ",UserType:" + string.Format("{0:X2}", device.UserType) +
                      ",Module:" + device.Module + ",Frame " + device.FrameNum + "/" + device.FrameSum + ",FileLength:" + device.TotalBytes;
                }

                Invoke(new AddListItem(BackGroundLog), "Company:" + device.Company, remote, StrReceive);

                string FileSavePath = "";

                // An IMEI that fails ValidString is replaced by a new GUID so the piece file still
                // has a name.
                if (!ValidString(device.IMEI))
                {
                    device.IMEI = Guid.NewGuid().ToString();
                }

                // Pieces are named DeviceName_IMEI_frame_count.Tmp with three-digit padding, so
                // frame 3 of 12 ends in _003_012.Tmp. The DeviceName_IMEI prefix is what MergeBIN
                // receives, and FileMode.Create overwrites a frame that is sent again.
                FileSavePath = HttpRecieving + @"\" + device.DeviceName + "_" + device.IMEI + "_" + device.FrameNum.ToString("000") + "_" + device.FrameSum.ToString("000") + ".Tmp";

                FileStream pieceFile = null;
                pieceFile = new FileStream(FileSavePath, FileMode.Create, FileAccess.Write);
                BinaryWriter pieceWriter = new BinaryWriter(pieceFile);
                // The first piece starts with the client IP as ASCII in a 16-byte slot, which fits
                // a dotted IPv4 address of up to 15 characters. The whole body, header included,
                // follows at offset 16. Later pieces hold only the body.
                if (device.FrameNum == 1)
                {
                    pieceWriter.Seek(0, SeekOrigin.Begin);
                    String[] strIPPort1 = remote.Split(':');
                    byte[] outputIP = Encoding.ASCII.GetBytes(strIPPort1[0]);
                    pieceWriter.Write(outputIP, 0, outputIP.Length);
                    pieceWriter.Seek(16, SeekOrigin.Begin);
                    pieceWriter.Write(buffer, 0, buffer.Length);
                }
                else
                {
                    pieceWriter.Seek(0, SeekOrigin.Begin);
                    pieceWriter.Write(buffer, 0, buffer.Length);
                }
                pieceWriter.Close();
                pieceFile.Close();
                pieceWriter = null;
                pieceFile = null;
                buffer = null;

                byte newHardware = 0x00, newFirmware = 0x00, newUserType = 0x00;
                string newFilename = "";
                int newFilelen = 0;
                // The loop stops at the first matching entry, not the one with the highest
                // firmware. With no match, every field stays zero and ROMFILE is sent as 0.
                for (int i = 0; i < firmware.Length; i++)
                {
                    if (firmware[i].DeviceName == device.DeviceName && firmware[i].Hardware == device.Hardware &&
                        firmware[i].Firmware > device.Firmware && firmware[i].Module == device.Module)
                    {
                        newHardware = firmware[i].Hardware;
                        newFirmware = firmware[i].Firmware;
                        newUserType = firmware[i].UserType;
                        newFilename = firmware[i].Module;
                        newFilelen = firmware[i].Len;
                        break;
                    }
                }
                String ROMFILE = "HARDWARE=" + string.Format("{0:X}", newHardware) + ",FIRMWARE=" + string.Format("{0:X2}", newFirmware) + ",USERTYPE=" + string.Format("{0:X2}", newUserType) +
                    ",MODULE=" + newFilename + ",ROMFILE=" + newFilelen;
                // UTC is derived from the local clock and sent as yyyy-MM-dd HH:mm:ss.
                zone = TimeZone.CurrentTimeZone;
                zoneUTC = zone.ToUniversalTime(DateTime.Now);

                String outputStr = null;
                // V9 devices get the firmware offer only when one exists and their firmware is 18
                // or newer; otherwise they get just the time and the alarm. Other devices always
                // get RECEIVED and ROMFILE, with the alarm written as ALARM: rather than ALARM=.
                if (device.DeviceName == "V9")
                {

                    if (newFilelen != 0 && device.Firmware >= 18)   // 文件长度不为0 并且 固件大于等于18 才能升级
                    {
                        outputStr = "####,ERROR_CODE=0,DESCRIPTION=Receive Data successfully!,RECEIVED=" + toread + ",UTC=" +
                        zoneUTC.ToString("yyyy-MM-dd HH:mm:ss") + "," + ROMFILE + ",ALARM=" + device.ALARM;
                    }
                    else
                        outputStr = "####,ERROR_CODE=0,UTC=" + zoneUTC.ToString("yyyy-MM-dd HH:mm:ss") + ",ALARM=" + device.ALARM;
                }
                else
                    outputStr = "####,ERROR_CODE=0,DESCRIPTION=Receive Data successfully!,RECEIVED=" + toread + ",UTC=" +
                      zoneUTC.ToString("yyyy-MM-dd HH:mm:ss") + "," + ROMFILE + ",ALARM:" + device.ALARM;

                if (NewDomain != "null")
                {
                    outputStr += ",DOMAIN=" + NewDomain + ",PORT=" + NewPortHttp;
                }
                if (device.DeviceName == "PC")
                {
                    outputStr += ",VERSION=" + ClientVersion.ToString();
                }
                // The trailing comma is part of the summed text, so the checksum follows it
                // directly.
                outputStr += ",";
                Invoke(new AddListItem(BackGroundLog), "Company:" + device.Company, remote, "Receive Data successfully");

                byte[] outputContent = System.Text.Encoding.Default.GetBytes(outputStr);
                byte sum = 0;
                for (int i = 0; i < outputContent.Length; i++)
                {
                    sum += outputContent[i];
                }
                string checksum = sum.ToString("X2");
                outputStr += checksum;
                outputContent = System.Text.Encoding.Default.GetBytes(outputStr);
                response.ContentLength64 = outputContent.Length;
                Stream output = response.OutputStream;
                // Because the delete comes after the write, a failed write keeps the alarm file.
                // BeginInvoke shows the error without blocking this worker, and the error is also
                // logged.
                try
                {
                    output.Write(outputContent, 0, outputContent.Length);
                    output.Close();
                    if (alarmFileName != null)
                    {
                        string company_path = xmlPath + "\\ALARM\\" + device.Company;
                        File.Delete(company_path + "\\" + alarmFileName);
                    }
                }
                catch (Exception ex)
                {
                    BeginInvoke(new MethodInvoker(() => MessageBox.Show(ex.Message)));
                    Invoke(new AddListItem(BackGroundLog), "", remote, ex.Message);
                }

                // Reaching the last frame number starts MergeBIN on a background thread, which
                // does not keep the process alive.
                if (device.FrameNum == device.FrameSum)
                {
                    MergePath mp = new MergePath();
                    mp.path = HttpRecieving;
                    mp.imei = device.DeviceName + "_" + device.IMEI;
                    Thread MergeBINThread = new Thread(new ParameterizedThreadStart(MergeBIN));
                    MergeBINThread.Name = "MergeBIN";
                    MergeBINThread.IsBackground = true;
                    MergeBINThread.Start(mp);
                }
            }
            catch (HttpListenerException he)
            {
                String exceptionMessage = he.Message;
                int exceptionCode = he.ErrorCode;

                String ROMFILE = "HARDWARE=00,FIRMWARE=00,USERTYPE=00,MODULE=UNKOWN,ROMFILE=00";
                zone = TimeZone.CurrentTimeZone;
                zoneUTC = zone.ToUniversalTime(DateTime.Now);
                String outputStr = "####,ERROR_CODE=2,DESCRIPTION=Receive data wrong,RECEIVED=0,UTC=" + zoneUTC.ToString("yyyy-MM-dd HH:mm:ss") + "," + ROMFILE + ",ALARM:" + device.ALARM;
                Invoke(new AddListItem(BackGroundLog), "", remote, exceptionMessage + " Receive data wrong");
                // FFFF suppresses the OK notice below for this request.
                device.ALARM = "FFFF";
            }
            catch (Exception e)
            {
                String exceptionMessage = e.Message;

                zone = TimeZone.CurrentTimeZone;
                zoneUTC = zone.ToUniversalTime(DateTime.Now);

                // This covers any other failure, for example a body too short for the header read
                // above, and answers with ERROR_CODE=2 and its checksum.
                String outputStr = "####,ERROR_CODE=2,";
                byte[] outputContent = System.Text.Encoding.Default.GetBytes(outputStr);
                byte sum = 0;
                for (int i = 0; i < outputContent.Length; i++)
                {
                    sum += outputContent[i];
                }
                string checksum = sum.ToString("X2");
                outputStr += checksum;

                outputContent = System.Text.Encoding.Default.GetBytes(outputStr);
                response.ContentLength64 = outputContent.Length;
                Stream output = response.OutputStream;
                try
                {
                    output.Write(outputContent, 0, outputContent.Length);
                    output.Close();
                }
                catch (Exception ex)
                {
                    Invoke(new AddListItem(BackGroundLog), "", remote, ex.Message);
                }
                Invoke(new AddListItem(BackGroundLog), "", remote, exceptionMessage + " Receive data wrong");
                // A failed upload delivered no alarm, so none is confirmed.
                device.ALARM = "FFFF";
            }

            // An alarm value other than FFFF is confirmed to the server as OK on a background
            // thread, carrying the company, device name and serial number.
            if (device.ALARM != "FFFF")
            {
                SendAlarm send_alarm = new SendAlarm();
                send_alarm.company = device.Company;
                send_alarm.ipdl_mode = device.DeviceName;
                send_alarm.ipdl_id = device.SerialNo;
                send_alarm.state = "OK";

                Thread SendAlarmOKThread = new Thread(new ParameterizedThreadStart(NoticeToServerSendAlarmOK));
                SendAlarmOKThread.IsBackground = true;
                SendAlarmOKThread.Start(send_alarm);
            }

            // The early returns close the input themselves; this line covers the success path and
            // the catch paths.
            input.Close();
        }
    }
}
