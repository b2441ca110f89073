/*
 * Plays a reader device against a real IP_DataReceiver over loopback TCP: Answer builds the
 * device's reply to each server command, reading flash through a function, and Records gives a
 * small flash log. The tests check the order and content of the server's commands and the files it
 * leaves in BackBIN, BIN, TEMPBIN, TextRec and HttpErrFiles, as well as resuming a broken read, a
 * log that wraps at flash end, the busy frame, alarm and firmware pushes, and a bad reply frame.
 * Each test runs its own TcpServer with its own folder and free ports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace ProgramTests
{
    /// <summary>
    /// 001's TCP device session, each job with IP_DataReceiver.exe started as its README says and
    /// a device played over 127.0.0.1.
    /// </summary>
    public class TcpSessionTests
    {
        // An IPDL-II-Ethernet device (type 13) of company ACME: signature 49 0D, firmware 0x12,
        // hardware 01, probe 0102-00042; 64 bytes of flash per read frame.
        static readonly byte[] Info = { 0x49, 0x0D, 0x12, 0x01, 0x01, 0x02, 0x00, 0x2A };
        /// <summary>
        /// TempName is Info written out in hex; the server names the session's file in TEMPBIN
        /// after it.
        /// </summary>
        const string TempName = "490D12010102002A", Probe = "0102-00042";
        const int UpLoad = 64;
        /// <summary>
        /// Three reads of 64 bytes: Start 0x60000 to End 0x600C0.
        /// </summary>
        const uint Start = 0x60000, End = Start + 3 * UpLoad;

        [Fact]
        public void FullSessionLeavesTheDataInBackBINAndItsRecordsInTextRec()
        {
            byte[] data = Records();
            using (var server = new TcpServer())
            {
                server.Start();
                List<byte[]> got;
                using (var d = new TcpDevice(server.Port))
                    got = d.Run(f => Answer(f, Start, End, a => data[a - Start]));

                // The server's commands in order: D0, CC, E0, three AA reads, E1, A0 and CD to
                // close.
                Assert.Equal(new byte[] { 0xD0, 0xCC, 0xE0, 0xAA, 0xAA, 0xAA, 0xE1, 0xA0, 0xCD }, got.Select(f => f[0]));
                // Frame numbers run 0 to 8, one for each command.
                Assert.Equal(Enumerable.Range(0, 9).Select(i => (byte)i), got.Select(f => f[4]));
                // The first frame is a bare D0: complement 0x2F, payload length 0, frame number 0
                // and a checksum equal to D0 itself.
                Assert.Equal(new byte[] { 0xD0, 0x2F, 0, 0, 0, 0xD0 }, got[0]);
                // The clock frame puts the year's last two digits in one byte written as hex
                // digits; for example 31 gives 0x31.
                Assert.Equal(Convert.ToByte((DateTime.UtcNow.Year % 100).ToString(), 16), got[1][5]);
                Assert.Equal(new byte[] { 0, 0, 0, 0x20, 0, 8 }, Payload(got[2]));
                // Each read starts where the last one ended, 64 bytes further on.
                Assert.Equal(new[] { Start, Start + UpLoad, Start + 2 * UpLoad }, got.Skip(3).Take(3).Select(Addr));
                Assert.Equal(new byte[] { 0, 0, 0, 0x20, 0, 6, 0, 0, 0, 6, 0, 0 }, Payload(got[6]));

                // Header: company at 0..15 (spaces) and 32..63, type, IP, DeviceInfo; then the data.
                byte[] bin = File.ReadAllBytes(server.WaitFile("BackBIN"));
                // Byte 16 is the device type 13 from D0, followed by the IP 127.0.0.1.
                Assert.Equal(new byte[] { 13, 127, 0, 0, 1 }, bin.Skip(16).Take(5));
                Assert.Equal(Info, bin.Skip(24).Take(8));
                // The company name is padded to 32 bytes at offset 32, and bytes 0 to 15 are
                // spaces.
                Assert.Equal("ACME".PadRight(32) + "".PadRight(16), System.Text.Encoding.ASCII.GetString(bin, 32, 32) + System.Text.Encoding.ASCII.GetString(bin, 0, 16));
                Assert.Equal(data, bin.Skip(64));

                string rec = server.WaitFile("TextRec");
                // The name holds the company, 14 digits and a GUID, twice, joined by "-".
                Assert.Matches(@"^ACME_\d{14}_[0-9a-f-]{36}-ACME_\d{14}_[0-9a-f-]{36}\.Rec$", Path.GetFileName(rec));
                string text = File.ReadAllText(rec);
                // NewLine is added to each expected line, so each must appear as a whole line.
                foreach (string line in new[] { "Type=V8GPRS", "ReaderID=0A0B-00003", "IPDL_ID=" + Probe, "FromIP=127.0.0.1", "Records=3",
                    "Download_Time=2025-01-15 10:30:00", "11223340 2025-01-15 10:30:00", "11223342 2025-01-15 10:32:00" })
                    Assert.Contains(line + Environment.NewLine, text);
                // After a complete and analysed session, neither BIN nor TEMPBIN keeps a file.
                Assert.Empty(Directory.GetFiles(server.At("BIN")));
                Assert.Empty(Directory.GetFiles(server.At("TEMPBIN")));
            }
        }

        [Fact]
        public void SessionBrokenOffHalfwayIsResumedFromItsTempFilePointers()
        {
            byte[] data = Records();
            Func<uint, byte> mem = a => data[a - Start];
            // With analyse 0 the file is left in BIN instead of being decoded.
            using (var server = new TcpServer(analyse: 0))
            {
                server.Start();
                // Hangs up at the second read, so only the first block is in the temp file.
                byte[] temp = BreakAtRead(2, server, Start, End, mem);
                // The temp header starts with start, end and the next read address, each 4 bytes
                // big-endian.
                Assert.Equal(BE(Start).Concat(BE(End)).Concat(BE(Start + UpLoad)), temp.Take(12));
                Assert.Equal(data.Take(UpLoad), temp.Skip(64));

                List<byte[]> got;
                using (var d = new TcpDevice(server.Port))
                    got = d.Run(f => Answer(f, Start, End, mem));
                // The resumed session reads only the two blocks that were left.
                Assert.Equal(new[] { Start + UpLoad, Start + 2 * UpLoad }, got.Where(f => f[0] == 0xAA).Select(Addr));
                Assert.Equal(data, File.ReadAllBytes(server.WaitFile("BIN")).Skip(64));
                // The constructor wrote NewBIN=0; the finished file sets it to 1.
                Assert.Contains("NewBIN=1", File.ReadAllText(server.At("VsSrv.ini")));
            }
        }

        [Fact]
        public void WrappedLogIsReadUpToFlashSizeThenFromFlashStart()
        {
            // from is 128 bytes below flash end (0x1FFF80), and to is one block past 0x60000.
            const uint from = 0x200000 - 2 * UpLoad, to = 0x60000 + UpLoad;
            // Each byte comes from its address, so a block read from the wrong place shows up as
            // wrong data.
            Func<uint, byte> mem = a => (byte)(a ^ a >> 8);
            using (var server = new TcpServer(analyse: 0))
            {
                server.Start();
                // Hung up at the first read from FlashStart, then resumed.
                BreakAtRead(3, server, from, to, mem);
                List<byte[]> got;
                using (var d = new TcpDevice(server.Port))
                    got = d.Run(f => Answer(f, from, to, mem));
                // The resumed session reads only the block at 0x60000.
                Assert.Equal(new[] { 0x60000u }, got.Where(f => f[0] == 0xAA).Select(Addr));
                // The file must hold the 128 bytes below flash end, then 64 bytes from 0x60000.
                var expected = Enumerable.Range(0, 2 * UpLoad).Select(i => from + (uint)i)
                    .Concat(Enumerable.Range(0, UpLoad).Select(i => 0x60000u + (uint)i)).Select(mem);
                Assert.Equal(expected, File.ReadAllBytes(server.WaitFile("BIN")).Skip(64));
            }
        }

        [Fact]
        public void StatusZeroToOtherRequestServesB0WithD2()
        {
            using (var server = new TcpServer())
            {
                server.Start();
                using (var d = new TcpDevice(server.Port))
                {
                    // Answers normally until A0, then stops without replying; the A0 frame is the
                    // last one received, and its frame number is n.
                    byte n = d.Run(f => f[0] == 0xA0 ? null : Answer(f, Start, Start, null)).Last()[4];
                    // The device answers A0 itself with status 0 instead of Answer's 0x0F, then
                    // sends B0.
                    d.Send(TcpDevice.Frame(0xA0, n, 0));
                    d.Send(TcpDevice.Frame(0xB0, n));
                    // Whole frames are compared, so complement, length and checksum are checked as
                    // well.
                    Assert.Equal(TcpDevice.Frame(0xD2, n + 1, 0), d.Read());
                    d.Send(TcpDevice.Frame(0xB0, n + 1));
                    Assert.Equal(TcpDevice.Frame(0xD2, n + 2, 0), d.Read());
                    d.Send(TcpDevice.Frame(0xC1, n + 2));
                    Assert.Equal(TcpDevice.Frame(0xCD, n + 3), d.Read());
                }
            }
        }

        [Fact]
        public void ConnectionOverServerConnCountGetsTheBusyFrame()
        {
            // connCount 1 leaves room for one connection only.
            using (var server = new TcpServer(connCount: 1))
            {
                server.Start();
                using (var first = new TcpDevice(server.Port))
                {
                    // The first device is served: it gets D0.
                    Assert.Equal(0xD0, first.Read()[0]);
                    using (var second = new TcpDevice(server.Port))
                    {
                        // The second device gets a D2 busy frame with one payload byte; after it
                        // answers D2, the server closes (Read returns null).
                        Assert.Equal(new byte[] { 0xD2, 0x2D, 0, 1, 0, 0x3F, 0x12 }, second.Read());
                        second.Send(TcpDevice.Frame(0xD2, 0, 0));
                        Assert.Null(second.Read());
                    }
                }
            }
        }

        [Fact]
        public void AlarmFileIsSentWithE1DeletedAndConfirmedToSetalarm()
        {
            using (var server = new TcpServer())
            {
                try
                {
                    // StartService starts the web server in this folder, which receives the
                    // confirmation written to www/alarms.txt.
                    Assert.True(Programs.Start("StartService.exe", server.Dir).WaitForExit(20000));
                    // The alarm file lies under the company name, named by probe id and "_1".
                    string alarm = server.At("ALARM", "ACME", Probe + "_1");
                    Directory.CreateDirectory(Path.GetDirectoryName(alarm));
                    File.WriteAllBytes(alarm, new byte[] { 1, 2, 3, 4 });
                    server.Start();
                    // Refused (status 1) first: the file stays.
                    using (var d = new TcpDevice(server.Port))
                        d.Run(f => f[0] == 0xE1 ? TcpDevice.Frame(0xE1, f[4], 1) : Answer(f, Start, Start, null));
                    Assert.True(File.Exists(alarm));
                    List<byte[]> got;
                    using (var d = new TcpDevice(server.Port))
                        got = d.Run(f => Answer(f, Start, Start, null));

                    // E1 comes right after D0, before the clock frame.
                    Assert.Equal(new byte[] { 0xD0, 0xE1, 0xCC, 0xE0, 0xA0, 0xCD }, got.Select(f => f[0]));
                    // The file's bytes end the E1 payload.
                    Assert.Equal(new byte[] { 0, 0, 5, 0x5A, 1, 2, 3, 4 }, Payload(got[1]));
                    Assert.False(File.Exists(alarm));
                    string confirmed = server.At("www", "alarms.txt");
                    Programs.WaitFor(() => File.Exists(confirmed), 20, "the confirmation");
                    // Device type 13 shows up as its mode name in the confirmation line.
                    Assert.Equal("{\"company\":\"ACME\",\"ipdl_mode\":\"IPDL-II-Ethernet\",\"ipdl_id\":\"" + Probe + "\",\"state\":\"OK\"}\n",
                        File.ReadAllText(confirmed));
                }
                finally
                {
                    // finally stops lighttpd even when an assert fails, so it does not outlive the
                    // folder.
                    Programs.StopWebServer(server.Dir);
                }
            }
        }

        [Fact]
        public void AFailedDecodingLeavesTheDataInHttpErrFiles()
        {
            byte[] data = Records();
            using (var server = new TcpServer())
            {
                server.Start();
                // With TextRec gone the records cannot be written, so the data ends up in
                // HttpErrFiles and BIN stays empty.
                Directory.Delete(server.At("TextRec"));
                using (var d = new TcpDevice(server.Port))
                    d.Run(f => Answer(f, Start, End, a => data[a - Start]));
                Assert.Equal(data, File.ReadAllBytes(server.WaitFile("HttpErrFiles")).Skip(64));
                Assert.Empty(Directory.GetFiles(server.At("BIN")));
            }
        }

        [Fact]
        public void NewerRomInFirmwareIsPushedInD1Frames()
        {
            var body = new byte[1600];
            // Seed 5 gives the same bytes on every run.
            new Random(5).NextBytes(body);
            // The file holds the body with its blocks swapped, then the MD5 of the unswapped body.
            byte[] rom = Shuffle(body).Concat(MD5.Create().ComputeHash(body)).ToArray();
            using (var server = new TcpServer())
            {
                Directory.CreateDirectory(server.At("firmware"));
                // The fields in the file name identify the device type and the firmware version it
                // carries.
                File.WriteAllBytes(server.At("firmware", "IPDL-II-Ethernet_H01_V13_S01_M02_U03.Rom"), rom);
                server.Start();
                List<byte[]> got;
                using (var d = new TcpDevice(server.Port))
                    got = d.Run(f => Answer(f, Start, Start, null));

                // 256 bytes a frame (MaxSize 266) to DwnLoadPoint onwards, then the commit to UpdatePoint.
                List<byte[]> d1 = got.Where(f => f[0] == 0xD1).ToList();
                // 1600 bytes at 256 a frame take 7 frames (the last one holds 64 bytes), plus one
                // commit frame.
                Assert.Equal(8, d1.Count);
                // The addresses start at the DwnLoadPoint 0x10000 that Answer reports.
                Assert.Equal(Enumerable.Range(0, 7).Select(i => 0x10000u + 256u * (uint)i), d1.Take(7).Select(Addr));
                // The payloads after their 4-byte address join into the unswapped body, so the
                // server undoes Shuffle.
                Assert.Equal(body, d1.Take(7).SelectMany(f => Payload(f).Skip(4)));
                // Its first four bytes are UpdatePoint 0x1F000, big-endian.
                Assert.Equal(new byte[] { 0, 1, 0xF0, 0, 1, 1, 1, 1 }, Payload(d1[7]));
                Assert.Equal(new byte[] { 0xA0, 0xCD }, got.Skip(got.Count - 2).Select(f => f[0]));
            }
        }

        [Theory]
        [InlineData("complement")]
        [InlineData("frame number")]
        [InlineData("checksum")]
        public void BadReplyFrameEndsTheSessionAfterOneResendAndKeepsItsDataForResume(string fault)
        {
            // The first read is answered correctly; from the second read on, each reply carries
            // the chosen fault.
            byte[] data = Records();
            using (var server = new TcpServer())
            {
                server.Start();
                int reads = 0;
                List<byte[]> got;
                using (var d = new TcpDevice(server.Port))
                    got = d.Run(f =>
                    {
                        // Only AA replies are changed; every other command gets the normal answer.
                        byte[] a = Answer(f, Start, End, x => data[x - Start]);
                        if (f[0] != 0xAA || ++reads < 2) return a;
                        if (fault == "complement") a[1] ^= 1;
                        if (fault == "frame number") a[4]++;
                        // The checksum is computed again after the change, so only the chosen
                        // fault is present; for "checksum", 1 is added.
                        a[a.Length - 1] = (byte)(TcpDevice.Sum(a) + (fault == "checksum" ? 1 : 0));
                        return a;
                    });
                // Three reads: the first, the faulty second, and one resend that is also answered
                // badly before the server ends the session.
                Assert.Equal(3, reads);
                // The resend repeats the read command exactly, frame number included.
                Assert.Equal(got[got.Count - 2], got[got.Count - 1]);
                // Only the first block was kept; the next read address at byte 8 points past it,
                // ready to resume.
                byte[] temp = WaitTemp(server, 64 + UpLoad);
                Assert.Equal(BE(Start + UpLoad), temp.Skip(8).Take(4));
                Assert.Equal(data.Take(UpLoad), temp.Skip(64));
            }
        }

        /// <summary>The device's answer to each server command, with flash read from mem.</summary>
        static byte[] Answer(byte[] f, uint start, uint end, Func<uint, byte> mem, byte status = 0x0F)
        {
            // f[4] is echoed in each reply, as the server checks the frame number.
            switch (f[0])
            {
                case 0xD0:
                    var p = new byte[64];
                    p[0] = 13;                      // type, MaxSize (266), UpLoadNum + 2, DeviceInfo
                    // 0x010A is MaxSize 266; p[4] is UpLoad + 2 = 66.
                    p[1] = 0x01; p[2] = 0x0A;
                    p[4] = UpLoad + 2;
                    Info.CopyTo(p, 5);
                    p[14] = 0x14;                   // flash code: FlashSize 0x200000
                    BE(0x10000).CopyTo(p, 15);      // DwnLoadPoint, UpdatePoint
                    BE(0x1F000).CopyTo(p, 19);
                    p[23] = 1; p[24] = 2; p[25] = 3; // scanner, model, user type
                    System.Text.Encoding.ASCII.GetBytes("ACME").CopyTo(p, 32);
                    return TcpDevice.Frame(0xD0, f[4], p);
                case 0xE0:
                    // start and end are the log pointers that the server reads from.
                    return TcpDevice.Frame(0xE0, f[4], BE(start).Concat(BE(end)).ToArray());
                case 0xAA:
                    uint a = Addr(f);
                    // f[9..10] give the read length; it is echoed, followed by that many bytes
                    // from mem at the frame's address.
                    return TcpDevice.Frame(0xAA, f[4], new[] { f[9], f[10] }
                        .Concat(Enumerable.Range(0, f[9] * 256 + f[10]).Select(i => mem(a + (uint)i))).ToArray());
                case 0xA0:
                    // 0x0F unless a test passes another status; tests that need a different A0
                    // answer stop Run and send it themselves.
                    return TcpDevice.Frame(0xA0, f[4], status);
                default:                            // clock, EEPROM write, alarm, firmware, close: 0 = OK
                    return TcpDevice.Frame(f[0], f[4], 0);
            }
        }

        /// <summary>A group marker of reader type 13 (reader 0A0B-00003), three records, a download marker, then erased flash.</summary>
        static byte[] Records()
        {
            // 192 bytes of 0xFF, as in erased flash: a group marker at 0, one record at each of
            // 16, 32 and 48, and a download marker at 64.
            byte[] d = Enumerable.Repeat((byte)0xFF, 3 * UpLoad).ToArray();
            new byte[] { 0xFF, 0xFF, 0xFB, 13, 4, 0, 0, 0, 0, 0, 0, 0, 0x0A, 0x0B, 0x00, 0x03 }.CopyTo(d, 0);
            // The records differ only in bytes 4 and 9, which give the distinct record lines
            // asserted in the full-session test.
            for (int r = 0; r < 3; r++)
                new byte[] { 0, 0x11, 0x22, 0x33, (byte)(0x40 + r), 0x25, 0x01, 0x15, 0x10, (byte)(0x30 + r), 0, 0, 0, 0, 0, 0 }.CopyTo(d, 16 + 16 * r);
            new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xF8, 0x25, 0x01, 0x15, 0x10, 0x33, 0, 0, 0, 0, 0 }.CopyTo(d, 64);
            return d;
        }

        /// <summary>Plays a session that hangs up at the n-th flash read; returns the temp file it leaves.</summary>
        static byte[] BreakAtRead(int n, TcpServer server, uint start, uint end, Func<uint, byte> mem)
        {
            int reads = 0;
            using (var d = new TcpDevice(server.Port))
                d.Run(f => f[0] == 0xAA && ++reads == n ? null : Answer(f, start, end, mem));
            // The n - 1 completed blocks follow the 64-byte header; for example n = 2 gives 128
            // bytes.
            return WaitTemp(server, 64 + (n - 1) * UpLoad);
        }

        static byte[] WaitTemp(TcpServer server, int length)
        {
            string temp = server.At("TEMPBIN", TempName + ".bin");
            // Waits for the exact length; the one-second pause lets the server finish writing
            // before the bytes are read.
            Programs.WaitFor(() => File.Exists(temp) && new FileInfo(temp).Length == length, 20, "the temp file");
            System.Threading.Thread.Sleep(1000);
            return File.ReadAllBytes(temp);
        }

        // Firmware files keep the 256-byte blocks at 0 and 256, and at 512 and 1280, swapped.
        static byte[] Shuffle(byte[] body)
        {
            byte[] s = (byte[])body.Clone();
            // Each swap is its own inverse; for example body bytes 0 to 255 are at 256 to 511 in
            // the file.
            Array.Copy(body, 256, s, 0, 256); Array.Copy(body, 0, s, 256, 256);
            Array.Copy(body, 1280, s, 512, 256); Array.Copy(body, 512, s, 1280, 256);
            return s;
        }

        /// <summary>
        /// Skips the 5-byte header and the closing checksum.
        /// </summary>
        static byte[] Payload(byte[] f) => f.Skip(5).Take(f.Length - 6).ToArray();
        /// <summary>
        /// The 4-byte big-endian address that starts the AA, D1 and E1 payloads.
        /// </summary>
        static uint Addr(byte[] f) => (uint)(f[5] << 24 | f[6] << 16 | f[7] << 8 | f[8]);
        static byte[] BE(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
    }
}
