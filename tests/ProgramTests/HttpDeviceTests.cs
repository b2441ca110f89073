/*
 * Plays a device against the receiver executable over HTTP. Each test instance copies the bin
 * folder into a fresh temp folder, and Start writes an ini with fixed ports and waits until both
 * ports listen. Tests post frames made of a 128-byte header from Frame plus a data part, then
 * check the replies and the files left in the server's folders. V9 adds the checksum bytes, and
 * Image, Shuffled and Rom build firmware files in HttpFirmware for the UPDATE path. Single and Rec
 * poll, because output files can appear after the reply. Dispose kills the server and deletes the
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace ProgramTests
{
    /// <summary>
    /// The server (IP_DataReceiver) run from a fresh copy of build/bin, with a device played by an
    /// HTTP client posting 128-byte-header frames to /UPLOAD/ and /UPDATE/ on 127.0.0.1.
    /// </summary>
    public class HttpDeviceTests : IDisposable
    {
        /// <summary>
        /// Per Post, /UPLOAD/ goes to UploadPort and /UPDATE/ to HttpPort. WebPort is written both
        /// as NginxPort and inside the Server URL.
        /// </summary>
        const int HttpPort = 51912, WebPort = 51913, UploadPort = 51914;
        readonly string dir = Path.Combine(Path.GetTempPath(), "httpdevice-" + Guid.NewGuid().ToString("N"));
        Process server;

        // A V31 group (marker slot, reader id 1234-00042 in the next) and one record; and a second frame's record.
        internal static readonly byte[] Group = Hex("FFFFFB0B06010106000000001234002A123456789ABC24050607080900000000");
        /// <summary>
        /// The second frame's record is 12 bytes padded with 40 zero hex digits, giving 32 bytes of
        /// data.
        /// </summary>
        static readonly byte[] MoreRecords = Hex("ABCDEF012345240506070810" + new string('0', 40));
        /// <summary>
        /// The placeholders are: {0} the deadline, {1} the module name derived from the model, and
        /// {2} the record count. A test that sends more records appends their lines.
        /// </summary>
        const string GroupRec = "Type=V31\nReaderID=1234-00042\nDeadline={0}\nTagIDLen=12\nIPDL_ID=0102-00042\nIPDL_MODEL={1}\n" +
            "FromIP=127.0.0.1\nRecords={2}\nDownload_Time=2024-05-06 07:08:09\nLockstate=0\n123456789ABC 2024-05-06 07:08:09\n";

        public HttpDeviceTests()
        {
            Programs.CopyBin(dir, "language", "www");
            Programs.WriteParameter(dir, 51910);
        }

        public void Dispose()
        {
            // server is null if a test failed before Start; the exception is swallowed so the
            // folder is still deleted.
            try { server.Kill(); server.WaitForExit(); } catch (Exception) { }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void OneFrameIsMergedAndDecoded()
        {
            Start();
            string reply = Upload(Frame("IP2GPRS", 1, 1, 0x10, Group));
            // RECEIVED=160 is the frame length, 128 header bytes plus the 32 bytes of Group. The
            // hardware, firmware and ROMFILE fields are zero when no newer firmware file exists.
            Assert.Matches("^####,ERROR_CODE=0,DESCRIPTION=Receive Data successfully!,RECEIVED=160,UTC=[0-9-]{10} [0-9:]{8}," +
                "HARDWARE=0,FIRMWARE=00,USERTYPE=00,MODULE=,ROMFILE=0,ALARM:FFFF,$", reply);
            // The deadline is today's date without zero padding, and the model IP2GPRS is written
            // as IPDL_II_2G.
            Assert.Equal(string.Format(GroupRec, DateTime.Today.ToString("yyyy-M-d"), "IPDL_II_2G", 1), Rec());
            byte[] merged = File.ReadAllBytes(Single("HttpRecieved", "IPDL-II-GPRS_860000000000001_*.BIN"));
            // The merged file opens with a 16-byte header that starts with the client IP, followed
            // by the frame as it was posted.
            Assert.Equal("127.0.0.1", Encoding.ASCII.GetString(merged, 0, 9));
            Assert.Equal(Frame("IP2GPRS", 1, 1, 0x10, Group), merged.Skip(16));
            // Once merged, none of the work folders keeps a copy.
            Assert.Empty(Files("HTTP_Data").Concat(Files("HttpRecieving")).Concat(Files("MergerPath")));
        }

        [Fact]
        public void FramesAreMergedWhenTheLastArrives()
        {
            Start();
            Upload(Frame("IP23G", 1, 2, 0x10, Group));
            // Frame 1 of 2 waits in HttpRecieving, and nothing is merged until the last frame
            // arrives.
            Assert.Single(Files("HttpRecieving"));
            Assert.Empty(Files("HttpRecieved"));
            Upload(Frame("IP23G", 2, 2, 0x10, MoreRecords));
            Assert.Equal(string.Format(GroupRec, DateTime.Today.ToString("yyyy-M-d"), "IPDL_II_3G", 2) + "ABCDEF012345 2024-05-06 07:08:10\n", Rec());
            // The merged file is 16 + 160 + 32 = 208 bytes: the first frame whole, plus only the
            // 32 data bytes of the second, whose header is dropped.
            Assert.Equal(16 + 160 + 32, new FileInfo(Single("HttpRecieved", "IPDL-II-3G_*.BIN")).Length);
            Assert.Empty(Files("HttpErrFiles"));
        }

        [Fact]
        public void V9IsDecodedThroughTheTimer()
        {
            Start();
            string reply = Upload(V9(Hex("01112233445566240506070809000000"), 0));
            Assert.Matches("^####,ERROR_CODE=0,UTC=[0-9-]{10} [0-9:]{8},ALARM=FFFF,$", reply);
            string rec = Rec();
            // The reader id comes from the header's serial, firmware byte 0x12 prints as 12, and
            // hardware 1 prints as 01.
            Assert.StartsWith("Type=V9\nReaderID=0102-00042\nFirmware=12\nHardware=01\n", rec);
            Assert.Contains("\nIMEI=860000000000001\nModel=EC20\nFromIP=127.0.0.1\nRecords=1\n", rec);
            Assert.EndsWith("\n01,112233445566,2024-05-06 07:08:09\n", rec);
            Assert.Single(Files("HttpRecieved"));
            // V9 uploads are decoded by a timer out of V9_Data, which is empty once the file is
            // written.
            Assert.Empty(Files("V9_Data"));
        }

        [Fact]
        public void AnalyseBinZeroLeavesTheLegacyBinAndSetsNewBin()
        {
            Start("ANALYSE_BIN=0\r\nNewBIN=0\r\n");
            Upload(Frame("IP2GPRS", 1, 1, 0x10, Group));
            byte[] bin = File.ReadAllBytes(Single("BIN", "IPDL-II-GPRS_*.BIN"));
            // The legacy file has a 16-byte header, then a block whose first 20 bytes are compared
            // here, and the group data from offset 64.
            Assert.Equal(Hex("0A7F000001000000490A10010102002A41434D45"), bin.Skip(16).Take(20));
            Assert.Equal(Group, bin.Skip(64));
            // After writing the legacy file the server sets NewBIN=1 in its own ini.
            Programs.WaitFor(() => File.ReadAllText(Path.Combine(dir, "VsSrv.ini")).Contains("NewBIN=1"), 10, "NewBIN=1");
            // With ANALYSE_BIN=0 nothing is decoded into TextRec.
            Assert.Empty(Files("TextRec"));
        }

        [Fact]
        public void AlarmIsSentDeletedAndConfirmed()
        {
            // The alarm file is ALARM/<company>/<serial>_1 and holds two bytes.
            string alarm = Path.Combine(dir, "ALARM", "ACME", "0102-00042_1");
            Directory.CreateDirectory(Path.GetDirectoryName(alarm));
            File.WriteAllBytes(alarm, new byte[] { 0x0A, 0x1B });
            try
            {
                Start();
                Assert.True(Programs.Start("StartService.exe", dir).WaitForExit(20000));
                // The reply carries the two alarm bytes as hex, 0A1B, where it otherwise shows
                // FFFF.
                Assert.Contains(",ALARM:0A1B,", Upload(Frame("IP2GPRS", 1, 1, 0x10, Group)));
                Programs.WaitFor(() => !File.Exists(alarm), 10, "the alarm file to go");
                string confirmed = Path.Combine(dir, "www", "alarms.txt");
                Programs.WaitFor(() => File.Exists(confirmed), 30, "the confirmation");
                // Once the file is gone, the confirmation for the company, device and serial is
                // written to www/alarms.txt.
                Assert.Equal("{\"company\":\"ACME\",\"ipdl_mode\":\"IPDL-II-GPRS\",\"ipdl_id\":\"0102-00042\",\"state\":\"OK\"}\n", File.ReadAllText(confirmed));
            }
            finally
            {
                Programs.StopWebServer(dir);
            }
        }

        [Fact]
        public void UpdateSendsTheNewerImageUnshuffled()
        {
            byte[] image = Image(0x49, 0x0A);
            // The name gives hardware 01, firmware 11, user type 02 and module EC20. Firmware 11
            // is newer than the frame's 0x10, so this image is offered.
            File.WriteAllBytes(Rom("H01_F11_U02_MEC20"), Shuffled(image, true));
            File.WriteAllBytes(Rom("H01_F11_U00_MEC20", "IPDL-II-3G"), Shuffled(image, true));
            Start();
            // ROMFILE=2000 is the image length without its MD5.
            Assert.Contains(",HARDWARE=1,FIRMWARE=11,USERTYPE=02,MODULE=EC20,ROMFILE=2000,", Upload(Frame("IP2GPRS", 1, 1, 0x10, Group)));
            // UPDATE answers #### followed by the image, with its blocks swapped back and the MD5
            // removed.
            Assert.Equal(Encoding.ASCII.GetBytes("####").Concat(image), Post("UPDATE", Frame("IP2GPRS", 1, 1, 0x10, new byte[0])));
            // A model that the image's signature is not checked for.
            Assert.Equal(Encoding.ASCII.GetBytes("####").Concat(image), Post("UPDATE", Frame("IP23G", 1, 1, 0x10, new byte[0])));
        }

        [Fact]
        public void UpdateWithoutANewerImageAnswersDollars()
        {
            // Firmware 10 equals the frame's 0x10 and is not newer, so the reply shows zeros and
            // UPDATE answers $$$$.
            File.WriteAllBytes(Rom("H01_F10_U00_MEC20"), Shuffled(Image(0x49, 0x0A), true));
            Start();
            Assert.Contains(",HARDWARE=0,FIRMWARE=00,USERTYPE=00,MODULE=,ROMFILE=0,", Upload(Frame("IP2GPRS", 1, 1, 0x10, Group)));
            Assert.Equal("$$$$", Encoding.ASCII.GetString(Post("UPDATE", Frame("IP2GPRS", 1, 1, 0x10, new byte[0]))));
        }

        [Fact]
        public void UpdateRefusesAnImageWithABadMD5OrModel()
        {
            // The hardware 02 file has a wrong MD5 and the hardware 03 file a different model
            // signature, so both are refused.
            File.WriteAllBytes(Rom("H02_F11_U00_MEC20"), Shuffled(Image(0x49, 0x0A), false));
            File.WriteAllBytes(Rom("H03_F11_U00_MEC20"), Shuffled(Image(0x56, 0x39), true));
            Start();
            foreach (byte hardware in new byte[] { 2, 3 })
            {
                byte[] request = Frame("IP2GPRS", 1, 1, 0x10, new byte[0]);
                // Byte 16 of the header is the hardware number.
                request[16] = hardware;
                Assert.Equal("$$$$", Encoding.ASCII.GetString(Post("UPDATE", request)));
            }
        }

        [Fact]
        public void BadUploadsGetErrorCodes()
        {
            Start();
            // An empty body gets code 1 and a 100-byte body, shorter than the header, gets code 2.
            // A V9 frame whose sum byte is off by one also gets code 2.
            Assert.Equal("####,ERROR_CODE=1,", Upload(new byte[0]));
            Assert.Equal("####,ERROR_CODE=2,", Upload(new byte[100]));
            Assert.Equal("####,ERROR_CODE=2,", Upload(V9(Hex("01112233445566240506070809000000"), 1)));
            Assert.Empty(Files("HttpRecieving"));
        }

        [Fact]
        public void RecordsThatDoNotDecodeAreSkippedAndTheRestKept()
        {
            Start();
            // A VL2 section (reader RDR00001): a month byte 1A, then month 01; a V31 section of one
            // antenna (a 2-character tag): a record and a marker record.
            Upload(Frame("IP2GPRS", 1, 1, 0x10, Hex("FFFFFB0501010100" + "5244523030303031" + "01A1B2C31A060708" + "01A1B2C301060708"
                + "FFFFFB0B01010106000000001234002A" + "123456789ABC24050607080900000000" + "FFFFFFFFFFF824050607081000000000")));
            string text = null;
            // Two text files are expected, and each decoded section ends with a blank line, so
            // splitting their joined text on blank lines gives three parts.
            Programs.WaitFor(() => Files("TextRec").Length == 2 && (text = string.Concat(Files("TextRec").Select(File.ReadAllText))).Split(new[] { "\n\n" }, 0).Length == 3, 30, "the records");
            // The VL2 record with month 1A is skipped, and the one with month 01 stays, dated in
            // the current year.
            Assert.Contains("\nRecords=1\nDownload_Time=" + DateTime.Now.Year + "-01-06 07:08:01\nLockstate=0\n00A1B2C3 " + DateTime.Now.Year + "-01-06 07:08:01\n", text);
            // With a tag length of 2 the tag prints as two characters, and the marker record
            // becomes a Download_Time and Lockstate pair.
            Assert.Contains("\nRecords=1\nDownload_Time=2024-05-06 07:08:09\nLockstate=0\nBC 2024-05-06 07:08:09\nDownload_Time=2024-05-06 07:08:10\nLockstate=0\n\n", text);
            // V9: a GPS record with no time, one with an empty sentence, and a plain record.
            byte[] gps = new byte[176], noFix = new byte[176];
            // Both 176-byte records begin with 0x47. The rest is zero except the time digits
            // copied into noFix.
            gps[0] = noFix[0] = 0x47;
            Encoding.ASCII.GetBytes("24050607080900").CopyTo(noFix, 1);
            Upload(V9(gps.Concat(noFix).Concat(Hex("01112233445566240506070809000000")).ToArray(), 0));
            Programs.WaitFor(() => Files("TextRec").Length == 3, 30, "the V9 records");
            Programs.WaitFor(() => (text = File.ReadAllText(Files("TextRec").Single(f => File.ReadAllText(f).StartsWith("Type=V9")))).EndsWith("\n\n"), 10, "the V9 file");
            // Of the three V9 records only the plain one is counted.
            Assert.Contains("\nRecords=1\n", text);
            Assert.EndsWith("\n01,112233445566,2024-05-06 07:08:09\n\n", text);
        }

        [Fact]
        public void AFailedDecodingLeavesTheUploadInHttpErrFiles()
        {
            Start();
            // Without TextRec the decoded text cannot be written, so each upload must end in
            // HttpErrFiles while the server keeps running.
            Directory.Delete(Path.Combine(dir, "TextRec"));
            Upload(Frame("IP2GPRS", 1, 1, 0x10, Group));
            Single("HttpErrFiles", "IPDL-II-GPRS_*.BIN");
            Upload(V9(Hex("01112233445566240506070809000000"), 0));
            Single("HttpErrFiles", "V9_*.BIN");
            Assert.Empty(Files("HTTP_Data").Concat(Files("V9_Data")));
            Assert.False(server.HasExited);
        }

        [Fact]
        public void TheConnectionLogCarriesTheLocation()
        {
            // qqwry.dat: first and last index at 8; one index (from 0.0.0.0) to the record at 15: end IP, country, area.
            File.WriteAllBytes(Path.Combine(dir, "qqwry.dat"), Hex("0800000008000000000000000F0000FFFFFFFF")
                .Concat(Encoding.ASCII.GetBytes("Loopback\0Lab\0")).ToArray());
            Start();
            Upload(Frame("IP2GPRS", 1, 1, 0x10, Group));
            // Alt+T in the server's window stops the service, which writes Service stopped into
            // the day's log.
            Programs.Run("timeout", "30 xdotool search --sync --onlyvisible --name \"^IP Data Receiver$\" windowfocus --sync key alt+t");
            string log = Path.Combine(dir, "log", "Log_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            Programs.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("Service stopped"), 30, "the log");
            // The location is the record's country and area from qqwry.dat, joined by a space.
            Assert.Matches(",Client connected UPLOAD,127\\.0\\.0\\.1:[0-9]+,Loopback Lab,\r\n", File.ReadAllText(log));
        }

        void Start(string options = "")
        {
            File.WriteAllText(Path.Combine(dir, "VsSrv.ini"), "[Options]\r\nHttpPort=" + UploadPort + "\r\nHttpPort2=" + HttpPort + "\r\nNginxPort=" + WebPort +
                "\r\nServer=http://127.0.0.1:" + WebPort + "\r\n" + options);
            // Start returns only after both ports listen, so Upload and Post cannot race the
            // server's start.
            server = Programs.StartUntil(Path.Combine(dir, "IP_DataReceiver.exe"), dir, Listening, "the HTTP listener");
        }

        static bool Listening()
        {
            // /proc/net/tcp lists a listening socket with remote 00000000:0000 and state 0A. The
            // local port is four uppercase hex digits, so 51914 appears as :CACA.
            return new[] { UploadPort, HttpPort }.All(port => File.ReadAllLines("/proc/net/tcp").Any(l => l.Contains(":" + port.ToString("X4") + " 00000000:0000 0A")));
        }

        /// <summary>Posts to /UPLOAD/ and returns the reply without its checksum, once the checksum is checked.</summary>
        string Upload(byte[] body)
        {
            string reply = Encoding.ASCII.GetString(Post("UPLOAD", body));
            int end = reply.LastIndexOf(',') + 1;
            // The reply ends with two hex digits: the sum of all bytes up to and including the
            // last comma, modulo 256.
            Assert.Equal((Encoding.ASCII.GetBytes(reply.Substring(0, end)).Sum(b => b) % 256).ToString("X2"), reply.Substring(end));
            return reply.Substring(0, end);
        }

        static byte[] Post(string path, byte[] body)
        {
            using (var web = new WebClient())
                return web.UploadData("http://127.0.0.1:" + (path == "UPLOAD" ? UploadPort : HttpPort) + "/" + path + "/", body);
        }

        /// <summary>A frame of IMEI 860000000000001, hardware 1, user type 0, module EC20, serial 0102-00042, company ACME.</summary>
        internal static byte[] Frame(string model, int number, int count, byte firmware, byte[] data)
        {
            // Header fields: IMEI at 0, hardware at 16, firmware at 17, model at 24, module at 32,
            // serial at 48, and company at 80.
            byte[] f = new byte[128 + data.Length];
            Encoding.ASCII.GetBytes("860000000000001").CopyTo(f, 0);
            f[16] = 1;
            f[17] = firmware;
            Encoding.ASCII.GetBytes(model).CopyTo(f, 24);
            Encoding.ASCII.GetBytes("EC20").CopyTo(f, 32);
            Encoding.ASCII.GetBytes("0102-00042").CopyTo(f, 48);
            // The frame number and count take one byte each. The data length is big-endian at 70
            // and 71, so 32 bytes gives 00 20.
            f[65] = (byte)number;
            f[67] = (byte)count;
            f[70] = (byte)(data.Length >> 8);
            f[71] = (byte)data.Length;
            Encoding.ASCII.GetBytes("ACME").CopyTo(f, 80);
            data.CopyTo(f, 128);
            return f;
        }

        /// <summary>A V9 frame of firmware 0x12, whose bytes 62 and 63 are the XOR and the sum of the data (the sum plus skew).</summary>
        static byte[] V9(byte[] data, int skew)
        {
            byte[] f = Frame("V9", 1, 1, 0x12, data);
            // This byte is the XOR of all data bytes, seeded with the first.
            f[62] = data.Skip(1).Aggregate(data[0], (x, b) => (byte)(x ^ b));
            // The sum is cut to one byte; a skew of 1 makes it wrong, which
            // BadUploadsGetErrorCodes uses.
            f[63] = (byte)(data.Sum(b => b) + skew);
            return f;
        }

        /// <summary>A 2000-byte image with the model signature at bytes 4 and 5.</summary>
        static byte[] Image(byte model1, byte model2)
        {
            // Byte i is i * 7 cut to one byte, so the blocks swapped by Shuffled differ from each
            // other.
            byte[] image = Enumerable.Range(0, 2000).Select(i => (byte)(i * 7)).ToArray();
            image[4] = model1;
            image[5] = model2;
            return image;
        }

        /// <summary>The image with its MD5 (or a wrong one) behind it, 256-byte blocks 0 and 256, 512 and 1280 swapped.</summary>
        static byte[] Shuffled(byte[] image, bool goodMD5)
        {
            // The wrong MD5 is the hash of a single zero byte.
            byte[] md5 = MD5.Create().ComputeHash(goodMD5 ? image : new byte[1]);
            byte[] rom = image.Concat(md5).ToArray();
            // The 16 MD5 bytes are appended before the swaps, so the file is 2016 bytes and the
            // second swap stays within it.
            foreach (int[] swap in new[] { new[] { 0, 256 }, new[] { 512, 1280 } })
            {
                byte[] block = rom.Skip(swap[0]).Take(256).ToArray();
                Array.Copy(rom, swap[1], rom, swap[0], 256);
                block.CopyTo(rom, swap[1]);
            }
            return rom;
        }

        string Rom(string versions, string device = "IPDL-II-GPRS")
        {
            Directory.CreateDirectory(Path.Combine(dir, "HttpFirmware"));
            // The name is the device name, an underscore, and the versions part, such as
            // IPDL-II-GPRS_H01_F11_U02_MEC20.Rom.
            return Path.Combine(dir, "HttpFirmware", device + "_" + versions + ".Rom");
        }

        /// <summary>The one decoded record file, once it is written.</summary>
        string Rec()
        {
            string file = Single("TextRec", "ACME_*.Rec"), text = null;
            // The file is complete once it ends with a blank line. The last newline is cut off, so
            // the returned text ends with a single one.
            Programs.WaitFor(() => (text = File.ReadAllText(file)).EndsWith("\n\n"), 10, "the records");
            return text.Substring(0, text.Length - 1);
        }

        string Single(string folder, string pattern)
        {
            string[] found = null;
            // Waits up to 30 s for at least one match. Single() then fails if there is more than
            // one.
            Programs.WaitFor(() => (found = Directory.GetFiles(Path.Combine(dir, folder), pattern)).Length > 0, 30, pattern + " in " + folder);
            return found.Single();
        }

        string[] Files(string folder)
        {
            return Directory.GetFiles(Path.Combine(dir, folder));
        }

        static byte[] Hex(string hex)
        {
            // Reads two hex digits per byte; a trailing odd digit is ignored.
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }
    }
}
