/*
 * Turns one uploaded reader dump into text .Rec files or, for device type 15, into converted .BIN
 * copies queued for later handling. The 64-byte file header supplies the device type at offset
 * 0x10, a source IPv4 address, a device ID and a user name. The body after offset 0x40 is walked
 * in 8-byte blocks. In the decoding path, head and msg collect one group's header lines and record
 * lines. Each group is flushed to a file under textFilePath when the next FF FF FB header block
 * appears or the body ends. The device-type-15 path adds its new file to myBinListV9 under a
 * Monitor lock on that list, so other users of the list must lock the same object.
 */
namespace IP_AcceptServer
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Forms;

    public partial class Form1 : Form
    {
        /// <summary>
        /// Decodes one uploaded reader file, given as a BINFile, into one or more text .Rec files.
        /// The file is read whole into memory. It is deleted once decoded, or moved to the error
        /// folder when it is too short or its decoding fails. Each FF FF FB header found in the
        /// body starts a new group of records. Each group is written to its own .Rec file when the
        /// next header arrives, and the last group is written after the loop.
        /// </summary>
        private void AnalysisFilePath(object objbinFile)
        {
            // Both are set only when a group is flushed. The name is kept separately because the
            // optional copy into ErrPath reuses it with a different folder.
            string recFilePath;
            string recFileName;
            // Becomes true once a record with an accepted timestamp has been appended to msg. A
            // group whose records were all skipped or rejected therefore produces no .Rec file. It
            // is cleared after each flush.
            bool hasPendingRecords = false;
            // ipdlId, ipdlModel and fromIp are derived once from the file header and repeated in
            // the head section of every group written from this file.
            string ipdlId = "";
            string ipdlModel = "";
            string fromIp = null;
            // The cast runs before any try block. An argument that is not a BINFile therefore
            // throws out of the method without anything being moved or deleted.
            BINFile file = (BINFile) objbinFile;
            string binFile = file.binFile;
            // msg collects the current group's Download_Time, Lockstate and tag lines, and head
            // collects its Type through FromIP lines. Both are emptied after each flush so the
            // next group starts empty.
            StringBuilder msg = new StringBuilder();
            StringBuilder head = new StringBuilder();
            // Declared at method scope so the catch handler can dispose the writer of a flush that
            // failed part-way.
            FileStream stream = null;
            StreamWriter writer = null;
            // Set by the device-type switch for types 1, 2, 3, 10, 11, 12 and 13. When true, each
            // .Rec flush waits an extra 1000 ms before writing.
            bool isIpdl = false;
            // Set when the decoded user name contained characters that Path reports as invalid in
            // file names. It triggers a copy of the next written .Rec file into ErrPath and is
            // then cleared. Because it is set only before the block loop, only the first file
            // written from an upload gets that copy.
            bool hadInvalidChars = false;
            // Number of tag lines in the current group, written as Records=, and reset whenever a
            // header block is read. Download_Time lines and FFF8 marker records are not counted.
            int recordCount = 0;
            // A path that does not exist is ignored: nothing is written, moved or deleted.
            if (File.Exists(binFile))
            {
                string baseName = "";
                // baseName is the last path segment up to its first dot, splitting on both slash
                // kinds. For example, a path ending in \in\ABC.part.BIN gives ABC. It becomes the
                // suffix of every output file name.
                string[] pathParts = binFile.Split(new char[] { '\\', '/' });
                string[] nameParts = pathParts[pathParts.Length - 1].ToString().Split(new char[] { '.' });
                baseName = nameParts[0].ToString();
                // The whole upload is read with one Read call into a buffer sized to the file
                // length, and the stream is closed before any decoding starts.
                FileStream inStream = new FileStream(binFile, FileMode.Open, FileAccess.Read);
                byte[] buffer = new byte[inStream.Length];
                inStream.Read(buffer, 0, (int) inStream.Length);
                inStream.Close();
                // 0x40 is the 64-byte file header. A file of 64 bytes or less has no body blocks,
                // so it is copied under its own name into HttpErrFiles, overwriting any earlier
                // copy, and the upload is then deleted.
                if (buffer.Length <= 0x40)
                {
                    File.Copy(binFile, this.HttpErrFiles + @"\" + pathParts[pathParts.Length - 1].ToString(), true);
                    File.Delete(binFile);
                    buffer = null;
                }
                else
                {
                    byte[] chunk;
                    byte[] serialBytes = new byte[2];
                    StringBuilder ipBuilder = new StringBuilder();
                    string userName = null;
                    // rawTagIdLen is the length byte read from each group header. tagIdLen is the
                    // number of hex digits a tag ID keeps after trimming and is written as
                    // TagIDLen. tagIdLen starts at 12 and keeps the last header's value until
                    // another header changes it.
                    byte rawTagIdLen = 0;
                    byte tagIdLen = 12;
                    byte readerType = 0;
                    string readerId = null;
                    string deadline = null;
                    byte recordFlag = 0xff;
                    byte deviceType = 0;
                    // Only whole 8-byte blocks after the header are counted, and trailing bytes
                    // are ignored. A 203-byte file gives (203 - 64) / 8 = 17 blocks, and its last
                    // 3 bytes are never read.
                    int blockCount = (buffer.Length - 0x40) / 8;
                    StringBuilder tagBuilder = new StringBuilder();
                    StringBuilder timeBuilder = new StringBuilder();
                    // Paces long files: each time the block index passes another multiple of 300,
                    // the loop sleeps 10 ms once.
                    int sleepCounter = 1;
                    // Blocks before the first FF FF FB header have no reader type to decode them
                    // with, so the loop skips them until this flag is set.
                    bool headerFound = false;
                    // The device-type byte at offset 0x10 picks the label written as IPDL_MODEL.
                    // Any value above 15 gets the label unknow and is still decoded like the other
                    // non-V9 types.
                    deviceType = buffer[0x10];
                    switch (deviceType)
                    {
                        case 0:
                            ipdlModel = "PC";
                            break;

                        case 1:
                            ipdlModel = "IPDL_Ethernet";
                            isIpdl = true;
                            break;

                        case 2:
                            ipdlModel = "IPDL_GPRS";
                            isIpdl = true;
                            break;

                        case 3:
                            ipdlModel = "IPDL_WIFI";
                            isIpdl = true;
                            break;

                        case 4:
                            ipdlModel = "V8-GPRS";
                            break;

                        case 5:
                            ipdlModel = "V6-GPRS-EM";
                            break;

                        case 6:
                            ipdlModel = "V6-GPRS-15693";
                            break;

                        case 7:
                            ipdlModel = "V6-GPRS-M1A";
                            break;

                        case 8:
                            ipdlModel = "V6-GPRS-M1B";
                            break;

                        case 9:
                            ipdlModel = "V6-Bluetooth-15693";
                            break;

                        case 10:
                            ipdlModel = "IPDL_II_2G";
                            isIpdl = true;
                            break;

                        case 11:
                            ipdlModel = "IPDL_II_3G";
                            isIpdl = true;
                            break;

                        case 12:
                            ipdlModel = "IPDL_II_WIFI";
                            isIpdl = true;
                            break;

                        case 13:
                            ipdlModel = "IPDL-II-Ethernet";
                            isIpdl = true;
                            break;

                        case 14:
                            ipdlModel = "VT51S";
                            break;

                        case 15:
                            ipdlModel = "V9_WiFi";
                            break;

                        default:
                            ipdlModel = "unknow";
                            break;
                    }
                    // Device type 15 is not decoded here. BinFileHeadInfo_WifiToHTTPII produces a
                    // new byte image of the file. That image is written as baseName.BIN into both
                    // V9_Data and HttpRecieved with FileMode.Create, replacing any file of that
                    // name. This branch is outside the try block, so a failure before the delete
                    // leaves the upload in place.
                    if (deviceType == 15)
                    {
                        byte[] bytes = this.BinFileHeadInfo_WifiToHTTPII(binFile);
                        stream = null;
                        stream = new FileStream(this.V9_Data + @"\" + baseName + ".BIN", FileMode.Create, FileAccess.Write);
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Close();
                        stream = new FileStream(this.HttpRecieved + @"\" + baseName + ".BIN", FileMode.Create, FileAccess.Write);
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Close();
                        stream = null;
                        Thread.Sleep(100);
                        // The upload is deleted only after both copies have been written. Only the
                        // V9_Data copy is queued.
                        File.Delete(binFile);
                        ArrayList binList;
                        // Monitor.Enter and Monitor.Exit on the list object itself guard the Add.
                        // Exit is in finally, so an exception from Add still releases the lock.
                        Monitor.Enter(binList = myBinListV9);
                        try
                        {
                            myBinListV9.Add(this.V9_Data + @"\" + baseName + ".BIN");
                        }
                        finally
                        {
                            Monitor.Exit(binList);
                        }
                        buffer = null;
                    }
                    else
                    {
                        // The upload is deleted once it is decoded. An exception while decoding
                        // closes the open .Rec file and copies the upload to the error folder.
                        try
                        {
                        ipBuilder.Remove(0, ipBuilder.Length);
                        // The sender's IPv4 address is bytes 0x11 to 0x14 printed as dotted
                        // decimal, so the bytes C0 A8 01 0A give 192.168.1.10.
                        ipBuilder.Append(buffer[0x11].ToString()).Append(".").Append(buffer[0x12].ToString()).Append(".").Append(buffer[0x13].ToString()).Append(".").Append(buffer[20].ToString());
                        fromIp = ipBuilder.ToString();
                        byte[] idBytes = new byte[8];
                        Array.Copy(buffer, 0x18, idBytes, 0, 8);
                        StringBuilder idBuilder = new StringBuilder();
                        // The device ID comes from the 8 bytes at 0x18. Characters 8 to 11 of
                        // their hex string are bytes 4 and 5. Bytes 6 and 7 form a big-endian
                        // number padded with leading zeros to five digits. For bytes 4 to 7 of 12
                        // 34 00 2A the ID is 1234-00042: 0x002A is 42, which is two digits long,
                        // so the loop adds zeros for j = 5, 4 and 3.
                        string idHex = BitConverter.ToString(idBytes).Replace("-", "");
                        idBuilder.Append(idHex.Substring(8, 4));
                        idBuilder.Append("-");
                        int serialNumber = (idBytes[6] * 0x100) + idBytes[7];
                        int serialLength = serialNumber.ToString().Length;
                        for (int j = 5; j > serialLength; j--)
                        {
                            idBuilder.Append("0");
                        }
                        idBuilder.Append(serialNumber.ToString());
                        ipdlId = idBuilder.ToString();
                        idBytes = null;
                        // The 48 name bytes are the 32 bytes at 0x20 followed by the first 16
                        // bytes of the file.
                        byte[] nameBytes = new byte[0x30];
                        Array.Copy(buffer, 0x20, nameBytes, 0, 0x20);
                        Array.Copy(buffer, 0, nameBytes, 0x20, 0x10);
                        int k;
                        // The name ends at the first zero byte. Every byte after it is zeroed, so
                        // leftover data past the terminator cannot appear in the name.
                        for (k = 0; k < 0x30; k++)
                        {
                            if (nameBytes[k] == 0)
                            {
                                break;
                            }
                        }
                        if (k < 0x30)
                        {
                            for (int m = k; m < 0x30; m++)
                            {
                                nameBytes[m] = 0;
                            }
                        }
                        // Control bytes (including the zero padding), the ASCII characters \ / : *
                        // ? " < > | and _, and 0xFF are all replaced by spaces, and Trim later
                        // removes the padding. Because underscores are removed, the user name
                        // cannot contain the underscore that separates the parts of the .Rec file
                        // name.
                        for (int n = 0; n < 0x30; n++)
                        {
                            if ((nameBytes[n] < 0x20) || (nameBytes[n] == 0x5c) || (nameBytes[n] == 0x2f) || (nameBytes[n] == 0x3a) || (nameBytes[n] == 0x2a) || (nameBytes[n] == 0x3f) || (nameBytes[n] == 0x22) || (nameBytes[n] == 60) || (nameBytes[n] == 0x3e) || (nameBytes[n] == 0x7c) || (nameBytes[n] == 0x5f) || (nameBytes[n] == 0xff))
                            {
                                nameBytes[n] = 0x20;
                            }
                        }
                        // Bytes scoring above 80 on utf8_probability are decoded as UTF-8, and all
                        // others with Encoding.Default, the system's default code page.
                        int utf8Probability = this.utf8_probability(nameBytes);
                        if (utf8Probability > 80)
                        {
                            userName = Encoding.UTF8.GetString(nameBytes).Trim();
                        }
                        else
                        {
                            userName = Encoding.Default.GetString(nameBytes).Trim();
                        }
                        // A second pass runs on the decoded text, because characters produced by
                        // decoding can still be invalid in file names. Each one found is replaced
                        // by a space, and the upload is flagged for the ErrPath copy.
                        foreach (char ch in Path.GetInvalidFileNameChars())
                        {
                            if (userName.IndexOf(ch) != -1)
                            {
                                userName = userName.Replace(ch, ' ');
                                hadInvalidChars = true;
                            }
                        }
                        nameBytes = null;
                        // Tracks whether the current group already has its Download_Time and
                        // Lockstate lines. It is reset on each flush.
                        bool downloadTimeWritten = false;
                        // block counts 8-byte units, and block b starts at byte b * 8 + 0x40.
                        // Header blocks and the 16-byte record layouts advance block an extra step
                        // inside the loop, on top of the increment at the loop's end.
                        int block = 0;
                        while (block < blockCount)
                        {
                            // With block starting at 0, the first sleep comes at block 301, which
                            // raises the threshold to 600. The next comes at 601, and so on.
                            if (block > (sleepCounter * 300))
                            {
                                sleepCounter++;
                                Thread.Sleep(10);
                            }
                            // A group header block starts with FF FF FB. Its byte 3 is the reader
                            // type, byte 4 or 7 the raw tag length, byte 5 a flag, and byte 6
                            // selects the deadline. The reader ID comes from the 8-byte block that
                            // follows.
                            if (((buffer[(block * 8) + 0x40] == 0xff) && (buffer[((block * 8) + 0x40) + 1] == 0xff)) && (buffer[((block * 8) + 0x40) + 2] == 0xfb))
                            {
                                headerFound = true;
                                readerType = buffer[((block * 8) + 0x40) + 3];
                                recordFlag = buffer[((block * 8) + 0x40) + 5];
                                // A value of 1 stamps today's date as year-month-day with no zero
                                // padding, so a single-digit month or day stays one digit. Any
                                // other value gives the fixed text 20FF-FF-FF.
                                if (buffer[((block * 8) + 0x40) + 6] == 1)
                                {
                                    deadline = string.Concat(new object[] { DateTime.Today.Year, "-", DateTime.Today.Month, "-", DateTime.Today.Day });
                                }
                                else
                                {
                                    deadline = "20FF-FF-FF";
                                }
                                // These reader types carry their raw tag length in header byte 7,
                                // and all others in byte 4.
                                if ((readerType == 0x19) || (readerType == 15) || (readerType == 9) || (readerType == 10) || (readerType == 0x18) || (readerType == 0x1a))
                                {
                                    rawTagIdLen = buffer[((block * 8) + 0x40) + 7];
                                }
                                else
                                {
                                    rawTagIdLen = buffer[((block * 8) + 0x40) + 4];
                                }
                                StringBuilder readerIdBuilder = new StringBuilder();
                                int readerSerial = 0;
                                int readerSerialLength = 0;
                                // Types 1, 14, 3, 4, 5 and 6 take an 8-character text ID from
                                // header bytes 8 to 15. Every other type builds a hex-serial ID
                                // from bytes 12 to 15. Both forms require all 16 header bytes to
                                // lie inside the buffer. If they do not, readerId keeps the
                                // previous group's value, or null for the first group.
                                switch (readerType)
                                {
                                    case 1:
                                    case 14:
                                        chunk = new byte[8];
                                        // The same character set as in the user name, except 0xFF,
                                        // becomes spaces. The result is decoded with
                                        // Encoding.Default and trimmed.
                                        if (((block * 8) + 0x40) + 8 + 8 <= buffer.Length)
                                        {
                                            Array.Copy(buffer, ((block * 8) + 0x40) + 8, chunk, 0, 8);
                                            for (int c = 0; c < 8; c++)
                                            {
                                                if ((chunk[c] < 0x20) || (chunk[c] == 0x5c) || (chunk[c] == 0x2f) || (chunk[c] == 0x3a) || (chunk[c] == 0x2a) || (chunk[c] == 0x3f) || (chunk[c] == 0x22) || (chunk[c] == 60) || (chunk[c] == 0x3e) || (chunk[c] == 0x7c) || (chunk[c] == 0x5f))
                                                {
                                                    chunk[c] = 0x20;
                                                }
                                            }
                                            readerId = Encoding.Default.GetString(chunk).Trim();
                                        }
                                        break;

                                    case 2:
                                    case 7:
                                    case 8:
                                        chunk = new byte[2];
                                        // Bytes 12 and 13 give four hex digits, then a dash, then
                                        // bytes 14 and 15 as a big-endian number zero-padded to
                                        // five digits. For example, the bytes 0A 0B 01 00 give
                                        // 0A0B-00256.
                                        if ((((block * 8) + 0x40) + 12) + 4 <= buffer.Length)
                                        {
                                            Array.Copy(buffer, ((block * 8) + 0x40) + 12, chunk, 0, 2);
                                            readerIdBuilder.Append(BitConverter.ToString(chunk).Replace("-", ""));
                                            readerIdBuilder.Append("-");
                                            readerSerial = (buffer[((block * 8) + 0x40) + 14] * 0x100) + buffer[((block * 8) + 0x40) + 15];
                                            readerSerialLength = readerSerial.ToString().Length;
                                            for (int z = 5; z > readerSerialLength; z--)
                                            {
                                                readerIdBuilder.Append("0");
                                            }
                                            serialBytes[0] = buffer[((block * 8) + 0x40) + 14];
                                            serialBytes[1] = buffer[((block * 8) + 0x40) + 15];
                                            readerIdBuilder.Append(readerSerial.ToString());
                                            readerId = readerIdBuilder.ToString();
                                        }
                                        break;

                                    case 3:
                                    case 4:
                                    case 5:
                                    case 6:
                                        chunk = new byte[8];
                                        if ((((block * 8) + 0x40) + 8) + 8 <= buffer.Length)
                                        {
                                            Array.Copy(buffer, ((block * 8) + 0x40) + 8, chunk, 0, 8);
                                            for (int c = 0; c < 8; c++)
                                            {
                                                if ((chunk[c] < 0x20) || (chunk[c] == 0x5c) || (chunk[c] == 0x2f) || (chunk[c] == 0x3a) || (chunk[c] == 0x2a) || (chunk[c] == 0x3f) || (chunk[c] == 0x22) || (chunk[c] == 60) || (chunk[c] == 0x3e) || (chunk[c] == 0x7c) || (chunk[c] == 0x5f))
                                                {
                                                    chunk[c] = 0x20;
                                                }
                                            }
                                            readerId = Encoding.Default.GetString(chunk).Trim();
                                        }
                                        break;

                                    case 9:
                                    case 10:
                                    case 11:
                                    case 12:
                                    case 13:
                                    case 15:
                                    case 0x10:
                                    case 0x11:
                                    case 0x12:
                                    case 0x13:
                                    case 20:
                                    case 0x15:
                                    case 0x16:
                                    case 0x17:
                                    case 0x18:
                                    case 0x19:
                                    case 0x1a:
                                        chunk = new byte[2];
                                        if ((((block * 8) + 0x40) + 12) + 4 <= buffer.Length)
                                        {
                                            Array.Copy(buffer, ((block * 8) + 0x40) + 12, chunk, 0, 2);
                                            readerIdBuilder.Append(BitConverter.ToString(chunk).Replace("-", ""));
                                            readerIdBuilder.Append("-");
                                            readerSerial = (buffer[((block * 8) + 0x40) + 14] * 0x100) + buffer[((block * 8) + 0x40) + 15];
                                            readerSerialLength = readerSerial.ToString().Length;
                                            for (int z = 5; z > readerSerialLength; z--)
                                            {
                                                readerIdBuilder.Append("0");
                                            }
                                            serialBytes[0] = buffer[((block * 8) + 0x40) + 14];
                                            serialBytes[1] = buffer[((block * 8) + 0x40) + 15];
                                            readerIdBuilder.Append(readerSerial.ToString());
                                            readerId = readerIdBuilder.ToString();
                                        }
                                        break;

                                    default:
                                        // Reader types not listed above fall back to the same
                                        // hex-serial ID layout.
                                        chunk = new byte[2];
                                        if ((((block * 8) + 0x40) + 12) + 4 <= buffer.Length)
                                        {
                                            Array.Copy(buffer, ((block * 8) + 0x40) + 12, chunk, 0, 2);
                                            readerIdBuilder.Append(BitConverter.ToString(chunk).Replace("-", ""));
                                            readerIdBuilder.Append("-");
                                            readerSerial = (buffer[((block * 8) + 0x40) + 14] * 0x100) + buffer[((block * 8) + 0x40) + 15];
                                            readerSerialLength = readerSerial.ToString().Length;
                                            for (int z = 5; z > readerSerialLength; z--)
                                            {
                                                readerIdBuilder.Append("0");
                                            }
                                            serialBytes[0] = buffer[((block * 8) + 0x40) + 14];
                                            serialBytes[1] = buffer[((block * 8) + 0x40) + 15];
                                            readerIdBuilder.Append(readerSerial.ToString());
                                            readerId = readerIdBuilder.ToString();
                                        }
                                        break;
                                }
                                // Types 1 to 7, 13 and 14 use fixed lengths. Types 9 to 12, 15,
                                // 0x18, 0x19 and 0x1A double a raw length of 1 to 6 bytes into hex
                                // digits and otherwise use 12. Types 0x10 to 0x17 accept 1 to 8
                                // bytes and otherwise use 16. For example, a raw length of 4 gives
                                // TagIDLen 8, while 0 or 0xFF gives 12 or 16.
                                string typeName = null;
                                switch (readerType)
                                {
                                    case 1:
                                        typeName = "V8";
                                        tagIdLen = 8;
                                        break;

                                    case 2:
                                        typeName = "V35";
                                        tagIdLen = 6;
                                        break;

                                    case 3:
                                        typeName = "V3";
                                        tagIdLen = 8;
                                        break;

                                    case 4:
                                        typeName = "V3+";
                                        tagIdLen = 8;
                                        break;

                                    case 5:
                                        typeName = "VL2";
                                        tagIdLen = 8;
                                        break;

                                    case 6:
                                        typeName = "VF2";
                                        tagIdLen = 8;
                                        break;

                                    case 7:
                                        typeName = "V5";
                                        tagIdLen = 8;
                                        break;

                                    case 8:
                                        typeName = "V2";
                                        // For type 8, a raw length byte of 0xFF or 0x20 selects
                                        // 6-digit tags and anything else 4 digits. The record
                                        // decoder below also uses this byte to choose the tag
                                        // bytes and whether seconds are written.
                                        if ((rawTagIdLen == 0xff) || (rawTagIdLen == 0x20))
                                        {
                                            tagIdLen = 6;
                                        }
                                        else
                                        {
                                            tagIdLen = 4;
                                        }
                                        break;

                                    case 9:
                                        typeName = "V51";
                                        if ((rawTagIdLen <= 6) && (rawTagIdLen > 0))
                                        {
                                            tagIdLen = (byte) (rawTagIdLen * 2);
                                        }
                                        else
                                        {
                                            tagIdLen = 12;
                                        }
                                        break;

                                    case 10:
                                        typeName = "V52";
                                        if ((rawTagIdLen <= 6) && (rawTagIdLen > 0))
                                        {
                                            tagIdLen = (byte) (rawTagIdLen * 2);
                                        }
                                        else
                                        {
                                            tagIdLen = 12;
                                        }
                                        break;

                                    case 11:
                                        typeName = "V31";
                                        if ((rawTagIdLen <= 6) && (rawTagIdLen > 0))
                                        {
                                            tagIdLen = (byte) (rawTagIdLen * 2);
                                        }
                                        else
                                        {
                                            tagIdLen = 12;
                                        }
                                        break;

                                    case 12:
                                        typeName = "V32";
                                        if ((rawTagIdLen <= 6) && (rawTagIdLen > 0))
                                        {
                                            tagIdLen = (byte) (rawTagIdLen * 2);
                                        }
                                        else
                                        {
                                            tagIdLen = 12;
                                        }
                                        break;

                                    case 13:
                                        typeName = "V8GPRS";
                                        tagIdLen = 8;
                                        break;

                                    case 14:
                                        typeName = "V82.4G";
                                        tagIdLen = 12;
                                        break;

                                    case 15:
                                        typeName = "V1";
                                        if ((rawTagIdLen <= 6) && (rawTagIdLen > 0))
                                        {
                                            tagIdLen = (byte) (rawTagIdLen * 2);
                                        }
                                        else
                                        {
                                            tagIdLen = 12;
                                        }
                                        break;

                                    case 0x19:
                                        typeName = "V1i";
                                        if ((rawTagIdLen <= 6) && (rawTagIdLen > 0))
                                        {
                                            tagIdLen = (byte) (rawTagIdLen * 2);
                                        }
                                        else
                                        {
                                            tagIdLen = 12;
                                        }
                                        break;

                                    case 0x1a:
                                        typeName = "V52i";
                                        if ((rawTagIdLen <= 6) && (rawTagIdLen > 0))
                                        {
                                            tagIdLen = (byte) (rawTagIdLen * 2);
                                        }
                                        else
                                        {
                                            tagIdLen = 12;
                                        }
                                        break;

                                    case 0x10:
                                        typeName = "V6_15693";
                                        if ((rawTagIdLen <= 8) && (rawTagIdLen > 0))
                                        {
                                            tagIdLen = (byte) (rawTagIdLen * 2);
                                        }
                                        else
                                        {
                                            tagIdLen = 0x10;
                                        }
                                        break;

                                    case 0x11:
                                        typeName = "V6_14443A";
                                        if ((rawTagIdLen <= 8) && (rawTagIdLen > 0))
                                        {
                                            tagIdLen = (byte) (rawTagIdLen * 2);
                                        }
                                        else
                                        {
                                            tagIdLen = 0x10;
                                        }
                                        break;

                                    case 0x12:
                                        typeName = "V6_14443B";
                                        if ((rawTagIdLen <= 8) && (rawTagIdLen > 0))
                                        {
                                            tagIdLen = (byte) (rawTagIdLen * 2);
                                        }
                                        else
                                        {
                                            tagIdLen = 0x10;
                                        }
                                        break;

                                    case 0x13:
                                        typeName = "V6_GPRS_EM";
                                        if ((rawTagIdLen <= 8) && (rawTagIdLen > 0))
                                        {
                                            tagIdLen = (byte) (rawTagIdLen * 2);
                                        }
                                        else
                                        {
                                            tagIdLen = 0x10;
                                        }
                                        break;

                                    case 20:
                                        typeName = "V6_GPRS_15693";
                                        if ((rawTagIdLen <= 8) && (rawTagIdLen > 0))
                                        {
                                            tagIdLen = (byte) (rawTagIdLen * 2);
                                        }
                                        else
                                        {
                                            tagIdLen = 0x10;
                                        }
                                        break;

                                    case 0x15:
                                        typeName = "V6_GPRS_M1A";
                                        if ((rawTagIdLen <= 8) && (rawTagIdLen > 0))
                                        {
                                            tagIdLen = (byte) (rawTagIdLen * 2);
                                        }
                                        else
                                        {
                                            tagIdLen = 0x10;
                                        }
                                        break;

                                    case 0x16:
                                        typeName = "V6_GPRS_M1B";
                                        if ((rawTagIdLen <= 8) && (rawTagIdLen > 0))
                                        {
                                            tagIdLen = (byte) (rawTagIdLen * 2);
                                        }
                                        else
                                        {
                                            tagIdLen = 0x10;
                                        }
                                        break;

                                    case 0x17:
                                        typeName = "V6_BLUETOOTH_15693";
                                        if ((rawTagIdLen <= 8) && (rawTagIdLen > 0))
                                        {
                                            tagIdLen = (byte) (rawTagIdLen * 2);
                                        }
                                        else
                                        {
                                            tagIdLen = 0x10;
                                        }
                                        break;

                                    case 0x18:
                                        typeName = "IP_RECORD";
                                        if ((rawTagIdLen <= 6) && (rawTagIdLen > 0))
                                        {
                                            tagIdLen = (byte) (rawTagIdLen * 2);
                                        }
                                        else
                                        {
                                            tagIdLen = 12;
                                        }
                                        break;

                                    // Unlisted reader types read header byte 7 directly. It is
                                    // doubled when it is at most 6 and header byte 14 lies inside
                                    // the buffer and is nonzero; otherwise 12 is used. If byte 7
                                    // is 0 under those conditions, TagIDLen is 0.
                                    default:
                                        typeName = "unknowDevice";
                                        if ((buffer[((block * 8) + 0x40) + 7] <= 6) && ((((block * 8) + 0x40) + 7) + 7 < buffer.Length) && (buffer[(((block * 8) + 0x40) + 7) + 7] > 0))
                                        {
                                            tagIdLen = (byte) (buffer[((block * 8) + 0x40) + 7] * 2);
                                        }
                                        else
                                        {
                                            tagIdLen = 12;
                                        }
                                        break;
                                }
                                // A new header closes the previous group. After a 10 ms pause,
                                // plus 1000 ms for IPDL devices, the group is written to
                                // textFilePath. The path is joined to the name without a
                                // separator, so textFilePath must end in one. The name is
                                // userName, the local time as yyyyMMddHHmmss and a new GUID joined
                                // by underscores, then a dash and baseName. A user name of Gate 1
                                // and baseName ABC give Gate 1_<14 digits>_<guid>-ABC.Rec.
                                if (hasPendingRecords)
                                {
                                    Thread.Sleep(10);
                                    if (isIpdl)
                                    {
                                        Thread.Sleep(0x3e8);
                                    }
                                    object[] recNameParts = new object[] { userName.ToString(), "_", DateTime.Now.ToString("yyyyMMddHHmmss"), "_", Guid.NewGuid().ToString(), "-", baseName, ".Rec" };
                                    recFileName = string.Concat(recNameParts);
                                    recFilePath = this.textFilePath + recFileName;
                                    // OpenOrCreate does not truncate an existing file, but the
                                    // GUID in the name keeps each path distinct.
                                    stream = new FileStream(recFilePath, FileMode.OpenOrCreate);
                                    writer = new StreamWriter(stream);
                                    // The file holds the head lines, then Records= with the
                                    // group's tag count, then the msg lines. The FromIP line in
                                    // head has no line break of its own, so this WriteLine ends
                                    // it.
                                    writer.WriteLine(head);
                                    writer.WriteLine("Records=" + recordCount.ToString());
                                    writer.WriteLine(msg.ToString());
                                    writer.Close();
                                    stream.Close();
                                    head.Remove(0, head.Length);
                                    msg.Remove(0, msg.Length);
                                    hasPendingRecords = false;
                                    downloadTimeWritten = false;
                                    if (hadInvalidChars)
                                    {
                                        File.Copy(recFilePath, this.ErrPath + recFileName, true);
                                    }
                                    hadInvalidChars = false;
                                }
                                // The count and head are reset even when nothing was flushed, so a
                                // group whose records were all rejected is replaced without
                                // leaving a file.
                                recordCount = 0;
                                head.Remove(0, head.Length);
                                head.AppendLine("Type=" + typeName);
                                head.AppendLine("ReaderID=" + readerId);
                                head.AppendLine("Deadline=" + deadline);
                                head.AppendLine("TagIDLen=" + tagIdLen.ToString());
                                // The IPDL ID and model are filled in only for the device types
                                // that the first switch marks as IPDL. For other devices the keys
                                // are still written with empty values, so every file has the same
                                // header lines.
                                if ((deviceType == 1) || (deviceType == 2) || (deviceType == 3) || (deviceType == 10) || (deviceType == 11) || (deviceType == 12) || (deviceType == 13))
                                {
                                    head.AppendLine("IPDL_ID=" + ipdlId);
                                    head.AppendLine("IPDL_MODEL=" + ipdlModel);
                                }
                                else
                                {
                                    head.AppendLine("IPDL_ID=");
                                    head.AppendLine("IPDL_MODEL=");
                                }
                                head.Append("FromIP=" + fromIp);
                                // This increment and the one at the end of the loop together
                                // consume 16 bytes per header: the FF FF FB block and the
                                // reader-ID block.
                                block++;
                            }
                            else if (headerFound)
                            {
                                // Record blocks after the first header. If 16 bytes are available,
                                // they are read first. Bytes 0 to 5, as twelve hex digits, form
                                // firstHex and a provisional tag. Bytes 6 to 11 form a yy-MM-dd
                                // HH:mm:ss text, with each byte written as its two hex digits, so
                                // 0x12 becomes 12. If fewer than 16 bytes remain, firstHex stays
                                // all F and both builders keep their earlier contents.
                                int chunkLength = 0;
                                chunk = new byte[0x10];
                                string firstHex = "FFFFFFFFFFFF";
                                bool isMarker = false;
                                if ((((block * 8) + 0x40) + 0x10) <= buffer.Length)
                                {
                                    Array.Copy(buffer, ((block * 8) + 0x40), chunk, 0, 0x10);
                                    tagBuilder.Remove(0, tagBuilder.Length);
                                    timeBuilder.Remove(0, timeBuilder.Length);
                                    string hex = BitConverter.ToString(chunk);
                                    char[] separator = new char[] { '-' };
                                    string[] parts = hex.Split(separator);
                                    tagBuilder.Append(parts[0]).Append(parts[1]).Append(parts[2]).Append(parts[3]).Append(parts[4]).Append(parts[5]);
                                    timeBuilder.Append(parts[6]).Append("-");
                                    timeBuilder.Append(parts[7]).Append("-");
                                    timeBuilder.Append(parts[8]).Append(" ");
                                    timeBuilder.Append(parts[9]).Append(":");
                                    timeBuilder.Append(parts[10]).Append(":");
                                    timeBuilder.Append(parts[11]);
                                    firstHex = tagBuilder.ToString();
                                    // FFFFFFFFFFF8 in the first six bytes marks a marker record.
                                    // Types 3 to 8 keep its provisional tag and time and consume
                                    // it as a 16-byte entry.
                                    if (firstHex == "FFFFFFFFFFF8")
                                    {
                                        isMarker = true;
                                    }
                                }
                                // now and month let the 8-byte layouts work out the year, which
                                // their records do not carry.
                                DateTime now = DateTime.Now;
                                int month = now.Month;
                                int recordMonth;
                                bool skipRecord = false;
                                // The reader type from the last header chooses the record layout.
                                // Types 1 and 2 produce no lines: type 1 skips 16 bytes per record
                                // and type 2 skips 8.
                                switch (readerType)
                                {
                                    case 1:
                                    {
                                        chunk = new byte[0x10];
                                        chunkLength = 0x10;
                                        block++;
                                        skipRecord = true;
                                        break;
                                    }
                                    case 2:
                                    {
                                        skipRecord = true;
                                        break;
                                    }
                                    // Types 3 and 4 use 8-byte records. The tag comes from bytes 0
                                    // to 3 and the month from the low four bits of byte 4,
                                    // followed by day, hour and minute as the hex text of bytes 5
                                    // to 7, with no seconds. The year is the current year minus
                                    // 2000, or one less when the record month is later than the
                                    // current month. In month 2, a record from month 11 gets the
                                    // previous year.
                                    case 3:
                                    case 4:
                                    {
                                        chunk = new byte[8];
                                        chunkLength = 8;
                                        if (isMarker)
                                        {
                                            // For a marker, the twelve-digit firstHex is cut to
                                            // its last tagIdLen digits, and the extra increment
                                            // makes the marker take 16 bytes.
                                            string trimmed = tagBuilder.ToString();
                                            trimmed = trimmed.Substring(trimmed.Length - tagIdLen, tagIdLen);
                                            tagBuilder.Remove(0, tagBuilder.Length);
                                            tagBuilder.Append(trimmed);
                                            block++;
                                        }
                                        else if ((((block * 8) + 0x40) + chunkLength) <= buffer.Length)
                                        {
                                            Array.Copy(buffer, ((block * 8) + 0x40), chunk, 0, chunkLength);
                                            tagBuilder.Remove(0, tagBuilder.Length);
                                            timeBuilder.Remove(0, timeBuilder.Length);
                                            string hex = BitConverter.ToString(chunk);
                                            char[] separator = new char[] { '-' };
                                            string[] parts = hex.Split(separator);
                                            tagBuilder.Append(parts[0]).Append(parts[1]).Append(parts[2]).Append(parts[3]);
                                            recordMonth = chunk[4] & 15;
                                            if (month < recordMonth)
                                            {
                                                timeBuilder.Append(now.Year - 0x7d1);
                                            }
                                            else
                                            {
                                                timeBuilder.Append(now.Year - 0x7d0);
                                            }
                                            timeBuilder.Append("-").Append(recordMonth.ToString().PadLeft(2, '0').Substring(0, 2));
                                            timeBuilder.Append("-").Append(parts[5]).Append(" ").Append(parts[6]).Append(":").Append(parts[7]);
                                        }
                                        break;
                                    }
                                    // Types 5, 6 and 7. When rawTagIdLen is not 0xFF, byte 0 holds
                                    // the seconds, and the tag's first two digits become FF if
                                    // bytes 1 and 2 are both FF, or 00 otherwise. When it is 0xFF,
                                    // the tag is bytes 0 to 3 and the seconds are 00. The month is
                                    // the hex text of byte 4 read as decimal, so 0x11 gives 11.
                                    // Text such as 1A that is not a number falls back to the
                                    // current month for the year calculation. The text of byte 4
                                    // still goes into the timestamp unchanged.
                                    case 5:
                                    case 6:
                                    case 7:
                                    {
                                        if (isMarker)
                                        {
                                            string trimmed = tagBuilder.ToString();
                                            trimmed = trimmed.Substring(trimmed.Length - tagIdLen, tagIdLen);
                                            tagBuilder.Remove(0, tagBuilder.Length);
                                            tagBuilder.Append(trimmed);
                                            block++;
                                            break;
                                        }
                                        chunk = new byte[8];
                                        // Application.DoEvents processes pending window messages
                                        // once for each record of these types.
                                        Application.DoEvents();
                                        chunkLength = 8;
                                        if ((((block * 8) + 0x40) + chunkLength) <= buffer.Length)
                                        {
                                            Array.Copy(buffer, ((block * 8) + 0x40), chunk, 0, chunkLength);
                                            tagBuilder.Remove(0, tagBuilder.Length);
                                            timeBuilder.Remove(0, timeBuilder.Length);
                                            string hex = BitConverter.ToString(chunk);
                                            char[] separator = new char[] { '-' };
                                            string[] parts = hex.Split(separator);
                                            if (rawTagIdLen != 0xff)
                                            {
                                                if ((parts[1] == "FF") && (parts[2] == "FF"))
                                                {
                                                    tagBuilder.Append("FF").Append(parts[1]).Append(parts[2]).Append(parts[3]);
                                                }
                                                else
                                                {
                                                    tagBuilder.Append("00").Append(parts[1]).Append(parts[2]).Append(parts[3]);
                                                }
                                            }
                                            else
                                            {
                                                tagBuilder.Append(parts[0]).Append(parts[1]).Append(parts[2]).Append(parts[3]);
                                            }
                                            Regex regex = new Regex("^[0-9]");
                                            if (!regex.IsMatch(parts[4].ToString()) || !int.TryParse(parts[4], out recordMonth))
                                            {
                                                recordMonth = month;
                                            }
                                            if (month < recordMonth)
                                            {
                                                timeBuilder.Append(now.Year - 0x7d1);
                                            }
                                            else
                                            {
                                                timeBuilder.Append(now.Year - 0x7d0);
                                            }
                                            timeBuilder.Append("-").Append(parts[4]);
                                            timeBuilder.Append("-").Append(parts[5]).Append(" ").Append(parts[6]).Append(":").Append(parts[7]);
                                            if (rawTagIdLen != 0xff)
                                            {
                                                timeBuilder.Append(":").Append(parts[0]);
                                            }
                                            else
                                            {
                                                timeBuilder.Append(":").Append("00");
                                            }
                                        }
                                        break;
                                    }
                                    // Type 8 takes the tag from bytes 0 to 2 when rawTagIdLen is
                                    // 0xFF, else from bytes 1 and 2. Unlike the other layouts,
                                    // bytes 3 to 7 are read as decimal values for the yy-MM-dd
                                    // HH:mm fields. Each is zero-padded to two digits and cut to
                                    // its first two, so 7 gives 07 and 200 gives 20. Seconds come
                                    // from byte 0 only when rawTagIdLen is not 0xFF.
                                    case 8:
                                    {
                                        chunk = new byte[8];
                                        chunkLength = 8;
                                        if (isMarker)
                                        {
                                            string trimmed = tagBuilder.ToString();
                                            trimmed = trimmed.Substring(trimmed.Length - tagIdLen, tagIdLen);
                                            tagBuilder.Remove(0, tagBuilder.Length);
                                            tagBuilder.Append(trimmed);
                                            block++;
                                        }
                                        else if ((((block * 8) + 0x40) + chunkLength) <= buffer.Length)
                                        {
                                            Array.Copy(buffer, ((block * 8) + 0x40), chunk, 0, chunkLength);
                                            tagBuilder.Remove(0, tagBuilder.Length);
                                            timeBuilder.Remove(0, timeBuilder.Length);
                                            string hex = BitConverter.ToString(chunk);
                                            char[] separator = new char[] { '-' };
                                            string[] parts = hex.Split(separator);
                                            if (rawTagIdLen == 0xff)
                                            {
                                                tagBuilder.Append(parts[0]).Append(parts[1]).Append(parts[2]);
                                            }
                                            else
                                            {
                                                tagBuilder.Append(parts[1]).Append(parts[2]);
                                            }
                                            timeBuilder.Append(chunk[3].ToString().PadLeft(2, '0').Substring(0, 2));
                                            timeBuilder.Append("-").Append(chunk[4].ToString().PadLeft(2, '0').Substring(0, 2));
                                            timeBuilder.Append("-").Append(chunk[5].ToString().PadLeft(2, '0').Substring(0, 2));
                                            timeBuilder.Append(" ").Append(chunk[6].ToString().PadLeft(2, '0').Substring(0, 2));
                                            timeBuilder.Append(":").Append(chunk[7].ToString().PadLeft(2, '0').Substring(0, 2));
                                            if (rawTagIdLen != 0xff)
                                            {
                                                timeBuilder.Append(":").Append(chunk[0].ToString().PadLeft(2, '0').Substring(0, 2));
                                            }
                                        }
                                        break;
                                    }
                                    // Types 13 and 14 use 16-byte records. The tag comes from
                                    // bytes 1 to 4 and the time from bytes 5 to 10, and the tag is
                                    // not trimmed to tagIdLen.
                                    case 13:
                                    case 14:
                                    {
                                        chunk = new byte[0x10];
                                        chunkLength = 0x10;
                                        if ((((block * 8) + 0x40) + chunkLength) <= buffer.Length)
                                        {
                                            Array.Copy(buffer, ((block * 8) + 0x40), chunk, 0, chunkLength);
                                            tagBuilder.Remove(0, tagBuilder.Length);
                                            timeBuilder.Remove(0, timeBuilder.Length);
                                            string hex = BitConverter.ToString(chunk);
                                            char[] separator = new char[] { '-' };
                                            string[] parts = hex.Split(separator);
                                            tagBuilder.Append(parts[1]).Append(parts[2]).Append(parts[3]).Append(parts[4]);
                                            timeBuilder.Append(parts[5]).Append("-");
                                            timeBuilder.Append(parts[6]).Append("-");
                                            timeBuilder.Append(parts[7]).Append(" ");
                                            timeBuilder.Append(parts[8]).Append(":");
                                            timeBuilder.Append(parts[9]).Append(":");
                                            timeBuilder.Append(parts[10]);
                                        }
                                        block++;
                                        break;
                                    }
                                    // Types 0x10 to 0x17 use 16-byte records. A 16-digit tag from
                                    // bytes 0 to 7 is cut to its last tagIdLen digits, which is at
                                    // most 16 for these types, and the time comes from bytes 8 to
                                    // 13. With tagIdLen 8, only bytes 4 to 7 remain.
                                    case 0x10:
                                    case 0x11:
                                    case 0x12:
                                    case 0x13:
                                    case 20:
                                    case 0x15:
                                    case 0x16:
                                    case 0x17:
                                    {
                                        chunk = new byte[0x10];
                                        chunkLength = 0x10;
                                        if ((((block * 8) + 0x40) + chunkLength) <= buffer.Length)
                                        {
                                            Array.Copy(buffer, ((block * 8) + 0x40), chunk, 0, chunkLength);
                                            tagBuilder.Remove(0, tagBuilder.Length);
                                            timeBuilder.Remove(0, timeBuilder.Length);
                                            string hex = BitConverter.ToString(chunk);
                                            char[] separator = new char[] { '-' };
                                            string[] parts = hex.Split(separator);
                                            tagBuilder.Append(parts[0]).Append(parts[1]).Append(parts[2]).Append(parts[3]).Append(parts[4]).Append(parts[5]).Append(parts[6]).Append(parts[7]);
                                            string trimmed = tagBuilder.ToString();
                                            trimmed = trimmed.Substring(trimmed.Length - tagIdLen, tagIdLen);
                                            tagBuilder.Remove(0, tagBuilder.Length);
                                            tagBuilder.Append(trimmed);
                                            timeBuilder.Append(parts[8]).Append("-");
                                            timeBuilder.Append(parts[9]).Append("-");
                                            timeBuilder.Append(parts[10]).Append(" ");
                                            timeBuilder.Append(parts[11]).Append(":");
                                            timeBuilder.Append(parts[12]).Append(":");
                                            timeBuilder.Append(parts[13]);
                                        }
                                        block++;
                                        break;
                                    }
                                    // All other types, including 9 to 12, 15 and 0x18 to 0x1A, use
                                    // 16-byte records. A 12-digit tag from bytes 0 to 5 is cut to
                                    // its last tagIdLen digits, which these types keep at 12 or
                                    // less, and the time comes from bytes 6 to 11.
                                    default:
                                    {
                                        chunk = new byte[0x10];
                                        chunkLength = 0x10;
                                        if ((((block * 8) + 0x40) + chunkLength) <= buffer.Length)
                                        {
                                            Array.Copy(buffer, ((block * 8) + 0x40), chunk, 0, chunkLength);
                                            tagBuilder.Remove(0, tagBuilder.Length);
                                            timeBuilder.Remove(0, timeBuilder.Length);
                                            string hex = BitConverter.ToString(chunk);
                                            char[] separator = new char[] { '-' };
                                            string[] parts = hex.Split(separator);
                                            tagBuilder.Append(parts[0]).Append(parts[1]).Append(parts[2]).Append(parts[3]).Append(parts[4]).Append(parts[5]);
                                            string trimmed = tagBuilder.ToString();
                                            trimmed = trimmed.Substring(trimmed.Length - tagIdLen, tagIdLen);
                                            tagBuilder.Remove(0, tagBuilder.Length);
                                            tagBuilder.Append(trimmed);
                                            timeBuilder.Append(parts[6]).Append("-");
                                            timeBuilder.Append(parts[7]).Append("-");
                                            timeBuilder.Append(parts[8]).Append(" ");
                                            timeBuilder.Append(parts[9]).Append(":");
                                            timeBuilder.Append(parts[10]).Append(":");
                                            timeBuilder.Append(parts[11]);
                                        }
                                        block++;
                                        break;
                                    }
                                }
                                // The timestamp gets the prefix 20 and is parsed with
                                // DateTime.TryParse under the current culture. If it does not
                                // parse, it is replaced by the current local time when the reader
                                // type is 0x18 or the record is a marker. A marker is a tag ending
                                // FFF8, a firstHex equal to FFFFFFFFFFF8, or a firstHex starting
                                // FFFFFFF8. Any other unparsable record is dropped and not
                                // counted.
                                if (!skipRecord)
                                {
                                    string tagId = tagBuilder.ToString();
                                    int tailLength;
                                    int tailStart;
                                    bool timeValid = true;
                                    if (!DateTime.TryParse("20" + timeBuilder.ToString(), out now))
                                    {
                                        // tailStart and tailLength select the last four
                                        // characters, or the whole tag when it is shorter. For
                                        // example, 12345678 gives 5678 and AB gives AB.
                                        if (tagId.Length < 4)
                                        {
                                            tailLength = tagId.Length;
                                        }
                                        else
                                        {
                                            tailLength = 4;
                                        }
                                        if ((tagId.Length - 4) < 0)
                                        {
                                            tailStart = 0;
                                        }
                                        else
                                        {
                                            tailStart = tagId.Length - 4;
                                        }
                                        if ((readerType == 0x18) || (tagId.Substring(tailStart, tailLength) == "FFF8") || (firstHex == "FFFFFFFFFFF8") || (firstHex.Substring(0, 8) == "FFFFFFF8"))
                                        {
                                            // The substitute time uses the same yy-MM-dd HH:mm:ss
                                            // form as decoded records, so the 20 prefix added
                                            // later still yields a four-digit year.
                                            string nowText = DateTime.Now.ToString("yy-MM-dd HH:mm:ss");
                                            timeBuilder.Remove(0, timeBuilder.Length);
                                            timeBuilder.Append(nowText);
                                        }
                                        else
                                        {
                                            timeValid = false;
                                        }
                                    }
                                    if (timeValid)
                                    {
                                        hasPendingRecords = true;
                                        // For device types 0, 4, 5, 7, 8 and 9, a Download_Time
                                        // line and Lockstate=0 come before the group's first
                                        // record and are repeated for each tag ending in FFF8.
                                        // Those FFF8 tags are neither written as record lines nor
                                        // counted. Download_Time uses the timestamp of the record
                                        // that triggered it.
                                        if ((deviceType == 9) || (deviceType == 0) || (deviceType == 5) || (deviceType == 7) || (deviceType == 8) || (deviceType == 4))
                                        {
                                            if (tagId.Length < 4)
                                            {
                                                tailLength = tagId.Length;
                                            }
                                            else
                                            {
                                                tailLength = 4;
                                            }
                                            if ((tagId.Length - 4) < 0)
                                            {
                                                tailStart = 0;
                                            }
                                            else
                                            {
                                                tailStart = tagId.Length - 4;
                                            }
                                            if (!downloadTimeWritten || (tagId.Substring(tailStart, tailLength) == "FFF8"))
                                            {
                                                msg.AppendLine("Download_Time=20" + timeBuilder.ToString());
                                                msg.AppendLine("Lockstate=0");
                                                downloadTimeWritten = true;
                                            }
                                            if (tagId.Substring(tailStart, tailLength) != "FFF8")
                                            {
                                                msg.AppendLine(tagId + " 20" + timeBuilder.ToString());
                                                recordCount++;
                                            }
                                        }
                                        else if (tagId.EndsWith("FFF8", StringComparison.Ordinal) || (firstHex == "FFFFFFFFFFF8") || (firstHex.Substring(0, 8) == "FFFFFFF8") || !downloadTimeWritten)
                                        {
                                            msg.AppendLine("Download_Time=20" + timeBuilder.ToString());
                                            msg.AppendLine("Lockstate=0");
                                            downloadTimeWritten = true;
                                            // Repeats the marker test, so the marker that entered
                                            // this branch is kept out of the tag lines and the
                                            // count.
                                            if (!tagId.EndsWith("FFF8", StringComparison.Ordinal) && (firstHex != "FFFFFFFFFFF8") && (firstHex.Substring(0, 8) != "FFFFFFF8"))
                                            {
                                                msg.AppendLine(tagId + " 20" + timeBuilder.ToString());
                                                recordCount++;
                                            }
                                        }
                                        else
                                        {
                                            // Each record line is the tag, a space, and the
                                            // timestamp with the 20 prefix.
                                            msg.AppendLine(tagId + " 20" + timeBuilder.ToString());
                                            recordCount++;
                                        }
                                    }
                                }
                            }
                            // Together with the increments inside the branches, header blocks and
                            // 16-byte records advance two blocks and 8-byte records advance one.
                            // Type 2 records and blocks seen before the first header also advance
                            // one.
                            block++;
                        }
                        // Forces a garbage collection after the body has been walked and before
                        // the final write.
                        GC.Collect();
                        // Writes the last group the same way as a flush triggered by a header.
                        // Without this, the records after the final header would never reach a
                        // file.
                        if (hasPendingRecords)
                        {
                            Thread.Sleep(10);
                            if (isIpdl)
                            {
                                Thread.Sleep(0x3e8);
                            }
                            object[] lastNameParts = new object[] { userName.ToString(), "_", DateTime.Now.ToString("yyyyMMddHHmmss"), "_", Guid.NewGuid().ToString(), "-", baseName, ".Rec" };
                            recFileName = string.Concat(lastNameParts);
                            recFilePath = this.textFilePath + recFileName;
                            stream = new FileStream(recFilePath, FileMode.OpenOrCreate);
                            writer = new StreamWriter(stream);
                            writer.WriteLine(head);
                            writer.WriteLine("Records=" + recordCount.ToString());
                            writer.WriteLine(msg.ToString());
                            writer.Close();
                            stream.Close();
                            head.Remove(0, head.Length);
                            msg.Remove(0, msg.Length);
                            hasPendingRecords = false;
                            downloadTimeWritten = false;
                            if (hadInvalidChars)
                            {
                                File.Copy(recFilePath, this.ErrPath + recFileName, true);
                            }
                            hadInvalidChars = false;
                        }
                        }
                        catch (Exception)
                        {
                            // Groups already flushed stay in textFilePath, and only the pending
                            // group's lines in msg are lost. Disposing the writer also closes a
                            // stream left open by a flush that failed part-way.
                            if (writer != null)
                            {
                                writer.Dispose();
                            }
                            // If this copy throws, the delete below is skipped and the exception
                            // leaves the method with the upload still in place.
                            File.Copy(binFile, this.HttpErrFiles + @"\" + pathParts[pathParts.Length - 1].ToString(), true);
                        }
                        // Runs both after a successful decode and after a handled failure.
                        File.Delete(binFile);
                    }
                }
            }
        }
    }
}
