/*
 * Turns one uploaded binary record file into text .Rec files, or passes V9 uploads to a separate
 * folder and list. The whole file is read into memory. The 144-byte header fills a VersionInfo,
 * picks the text encoding of the company name, and sets a reader model label and a base mode from
 * the device name. One loop then walks the 8-byte slots as a small state machine: a marker slot
 * resets the section header, and the slots after it are decoded by the tag type byte of that
 * marker into "serial time" lines. Text builders and flags carry over from slot to slot and are
 * flushed to a file when a new marker arrives or the loop ends; the method reads the Form1 folder
 * fields textFilePath, ErrPath, HttpErrFiles and V9_Data and adds to the shared list myBinListV9.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace IP_AcceptServer
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Decodes one uploaded bin file and writes .Rec text files. The first 144 bytes are the
        /// device header, then come 8-byte slots. A slot starting FF FF FB opens a new section, and
        /// each section that yields valid reads becomes its own file. The argument must be a
        /// BINFile. The source file is deleted once it is decoded; a decoding that fails leaves a
        /// copy of it in the error folder.
        /// </summary>
        private void AnalysisFilePath_HTTP(object objbinFile)
        {
            // The cast throws for any other argument type before anything on disk is touched, so
            // the upload stays where it is.
            BINFile file = (BINFile)objbinFile;
            string binFile = file.binFile;
            string recName; // 新文件名
            string allFilePath;
            // Set once a record is accepted into outText. The flush at the next marker slot and
            // the flush after the loop only write a file while it is true, so a section with no
            // accepted record produces no file.
            bool hasPendingRecords = false;
            string iPAddr = "";
            string reader_ID = "";
            StringBuilder outText = new StringBuilder();
            StringBuilder outText_header = new StringBuilder();
            FileStream fileStream;
            StreamWriter streamWriter;
            // True for every IP* device name in the switch below; each file write for such a
            // device waits an extra second on top of the 10 ms sleep.
            bool b_IPET = false;
            // Set when the decoded company name held characters that are invalid in file names;
            // the .Rec written while it is set is also copied to ErrPath. It is cleared after each
            // write and never set again, so only the first file of a multi-section upload gets
            // that copy.
            bool b_Company = false;
            // Counts the record lines of the current section only; it is reset at every marker and
            // written out as the Records= line.
            int recnums = 0;
            // A path that no longer exists ends the call with nothing copied or deleted.
            if (!File.Exists(binFile))
            {
                return;
            }
            string orgrec;
            // Splitting on both slash kinds makes the last element the bare file name, which is
            // the name reused for the error-folder and V9 copies.
            string[] filename = binFile.Split('\\', '/');
            string[] p_name = filename[filename.Length - 1].ToString().Split('.');
            orgrec = p_name[0].ToString();
            // The upload is loaded whole, and the handle is closed before any copy or delete
            // below; every later offset indexes this array, with the header at 0 to 143.
            FileStream fileUpdate = new FileStream(binFile, FileMode.Open, FileAccess.Read);
            byte[] byUpRecord = new byte[fileUpdate.Length];
            fileUpdate.Read(byUpRecord, 0, (int)fileUpdate.Length);
            fileUpdate.Close();
            // A file of exactly 144 bytes holds only the header and no slot to decode, so it is
            // treated the same as a shorter one.
            if (byUpRecord.Length <= 144)
            {
                File.Copy(binFile, HttpErrFiles + "\\" + filename[filename.Length - 1].ToString(), true);
                File.Delete(binFile);
                byUpRecord = null;
                return;
            }
            byte[] temp = new byte[2];
            StringBuilder device_dateTime = new StringBuilder();
            byte[] deviceType = new byte[8];
            // Bytes 24 to 31 are read as the device type, with trailing NULs trimmed; allFilePath
            // only holds that text here and later holds each output path.
            Array.Copy(byUpRecord, 24, deviceType, 0, 8);
            string sDeviceType = Encoding.Default.GetString(deviceType);
            allFilePath = sDeviceType.Trim('\0');
            // V9 uploads are not decoded by this method: the file is copied into V9_Data, its new
            // path is queued on myBinListV9, and the source is deleted.
            if (allFilePath == "V9")
            {
                // The lock covers both the copy and the Add, so code that takes the same lock
                // before reading the list sees only paths whose copy has finished. An existing
                // file of the same name in V9_Data is overwritten.
                lock (myBinListV9)
                {
                    File.Copy(binFile, V9_Data + "\\" + filename[filename.Length - 1].ToString(), true);
                    myBinListV9.Add(V9_Data + "\\" + filename[filename.Length - 1].ToString());
                }
                File.Delete(binFile);
                byUpRecord = null;
                return;
            }
            // Everything below works on the in-memory bytes. A failure copies the source to the
            // error folder, and it is deleted after the decoding.
            try
            {
            // Header layout as read below: 0–15 IP, 16–31 IMEI, single bytes 32–35, 40–47 device
            // name, 48–63 module, 64–79 serial number, 80–87 frame counters and total, 96–143
            // company. Text fields are ASCII with NUL padding trimmed.
            VersionInfo versionInfo = new VersionInfo();
            versionInfo.Method = "UPLOAD";
            byte[] ip = new byte[16];
            Array.Copy(byUpRecord, 0, ip, 0, 16);
            versionInfo.IP = Encoding.ASCII.GetString(ip).Trim('\0');
            byte[] imei = new byte[16];
            Array.Copy(byUpRecord, 16, imei, 0, 16);
            versionInfo.IMEI = Encoding.ASCII.GetString(imei).Trim('\0');
            versionInfo.Hardware = byUpRecord[32];
            versionInfo.Firmware = byUpRecord[33];
            versionInfo.UserType = byUpRecord[34];
            versionInfo.Display = byUpRecord[35];
            byte[] sampDeviceName = new byte[8];
            Array.Copy(byUpRecord, 40, sampDeviceName, 0, 8);
            versionInfo.DeviceName = Encoding.ASCII.GetString(sampDeviceName).Trim('\0');

            // Counters are big-endian: bytes 01 02 at 80–81 give FrameNum 1*256+2 = 258, and
            // TotalBytes combines four bytes the same way, most significant first.
            versionInfo.FrameNum = (byUpRecord[80] * 256) + byUpRecord[81];
            versionInfo.FrameSum = (byUpRecord[82] * 256) + byUpRecord[83];
            versionInfo.TotalBytes = byUpRecord[84] * 256 * 256 * 256 + byUpRecord[85] * 256 * 256 + byUpRecord[86] * 256 + byUpRecord[87];
            byte[] sampModule = new byte[16];
            Array.Copy(byUpRecord, 48, sampModule, 0, 16);
            versionInfo.Module = Encoding.ASCII.GetString(sampModule).Trim('\0');
            byte[] sampSerialNo = new byte[16];
            Array.Copy(byUpRecord, 64, sampSerialNo, 0, 16);
            versionInfo.SerialNo = Encoding.ASCII.GetString(sampSerialNo).Trim('\0');
            // The 48-byte company field becomes the first part of every .Rec file name.
            byte[] sampCompany = new byte[48];
            Array.Copy(byUpRecord, 96, sampCompany, 0, 48);
            // Control bytes, 0xFF and each character that file names reject are blanked to spaces
            // before decoding. The underscore is blanked too, so the only underscores in the .Rec
            // name are the two separators around the timestamp.
            for (int i = 0; i < 48; i++)
            {
                if ((sampCompany[i] < 32) || (sampCompany[i] == '\\') || (sampCompany[i] == '/') || (sampCompany[i] == ':') || (sampCompany[i] == '*') || (sampCompany[i] == '?') || (sampCompany[i] == '\"') || (sampCompany[i] == '<') || (sampCompany[i] == '>') || (sampCompany[i] == '|') || (sampCompany[i] == '_') || (sampCompany[i] == 255))
                    sampCompany[i] = 32;
            }
            Encoding encode;
            // A score above 80 from utf8_probability decodes the company as UTF-8; anything else
            // uses Encoding.Default. Trim drops the spaces left by blanked bytes at either end, so
            // an all-blank field gives an empty company and a file name that begins with the
            // underscore.
            int utf8Value = utf8_probability(sampCompany);
            if (utf8Value > 80)
            {
                encode = Encoding.GetEncoding(65001);
                versionInfo.Company = Encoding.UTF8.GetString(sampCompany).Trim();
            }
            else
            {
                encode = Encoding.Default;
                versionInfo.Company = Encoding.Default.GetString(sampCompany).Trim();
            }

            // A second pass checks the decoded text against the platform's invalid file-name
            // characters; each one found is replaced by a space and sets b_Company.
            char[] invalidPathChars = Path.GetInvalidFileNameChars();
            foreach (var index in invalidPathChars)
            {
                if (versionInfo.Company.IndexOf(index) != -1)
                {
                    versionInfo.Company = versionInfo.Company.Replace(index, ' ');
                    b_Company = true;
                }
            }
            // basemode and reader_ID come from the device name. IP* names get a model label and
            // modes 1–3 or 10–13, the V6GPRS variants get modes 5–8 with no label, and PC, V9 and
            // unknown names stay at 0. basemode later picks the IPDL header fields and the lock
            // rules for records.
            byte basemode = 0;
            switch (versionInfo.DeviceName)
            {
                case ("PC"):
                    reader_ID = "PC";
                    basemode = 0;
                    break;
                case ("IP2ETH"):
                    reader_ID = "IPDL-II-Ethernet";
                    basemode = 13;
                    b_IPET = true;
                    break;
                case ("IP2WIFI"):
                    reader_ID = "IPDL-II-WIFI";
                    basemode = 12;
                    b_IPET = true;
                    break;
                case ("IP2GPRS"):
                    reader_ID = "IPDL_II_2G";
                    basemode = 10;
                    b_IPET = true;
                    break;
                case ("IP23G"):
                    reader_ID = "IPDL_II_3G";
                    basemode = 11;
                    b_IPET = true;
                    break;
                case ("IPGPRS"):
                    reader_ID = "IPDL_GPRS";
                    basemode = 2;
                    b_IPET = true;
                    break;
                case ("IPWIFI"):
                    reader_ID = "IPDL-WIFI";
                    basemode = 3;
                    b_IPET = true;
                    break;
                case ("IPETH"):
                    reader_ID = "IPDL-Ethernet";
                    basemode = 1;
                    b_IPET = true;
                    break;
                case ("V9"):
                    reader_ID = "";
                    break;
                case ("V6GPRS"):
                    basemode = 5;
                    reader_ID = "";
                    break;
                case ("V6GPRSMA"):
                    basemode = 7;
                    reader_ID = "";
                    break;
                case ("V6GPRSMB"):
                    basemode = 8;
                    reader_ID = "";
                    break;
                case ("V6GPRS15"):
                    basemode = 6;
                    reader_ID = "";
                    break;
                default:
                    reader_ID = "";
                    basemode = 0;
                    reader_ID = "";
                    break;
            }

            // The state below lives across slots. dlBase, bAntennaSum, bLen, sReaderID and
            // sDeadline are set at each marker and read by the record slots after it; sReaderID
            // keeps the previous section's value if a marker is too close to the end to carry one.
            List<string> devTypes = new List<string>();
            StringBuilder devStandard = new StringBuilder();
            byte dlBase = 0x00;
            byte bLen = 12;                             //对应标签ID长度
            byte bAntennaSum = 0x00;
            string sDeadline = null;
            string sReaderID = null;
            byte bAreaNum = 0xff;
            StringBuilder serialnum = new StringBuilder();
            StringBuilder checktime = new StringBuilder();
            int rec_count = 1;                          //远程升级READER中的记录数
            bool rec_start = false;                     //区分远程升级和获取记录
            iPAddr = versionInfo.SerialNo;
            byte[] tagID = null;
            // Bytes after the header are split into whole 8-byte slots, and a tail shorter than 8
            // is ignored: a 170-byte file gives (170-144)/8 = 3 slots, with 2 bytes left over.
            int m = (byUpRecord.Length - 144) / 8;      //计算记录数
            bool b_Lock = false;                        //锁状态标志
            // A slot is either a marker or the start of a record. Several branches advance i again
            // inside the body, so a marker and many record types use up two slots per pass.
            for (int i = 0; i < m; i++)
            {
                // Adds a 10 ms sleep roughly every 300 slots: the first comes at the first i above
                // 300, rec_count then becomes 2, and the next comes past 600.
                if (i > rec_count * 300)
                {
                    rec_count++;
                    System.Threading.Thread.Sleep(10);
                }
                // A slot whose first three bytes are FF FF FB opens a section. In that slot, byte
                // 3 is the tag type dlBase, byte 5 is kept as bAreaNum, byte 6 chooses the
                // deadline, and byte 4 or 7 gives bAntennaSum; the next slot carries the reader
                // ID.
                if (byUpRecord[i * 8 + 144] == 0xff && byUpRecord[i * 8 + 144 + 1] == 0xff && byUpRecord[i * 8 + 144 + 2] == 0xfb)
                {
                    rec_start = true;
                    dlBase = byUpRecord[i * 8 + 144 + 3];
                    bAreaNum = byUpRecord[i * 8 + 144 + 5];
                    // A value of 1 sets the deadline to today's date as unpadded year-month-day
                    // numbers; any other value writes the fixed text 20FF-FF-FF.
                    if (byUpRecord[i * 8 + 144 + 6] == 0x01)
                    {
                        sDeadline = DateTime.Today.Year + "-" + DateTime.Today.Month + "-" + DateTime.Today.Day;
                    }
                    else
                    {
                        sDeadline = "20FF-FF-FF";
                    }
                    //记录标签类型
                    switch (dlBase)
                    {
                        // For these six tag types (25, 15, 9, 10, 24 and 26) bAntennaSum comes
                        // from byte 7 of the marker; every other type reads byte 4.
                        case 0x19:
                        case 0x0f:
                        case 0x09:
                        case 0x0a:
                        case 0x18:
                        case 0x1a:
                            bAntennaSum = byUpRecord[i * 8 + 144 + 7];
                            break;
                        default:
                            bAntennaSum = byUpRecord[i * 8 + 144 + 4];
                            break;
                    }
                    //记录标签ID和类型
                    StringBuilder strIDRec = new StringBuilder();
                    // The reader ID is taken from the slot after the marker, and each branch
                    // writes sReaderID only when that slot lies fully inside the file.
                    int iPos = 0;
                    int iLen = 0;
                    switch (dlBase)
                    {
                        case 1: //V8
                        case 14:    //V82.4G
                            {
                                // Types 1 and 14 use all 8 bytes of the next slot as text, with
                                // control and file-name characters blanked to spaces and the
                                // result trimmed.
                                tagID = new byte[8];
                                if (i * 8 + 144 + 8 + 8 <= byUpRecord.Length)
                                {
                                    Array.Copy(byUpRecord, (i * 8 + 144 + 8), tagID, 0, 8);  //data区域
                                    for (int j = 0; j < 8; j++)
                                        if ((tagID[j] < 32) || (tagID[j] == '\\') || (tagID[j] == '/') || (tagID[j] == ':') || (tagID[j] == '*') || (tagID[j] == '?') || (tagID[j] == '\"') || (tagID[j] == '<') || (tagID[j] == '>') || (tagID[j] == '|') || (tagID[j] == '_'))
                                            tagID[j] = 32;
                                    sReaderID = Encoding.Default.GetString(tagID).Trim();
                                }
                            }
                            break;
                        case 2:     //V35
                        case 7:     //VL5
                        case 8:     //VL2BW
                            // Types 2, 7 and 8 format bytes 4–5 of the next slot as hex, then a
                            // hyphen, then bytes 6–7 as a big-endian decimal number padded to five
                            // digits: 12 34 00 2A gives 1234-00042.
                            tagID = new byte[2];
                            if (i * 8 + 144 + 12 + 2 <= byUpRecord.Length)
                            {
                                Array.Copy(byUpRecord, (i * 8 + 144 + 12), tagID, 0, 2);
                                strIDRec.Append(BitConverter.ToString(tagID).Replace("-", ""));
                                strIDRec.Append("-");
                                iPos = (byUpRecord[i * 8 + 144 + 14] * 256) + byUpRecord[i * 8 + 144 + 15];   //data区域ushort
                                iLen = iPos.ToString().Length;
                                // Appends one zero for each digit missing below five. 65535 is the
                                // largest two-byte value and already has five digits, so a value
                                // is never padded past five.
                                for (int iTemp = 5; iTemp > iLen; iTemp--)
                                {
                                    strIDRec.Append("0");
                                }
                                temp[0] = byUpRecord[i * 8 + 144 + 14]; //data区域
                                temp[1] = byUpRecord[i * 8 + 144 + 15]; //data区域标签个数
                                strIDRec.Append(iPos.ToString());
                                sReaderID = strIDRec.ToString();
                            }
                            break;
                        case 3: //v3
                        case 4: //V3+
                        case 5: //VL2
                        case 6: //VF2
                            {
                                // Types 3 to 6 read the reader ID as text exactly as types 1 and
                                // 14 do.
                                tagID = new byte[8];
                                if (i * 8 + 144 + 8 + 8 <= byUpRecord.Length)
                                {
                                    Array.Copy(byUpRecord, (i * 8 + 144 + 8), tagID, 0, 8);
                                    for (int j = 0; j < 8; j++)
                                        if ((tagID[j] < 32) || (tagID[j] == '\\') || (tagID[j] == '/') || (tagID[j] == ':') || (tagID[j] == '*') || (tagID[j] == '?') || (tagID[j] == '\"') || (tagID[j] == '<') || (tagID[j] == '>') || (tagID[j] == '|') || (tagID[j] == '_'))
                                            tagID[j] = 32;
                                    sReaderID = Encoding.Default.GetString(tagID).Trim();
                                }
                            }
                            break;
                        case 9: //V51
                        case 10:    //V51
                        case 11:    //V31
                        case 12:    //V32
                        case 13:    //v8.gprs
                        case 15:    //V1
                        case 16:    //V6.15693
                        case 17:    //V6.14443A
                        case 18:    //V6_14443B
                        case 19:    //V6_GPRS_EM
                        case 20:    //V6_GPRS_15693
                        case 21:    //V6_GPRS_M1A
                        case 22:    //V6_GPRS_M1B
                        case 23:    //V6_BLUETOOTH_15693
                        case 24:    //V1I
                        case 25:    //V51I
                        case 26:    //V52i
                            // These types, and the default below, build the same hex-plus-decimal
                            // reader ID as types 2, 7 and 8.
                            tagID = new byte[2];
                            if (i * 8 + 144 + 12 + 2 <= byUpRecord.Length)
                            {
                                Array.Copy(byUpRecord, (i * 8 + 144 + 12), tagID, 0, 2);
                                strIDRec.Append(BitConverter.ToString(tagID).Replace("-", ""));
                                strIDRec.Append("-");
                                iPos = (byUpRecord[i * 8 + 144 + 14] * 256) + byUpRecord[i * 8 + 144 + 15];   //data区域ushort
                                iLen = iPos.ToString().Length;
                                for (int iTemp = 5; iTemp > iLen; iTemp--)
                                {
                                    strIDRec.Append("0");
                                }
                                temp[0] = byUpRecord[i * 8 + 144 + 14]; //data区域
                                temp[1] = byUpRecord[i * 8 + 144 + 15]; //data区域标签个数
                                strIDRec.Append(iPos.ToString());
                                sReaderID = strIDRec.ToString();
                            }
                            break;
                        default:
                            tagID = new byte[2];
                            if (i * 8 + 144 + 12 + 2 <= byUpRecord.Length)
                            {
                                Array.Copy(byUpRecord, (i * 8 + 144 + 12), tagID, 0, 2);
                                strIDRec.Append(BitConverter.ToString(tagID).Replace("-", ""));
                                strIDRec.Append("-");
                                iPos = (byUpRecord[i * 8 + 144 + 14] * 256) + byUpRecord[i * 8 + 144 + 15];   //data区域ushort
                                iLen = iPos.ToString().Length;
                                for (int iTemp = 5; iTemp > iLen; iTemp--)
                                {
                                    strIDRec.Append("0");
                                }
                                temp[0] = byUpRecord[i * 8 + 144 + 14]; //data区域
                                temp[1] = byUpRecord[i * 8 + 144 + 15]; //data区域标签个数
                                strIDRec.Append(iPos.ToString());
                                sReaderID = strIDRec.ToString();
                            }
                            break;
                    }
                    // devStandard is reused for every section, so it is emptied before the new
                    // type label is appended.
                    devStandard.Remove(0, devStandard.Length);
                    switch (dlBase)
                    {
                        // Each tag type sets a label for the Type= line and sets bLen. bLen is the
                        // TagIDLen written to the header and also the number of trailing serial
                        // characters kept by several record types below.
                        case 1:
                            {
                                devStandard.Append("V8");
                                bLen = 8;
                                break;
                            }
                        case 2:
                            {
                                devStandard.Append("V35");
                                bLen = 6;
                                break;
                            }
                        case 3:
                            {
                                devStandard.Append("V3");
                                bLen = 8;
                                break;
                            }
                        case 4:
                            {
                                devStandard.Append("V3+");
                                bLen = 8;
                                break;
                            }
                        case 5:
                            {
                                devStandard.Append("VL2");
                                bLen = 8;
                                break;
                            }
                        case 6:
                            {
                                devStandard.Append("VF2");
                                bLen = 8;
                                break;
                            }
                        case 7:
                            {
                                devStandard.Append("V5");
                                bLen = 8;
                                break;
                            }
                        case 8:
                            {
                                devStandard.Append("V2");
                                // The V2 length is 6 when bAntennaSum is 0xFF or a space
                                // character, and 4 otherwise.
                                if ((bAntennaSum == 255) || (bAntennaSum == ' '))
                                    bLen = 6;
                                else
                                    bLen = 4;
                                break;
                            }
                        case 9:
                            {
                                devStandard.Append("V51");
                                // A bAntennaSum of 1 to 6 gives two characters per unit, so 4
                                // gives bLen 8; 0 or anything above 6 falls back to 12.
                                if ((bAntennaSum <= 6) && (bAntennaSum > 0))
                                    bLen = (byte)(bAntennaSum * 2);
                                else
                                    bLen = 12;
                                break;
                            }
                        case 10:
                            {
                                devStandard.Append("V52");
                                if ((bAntennaSum <= 6) && (bAntennaSum > 0))
                                    bLen = (byte)(bAntennaSum * 2);
                                else
                                    bLen = 12;
                                break;
                            }
                        case 11:
                            {
                                devStandard.Append("V31");
                                if ((bAntennaSum <= 6) && (bAntennaSum > 0))
                                    bLen = (byte)(bAntennaSum * 2);
                                else
                                    bLen = 12;
                                break;
                            }
                        case 12:
                            {
                                devStandard.Append("V32");
                                if ((bAntennaSum <= 6) && (bAntennaSum > 0))
                                    bLen = (byte)(bAntennaSum * 2);
                                else
                                    bLen = 12;
                                break;
                            }
                        case 13:
                            {
                                devStandard.Append("V8GPRS");
                                bLen = 8;
                                break;
                            }
                        case 14:
                            {
                                devStandard.Append("V82.4G");
                                bLen = 12;
                                break;
                            }

                        case 15:
                            {
                                devStandard.Append("V1");
                                if ((bAntennaSum <= 6) && (bAntennaSum > 0))
                                    bLen = (byte)(bAntennaSum * 2);
                                else
                                    bLen = 12;
                                break;
                            }
                        case 25:
                            {
                                devStandard.Append("V1i");
                                if ((bAntennaSum <= 6) && (bAntennaSum > 0))
                                    bLen = (byte)(bAntennaSum * 2);
                                else
                                    bLen = 12;
                                break;
                            }
                        case 26:
                            {
                                devStandard.Append("V52i");
                                if ((bAntennaSum <= 6) && (bAntennaSum > 0))
                                    bLen = (byte)(bAntennaSum * 2);
                                else
                                    bLen = 12;
                                break;
                            }
                        case 16:
                            {
                                devStandard.Append("V6_15693");
                                // The V6 family accepts values up to 8 and falls back to 16, which
                                // is the full 16 hex characters of its 8-byte serial below.
                                if ((bAntennaSum <= 8) && (bAntennaSum > 0))
                                    bLen = (byte)(bAntennaSum * 2);
                                else
                                    bLen = 16;
                                break;
                            }
                        case 17:
                            {
                                devStandard.Append("V6_14443A");
                                if ((bAntennaSum <= 8) && (bAntennaSum > 0))
                                    bLen = (byte)(bAntennaSum * 2);
                                else
                                    bLen = 16;
                                break;
                            }
                        case 18:
                            {
                                devStandard.Append("V6_14443B");
                                if ((bAntennaSum <= 8) && (bAntennaSum > 0))
                                    bLen = (byte)(bAntennaSum * 2);
                                else
                                    bLen = 16;
                                break;
                            }
                        case 19:
                            {
                                devStandard.Append("V6_GPRS_EM");
                                if ((bAntennaSum <= 8) && (bAntennaSum > 0))
                                    bLen = (byte)(bAntennaSum * 2);
                                else
                                    bLen = 16;
                                break;
                            }
                        case 20:
                            {
                                devStandard.Append("V6_GPRS_15693");
                                if ((bAntennaSum <= 8) && (bAntennaSum > 0))
                                    bLen = (byte)(bAntennaSum * 2);
                                else
                                    bLen = 16;
                                break;
                            }
                        case 21:
                            {
                                devStandard.Append("V6_GPRS_M1A");
                                if ((bAntennaSum <= 8) && (bAntennaSum > 0))
                                    bLen = (byte)(bAntennaSum * 2);
                                else
                                    bLen = 16;
                                break;
                            }
                        case 22:
                            {
                                devStandard.Append("V6_GPRS_M1B");
                                if ((bAntennaSum <= 8) && (bAntennaSum > 0))
                                    bLen = (byte)(bAntennaSum * 2);
                                else
                                    bLen = 16;
                                break;
                            }
                        case 23:
                            {
                                devStandard.Append("V6_BLUETOOTH_15693");
                                if ((bAntennaSum <= 8) && (bAntennaSum > 0))
                                    bLen = (byte)(bAntennaSum * 2);
                                else
                                    bLen = 16;
                                break;
                            }
                        case 24:
                            {
                                devStandard.Append("IP_RECORD");
                                if ((bAntennaSum <= 6) && (bAntennaSum > 0))
                                    bLen = (byte)(bAntennaSum * 2);
                                else
                                    bLen = 12;
                                break;
                            }
                        default:
                            {
                                devStandard.Append("unknowDevice");
                                // For a type not listed, bAntennaSum came from byte 4, but this
                                // length reads byte 7 of the marker directly.
                                if ((byUpRecord[i * 8 + 144 + 7] <= 6) && (byUpRecord[i * 8 + 144 + 7] > 0))
                                    bLen = (byte)(byUpRecord[i * 8 + 144 + 7] * 2);
                                else
                                    bLen = 12;
                                break;
                            }
                    }
                    // A new marker closes the previous section: if that section holds any accepted
                    // record, it is written out before the header builder is reset.
                    if (hasPendingRecords)
                    {
                        Thread.Sleep(10);
                        if (b_IPET)
                        {
                            Thread.Sleep(1000);
                        }
                        // The name joins the company, the local time to the second and a new GUID,
                        // so two sections written in the same second still get distinct files.
                        // textFilePath is joined without a separator and has to end with one.
                        recName = versionInfo.Company.ToString() + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + System.Guid.NewGuid().ToString() + ".Rec"; // 新文件名;
                        allFilePath = textFilePath + recName;
                        // OpenOrCreate on a fresh GUID name creates a new file; the writer uses
                        // StreamWriter's default UTF-8 encoding.
                        fileStream = new FileStream(allFilePath, FileMode.OpenOrCreate);
                        streamWriter = new StreamWriter(fileStream);
                        // File layout: the header lines, then Records= with the count of record
                        // lines, then the record and Download_Time lines. Closing the writer
                        // flushes it before the stream is closed.
                        streamWriter.WriteLine(outText_header);
                        streamWriter.WriteLine("Records=" + recnums.ToString());
                        streamWriter.WriteLine(outText);
                        streamWriter.Close();
                        fileStream.Close();
                        outText_header.Remove(0, outText_header.Length);
                        outText.Remove(0, outText.Length);
                        hasPendingRecords = false;
                        b_Lock = false;
                        // When the company name needed file-name cleanup, the written file is also
                        // copied under the same name into ErrPath, which is also joined without a
                        // separator.
                        if (b_Company)
                        {
                            File.Copy(allFilePath, ErrPath + recName, true);
                        }
                        b_Company = false;
                    }
                    // The header is rebuilt from scratch at every marker, so a section that never
                    // gains a record simply loses its header when the next marker arrives.
                    recnums = 0;
                    outText_header.Remove(0, outText_header.Length);
                    outText_header.AppendLine("Type=" + devStandard);     //设备类型
                    outText_header.AppendLine("ReaderID=" + sReaderID);     //配置的标签列表
                    outText_header.AppendLine("Deadline=" + sDeadline);    //配置标签的截止日期
                    outText_header.AppendLine("TagIDLen=" + bLen.ToString());   //标签ID长度
                    // Only the IP* base modes fill IPDL_ID with the header serial number and
                    // IPDL_MODEL with the model label; every other mode writes both keys with
                    // empty values.
                    switch (basemode)
                    {
                        case (1):
                        case (2):
                        case (3):
                        case (10):
                        case (11):
                        case (12):
                        case (13):
                            {
                                outText_header.AppendLine("IPDL_ID=" + iPAddr);
                                outText_header.AppendLine("IPDL_MODEL=" + reader_ID);
                                break;
                            }
                        default:
                            {
                                outText_header.AppendLine("IPDL_ID=");
                                outText_header.AppendLine("IPDL_MODEL=");
                                break;
                            }
                    }
                    // FromIP is the last header line and gets no line break here; WriteLine on the
                    // builder adds one when the file is written.
                    outText_header.Append("FromIP=" + versionInfo.IP);
                    // Skips the slot that carried the reader ID so that it is not read as a
                    // record.
                    i++;
                }
                else
                {
                    int iPos = 0;
                    // Slots before the first marker have no tag type to decode with, so they are
                    // dropped.
                    if (rec_start == false)
                        continue;
                    temp = new byte[16];
                    string strGuid = "FFFFFFFFFFFF";
                    bool b_Unlock = false;
                    // By default a record is 16 bytes, this slot and the next: 6 serial bytes,
                    // then year, month, day, hour, minute and second, with the hex text of each
                    // byte used as its digits. Near the end of the file, strGuid stays all F and
                    // serialnum keeps the previous record's text.
                    if (i * 8 + 16 + 144 <= byUpRecord.Length)
                    {
                        Array.Copy(byUpRecord, (i * 8 + 144), temp, 0, 16);
                        serialnum.Remove(0, serialnum.Length);
                        checktime.Remove(0, checktime.Length);
                        string data = BitConverter.ToString(temp);
                        string[] s = data.Split('-');
                        serialnum.Append(s[0]).Append(s[1]).Append(s[2]).Append(s[3]).Append(s[4]).Append(s[5]);
                        checktime.Append(s[6]).Append("-");
                        checktime.Append(s[7]).Append("-");
                        checktime.Append(s[8]).Append(" ");
                        checktime.Append(s[9]).Append(":");
                        checktime.Append(s[10]).Append(":");
                        checktime.Append(s[11]);
                        strGuid = serialnum.ToString();
                        // A serial of FFFFFFFFFFF8 marks an unlock record; several types then keep
                        // the 16-byte read instead of their own layout.
                        if (strGuid == "FFFFFFFFFFF8")
                            b_Unlock = true;
                    }
                    // nMonth, the current month, decides the year for types whose record stores no
                    // year; dt is reused later to receive the parse result.
                    DateTime dt = DateTime.Now;
                    int nMonth = dt.Month;
                    switch (dlBase)
                    {
                        // Type 1 records produce no output: both slots are used up and the loop
                        // moves on.
                        case (0x01):
                            temp = new byte[16];
                            iPos = 16;
                            i++;
                            continue;
                        // Type 2 records produce no output and use up a single slot.
                        case (0x02):
                            continue;
                        case (0x03):    // V3
                        case (0x04):    // V3+
                            temp = new byte[8];
                            iPos = 8;
                            // An unlock record keeps the 16-byte read, trims the serial to its
                            // last bLen characters (8 of 12 for these types) and uses up the
                            // second slot.
                            if (b_Unlock)
                            {
                                string temp_Guid_Unlock = serialnum.ToString();
                                temp_Guid_Unlock = temp_Guid_Unlock.Substring(temp_Guid_Unlock.Length - bLen, bLen);
                                serialnum.Remove(0, serialnum.Length);
                                serialnum.Append(temp_Guid_Unlock);
                                i++;
                            }
                            else
                            {
                                // A normal V3 record is one 8-byte slot: serial in bytes 0–3,
                                // month in the low nibble of byte 4, then day, hour and minute in
                                // bytes 5–7 as hex text, with no seconds.
                                if (i * 8 + 144 + iPos <= byUpRecord.Length)
                                {
                                    Array.Copy(byUpRecord, (i * 8 + 144), temp, 0, iPos);
                                    serialnum.Remove(0, serialnum.Length);
                                    checktime.Remove(0, checktime.Length);
                                    string data = BitConverter.ToString(temp);
                                    string[] s = data.Split('-');
                                    serialnum.Append(s[0]).Append(s[1]).Append(s[2]).Append(s[3]);
                                    // The year is not stored: a month later than the current one
                                    // means last year. With current month 3 and byte 4 = 0x2B, the
                                    // month is 11, so last year's two digits are written.
                                    iPos = Convert.ToInt32(temp[4]) & 0x0f;
                                    if (nMonth < iPos)
                                    {
                                        checktime.Append(dt.Year - 1 - 2000);
                                    }
                                    else
                                    {
                                        checktime.Append(dt.Year - 2000);
                                    }
                                    // The month number is padded to two digits, so 3 becomes 03; a
                                    // nibble is 0 to 15, and all of these fit in two characters.
                                    checktime.Append("-").Append(iPos.ToString().PadLeft(2, '0').Substring(0, 2));
                                    checktime.Append("-").Append(s[5]).Append(" ").Append(s[6]).Append(":").Append(s[7]);
                                }
                            }
                            break;
                        case (0x05):    //VL2
                        case (0x06):    // VF2
                        case (0x07):    //v5.gprs
                            // Unlock records for these types are handled as for types 3 and 4.
                            if (b_Unlock)
                            {
                                string temp_Guid_Unlock = serialnum.ToString();
                                temp_Guid_Unlock = temp_Guid_Unlock.Substring(temp_Guid_Unlock.Length - bLen, bLen);
                                serialnum.Remove(0, serialnum.Length);
                                serialnum.Append(temp_Guid_Unlock);
                                i++;
                            }
                            else
                            {
                                temp = new byte[8];
                                System.Windows.Forms.Application.DoEvents();   //直接强制转移UI线程，以达下载速度的同时不影响UI显示
                                iPos = 8;
                                if (i * 8 + 144 + iPos <= byUpRecord.Length)
                                {
                                    Array.Copy(byUpRecord, (i * 8 + 144), temp, 0, iPos);
                                    serialnum.Remove(0, serialnum.Length);
                                    checktime.Remove(0, checktime.Length);
                                    string data = BitConverter.ToString(temp);
                                    string[] s = data.Split('-');
                                    // With bAntennaSum other than 0xFF, byte 0 is not part of the
                                    // serial: bytes 02 00 12 34 give 00001234, and FF FF in bytes
                                    // 1–2 gives an FF prefix instead. With 0xFF, all four bytes
                                    // form the serial.
                                    if (bAntennaSum != 0xff)
                                    {
                                        if ((s[1] == "FF") && (s[2] == "FF"))
                                            serialnum.Append("FF").Append(s[1]).Append(s[2]).Append(s[3]);
                                        else
                                            serialnum.Append("00").Append(s[1]).Append(s[2]).Append(s[3]);
                                    }
                                    else
                                    {
                                        serialnum.Append(s[0]).Append(s[1]).Append(s[2]).Append(s[3]);    //v1 serial
                                    }
                                    Regex regex = new Regex("^[0-9]+$");

                                    // The hex text of byte 4 is read as a decimal month. A value
                                    // whose text holds a letter, such as "A1" or "1A", falls back
                                    // to the current month so the year stays this year.
                                    if (regex.IsMatch(s[4].ToString()))
                                    {
                                        iPos = Convert.ToInt32(s[4]);
                                    }
                                    else
                                    {
                                        iPos = nMonth;
                                    }

                                    // Byte 4 read as 11 while the current month is 3 moves the
                                    // record to last year; the month text itself is still the raw
                                    // hex of byte 4.
                                    if (nMonth < iPos)
                                    {
                                        checktime.Append(dt.Year - 1 - 2000);
                                    }
                                    else
                                    {
                                        checktime.Append(dt.Year - 2000);
                                    }
                                    checktime.Append("-").Append(s[4]);                 //Month
                                    checktime.Append("-").Append(s[5]).Append(" ").Append(s[6]).Append(":").Append(s[7]);
                                    // Byte 0 fills the seconds position, or 00 when bAntennaSum is
                                    // 0xFF. For bytes 02 00 12 34 11 25 08 30, the time text is
                                    // yy-11-25 08:30:02.
                                    if (bAntennaSum != 0xff)
                                    {
                                        checktime.Append(":").Append(s[0]);  //DataArea
                                    }
                                    else
                                    {
                                        checktime.Append(":").Append("00");  //DataArea
                                    }
                                }
                            }
                            break;
                        case (0x08):    //VL2Bw
                            temp = new byte[8];
                            iPos = 8;
                            if (b_Unlock)
                            {
                                string temp_Guid_Unlock = serialnum.ToString();
                                temp_Guid_Unlock = temp_Guid_Unlock.Substring(temp_Guid_Unlock.Length - bLen, bLen);
                                serialnum.Remove(0, serialnum.Length);
                                serialnum.Append(temp_Guid_Unlock);
                                i++;
                            }
                            else
                            {
                                if (i * 8 + 144 + iPos <= byUpRecord.Length)
                                {
                                    Array.Copy(byUpRecord, (i * 8 + 144), temp, 0, iPos);
                                    serialnum.Remove(0, serialnum.Length);
                                    checktime.Remove(0, checktime.Length);
                                    string data = BitConverter.ToString(temp);
                                    string[] s = data.Split('-');
                                    // With bAntennaSum 0xFF the serial is bytes 0–2 (6
                                    // characters); otherwise byte 0 is left out and the serial is
                                    // bytes 1–2 (4 characters).
                                    if (bAntennaSum == 0xff)
                                    {
                                        serialnum.Append(s[0]).Append(s[1]).Append(s[2]);
                                    }   //Fliter DataArea is 0xff serial index.
                                    else                                 //Else appent areaNumber
                                    {
                                        serialnum.Append(s[1]).Append(s[2]);
                                    }               //Remove the flter serial index, append areaNumber
                                    // Unlike the other types, these time fields are plain decimal
                                    // byte values, including a stored year: bytes 0B 19 08 1E at
                                    // 4–7 give 11-25 08:30. A byte of 100 or more keeps only its
                                    // first two digits, so 123 becomes 12.
                                    checktime.Append(temp[3].ToString().PadLeft(2, '0').Substring(0, 2));
                                    checktime.Append("-").Append(temp[4].ToString().PadLeft(2, '0').Substring(0, 2));
                                    checktime.Append("-").Append(temp[5].ToString().PadLeft(2, '0').Substring(0, 2));
                                    checktime.Append(" ").Append(temp[6].ToString().PadLeft(2, '0').Substring(0, 2));
                                    checktime.Append(":").Append(temp[7].ToString().PadLeft(2, '0').Substring(0, 2));
                                    if (bAntennaSum != 0xff)
                                    {
                                        checktime.Append(":").Append(temp[0].ToString().PadLeft(2, '0').Substring(0, 2));
                                    }
                                }
                            }
                            break;
                        case (0x0d):
                        case (0x0e):
                            // Types 13 and 14 span two slots: serial in bytes 1–4, then year to
                            // second in bytes 5–10 as hex text. The second slot is used up even
                            // when the 16 bytes do not fit.
                            temp = new byte[16];
                            iPos = 16;
                            if (i * 8 + 144 + iPos <= byUpRecord.Length)
                            {
                                Array.Copy(byUpRecord, (i * 8 + 144), temp, 0, iPos);
                                serialnum.Remove(0, serialnum.Length);
                                checktime.Remove(0, checktime.Length);
                                string data = BitConverter.ToString(temp);
                                string[] s = data.Split('-');
                                serialnum.Append(s[1]).Append(s[2]).Append(s[3]).Append(s[4]);
                                checktime.Append(s[5]).Append("-");
                                checktime.Append(s[6]).Append("-");
                                checktime.Append(s[7]).Append(" ");
                                checktime.Append(s[8]).Append(":");
                                checktime.Append(s[9]).Append(":");
                                checktime.Append(s[10]);
                            }
                            i++;
                            break;
                        case 16:
                        case 17:
                        case 18:
                        case 19:
                        case 20:
                        case 21:
                        case 22:
                        case 23:
                            // The V6 types span two slots, with an 8-byte serial and the time in
                            // bytes 8–13.
                            temp = new byte[16];        //Include 8 bytes area
                            iPos = 16;
                            if (i * 8 + 144 + iPos <= byUpRecord.Length)
                            {
                                Array.Copy(byUpRecord, (i * 8 + 144), temp, 0, iPos);
                                serialnum.Remove(0, serialnum.Length);
                                checktime.Remove(0, checktime.Length);
                                string data = BitConverter.ToString(temp);
                                string[] s = data.Split('-');
                                serialnum.Append(s[0]).Append(s[1]).Append(s[2]).Append(s[3]).Append(s[4]).Append(s[5]).Append(s[6]).Append(s[7]);  //Serial Num
                                // Keeping the last bLen characters drops the leading serial bytes:
                                // with bLen 8, only the last 4 bytes of the serial remain.
                                string temp_Guid = serialnum.ToString();
                                temp_Guid = temp_Guid.Substring(temp_Guid.Length - bLen, bLen); //Fliter the AreaNum
                                serialnum.Remove(0, serialnum.Length);
                                serialnum.Append(temp_Guid);
                                checktime.Append(s[8]).Append("-");
                                checktime.Append(s[9]).Append("-");
                                checktime.Append(s[10]).Append(" ");
                                checktime.Append(s[11]).Append(":");
                                checktime.Append(s[12]).Append(":");
                                checktime.Append(s[13]);
                            }
                            i++;
                            break;
                        case (26):
                        default:
                            // Type 26 and any type not listed share the default 16-byte layout.
                            // The 12-character serial is cut to its last bLen characters, so bLen
                            // 12 keeps all of it.
                            temp = new byte[16];
                            iPos = 16;
                            if (i * 8 + 144 + iPos <= byUpRecord.Length)
                            {
                                Array.Copy(byUpRecord, (i * 8 + 144), temp, 0, iPos);
                                serialnum.Remove(0, serialnum.Length);
                                checktime.Remove(0, checktime.Length);
                                string data = BitConverter.ToString(temp);
                                string[] s = data.Split('-');
                                serialnum.Append(s[0]).Append(s[1]).Append(s[2]).Append(s[3]).Append(s[4]).Append(s[5]);
                                string temp_Guid = serialnum.ToString();
                                temp_Guid = temp_Guid.Substring(temp_Guid.Length - bLen, bLen); //Fliter the AreaNum
                                serialnum.Remove(0, serialnum.Length);
                                serialnum.Append(temp_Guid);
                                checktime.Append(s[6]).Append("-");
                                checktime.Append(s[7]).Append("-");
                                checktime.Append(s[8]).Append(" ");
                                checktime.Append(s[9]).Append(":");
                                checktime.Append(s[10]).Append(":");
                                checktime.Append(s[11]);
                            }
                            i++;
                            break;
                    }
                    // guid is the final serial text, while strGuid still holds the raw 6-byte
                    // serial from the 16-byte read, so the checks below can look at either.
                    string guid = serialnum.ToString();

                    // A time that does not parse drops the record: hex letters, impossible dates,
                    // or text the current culture rejects. Lock and unlock marker records and type
                    // 24 get the current local time instead. The loop index has already moved past
                    // any second slot.
                    if (!DateTime.TryParse("20" + checktime.ToString(), out dt))
                    {
                        int iGuidLen;
                        int iSubStr;
                        // Takes the last four characters of guid, or the whole string when it is
                        // shorter than four, to test for the FFF8 ending.
                        if (guid.Length - 4 < 0)
                        {
                            iSubStr = 0;
                        }
                        else
                        {
                            iSubStr = guid.Length - 4;
                        }
                        if (guid.Length < 4)
                            iGuidLen = guid.Length;
                        else
                            iGuidLen = 4;
                        // strGuid is always 12 characters here, so the 8-character prefix test
                        // cannot throw.
                        if ((dlBase == 0x18) || (guid.Substring(iSubStr, iGuidLen) == "FFF8") || (strGuid == "FFFFFFFFFFF8") || (strGuid.Substring(0, 8) == "FFFFFFF8"))
                        {
                            string temp_checktime = DateTime.Now.ToString("yy-MM-dd HH:mm:ss");
                            checktime.Remove(0, checktime.Length);
                            checktime.Append(temp_checktime);
                        }
                        else
                            continue;
                    }
                    // hasPendingRecords marks that this section has content, so the writer at
                    // the next marker or at the end produces a file.
                    hasPendingRecords = true;
                    // The base mode decides how Download_Time and Lockstate lines are placed among
                    // the record lines.
                    switch (basemode)
                    {
                        case (0x09):
                        case (0x00):   //pc
                        case (0x05):
                        case (0x07):
                        case (0x08):
                        case (0x04):
                            {
                                int iGuidLen;
                                int iSubStr;
                                if (guid.Length - 4 < 0)
                                {
                                    iSubStr = 0;
                                }
                                else
                                {
                                    iSubStr = guid.Length - 4;
                                }
                                if (guid.Length < 4)
                                    iGuidLen = guid.Length;
                                else
                                    iGuidLen = 4;
                                // In these modes, a Download_Time and Lockstate=0 pair opens the
                                // section before its first record and is written again for each
                                // record whose serial ends in FFF8.
                                if (b_Lock == false || guid.Substring(iSubStr, iGuidLen) == "FFF8")
                                {
                                    outText.AppendLine("Download_Time=" + "20" + checktime);  //与上位机通讯的同时记录下载时间
                                    outText.AppendLine("Lockstate=" + "0");  //Open
                                    b_Lock = true;
                                }
                                // FFF8 records only mark the download time: they add no record
                                // line and do not count toward Records=.
                                if (guid.Substring(iSubStr, iGuidLen) != "FFF8")
                                {
                                    outText.AppendLine(serialnum + " " + "20" + checktime);
                                    recnums++;
                                }
                                break;
                            }
                        default:
                            // The IP* modes also treat a raw serial of FFFFFFFFFFF8, or one
                            // starting FFFFFFF8, as a marker, and such a record never becomes a
                            // record line.
                            if (guid.EndsWith("FFF8", StringComparison.Ordinal) || (strGuid == "FFFFFFFFFFF8") || (strGuid.Substring(0, 8) == "FFFFFFF8") || (!b_Lock))
                            {
                                outText.AppendLine("Download_Time=" + "20" + checktime);  //与上位机通讯的同时记录下载时间
                                outText.AppendLine("Lockstate=" + "0");  //Open
                                b_Lock = true;
                                if (!guid.EndsWith("FFF8", StringComparison.Ordinal) && (strGuid != "FFFFFFFFFFF8") && (strGuid.Substring(0, 8) != "FFFFFFF8"))
                                {
                                    outText.AppendLine(serialnum + " " + "20" + checktime);
                                    recnums++;
                                }
                            }
                            else
                            {
                                // An ordinary record after the section's first line: the serial, a
                                // space, then the time text with 20 put in front of the year.
                                outText.AppendLine(serialnum + " " + "20" + checktime);
                                recnums++;
                            }
                            break;
                    }                    
                }
            }
            GC.Collect();
            // The last section has no marker after it, so it is written here under the same rules.
            if (hasPendingRecords)
            {
                Thread.Sleep(10);
                if (b_IPET)
                {
                    Thread.Sleep(1000);
                }
                recName = versionInfo.Company.ToString() + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + System.Guid.NewGuid().ToString() + ".Rec"; // 新文件名;
                allFilePath = textFilePath + recName;
                fileStream = new FileStream(allFilePath, FileMode.OpenOrCreate);
                streamWriter = new StreamWriter(fileStream);
                streamWriter.WriteLine(outText_header);
                streamWriter.WriteLine("Records=" + recnums.ToString());
                streamWriter.WriteLine(outText);
                streamWriter.Close();
                fileStream.Close();
                outText_header.Remove(0, outText_header.Length);
                outText.Remove(0, outText.Length);
                hasPendingRecords = false;
                b_Lock = false;
                if (b_Company)
                {
                    File.Copy(allFilePath, ErrPath + recName, true);
                }
                b_Company = false;
            }
            }
            catch (Exception)
            {
                // Any exception in the decoding, including one from a file write, lands here; .Rec
                // files already written for earlier sections stay in place.
                File.Copy(binFile, HttpErrFiles + "\\" + filename[filename.Length - 1].ToString(), true);
            }
            // Runs after success and after a caught failure; the early returns above delete or
            // keep the file themselves.
            File.Delete(binFile);
        }

    }
}
