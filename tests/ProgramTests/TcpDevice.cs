using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Xunit;

namespace ProgramTests
{
    /// <summary>
    /// IP_DataReceiver.exe started by its README command in a fresh copy of build/bin, with its own
    /// parameter.xml (one ServerPort on 127.0.0.1) and VsSrv.ini.
    /// </summary>
    sealed class TcpServer : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "tcp-" + Guid.NewGuid().ToString("N"));
        public readonly int Port = FreePort(), WebPort = FreePort();
        Process server;

        public TcpServer(int connCount = 8, int analyse = 1)
        {
            Programs.CopyBin(Dir, "language", "www");
            Programs.WriteParameter(Dir, Port, connCount, 5);
            File.WriteAllText(At("VsSrv.ini"), "[Options]\r\nNginxPort=" + WebPort + "\r\nHttpPort=" + FreePort() + "\r\nHttpPort2=" + FreePort() + "\r\nANALYSE_BIN=" + analyse
                + "\r\nNewBIN=0\r\nServer=http://127.0.0.1:" + WebPort + "\r\n");
        }

        public string At(params string[] parts) => Path.Combine(new[] { Dir }.Concat(parts).ToArray());

        public void Start()
        {
            server = Programs.StartUntil("IP_DataReceiver.exe", Dir, () => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == Port), "the TCP listener");
        }

        /// <summary>The one file in the folder, once it is there and no longer growing.</summary>
        public string WaitFile(string folder, string pattern = "*")
        {
            string[] found = null;
            Programs.WaitFor(() => Directory.Exists(At(folder)) && (found = Directory.GetFiles(At(folder), pattern)).Length > 0, 30, folder + "/" + pattern);
            System.Threading.Thread.Sleep(500);
            Assert.Single(found);
            return found[0];
        }

        public void Dispose()
        {
            try { server.Kill(); server.WaitForExit(5000); } catch (Exception) { }
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>
    /// A reader device on a TCP connection to the server. A frame is: command, its complement,
    /// payload length (2 bytes, big-endian), frame number, payload, and a checksum that sums every
    /// byte but the complement.
    /// </summary>
    sealed class TcpDevice : IDisposable
    {
        readonly TcpClient tc = new TcpClient();
        readonly NetworkStream s;

        public TcpDevice(int port)
        {
            tc.Connect(IPAddress.Loopback, port);
            tc.ReceiveTimeout = 20000;
            s = tc.GetStream();
        }

        public static byte[] Frame(byte cmd, int num, params byte[] payload)
        {
            var f = new byte[6 + payload.Length];
            f[0] = cmd;
            f[1] = (byte)(0xFF - cmd);
            f[2] = (byte)(payload.Length >> 8);
            f[3] = (byte)payload.Length;
            f[4] = (byte)num;
            payload.CopyTo(f, 5);
            f[f.Length - 1] = Sum(f);
            return f;
        }

        public static byte Sum(byte[] f)
        {
            byte sum = f[0];
            for (int i = 2; i < f.Length - 1; i++) sum += f[i];
            return sum;
        }

        /// <summary>The next frame from the server (checked against the frame rules), or null once it has closed.</summary>
        public byte[] Read()
        {
            byte[] head = ReadN(5);
            if (head == null) return null;
            byte[] rest = ReadN(head[2] * 256 + head[3] + 1);
            byte[] f = head.Concat(rest).ToArray();
            Assert.Equal(0xFF, f[0] + f[1]);
            Assert.Equal(Sum(f), f[f.Length - 1]);
            return f;
        }

        byte[] ReadN(int n)
        {
            var b = new byte[n];
            for (int got = 0, r; got < n; got += r)
            {
                try { r = s.Read(b, got, n - got); } catch (IOException) { r = 0; }
                if (r == 0) return null;
            }
            return b;
        }

        public void Send(byte[] f) => s.Write(f, 0, f.Length);

        /// <summary>
        /// Answers each frame the server sends with answer(frame) until the server closes, answer
        /// gives null or 100 frames have come; returns the frames.
        /// </summary>
        public List<byte[]> Run(Func<byte[], byte[]> answer)
        {
            var got = new List<byte[]>();
            for (byte[] f; got.Count < 100 && (f = Read()) != null;)
            {
                got.Add(f);
                byte[] reply = answer(f);
                if (reply == null) break;
                Send(reply);
            }
            return got;
        }

        public void Dispose() => tc.Close();
    }
}
