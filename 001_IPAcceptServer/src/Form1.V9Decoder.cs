/*
 * Decodes an uploaded binary record file into a text .Rec file, as part of the Form1 WinForm
 * class. AnalysisFilePath_V9 reads the whole file and parses a fixed 144-byte header into a
 * VersionInfo. It then walks the rest of the file in 16-byte blocks, where the first byte of a
 * block is a tag that sets how many blocks the record spans and where its fields lie. Each
 * accepted record becomes one comma-separated line in a StringBuilder. If at least one line was
 * produced, a file named from the company field, the current time and a GUID is written under
 * textFilePath, with header lines first. The upload is deleted once handled; it is first copied to
 * HttpErrFiles when it is too short or when decoding throws, and the .Rec is also copied to
 * ErrPath when the company name needed characters replaced.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Data;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using Newtonsoft;


namespace IP_AcceptServer
{
    /// <summary>
    /// DataReceiver (WinForm)
    /// </summary>
    public partial class Form1 : Form
    {
        #region 解析BIN檔案  -- AnalysisFilePath_V9(object objbinFile)
        /// <summary>
        /// Takes the file to decode as object, and the argument must be a Form1.BINFile, because
        /// the cast below throws for any other type. The results are files on disk, not a return
        /// value: the .Rec output, copies in the error folders, and the deletion of the input. All
        /// decoding state is held in locals, so each call handles exactly one file.
        /// </summary>
        private void AnalysisFilePath_V9(object objbinFile)
        {
            Form1.BINFile objBINFile = (Form1.BINFile)objbinFile;

            string binFile = objBINFile.binFile;
            #region 檢查檔案存在, 如果沒有檔案就直接回傳

            // A missing file ends the call with nothing written, copied or deleted, so a second
            // call for a path that was already handled and deleted does nothing.
            if (!File.Exists(binFile))
            { return; } //沒檔案需要解析就回傳

            #endregion

            string txtFilePath, txtFilename;
            bool haveRec = false;   //檢查有沒有記錄值
            StringBuilder sbCheck = new StringBuilder();
            StringBuilder sbFileContent = new StringBuilder();


            FileStream fstream;
            StreamWriter swTextFile;
            // Set when the decoded company name contained a character listed by
            // Path.GetInvalidFileNameChars; it later causes the written .Rec to be copied to
            // ErrPath as well.
            bool exMark = false;
            #region ===-[ 轉換檔名的格式 ]-

            // Splitting on both separators makes the last element the bare file name whichever
            // separator the path uses; that name is used for the copy placed in HttpErrFiles.
            string[] AnalysisFinishFilePath = binFile.Split('\\', '/');//分割Local路徑,組出Server路徑

            #endregion
            // Counts the lines appended to sbFileContent, and is written out as the Records=
            // header line.
            int Records_Total = 0;
            #region 讀取BIN檔案資訊，並整理所有基本資訊

            // The whole file is loaded into FileData before any parsing, so every offset below
            // indexes this one array.
            FileStream fs = new FileStream(binFile, FileMode.Open, FileAccess.Read);	//用話右讀檔案
            byte[] FileData = new byte[fs.Length];
            fs.Read(FileData, 0, (int)fs.Length); //二進位讀取
            fs.Close();
            #endregion

            #region 如果檔案長度不正確，就記錄錯誤檔名，檔案的Chucksum不檢查，
            // The header takes bytes 0 to 143, so a file of 144 bytes or fewer holds no record
            // block. It is copied to HttpErrFiles under its own name, overwriting any earlier
            // copy, and then deleted without being decoded.
            if (FileData.Length <= 144)
            {
                File.Copy(binFile, HttpErrFiles + "\\" + AnalysisFinishFilePath[AnalysisFinishFilePath.Length - 1].ToString(), true);
                File.Delete(binFile);
                FileData = null;
            }

            #endregion
            else
            {

                #region 解析VersionInfo

                // The upload is deleted once it is decoded; a decoding that fails copies it to the
                // error folder.
                try
                {
                // tmp is replaced in each case by a buffer sized for that record type. fileName
                // and rt are shared across all records and cleared at the start of each case
                // before use.
                byte[] tmp = new byte[2];
                StringBuilder fileName = new StringBuilder();
                // vInfo holds the decoded header; it supplies the header lines of the .Rec and the
                // company part of its file name.
                VersionInfo vInfo = new VersionInfo();
                vInfo.Method = "UPLOAD";

                Byte[] ip = new Byte[16];
                // Header bytes 0 to 15 hold the IP as ASCII. Trailing NUL padding is trimmed, so a
                // shorter address leaves no zero characters in the text written as FromIP=.
                Array.Copy(FileData, 0, ip, 0, 16);
                vInfo.IP = System.Text.Encoding.ASCII.GetString(ip).Trim('\0');

                Byte[] imei = new Byte[16];
                // Bytes 16 to 31 hold the IMEI as ASCII, NUL-trimmed the same way.
                Array.Copy(FileData, 16, imei, 0, 16);
                vInfo.IMEI = System.Text.Encoding.ASCII.GetString(imei).Trim('\0');

                // Bytes 32 to 36 are single-byte values kept as they are. They are written later
                // as two hex digits, so for example a byte 0x0A appears as 0A.
                vInfo.Hardware = FileData[32];
                vInfo.Firmware = FileData[33];
                vInfo.UserType = FileData[34];
                vInfo.Display = FileData[35];
                vInfo.Purchase = FileData[36];
                // Bytes 37 to 39 become hex pairs joined by dashes. A byte 0x12 prints as 12, so
                // the digits stored in each byte are read exactly as written. The output later
                // puts 20 in front of this text.
                vInfo.Deadline = String.Format("{0:X2}", FileData[37])
                    + "-" + String.Format("{0:X2}", FileData[38]) + "-"
                    + String.Format("{0:X2}", FileData[39]);

                Byte[] deviceName = new Byte[8];
                // Bytes 40 to 47 hold the device name, written as the Type= line.
                Array.Copy(FileData, 40, deviceName, 0, 8);
                vInfo.DeviceName = System.Text.Encoding.ASCII.GetString(deviceName).Trim('\0');
                // FrameNum, FrameSum and TotalBytes are read big-endian. For example, bytes 0x01
                // 0x02 give 1*256+2 = 258, and TotalBytes combines bytes 84 to 87 the same way
                // with the first byte most significant. These three values are not used further in
                // this method.
                vInfo.FrameNum = FileData[80] * 256 + FileData[81];
                vInfo.FrameSum = FileData[82] * 256 + FileData[83];
                vInfo.TotalBytes = FileData[84] * 256 * 256 * 256 + FileData[85] * 256 * 256 + FileData[86] * 256 + FileData[87];

                Byte[] ProdName = new Byte[16];
                // Bytes 48 to 63 hold the text written as the Model= line.
                Array.Copy(FileData, 48, ProdName, 0, 16);
                vInfo.Module = System.Text.Encoding.ASCII.GetString(ProdName).Trim('\0');

                Byte[] SerialNo = new Byte[16];
                // Only 14 bytes (64 to 77) are copied into the 16-byte buffer. The last two stay
                // zero and are removed by the trim. The result is written as the ReaderID= line.
                Array.Copy(FileData, 64, SerialNo, 0, 14);
                vInfo.SerialNo = System.Text.Encoding.ASCII.GetString(SerialNo).Trim('\0');


                // Bytes 96 to 143 hold the company name, which later starts the output file name.
                byte[] comBit = new byte[48];
                Array.Copy(FileData, 96, comBit, 0, 48);
                int i;

                // Every control byte below 32, the characters \ / : * ? " < > |, the underscore
                // and 0xFF are turned into spaces before decoding. With underscores removed, the
                // only underscores in the output name are the two separators placed around the
                // timestamp.
                for (i = 0; i < 48; i++)
                {
                    if (comBit[i] < 32 || comBit[i] == '\\' || comBit[i] == '/' || comBit[i] == ':' || comBit[i] == '*' || comBit[i] == '?' || comBit[i] == '"' || comBit[i] == '<' || comBit[i] == '>' || comBit[i] == '|' || comBit[i] == '_' || comBit[i] == 0xFF)
                        comBit[i] = (byte)' ';
                }
                // utf8_probability scores the cleaned bytes. A score above 80 decodes them as
                // UTF-8; anything else uses Encoding.Default, whose code page depends on the
                // machine and runtime. Trim then drops the spaces left at both ends by the
                // replacement step.
                int cType = utf8_probability(comBit);

                if (cType > 80)
                {
                    Encoding coding = System.Text.Encoding.GetEncoding(65001);
                    vInfo.Company = System.Text.Encoding.UTF8.GetString(comBit).Trim();
                }
                else
                {
                    Encoding coding = System.Text.Encoding.Default;
                    vInfo.Company = System.Text.Encoding.Default.GetString(comBit).Trim();
                }



                // A second pass works on the decoded text rather than the bytes. Each character
                // still invalid in a file name becomes a space and sets exMark, so the finished
                // .Rec is also copied to ErrPath.
                char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
                foreach (char invalidChar in invalidFileNameChars)
                {
                    if (vInfo.Company.IndexOf(invalidChar) != -1)
                    {
                        //替換有包含不合法的字元
                        vInfo.Company = vInfo.Company.Replace(invalidChar, ' ');
                        exMark = true;
                    }
                }
                #endregion

                StringBuilder info = new StringBuilder();

                // rt collects one record's time as text shaped yy-MM-dd HH:mm:ss. Like fileName,
                // it is reused for every record.
                StringBuilder rt = new StringBuilder();

                // This is the number of whole 16-byte blocks after the header; integer division
                // drops any partial tail. For example, a 1000-byte file gives (1000-144)/16 = 53
                // blocks, and its last 8 bytes are never read.
                int TotalBlockNum = (FileData.Length - 144) / 16;

                // The pause counter makes the loop sleep 10 ms each time i first goes above the
                // next multiple of 300. The first pause is at the first i above 300, then above
                // 600, and so on. No record jump is large enough to pass two multiples at once.
                int packageCount = 1;
                byte tag = 0x00;
                // i counts 16-byte blocks, and the block at index i starts at byte 144 + i*16. A
                // record longer than one block adds its extra block count to i before continue, so
                // the loop's own i++ lands on the next record. A 48-byte record uses 2 + 1 = 3
                // blocks, a 112-byte record 6 + 1 = 7, and a 176-byte record 10 + 1 = 11. Every
                // exit path of a multi-block case must add the same amount, or later records are
                // read from the middle of this one.
                for (i = 0; i < TotalBlockNum; i++)
                {
                    if (i > packageCount * 300)
                    {
                        //每300筆歇 10 ms
                        packageCount++;

                        Thread.Sleep(10);

                    }
                    // The tag is the first byte of the block and selects the record's length and
                    // layout. Every branch of the switch ends in continue, so each case stands
                    // alone.
                    tag = FileData[144 + i * 16];
                    switch (tag)
                    {
                        // Single-block records: byte 0 is the tag, bytes 1 to 6 are an identifier
                        // written as 12 uppercase hex digits, and bytes 7 to 12 are year, month,
                        // day, hour, minute and second.
                        case 0x01://上號--DATA,1
                        case 0x05://標準記錄--DATA,5
                        case 0x06://周期停留標籤記錄--DATA,6
                        case 0x0A://周期停留模式記錄--DATA,10
                        #region  上號--DATA,1   標準記錄--DATA,5  周期停留標籤記錄--DATA,6 周期停留模式記錄--DATA,10
                            tmp = new byte[16];
                            // For a one-block record this check always passes, since i <
                            // TotalBlockNum already keeps the block inside the file.
                            if (i * 16 + 144 + tmp.Length <= FileData.Length)
                            {
                                Array.Copy(FileData, i * 16 + 144, tmp, 0, tmp.Length);

                                fileName.Remove(0, fileName.Length);
                                rt.Remove(0, rt.Length);
                                // BitConverter.ToString turns the 16 bytes into 16 uppercase hex
                                // pairs joined by dashes, so ft[n] is byte n written as two
                                // characters.
                                string fileData = BitConverter.ToString(tmp);
                                string[] ft = fileData.Split('-');

                                // The identifier is the hex text of bytes 1 to 6. For example,
                                // bytes 0A 0B 0C 0D 0E 0F give 0A0B0C0D0E0F.
                                fileName.Append(ft[1]).Append(ft[2]).Append(ft[3]).Append(ft[4]).Append(ft[5]).Append(ft[6]);
                                // Time bytes are taken by their hex digits, so a byte 0x12 becomes
                                // 12. Each byte is therefore expected to carry its value as two
                                // decimal digits.
                                rt.Append(ft[7]).Append("-"); 
                                rt.Append(ft[8]).Append("-");
                                rt.Append(ft[9]).Append(" "); 
                                rt.Append(ft[10]).Append(":"); 
                                rt.Append(ft[11]).Append(":"); 
                                rt.Append(ft[12]);

                                DateTime Test;
                                // The 20 prefix turns the year into four digits, and TryParse
                                // follows the current culture. A time byte containing a hex
                                // letter, such as 0x1A giving 1A, fails to parse, and the block is
                                // dropped without output. The parsed value itself is not used.
                                if (DateTime.TryParse("20" + rt.ToString(), out  Test) == false)
                                    continue;

                                haveRec = true;
                                // The output line holds the tag as two hex digits, the identifier,
                                // and the full timestamp with the 20 prefix.
                                sbFileContent.AppendLine(String.Format("{0:X2}", tag) + "," + fileName + ",20" + rt);
                                Records_Total++;
                            }
                            continue;
                        #endregion
                        // Single-block records whose identifier is bytes 1 to 6 read as ASCII text
                        // with NUL padding trimmed, rather than as hex. The time sits in bytes 7
                        // to 12 as in the previous group.
                        case 0x02://註冊--DATA,2
                        case 0x07://標準附地址--DATA,7
                        case 0x0B://周期停留標籤記錄附位置資料--DATA,11
                        case 0x0C://周期停留模式記錄附位置資料--DATA,12
                        case 0x10://周期停留模式記錄附地址--DATA,16
                        #region 註冊--DATA,2  標準附地址--DATA,7  周期停留標籤記錄附位置資料--DATA,11 周期停留模式記錄附位置資料--DATA,12 周期停留模式記錄附地址--DATA,16

                            tmp = new byte[16];
                            if (i * 16 + 144 + tmp.Length <= FileData.Length)
                            {
                                Array.Copy(FileData, i * 16 + 144, tmp, 0, tmp.Length);
                                byte[] comTmp = new byte[6];
                                Array.Copy(tmp, 1, comTmp, 0, comTmp.Length);

                                fileName.Remove(0, fileName.Length);
                                rt.Remove(0, rt.Length);
                                string fileData = BitConverter.ToString(tmp);
                                string[] ft = fileData.Split('-');

                                // Only NUL characters are trimmed, so spaces inside or around the
                                // identifier stay in the output.
                                string com = System.Text.Encoding.ASCII.GetString(comTmp).Trim('\0');
                                fileName.Append(com);
                                rt.Append(ft[7]).Append("-");
                                rt.Append(ft[8]).Append("-");
                                rt.Append(ft[9]).Append(" ");
                                rt.Append(ft[10]).Append(":");
                                rt.Append(ft[11]).Append(":");
                                rt.Append(ft[12]);

                                DateTime Test;
                                if (DateTime.TryParse("20" + rt.ToString(), out  Test) == false)
                                    continue;

                                haveRec = true;
                                sbFileContent.AppendLine(String.Format("{0:X2}", tag) + "," + fileName + ",20" + rt);
                                Records_Total++;
                            }
                            continue;
                        #endregion
                        // Tags 0x03 and 0x08 shift the layout by one byte: a 7-byte ASCII
                        // identifier in bytes 1 to 7, and the time in bytes 8 to 13.
                        case 0x03://離開記錄--DATA,3
                        case 0x08://標準止步員工臨電子部分記錄--DATA,8
                            tmp = new byte[16];
                            if (i * 16 + 144 + tmp.Length <= FileData.Length)
                            {
                                Array.Copy(FileData, i * 16 + 144, tmp, 0, tmp.Length);
                                byte[] comTmp = new byte[7];
                                Array.Copy(tmp, 1, comTmp, 0, comTmp.Length);

                                fileName.Remove(0, fileName.Length);
                                rt.Remove(0, rt.Length);
                                string fileData = BitConverter.ToString(tmp);
                                string[] ft = fileData.Split('-');

                                // Trim() without arguments removes white space rather than NUL
                                // characters, unlike the other identifier cases.
                                string com = System.Text.Encoding.ASCII.GetString(comTmp).Trim();
                                fileName.Append(com);
                                rt.Append(ft[8]).Append("-");
                                rt.Append(ft[9]).Append("-");
                                rt.Append(ft[10]).Append(" ");
                                rt.Append(ft[11]).Append(":");
                                rt.Append(ft[12]).Append(":");
                                rt.Append(ft[13]);

                              
                                DateTime Test;
                                if (DateTime.TryParse("20" + rt.ToString(), out  Test) == false)
                                    continue;

                                haveRec = true;
                                sbFileContent.AppendLine(String.Format("{0:X2}", tag) + "," + fileName + ",20" + rt);
                                Records_Total++;
                            }
                            continue;
                        // Tag 0x04 uses the same layout as the 0x02 group: an ASCII identifier in
                        // bytes 1 to 6 and the time in bytes 7 to 12.
                        case 0x04://標準止步時臨電子部分記錄--DATA,4
                            tmp = new byte[16];
                            if (i * 16 + 144 + tmp.Length <= FileData.Length)
                            {
                                Array.Copy(FileData, i * 16 + 144, tmp, 0, tmp.Length);
                                byte[] comTmp = new byte[6];
                                Array.Copy(tmp, 1, comTmp, 0, comTmp.Length);

                                fileName.Remove(0, fileName.Length);
                                rt.Remove(0, rt.Length);
                                string fileData = BitConverter.ToString(tmp);
                                string[] ft = fileData.Split('-');

                                string com = System.Text.Encoding.ASCII.GetString(comTmp).Trim('\0');
                                fileName.Append(com);
                                rt.Append(ft[7]).Append("-");
                                rt.Append(ft[8]).Append("-");
                                rt.Append(ft[9]).Append(" "); 
                                rt.Append(ft[10]).Append(":"); 
                                rt.Append(ft[11]).Append(":"); 
                                rt.Append(ft[12]);

                                DateTime Test;
                                if (DateTime.TryParse("20" + rt.ToString(), out  Test) == false)
                                    continue;

                                haveRec = true;
                                sbFileContent.AppendLine(String.Format("{0:X2}", tag) + "," + fileName + ",20" + rt);
                                Records_Total++;
                            }
                            continue;
                        // Tags 0x09 and 0x11 carry an 8-byte ASCII identifier in bytes 1 to 8 and
                        // the time in bytes 9 to 14; byte 15 is not read.
                        case 0x09://分組點察巡點--DATA,9
                        case 0x11://護照檔案校驗碼--DATA,17
                            tmp = new byte[16];
                            if (i * 16 + 144 + tmp.Length <= FileData.Length)
                            {
                                Array.Copy(FileData, i * 16 + 144, tmp, 0, tmp.Length);
                                byte[] comTmp = new byte[8];
                                Array.Copy(tmp, 1, comTmp, 0, comTmp.Length);

                                fileName.Remove(0, fileName.Length);
                                rt.Remove(0, rt.Length);
                                string fileData = BitConverter.ToString(tmp);
                                string[] ft = fileData.Split('-');

                                string com = System.Text.Encoding.ASCII.GetString(comTmp).Trim('\0');
                                fileName.Append(com);
                                rt.Append(ft[9]).Append("-");
                                rt.Append(ft[10]).Append("-");
                                rt.Append(ft[11]).Append(" ");
                                rt.Append(ft[12]).Append(":");
                                rt.Append(ft[13]).Append(":");
                                rt.Append(ft[14]);

                                DateTime Test;
                                if (DateTime.TryParse("20" + rt.ToString(), out  Test) == false)
                                    continue;

                                haveRec = true;
                                sbFileContent.AppendLine(String.Format("{0:X2}", tag) + "," + fileName + ",20" + rt);
                                Records_Total++;
                            }
                            continue;
                        // Three-block, 48-byte records: bytes 1 to 32 are a text comment, bytes 33
                        // to 38 the time as hex pairs, and bytes 39 and 40 a big-endian count. The
                        // identifier column holds a direction word chosen by tag.
                        case 0x0D://-- DATA,13 OUTGOING
                        case 0x0E://-- DATA,14 INCOMING
                        case 0x0F://-- DATA,15 UNAUTHORIZED
                            tmp = new byte[48];
                            // When the record would run past the end of the file it is skipped,
                            // but the i += 2 below still runs, so block counting stays aligned.
                            if (i * 16 + 144 + tmp.Length <= FileData.Length)
                            {
                                Array.Copy(FileData, i * 16 + 144, tmp, 0, tmp.Length);
                                byte[] comTmp = new byte[32];
                                Array.Copy(tmp, 1, comTmp, 0, comTmp.Length);
                                string fileData = System.Text.Encoding.ASCII.GetString(comTmp);
                                // Only NUL padding is trimmed; the comment text goes into the
                                // output line as it stands.
                                string comment = fileData.Trim('\0');

                                fileName.Remove(0, fileName.Length);
                                if (tag == 0x0D)
                                    fileName.Append("OUTGOING");
                                else if (tag == 0x0E)
                                    fileName.Append("INCOMING");
                                else
                                    fileName.Append("UNAUTHORIZED");
                                byte[] temp = new byte[6];
                                Array.Copy(tmp, 33, temp, 0, temp.Length);
                                // The time has its own 6-byte array, so wTime[0] is byte 33 of the
                                // record. This differs from the single-block cases, where ft[n] is
                                // byte n.
                                string times = BitConverter.ToString(temp);
                                string[] wTime = times.Split('-');

                                rt.Remove(0, rt.Length);
                                rt.Append(wTime[0]).Append("-");
                                rt.Append(wTime[1]).Append("-");
                                rt.Append(wTime[2]).Append(" ");
                                rt.Append(wTime[3]).Append(":");
                                rt.Append(wTime[4]).Append(":");
                                rt.Append(wTime[5]);
                                // Bytes 39 and 40 are read with the first byte high. For example,
                                // 0x01 0x2C gives 1*256+44 = 300.
                                int points = tmp[39] * 256 + tmp[40];

                              
                                DateTime Test;

                                if (DateTime.TryParse("20" + rt.ToString(), out  Test) == false)
                                {
                                    // A bad time still steps over the two extra blocks, the same
                                    // as the normal exit at the end of this case.
                                    i += 2;
                                    continue;
                                }

                                haveRec = true;
                                // This line has two more columns than the single-block lines: the
                                // comment and the count.
                                sbFileContent.AppendLine(String.Format("{0:X2}", tag) + "," + fileName + ",20" + rt + "," + comment + "," + points.ToString());
                                Records_Total++;
                            }
                            i += 2;
                            continue;
                        // A 176-byte, 11-block record: bytes 1 to 15 are an ASCII device time,
                        // bytes 16 to 143 an NMEA RMC sentence, and bytes 172 to 175 a speed read
                        // through byteToInt. The identifier column is the constant GPS.
                        case 0x47://GPS，標準止步-- DATA,7(item 1-10)，10
                        #region GPS，標準止步-- DATA,7(item 1-10)，10

                            // tmp holds the whole record, so the offsets below count from the
                            // record start, not from the file start.
                            tmp = new byte[176];
                            if (i * 16 + 144 + tmp.Length <= FileData.Length)
                            {
                                Array.Copy(FileData, i * 16 + 144, tmp, 0, tmp.Length);
                                byte[] Temp = new byte[15];
                                Array.Copy(tmp, 1, Temp, 0, Temp.Length);

                                rt.Remove(0, rt.Length);
                                string GPSData = System.Text.Encoding.ASCII.GetString(Temp);
                                string TimeDate = GPSData.Trim('\0');
                                // A time field shorter than the 14 characters read below is skipped.
                                if (TimeDate.Length < 14)
                                {
                                    // Every exit from this case adds 10, the same as its normal
                                    // end, so the next record starts 11 blocks later.
                                    i += 10;
                                    continue;
                                }
                                // Digits are taken in pairs as yyMMddHHmmss. A seventh pair is
                                // passed, but the format has only six placeholders, so that pair
                                // does not appear in the result.
                                string GPSTime = string.Format("{0}-{1}-{2} {3}:{4}:{5}"
                                    , TimeDate.Substring(00, 2), TimeDate.Substring(02, 2),
                                    TimeDate.Substring(04, 2), TimeDate.Substring(06, 2),
                                    TimeDate.Substring(08, 2), TimeDate.Substring(10, 2),
                                    TimeDate.Substring(12, 2));
                                rt.Append(GPSTime);

                                DateTime Test;
                                // The device time must parse after the 20 prefix; otherwise the
                                // record is dropped.
                                if (DateTime.TryParse("20" + rt.ToString(), out  Test) == false)
                                {
                                    i += 10;
                                    continue;
                                }

                                // The RMC text has its NUL padding trimmed and is split on commas.
                                // In this sentence, field 1 is the UTC time hhmmss, 2 the status,
                                // 3 and 4 the latitude and its hemisphere, 5 and 6 the longitude
                                // and its hemisphere, 7 the speed in knots, and 9 the date ddmmyy.
                                byte[] bGprmc = new byte[128];
                                Array.Copy(tmp, 16, bGprmc, 0, bGprmc.Length);
                                string sGprmc = System.Text.Encoding.ASCII.GetString(bGprmc);
                                string strGprmc = sGprmc.Trim('\0');

                                string[] aryGprmc = strGprmc.Split(',');

                                // A record with fewer than 10 fields, or a status other than A, is
                                // dropped. In RMC, A marks a valid fix, so void fixes never reach
                                // the output.
                                if (aryGprmc.Length < 10 || aryGprmc[2] != "A")
                                {
                                    i += 10;
                                    continue;
                                }

                                // Reorders the RMC date ddmmyy and time hhmmss into yy-mm-dd
                                // hh:mm:ss; Substring(4) takes everything after the first four
                                // date characters. A field that is too short makes Substring
                                // throw. That ends the whole decode in the catch below, and
                                // records gathered so far are not written.
                                string sdate = string.Format("{0}-{1}-{2} {3}:{4}:{5}",
                                    aryGprmc[9].Substring(4), aryGprmc[9].Substring(2, 2),
                                    aryGprmc[9].Substring(0, 2), aryGprmc[1].Substring(0, 2),
                                    aryGprmc[1].Substring(2, 2), aryGprmc[1].Substring(4, 2));

                              
                                // The satellite date and time must parse as well; they become the
                                // second timestamp column.
                                if (DateTime.TryParse("20" + sdate.ToString(), out  Test) == false)
                                {
                                    i += 10;
                                    continue;
                                }

                                // Latitude comes as ddmm.mmmm: the two digits before the dot and
                                // everything after them are minutes, and the rest is degrees. For
                                // 2502.5000, decPos is 4, minutes are 02.5000 and degrees are 25,
                                // giving 25 + 2.5/60 = 25.0417. An empty hemisphere, or a value of
                                // two characters or fewer, gives 0. A value without a dot makes
                                // Substring throw.
                                double GGAlat = 0;
                                if (aryGprmc[4].Length > 0 && aryGprmc[3].Length > 2)
                                {
                                    int decPos = aryGprmc[3].IndexOf(".");
                                    string declat = aryGprmc[3].Substring(decPos - 2);
                                    string intlat = aryGprmc[3].Substring(0, aryGprmc[3].Length - declat.Length);
                                    GGAlat = double.Parse(intlat) + (double.Parse(declat)) / 60;
                                }
                                else
                                    GGAlat = 0.0;

                                if (aryGprmc[4] == "S") //南半球為負值
                                    GGAlat *= -1.0;


                                // Longitude uses the same split on dddmm.mmmm. For example,
                                // 12130.0000 gives degrees 121 and minutes 30.0000, so 121.5,
                                // which is made negative for W.
                                double GGAlon = 0;
                                if (aryGprmc[6].Length > 0 && aryGprmc[5].Length > 2)
                                {
                                    int decPos = aryGprmc[5].IndexOf(".");
                                    string declon = aryGprmc[5].Substring(decPos - 2);
                                    string intlon = aryGprmc[5].Substring(0, aryGprmc[5].Length - declon.Length);
                                    GGAlon = double.Parse(intlon) + (double.Parse(declon)) / 60;
                                }
                                else
                                    GGAlon = 0.0;

                                if (aryGprmc[6] == "W") //西半球為負值
                                    GGAlon *= -1.0;

                                // For example, 10 knots gives 10 * 1.852 = 18.52. double.Parse
                                // follows the current culture, and an empty speed field throws
                                // into the catch.
                                double GGAspeed = double.Parse(aryGprmc[7]) * 1.852;//knot to km/h

                                // The device's own speed fills the last four bytes of the 176-byte
                                // record and is converted by byteToInt.
                                byte[] biSpeed = new byte[4];
                                Array.Copy(tmp, 172, biSpeed, 0, 4);
                                int GPSSpeed = byteToInt(ref biSpeed);

                                fileName.Remove(0, fileName.Length);
                                fileName.Append("GPS");

                                haveRec = true;
                                // GPS lines hold the tag, GPS, device time, satellite time,
                                // latitude, longitude, speed in km/h and the device speed. The
                                // doubles are written with the current culture's ToString.
                                sbFileContent.AppendLine(String.Format("{0:X2}", tag) + "," + fileName + ",20" + rt + ",20" + sdate
                                    + "," + GGAlat.ToString() + "," + GGAlon.ToString() + "," + GGAspeed.ToString() + "," + GPSSpeed.ToString());
                                Records_Total++;
                            }
                            // This normal exit is also reached when the record would run past the
                            // end of the file; it steps over the 10 extra blocks.
                            i += 10;                        
                            continue;
                        #endregion
                        //要解析的是DATA,6    標準記錄【主要解析欄位】

                        case 0x50://GPG標準記錄-- DATA,6
                        #region GPG標準記錄-- DATA,6

                            // A 112-byte, 7-block variant of 0x47: the same ASCII time in bytes 1
                            // to 15, RMC text in bytes 16 to 107, and only byte 108 taken as the
                            // device speed.
                            tmp = new byte[112];
                            if (i * 16 + 144 + tmp.Length <= FileData.Length)
                            {

                                Array.Copy(FileData, i * 16 + 144, tmp, 0, tmp.Length);
                                byte[] Temp = new byte[15];
                                Array.Copy(tmp, 1, Temp, 0, Temp.Length);

                                rt.Remove(0, rt.Length);
                                string GPSData = System.Text.Encoding.ASCII.GetString(Temp);
                                string TimeDate = GPSData.Trim('\0');
                                // A time field shorter than the 14 characters read below is skipped.
                                if (TimeDate.Length < 14)
                                {
                                    // Every exit of this case adds 6, so the next record starts 7
                                    // blocks after this one.
                                    i += 6;
                                    continue;
                                }
                                string GPSTime = string.Format("{0}-{1}-{2} {3}:{4}:{5}"
                                    , TimeDate.Substring(00, 2), TimeDate.Substring(02, 2),
                                    TimeDate.Substring(04, 2), TimeDate.Substring(06, 2),
                                    TimeDate.Substring(08, 2), TimeDate.Substring(10, 2),
                                    TimeDate.Substring(12, 2));
                                rt.Append(GPSTime);

                                DateTime Test;
                                if (DateTime.TryParse("20" + rt.ToString(), out  Test) == false)
                                {
                                    i += 6;
                                    continue;
                                }

                                // The 92 bytes cover record bytes 16 to 107 and stop just before
                                // the speed byte at 108.
                                byte[] bGprmc = new byte[92];
                                Array.Copy(tmp, 16, bGprmc, 0, bGprmc.Length);
                                string sGprmc = System.Text.Encoding.ASCII.GetString(bGprmc);
                                string strGprmc = sGprmc.Trim('\0');

                                string[] aryGprmc = strGprmc.Split(',');

                                // These are the same field-count, status and date checks as for
                                // 0x47, each skipping 6 extra blocks on failure.
                                if (aryGprmc.Length < 10 || aryGprmc[2] != "A")
                                {
                                    i += 6;
                                    continue;
                                }

                                string sdate = string.Format("{0}-{1}-{2} {3}:{4}:{5}",
                                    aryGprmc[9].Substring(4), aryGprmc[9].Substring(2, 2),
                                    aryGprmc[9].Substring(0, 2), aryGprmc[1].Substring(0, 2),
                                    aryGprmc[1].Substring(2, 2), aryGprmc[1].Substring(4, 2));
                                if (DateTime.TryParse("20" + sdate.ToString(), out  Test) == false)
                                {
                                    i += 6;
                                    continue;
                                }

                                double GGAlat = 0;
                                if (aryGprmc[4].Length > 0 && aryGprmc[3].Length > 2)
                                {
                                    int decPos = aryGprmc[3].IndexOf(".");
                                    string declat = aryGprmc[3].Substring(decPos - 2);
                                    string intlat = aryGprmc[3].Substring(0, aryGprmc[3].Length - declat.Length);
                                    GGAlat = double.Parse(intlat) + (double.Parse(declat)) / 60;
                                }
                                else
                                    GGAlat = 0.0;

                                if (aryGprmc[4] == "S") //南半球為負值
                                    GGAlat *= -1.0;


                                double GGAlon = 0;
                                if (aryGprmc[6].Length > 0 && aryGprmc[5].Length > 2)
                                {
                                    int decPos = aryGprmc[5].IndexOf(".");
                                    string declon = aryGprmc[5].Substring(decPos - 2);
                                    string intlon = aryGprmc[5].Substring(0, aryGprmc[5].Length - declon.Length);
                                    GGAlon = double.Parse(intlon) + (double.Parse(declon)) / 60;
                                }
                                else
                                    GGAlon = 0.0;

                                if (aryGprmc[6] == "W") //西半球為負值
                                    GGAlon *= -1.0;

                                double GGAspeed = double.Parse(aryGprmc[7]) * 1.852;//knot to km/h

                                byte[] biSpeed = new byte[4];
                                Array.Copy(tmp, 108, biSpeed, 0, 4);
                                // Only the first of the four copied bytes is used, so the value
                                // ranges from 0 to 255.
                                int GPSSpeed = biSpeed[0];

                                fileName.Remove(0, fileName.Length);
                                fileName.Append("GPS");

                                haveRec = true;
                                sbFileContent.AppendLine(String.Format("{0:X2}", tag) + "," + fileName + ",20" + rt + ",20" + sdate
                                    + "," + GGAlat.ToString() + "," + GGAlon.ToString() + "," + GGAspeed.ToString() + "," + GPSSpeed.ToString());
                                Records_Total++;
                            }
                            i += 6;                            
                            continue;
                        #endregion
                        // A 176-byte record whose first 16 bytes follow the 0x01 layout: a hex
                        // identifier in bytes 1 to 6 and the time in bytes 7 to 12. The hex
                        // identifier, not GPS, fills the identifier column.
                        case 0x48://GPS標準記錄附位置資料-- DATA,8
                        #region GPS標準記錄附位置資料-- DATA,8

                            tmp = new byte[176];
                            if (i * 16 + 144 + tmp.Length <= FileData.Length)
                            {
                                Array.Copy(FileData, i * 16 + 144, tmp, 0, tmp.Length);

                                fileName.Remove(0, fileName.Length);
                                rt.Remove(0, rt.Length);
                                byte[] biSerialNo = new byte[16];
                                Array.Copy(tmp, 0, biSerialNo, 0, 16);
                                string serialNo = BitConverter.ToString(biSerialNo);
                                string[] sno = serialNo.Split('-');
                                fileName.Append(sno[1]).Append(sno[2]).Append(sno[3]).Append(sno[4]).Append(sno[5]).Append(sno[6]);
                                rt.Append(sno[7]).Append("-");  //Year
                                rt.Append(sno[8]).Append("-");       //Month
                                rt.Append(sno[9]).Append(" ");  //Day
                                rt.Append(sno[10]).Append(":"); //Hour
                                rt.Append(sno[11]).Append(":"); //Minute
                                rt.Append(sno[12]);                 //Second

                                DateTime Test;
                                // A bad device time skips the 10 extra blocks, like every other
                                // exit of this case.
                                if (DateTime.TryParse("20" + rt.ToString(), out  Test) == false)
                                {
                                    i += 10;
                                    continue;
                                }

                                // The RMC text starts at byte 32 here and runs 128 bytes to byte
                                // 159, so bytes 16 to 31 of this record are not read. The speed
                                // again comes from bytes 172 to 175.
                                byte[] bGprmc = new byte[128];
                                Array.Copy(tmp, 32, bGprmc, 0, bGprmc.Length);
                                string sGprmc = System.Text.Encoding.ASCII.GetString(bGprmc);
                                string strGprmc = sGprmc.Trim('\0');

                                string[] aryGprmc = strGprmc.Split(',');

                                if (aryGprmc.Length < 10 || aryGprmc[2] != "A")
                                {
                                    i += 10;
                                    continue;
                                }
                                string sdate = string.Format("{0}-{1}-{2} {3}:{4}:{5}",
                                    aryGprmc[9].Substring(4), aryGprmc[9].Substring(2, 2),
                                    aryGprmc[9].Substring(0, 2), aryGprmc[1].Substring(0, 2),
                                    aryGprmc[1].Substring(2, 2), aryGprmc[1].Substring(4, 2));
                                if (DateTime.TryParse("20" + sdate.ToString(), out  Test) == false)
                                {
                                    i += 10;
                                    continue;
                                }

                                double GGAlat = 0;
                                if (aryGprmc[4].Length > 0 && aryGprmc[3].Length > 2)
                                {
                                    int decPos = aryGprmc[3].IndexOf(".");
                                    string declat = aryGprmc[3].Substring(decPos - 2);
                                    string intlat = aryGprmc[3].Substring(0, aryGprmc[3].Length - declat.Length);
                                    GGAlat = double.Parse(intlat) + (double.Parse(declat)) / 60;
                                }
                                else
                                    GGAlat = 0.0;

                                if (aryGprmc[4] == "S") //南半球為負值
                                    GGAlat *= -1.0;


                                double GGAlon = 0;
                                if (aryGprmc[6].Length > 0 && aryGprmc[5].Length > 2)
                                {
                                    int decPos = aryGprmc[5].IndexOf(".");
                                    string declon = aryGprmc[5].Substring(decPos - 2);
                                    string intlon = aryGprmc[5].Substring(0, aryGprmc[5].Length - declon.Length);
                                    GGAlon = double.Parse(intlon) + (double.Parse(declon)) / 60;
                                }
                                else
                                    GGAlon = 0.0;

                                if (aryGprmc[6] == "W") //西半球為負值
                                    GGAlon *= -1.0;

                                double GGAspeed = double.Parse(aryGprmc[7]) * 1.852;//knot to km/h

                                byte[] biSpeed = new byte[4];
                                Array.Copy(tmp, 172, biSpeed, 0, 4);
                                int GPSSpeed = byteToInt(ref biSpeed);

                                haveRec = true;
                                sbFileContent.AppendLine(String.Format("{0:X2}", tag) + "," + fileName + ",20" + rt + ",20" + sdate
                                    + "," + GGAlat.ToString() + "," + GGAlon.ToString() + "," + GGAspeed.ToString() + "," + GPSSpeed.ToString());
                                Records_Total++;
                            }
                            i += 10;
                            continue;
                        #endregion
                        // The 112-byte version of 0x48 adds an ASCII time in bytes 17 to 31. That
                        // time, not the RMC date, fills the second timestamp column; the RMC date
                        // is only checked for validity. The RMC text is bytes 32 to 107 and the
                        // speed is byte 108.
                        case 0x51://GPG標準記錄附位置資料-- DATA,9
                        #region GPG標準記錄附位置資料-- DATA,9

                            tmp = new byte[112];
                            if (i * 16 + 144 + tmp.Length <= FileData.Length)
                            {
                                Array.Copy(FileData, i * 16 + 144, tmp, 0, tmp.Length);

                                fileName.Remove(0, fileName.Length);
                                rt.Remove(0, rt.Length);
                                byte[] biSerialNo = new byte[16];
                                Array.Copy(tmp, 0, biSerialNo, 0, 16);
                                string serialNo = BitConverter.ToString(biSerialNo);
                                string[] sno = serialNo.Split('-');
                                fileName.Append(sno[1]).Append(sno[2]).Append(sno[3]).Append(sno[4]).Append(sno[5]).Append(sno[6]);
                                rt.Append(sno[7]).Append("-");  //Year
                                rt.Append(sno[8]).Append("-");       //Month
                                rt.Append(sno[9]).Append(" ");  //Day
                                rt.Append(sno[10]).Append(":"); //Hour
                                rt.Append(sno[11]).Append(":"); //Minute
                                rt.Append(sno[12]);                 //Second

                                DateTime Test;
                                if (DateTime.TryParse("20" + rt.ToString(), out  Test) == false)
                                {
                                    i += 6;
                                    continue;
                                }

                                byte[] timeByte = new byte[15];
                                Array.Copy(tmp, 17, timeByte, 0, timeByte.Length);
                                string secondTime = System.Text.Encoding.ASCII.GetString(timeByte);

                                // No length check comes before the Substring calls, so a time
                                // shorter than 14 characters throws and sends the whole upload to
                                // the catch.
                                string strTime = secondTime.Trim('\0');
                                string second = string.Format("{0}-{1}-{2} {3}:{4}:{5}"
                                    , strTime.Substring(00, 2), strTime.Substring(02, 2),
                                    strTime.Substring(04, 2), strTime.Substring(06, 2),
                                    strTime.Substring(08, 2), strTime.Substring(10, 2),
                                    strTime.Substring(12, 2));

                              
                                if (DateTime.TryParse("20" + second.ToString(), out  Test) == false)
                                {
                                    i += 6;
                                    continue;
                                }

                                // The 76 bytes cover record bytes 32 to 107 and end before the
                                // speed byte.
                                byte[] bGprmc = new byte[76];
                                Array.Copy(tmp, 32, bGprmc, 0, bGprmc.Length);
                                string sGprmc = System.Text.Encoding.ASCII.GetString(bGprmc);
                                string strGprmc = sGprmc.Trim('\0');

                                string[] aryGprmc = strGprmc.Split(',');

                                if (aryGprmc.Length < 10 || aryGprmc[2] != "A")
                                {
                                    i += 6;
                                    continue;
                                }
                                string sdate = string.Format("{0}-{1}-{2} {3}:{4}:{5}",
                                    aryGprmc[9].Substring(4), aryGprmc[9].Substring(2, 2),
                                    aryGprmc[9].Substring(0, 2), aryGprmc[1].Substring(0, 2),
                                    aryGprmc[1].Substring(2, 2), aryGprmc[1].Substring(4, 2));

                                if (DateTime.TryParse("20" + sdate.ToString(), out  Test) == false)
                                {
                                    i += 6;
                                    continue;
                                }

                                double GGAlat = 0;
                                if (aryGprmc[4].Length > 0 && aryGprmc[3].Length > 2)
                                {
                                    int decPos = aryGprmc[3].IndexOf(".");
                                    string declat = aryGprmc[3].Substring(decPos - 2);
                                    string intlat = aryGprmc[3].Substring(0, aryGprmc[3].Length - declat.Length);
                                    GGAlat = double.Parse(intlat) + (double.Parse(declat)) / 60;
                                }
                                else
                                    GGAlat = 0.0;

                                if (aryGprmc[4] == "S") //南半球為負值
                                    GGAlat *= -1.0;


                                double GGAlon = 0;
                                if (aryGprmc[6].Length > 0 && aryGprmc[5].Length > 2)
                                {
                                    int decPos = aryGprmc[5].IndexOf(".");
                                    string declon = aryGprmc[5].Substring(decPos - 2);
                                    string intlon = aryGprmc[5].Substring(0, aryGprmc[5].Length - declon.Length);
                                    GGAlon = double.Parse(intlon) + (double.Parse(declon)) / 60;
                                }
                                else
                                    GGAlon = 0.0;

                                if (aryGprmc[6] == "W") //西半球為負值
                                    GGAlon *= -1.0;

                                double GGAspeed = double.Parse(aryGprmc[7]) * 1.852;//knot to km/h

                                byte[] biSpeed = new byte[4];
                                Array.Copy(tmp, 108, biSpeed, 0, 4);
                                int GPSSpeed = biSpeed[0];

                                haveRec = true;
                                sbFileContent.AppendLine(String.Format("{0:X2}", tag) + "," + fileName + ",20" + rt + ",20" + second
                                    + "," + GGAlat.ToString() + "," + GGAlon.ToString() + "," + GGAspeed.ToString() + "," + GPSSpeed.ToString());
                                Records_Total++;
                            }
                            i += 6;
                            continue;
                        #endregion
                        // 176-byte records for tags 0x49, 0x4B and 0x4C: an ASCII identifier in
                        // bytes 1 to 6, the time in bytes 7 to 12, RMC text at 32 to 159, and the
                        // speed from bytes 172 to 175 through byteToInt.
                        case 0x49://GLG標準記錄-- DATA,9
                        case 0x4b://GNG標準記錄-- DATA,11
                        case 0x4c://GAG標準記錄-- DATA,12
                        #region GLG,GNG,GAG標準記錄-- DATA,9,DATA,11,DATA,12

                            tmp = new byte[176];
                            if (i * 16 + 144 + tmp.Length <= FileData.Length)
                            {
                                Array.Copy(FileData, i * 16 + 144, tmp, 0, tmp.Length);
                                byte[] comTmp = new byte[6];
                                Array.Copy(tmp, 1, comTmp, 0, comTmp.Length);

                                fileName.Remove(0, fileName.Length);
                                rt.Remove(0, rt.Length);
                                byte[] biSerialNo = new byte[16];
                                Array.Copy(tmp, 0, biSerialNo, 0, 16);
                                string serialNo = BitConverter.ToString(biSerialNo);

                                //for record data
                                string fileData = BitConverter.ToString(tmp);

                                // ft covers the hex pairs of the whole 176-byte record, but only
                                // pairs 7 to 12 are read from it.
                                string[] ft = fileData.Split('-');

                                string com = System.Text.Encoding.ASCII.GetString(comTmp).Trim('\0');
                                fileName.Append(com);
                                rt.Append(ft[7]).Append("-");
                                rt.Append(ft[8]).Append("-");
                                rt.Append(ft[9]).Append(" ");
                                rt.Append(ft[10]).Append(":");
                                rt.Append(ft[11]).Append(":");
                                rt.Append(ft[12]);

                                DateTime Test;
                                if (DateTime.TryParse("20" + rt.ToString(), out  Test) == false)
                                {
                                    // Every exit here adds 10, keeping the 11-block step.
                                    i += 10;
                                    continue;
                                }

                                byte[] bGprmc = new byte[128];
                                Array.Copy(tmp, 32, bGprmc, 0, bGprmc.Length);
                                string sGprmc = System.Text.Encoding.ASCII.GetString(bGprmc);
                                string strGprmc = sGprmc.Trim('\0');

                                string[] aryGprmc = strGprmc.Split(',');

                                if (aryGprmc.Length < 10 || aryGprmc[2] != "A")
                                {
                                    i += 10;
                                    continue;
                                }
                                string sdate = string.Format("{0}-{1}-{2} {3}:{4}:{5}",
                                    aryGprmc[9].Substring(4), aryGprmc[9].Substring(2, 2),
                                    aryGprmc[9].Substring(0, 2), aryGprmc[1].Substring(0, 2),
                                    aryGprmc[1].Substring(2, 2), aryGprmc[1].Substring(4, 2));

                                if (DateTime.TryParse("20" + sdate.ToString(), out  Test) == false)
                                {
                                    i += 10;
                                    continue;
                                }

                                double GGAlat = 0;
                                if (aryGprmc[4].Length > 0 && aryGprmc[3].Length > 2)
                                {
                                    int decPos = aryGprmc[3].IndexOf(".");
                                    string declat = aryGprmc[3].Substring(decPos - 2);
                                    string intlat = aryGprmc[3].Substring(0, aryGprmc[3].Length - declat.Length);
                                    GGAlat = double.Parse(intlat) + (double.Parse(declat)) / 60;
                                }
                                else
                                    GGAlat = 0.0;

                                if (aryGprmc[4] == "S") //南半球為負值
                                    GGAlat *= -1.0;


                                double GGAlon = 0;
                                if (aryGprmc[6].Length > 0 && aryGprmc[5].Length > 2)
                                {
                                    int decPos = aryGprmc[5].IndexOf(".");
                                    string declon = aryGprmc[5].Substring(decPos - 2);
                                    string intlon = aryGprmc[5].Substring(0, aryGprmc[5].Length - declon.Length);
                                    GGAlon = double.Parse(intlon) + (double.Parse(declon)) / 60;
                                }
                                else
                                    GGAlon = 0.0;

                                if (aryGprmc[6] == "W") //西半球為負值
                                    GGAlon *= -1.0;

                                double GGAspeed = double.Parse(aryGprmc[7]) * 1.852;//knot to km/h

                                byte[] biSpeed = new byte[4];
                                Array.Copy(tmp, 172, biSpeed, 0, 4);
                                int GPSSpeed = byteToInt(ref biSpeed);

                                haveRec = true;
                                sbFileContent.AppendLine(String.Format("{0:X2}", tag) + "," + fileName + ",20" + rt + ",20" + sdate
                                    + "," + GGAlat.ToString() + "," + GGAlon.ToString() + "," + GGAspeed.ToString() + "," + GPSSpeed.ToString());
                                Records_Total++;
                            }
                            i += 10;
                            continue;
                        #endregion
                        // 112-byte records for tags 0x52, 0x54 and 0x55: an ASCII identifier in
                        // bytes 1 to 6, the time in 7 to 12, a second ASCII time at 17 to 31 that
                        // fills the second timestamp column, RMC text at 32 to 107, and the speed
                        // from byte 108.
                        case 0x52://GQG標準記錄-- DATA,10
                        case 0x54://GTG標準記錄-- DATA,12
                        case 0x55://GUG標準記錄-- DATA,13
                        #region GQG,GTG,GUG標準記錄-- DATA,10,DATA,12,DATA,13

                            tmp = new byte[112];
                            if (i * 16 + 144 + tmp.Length <= FileData.Length)
                            {
                                Array.Copy(FileData, i * 16 + 144, tmp, 0, tmp.Length);

                                byte[] comTmp = new byte[6];
                                Array.Copy(tmp, 1, comTmp, 0, comTmp.Length);

                                fileName.Remove(0, fileName.Length);
                                rt.Remove(0, rt.Length);
                                byte[] biSerialNo = new byte[16];
                                Array.Copy(tmp, 0, biSerialNo, 0, 16);
                                string serialNo = BitConverter.ToString(biSerialNo);

                                //for record data
                                string fileData = BitConverter.ToString(tmp);

                                string[] ft = fileData.Split('-');

                                string com = System.Text.Encoding.ASCII.GetString(comTmp).Trim('\0');
                                fileName.Append(com);
                                rt.Append(ft[7]).Append("-");
                                rt.Append(ft[8]).Append("-");
                                rt.Append(ft[9]).Append(" ");
                                rt.Append(ft[10]).Append(":");
                                rt.Append(ft[11]).Append(":");
                                rt.Append(ft[12]);

                                DateTime Test;
                                if (DateTime.TryParse("20" + rt.ToString(), out  Test) == false)
                                {
                                    i += 6;
                                    continue;
                                }

                                byte[] timeByte = new byte[15];
                                Array.Copy(tmp, 17, timeByte, 0, timeByte.Length);
                                string secondTime = System.Text.Encoding.ASCII.GetString(timeByte);

                                // As in the 0x51 case, a time shorter than 14 characters throws in
                                // Substring and sends the upload to the catch.
                                string strTime = secondTime.Trim('\0');
                                string second = string.Format("{0}-{1}-{2} {3}:{4}:{5}"
                                    , strTime.Substring(00, 2), strTime.Substring(02, 2),
                                    strTime.Substring(04, 2), strTime.Substring(06, 2),
                                    strTime.Substring(08, 2), strTime.Substring(10, 2),
                                    strTime.Substring(12, 2));

                              
                                if (DateTime.TryParse("20" + second.ToString(), out  Test) == false)
                                {
                                    i += 6;
                                    continue;
                                }

                                byte[] bGprmc = new byte[76];
                                Array.Copy(tmp, 32, bGprmc, 0, bGprmc.Length);
                                string sGprmc = System.Text.Encoding.ASCII.GetString(bGprmc);
                                string strGprmc = sGprmc.Trim('\0');

                                string[] aryGprmc = strGprmc.Split(',');

                                if (aryGprmc.Length < 10 || aryGprmc[2] != "A")
                                {
                                    i += 6;
                                    continue;
                                }
                                string sdate = string.Format("{0}-{1}-{2} {3}:{4}:{5}",
                                    aryGprmc[9].Substring(4), aryGprmc[9].Substring(2, 2),
                                    aryGprmc[9].Substring(0, 2), aryGprmc[1].Substring(0, 2),
                                    aryGprmc[1].Substring(2, 2), aryGprmc[1].Substring(4, 2));

                              
                                if (DateTime.TryParse("20" + sdate.ToString(), out  Test) == false)
                                {
                                    i += 6;
                                    continue;
                                }

                                double GGAlat = 0;
                                if (aryGprmc[4].Length > 0 && aryGprmc[3].Length > 2)
                                {
                                    int decPos = aryGprmc[3].IndexOf(".");
                                    string declat = aryGprmc[3].Substring(decPos - 2);
                                    string intlat = aryGprmc[3].Substring(0, aryGprmc[3].Length - declat.Length);
                                    GGAlat = double.Parse(intlat) + (double.Parse(declat)) / 60;
                                }
                                else
                                    GGAlat = 0.0;

                                if (aryGprmc[4] == "S") //南半球為負值
                                    GGAlat *= -1.0;


                                double GGAlon = 0;
                                if (aryGprmc[6].Length > 0 && aryGprmc[5].Length > 2)
                                {
                                    int decPos = aryGprmc[5].IndexOf(".");
                                    string declon = aryGprmc[5].Substring(decPos - 2);
                                    string intlon = aryGprmc[5].Substring(0, aryGprmc[5].Length - declon.Length);
                                    GGAlon = double.Parse(intlon) + (double.Parse(declon)) / 60;
                                }
                                else
                                    GGAlon = 0.0;

                                if (aryGprmc[6] == "W") //西半球為負值
                                    GGAlon *= -1.0;

                                double GGAspeed = double.Parse(aryGprmc[7]) * 1.852;//knot to km/h

                                byte[] biSpeed = new byte[4];
                                Array.Copy(tmp, 108, biSpeed, 0, 4);
                                int GPSSpeed = biSpeed[0];

                                haveRec = true;
                                sbFileContent.AppendLine(String.Format("{0:X2}", tag) + "," + fileName + ",20" + rt + ",20" + second
                                    + "," + GGAlat.ToString() + "," + GGAlon.ToString() + "," + GGAspeed.ToString() + "," + GPSSpeed.ToString());
                                Records_Total++;
                            }
                            i += 6;
                            continue;
                        #endregion
                        // Like the 0x49 group, but with a 7-byte identifier in bytes 1 to 7, which
                        // moves the time to bytes 8 to 13.
                        case 0x4a://GJG標準記錄-- DATA,10
                        #region GJG標準記錄-- DATA,10

                            tmp = new byte[176];
                            if (i * 16 + 144 + tmp.Length <= FileData.Length)
                            {
                                Array.Copy(FileData, i * 16 + 144, tmp, 0, tmp.Length);
                                byte[] comTmp = new byte[7];
                                Array.Copy(tmp, 1, comTmp, 0, comTmp.Length);

                                fileName.Remove(0, fileName.Length);
                                rt.Remove(0, rt.Length);
                                byte[] biSerialNo = new byte[16];
                                Array.Copy(tmp, 0, biSerialNo, 0, 16);
                                string serialNo = BitConverter.ToString(biSerialNo);

                                //for record data
                                string fileData = BitConverter.ToString(tmp);

                                string[] ft = fileData.Split('-');

                                string com = System.Text.Encoding.ASCII.GetString(comTmp).Trim('\0');
                                fileName.Append(com);
                                rt.Append(ft[8]).Append("-");
                                rt.Append(ft[9]).Append("-");
                                rt.Append(ft[10]).Append(" ");
                                rt.Append(ft[11]).Append(":");
                                rt.Append(ft[12]).Append(":");
                                rt.Append(ft[13]);

                              
                                DateTime Test;
                                if (DateTime.TryParse("20" + rt.ToString(), out  Test) == false)
                                {
                                    i += 10;
                                    continue;
                                }

                                byte[] bGprmc = new byte[128];
                                Array.Copy(tmp, 32, bGprmc, 0, bGprmc.Length);
                                string sGprmc = System.Text.Encoding.ASCII.GetString(bGprmc);
                                string strGprmc = sGprmc.Trim('\0');

                                string[] aryGprmc = strGprmc.Split(',');

                                if (aryGprmc.Length < 10 || aryGprmc[2] != "A")
                                {
                                    i += 10;
                                    continue;
                                }
                                string sdate = string.Format("{0}-{1}-{2} {3}:{4}:{5}",
                                    aryGprmc[9].Substring(4), aryGprmc[9].Substring(2, 2),
                                    aryGprmc[9].Substring(0, 2), aryGprmc[1].Substring(0, 2),
                                    aryGprmc[1].Substring(2, 2), aryGprmc[1].Substring(4, 2));

                                if (DateTime.TryParse("20" + sdate.ToString(), out  Test) == false)
                                {
                                    i += 10;
                                    continue;
                                }

                                double GGAlat = 0;
                                if (aryGprmc[4].Length > 0 && aryGprmc[3].Length > 2)
                                {
                                    int decPos = aryGprmc[3].IndexOf(".");
                                    string declat = aryGprmc[3].Substring(decPos - 2);
                                    string intlat = aryGprmc[3].Substring(0, aryGprmc[3].Length - declat.Length);
                                    GGAlat = double.Parse(intlat) + (double.Parse(declat)) / 60;
                                }
                                else
                                    GGAlat = 0.0;

                                if (aryGprmc[4] == "S") //南半球為負值
                                    GGAlat *= -1.0;


                                double GGAlon = 0;
                                if (aryGprmc[6].Length > 0 && aryGprmc[5].Length > 2)
                                {
                                    int decPos = aryGprmc[5].IndexOf(".");
                                    string declon = aryGprmc[5].Substring(decPos - 2);
                                    string intlon = aryGprmc[5].Substring(0, aryGprmc[5].Length - declon.Length);
                                    GGAlon = double.Parse(intlon) + (double.Parse(declon)) / 60;
                                }
                                else
                                    GGAlon = 0.0;

                                if (aryGprmc[6] == "W") //西半球為負值
                                    GGAlon *= -1.0;

                                double GGAspeed = double.Parse(aryGprmc[7]) * 1.852;//knot to km/h

                                byte[] biSpeed = new byte[4];
                                Array.Copy(tmp, 172, biSpeed, 0, 4);
                                int GPSSpeed = byteToInt(ref biSpeed);

                                haveRec = true;
                                sbFileContent.AppendLine(String.Format("{0:X2}", tag) + "," + fileName + ",20" + rt + ",20" + sdate
                                    + "," + GGAlat.ToString() + "," + GGAlon.ToString() + "," + GGAspeed.ToString() + "," + GPSSpeed.ToString());
                                Records_Total++;
                            }
                            i += 10;
                            continue;
                        #endregion
                        // A 112-byte record with a 7-byte identifier in bytes 1 to 7, the time in
                        // 8 to 13, an ASCII time at 17 to 31 used as the second timestamp, and RMC
                        // text at 32 to 107.
                        case 0x53://GSG標準記錄-- DATA,11
                        #region GSG標準記錄-- DATA,11

                            tmp = new byte[112];
                            if (i * 16 + 144 + tmp.Length <= FileData.Length)
                            {
                                Array.Copy(FileData, i * 16 + 144, tmp, 0, tmp.Length);
                                byte[] comTmp = new byte[7];
                                Array.Copy(tmp, 1, comTmp, 0, comTmp.Length);

                                fileName.Remove(0, fileName.Length);
                                rt.Remove(0, rt.Length);
                                byte[] biSerialNo = new byte[16];
                                Array.Copy(tmp, 0, biSerialNo, 0, 16);
                                string serialNo = BitConverter.ToString(biSerialNo);

                                //for record data
                                string fileData = BitConverter.ToString(tmp);

                                string[] ft = fileData.Split('-');

                                string com = System.Text.Encoding.ASCII.GetString(comTmp).Trim('\0');
                                fileName.Append(com);
                                rt.Append(ft[8]).Append("-");
                                rt.Append(ft[9]).Append("-");
                                rt.Append(ft[10]).Append(" ");
                                rt.Append(ft[11]).Append(":");
                                rt.Append(ft[12]).Append(":");
                                rt.Append(ft[13]);

                                DateTime Test;
                                if (DateTime.TryParse("20" + rt.ToString(), out  Test) == false)
                                {
                                    i += 6;
                                    continue;
                                }

                                byte[] timeByte = new byte[15];
                                Array.Copy(tmp, 17, timeByte, 0, timeByte.Length);
                                string secondTime = System.Text.Encoding.ASCII.GetString(timeByte);


                                // A time shorter than 14 characters throws here too and ends the
                                // decode in the catch.
                                string strTime = secondTime.Trim('\0');
                                string second = string.Format("{0}-{1}-{2} {3}:{4}:{5}"
                                    , strTime.Substring(00, 2), strTime.Substring(02, 2),
                                    strTime.Substring(04, 2), strTime.Substring(06, 2),
                                    strTime.Substring(08, 2), strTime.Substring(10, 2),
                                    strTime.Substring(12, 2));

                              
                                if (DateTime.TryParse("20" + second.ToString(), out  Test) == false)
                                {
                                    i += 6;
                                    continue;
                                }

                                byte[] bGprmc = new byte[76];
                                Array.Copy(tmp, 32, bGprmc, 0, bGprmc.Length);
                                string sGprmc = System.Text.Encoding.ASCII.GetString(bGprmc);
                                string strGprmc = sGprmc.Trim('\0');

                                string[] aryGprmc = strGprmc.Split(',');

                                if (aryGprmc.Length < 10 || aryGprmc[2] != "A")
                                {
                                    i += 6;
                                    continue;
                                }

                                // This case does not parse the RMC date and time. A record needs
                                // only the device times, field count and status to pass before its
                                // coordinates are parsed.
                                double GGAlat = 0;
                                if (aryGprmc[4].Length > 0 && aryGprmc[3].Length > 2)
                                {
                                    int decPos = aryGprmc[3].IndexOf(".");
                                    string declat = aryGprmc[3].Substring(decPos - 2);
                                    string intlat = aryGprmc[3].Substring(0, aryGprmc[3].Length - declat.Length);
                                    GGAlat = double.Parse(intlat) + (double.Parse(declat)) / 60;
                                }
                                else
                                    GGAlat = 0.0;

                                if (aryGprmc[4] == "S") //南半球為負值
                                    GGAlat *= -1.0;


                                double GGAlon = 0;
                                if (aryGprmc[6].Length > 0 && aryGprmc[5].Length > 2)
                                {
                                    int decPos = aryGprmc[5].IndexOf(".");
                                    string declon = aryGprmc[5].Substring(decPos - 2);
                                    string intlon = aryGprmc[5].Substring(0, aryGprmc[5].Length - declon.Length);
                                    GGAlon = double.Parse(intlon) + (double.Parse(declon)) / 60;
                                }
                                else
                                    GGAlon = 0.0;

                                if (aryGprmc[6] == "W") //西半球為負值
                                    GGAlon *= -1.0;

                                double GGAspeed = double.Parse(aryGprmc[7]) * 1.852;//knot to km/h

                                byte[] biSpeed = new byte[4];
                                Array.Copy(tmp, 108, biSpeed, 0, 4);
                                // The device speed is the first byte of the four copied, as in the
                                // other 112-byte cases.
                                int GPSSpeed = biSpeed[0];

                                haveRec = true;
                                sbFileContent.AppendLine(String.Format("{0:X2}", tag) + "," + fileName + ",20" + rt + ",20" + second
                                    + "," + GGAlat.ToString() + "," + GGAlon.ToString() + "," + GGAspeed.ToString() + "," + GPSSpeed.ToString());
                                Records_Total++;
                            }
                            i += 6;
                            continue;
                        #endregion
                        // These tags and any unknown tag use up one block only. If such a record
                        // is longer, its later blocks are read as records of their own. Of those,
                        // only blocks whose first byte matches a known tag and whose fields parse
                        // produce output.
                        case 0x4D://標準止步記錄-- DATA,77
                        case 0x4E://周期停留記錄-- DATA,78
                        case 0x4F://安全模式記錄-- DATA,79
                            continue;
                        default:
                            continue;
                    }
                }


                // Forces a full garbage collection once all blocks have been read.
                GC.Collect();

                // Nothing is written when no record was accepted; the input file is still deleted
                // after the try block.
                if (haveRec)
                {
                    Thread.Sleep(10);

                    // The name is made of the company, an underscore, the local time as
                    // yyyyMMddHHmmss, an underscore, a new GUID and .Rec. The GUID gives two
                    // uploads from the same company in the same second different names.
                    string[] CompanyPath = { vInfo.Company.ToString(), "_", DateTime.Now.ToString("yyyyMMddHHmmss"), "_", Guid.NewGuid().ToString(), ".Rec" };
                    txtFilename = String.Concat(CompanyPath);

                    // textFilePath is joined without a separator, so it must end with one.
                    txtFilePath = textFilePath + txtFilename;

                    #region 將新增資料寫入
                    // OpenOrCreate writes from the start of the file; with a new GUID in the name,
                    // the file has not been written before.
                    fstream = new FileStream(txtFilePath, FileMode.OpenOrCreate);
                    swTextFile = new StreamWriter(fstream);

                    // The header block is nine key=value lines. The last one is added without a
                    // line break because WriteLine supplies it.
                    sbCheck.Remove(0, sbCheck.Length);
                    sbCheck.AppendLine("Type=" + vInfo.DeviceName);
                    sbCheck.AppendLine("ReaderID=" + vInfo.SerialNo);
                    sbCheck.AppendLine("Firmware=" + String.Format("{0:X2}", vInfo.Firmware));
                    sbCheck.AppendLine("Hardware=" + String.Format("{0:X2}", vInfo.Hardware));
                    sbCheck.AppendLine("Purchase=" + String.Format("{0:X2}", vInfo.Purchase));
                    // Deadline gets the same 20 prefix as the record times.
                    sbCheck.AppendLine("Deadline=20" + vInfo.Deadline);
                    sbCheck.AppendLine("IMEI=" + vInfo.IMEI);
                    sbCheck.AppendLine("Model=" + vInfo.Module);
                    sbCheck.Append("FromIP=" + vInfo.IP);

                    

                    swTextFile.WriteLine(sbCheck);
                    // Records=, Download_Time (the local time of writing) and UserType follow the
                    // header, then every record line. The record text already ends with a newline,
                    // so WriteLine leaves one blank line at the end of the file.
                    swTextFile.WriteLine("Records=" + Records_Total.ToString());
                    swTextFile.WriteLine("Download_Time=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    swTextFile.WriteLine("UserType=" + String.Format("{0:X2}", vInfo.UserType));
                    swTextFile.WriteLine(sbFileContent.ToString());                    
                    // Closing the writer flushes its buffered text into the file before the stream
                    // is released.
                    swTextFile.Close();
                    fstream.Close();
                    #endregion


                    sbCheck.Remove(0, sbCheck.Length);
                    sbFileContent.Remove(0, sbFileContent.Length);

                    haveRec = false;
                    #region 公司名稱含不合法字元時，複製一份到錯誤資料夾
                    // When the company name had characters replaced, the output is copied under
                    // the same name into ErrPath, which is also joined without a separator. The
                    // original stays in textFilePath.
                    if (exMark == true)
                        File.Copy(txtFilePath, ErrPath + txtFilename, true);
                    exMark = false;

                    #endregion
                }
                }
                catch (Exception)
                {
                    // Any exception from the decoding or writing above lands here. The upload is
                    // copied to HttpErrFiles under its own file name, overwriting an earlier copy,
                    // and no exception detail is kept.
                    File.Copy(binFile, HttpErrFiles + "\\" + AnalysisFinishFilePath[AnalysisFinishFilePath.Length - 1].ToString(), true);
                }
                // This runs after both success and failure, unless the copy in the catch throws,
                // so a decoded or failed upload is removed from its input location.
                File.Delete(binFile);
            }
        }
        #endregion
    
    }
}
