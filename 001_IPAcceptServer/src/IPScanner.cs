using System;
using System.IO;
using System.Text;

namespace IP_AcceptServer
{
    /// <summary>
    /// Looks up the location of an IPv4 address in a QQWry database (qqwry.dat): an 8-byte
    /// header with the first and last index offsets, index records of 7 bytes (start IP, 3-byte
    /// record offset), records of end IP then country and area, where a mode byte 1 or 2 redirects
    /// to a 3-byte offset. Texts are GB2312 and end in 0. All numbers are little-endian.
    /// </summary>
    public class IPScanner
    {
        private string dataPath;
        private string ip;
        private byte[] data;

        public string DataPath { set { dataPath = value; } }
        public string IP { set { ip = value; } }

        public string IPLocation()
        {
            data = File.ReadAllBytes(dataPath);
            uint first = ReadUInt(0, 4);
            uint last = ReadUInt(4, 4);
            string[] parts = ip.Split('.');
            uint value = 0;
            for (int i = 0; i < 4; i++)
            {
                value = value * 256 + Convert.ToUInt32(parts[i]);
            }
            // 二分查找起始IP不大于value的最后一条索引
            uint low = 0, high = (last - first) / 7;
            while (low < high)
            {
                uint mid = (low + high + 1) / 2;
                if (ReadUInt(first + mid * 7, 4) <= value)
                    low = mid;
                else
                    high = mid - 1;
            }
            uint pos = ReadUInt(first + low * 7 + 4, 3) + 4;
            string country;
            if (data[pos] == 1)
            {
                pos = ReadUInt(pos + 1, 3);
            }
            if (data[pos] == 2)
            {
                country = ReadString(ReadUInt(pos + 1, 3), out _);
                pos += 4;
            }
            else
            {
                country = ReadString(pos, out pos);
            }
            string area;
            if (data[pos] == 1 || data[pos] == 2)
            {
                uint areaPos = ReadUInt(pos + 1, 3);
                area = areaPos == 0 ? "" : ReadString(areaPos, out _);
            }
            else
            {
                area = ReadString(pos, out _);
            }
            data = null;
            return (country + " " + area).Trim();
        }

        private uint ReadUInt(uint pos, int len)
        {
            uint value = 0;
            for (int i = len - 1; i >= 0; i--)
            {
                value = value * 256 + data[pos + i];
            }
            return value;
        }

        private string ReadString(uint pos, out uint next)
        {
            uint end = pos;
            while (data[end] != 0)
            {
                end++;
            }
            next = end + 1;
            return Encoding.GetEncoding("gb2312").GetString(data, (int)pos, (int)(end - pos));
        }
    }
}
