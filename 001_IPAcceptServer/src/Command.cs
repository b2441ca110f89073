/*
 * Builds the binary frames the server sends to a client, one kind of request or reply per method,
 * most reading only Command, FrameNum and an address or buffer from a Client. Every frame has the
 * same layout: byte 0 is the command code and byte 1 is its complement, 0xFF minus that code.
 * Bytes 2 and 3 hold a length count, high byte first, and byte 4 holds the frame number cut to one
 * byte. The payload and one checksum byte follow. The checksum is the byte-wrapped sum of byte 0
 * and bytes 2 up to the one before last, so the complement byte is left out. The methods share no
 * state, so they can be called in any order.
 */
using System;

namespace IP_AcceptServer
{
    class Command
    {
        /// <summary>
        /// Empty frame: the length is 0, so the array is the five header bytes plus the checksum.
        /// With Command 0x10 and FrameNum 3 the bytes are 10 EF 00 00 03, and the checksum is
        /// 0x10+0+0+3 = 0x13.
        /// </summary>
        public byte[] getParam(Client client)
        {
            byte[] mData = new byte[6];

            mData[0] = client.Command;
            mData[1] = (byte)(0xFF - mData[0]);
            mData[2] = 0;
            mData[3] = 0;
            // The cast keeps only the low eight bits of FrameNum, so frame numbers on the wire
            // repeat every 256.
            mData[4] = (byte)client.FrameNum;

            // The sum starts from byte 0, and the loop starts at index 2, which skips the
            // complement byte. Byte additions wrap past 255 in the default unchecked context, so
            // the later % 256 leaves the value as it is.
            byte total = mData[0];

            // The loop stops before the last index because that slot receives the checksum.
            for (int i = 2; i < mData.Length - 1; i++)
            {
                total += mData[i];
            }

            mData[5] = (byte)( total % 256);

            return mData;
        }

        /// <summary>
        /// Builds a time-setting frame with seven payload bytes: year, month, day, hour, minute,
        /// second and weekday. A client whose Type is 4 gets local time, and every other type gets
        /// UTC.
        /// </summary>
        public byte[] setTime(Client client)
        {
            byte[] mData = new byte[13];

            DateTime time;

            if (client.Type == 4)
            {
                time = DateTime.Now;
            }
            else
            {
                TimeZone hereTimeZone = TimeZone.CurrentTimeZone;

                time = hereTimeZone.ToUniversalTime(DateTime.Now);
            }

            // Each decimal field gets a "0x" prefix and is parsed as hexadecimal, which packs its
            // digits as BCD. Minute 45 becomes "0x45" and then the byte 0x45 (69), not 45.
            String year = "0x" + time.Year;
            String month = "0x" + time.Month;
            String day = "0x" + time.Day;
            String hour = "0x" + time.Hour;
            String minute = "0x" + time.Minute;
            String second = "0x" + time.Second;

            mData[0] = client.Command;
            mData[1] = (byte)(0xFF - mData[0]);
            mData[2] = 0;
            mData[3] = 7;
            mData[4] = (byte)client.FrameNum;
            // A four-digit year parses to a 16-bit value, and the byte cast keeps only its low
            // byte, which is the year's last two digits in BCD.
            mData[5] = (byte)Convert.ToInt32(year, 16);
            mData[6] = (byte)Convert.ToInt32(month, 16);
            mData[7] = (byte)Convert.ToInt32(day, 16);
            mData[8] = (byte)Convert.ToInt32(hour, 16);
            mData[9] = (byte)Convert.ToInt32(minute, 16);
            mData[10] = (byte)Convert.ToInt32(second, 16);
            //星期，对应16进制数
            mData[11] = (byte)Convert.ToInt32(Convert.ToInt32(time.DayOfWeek).ToString(), 16);

            // The checksum covers byte 0 and bytes 2 to 11, the weekday included. DayOfWeek runs
            // from 0 (Sunday) to 6, so its hex parse equals its value.
            byte total = mData[0];
            for (int i = 2; i < mData.Length - 1; i++)
            {
                total += mData[i];
            }
            mData[12] = (byte)(total % 256);

            return mData;
        }

        /// <summary>
        /// Builds a fixed read request with six payload bytes, laid out like readFlash. The
        /// four-byte field is set to 0x00000020 and the two-byte field to 8, so only Command and
        /// FrameNum vary.
        /// </summary>
        public byte[] readEEPROM(Client client)
        {
            byte[] mData = new byte[12];

            mData[0] = client.Command;
            mData[1] = (byte)(0xFF - mData[0]);
            mData[2] = 0;
            mData[3] = 6;
            mData[4] = (byte)client.FrameNum;
            mData[5] = 0;
            mData[6] = 0;
            mData[7] = 0;
            mData[8] = 0X20;
            mData[9] = 0;
            mData[10] = 8;

            byte total = mData[0];

            for (int i = 2; i < mData.Length - 1; i++)
            {
                total += mData[i];
            }

            mData[11] = (byte)(total % 256);

            return mData;
        }

        /// <summary>
        /// Builds a read request that puts NowPoint big-endian into bytes 5 to 8 and len into bytes
        /// 9 and 10. NowPoint 0x00012345 with len 512 gives the payload 00 01 23 45 02 00.
        /// </summary>
        public byte[] readFlash(Client client, UInt16 len)
        {
            byte[] mData = new byte[12];

            mData[0] = client.Command;
            mData[1] = (byte)(0xFF - mData[0]);
            mData[2] = 0;
            mData[3] = 6;
            mData[4] = (byte)client.FrameNum;
            // Each shift moves the wanted byte to the bottom, and the cast drops the higher bits.
            mData[5] = (byte)(client.NowPoint >> 24);
            mData[6] = (byte)(client.NowPoint >> 16);
            mData[7] = (byte)(client.NowPoint >> 8);
            mData[8] = (byte)(client.NowPoint);
            mData[9] = (byte)(len >> 8);
            mData[10] = (byte)(len);

            byte total = mData[0];

            for (int i = 2; i < mData.Length - 1; i++)
            {
                total += mData[i];
            }

            mData[11] = (byte)(total % 256);

            return mData;
        }

        /// <summary>
        /// Carries client.AlarmBuff after four fixed bytes, 00 00 05 5A. The array size is 5 header
        /// bytes + 4 fixed bytes + the buffer + 1 checksum byte, which is 10 + len.
        /// </summary>
        public byte[] SendAlarm(Client client)
        {
            byte total = 0;
            byte[] mData;
            int len = client.AlarmBuff.Length;

            mData = new byte[10 + len];

            mData[0] = client.Command;
            mData[1] = (byte)(0xFF - mData[0]);
            mData[2] = 0;
            // Byte 2 stays 0, and byte 3 holds 4 + len cast to a byte, so a 3-byte buffer gives a
            // count of 7.
            mData[3] = (byte)(4 + len);
            mData[4] = (byte)client.FrameNum;
            mData[5] = 0;
            mData[6] = 0;
            mData[7] = 0x05;
            mData[8] = 0x5a;

            // The whole buffer is copied to index 9, which fills the array exactly up to the
            // checksum slot.
            Array.Copy(client.AlarmBuff, 0, mData, 9, client.AlarmBuff.Length);

            total = mData[0];

            for (int i = 2; i < mData.Length - 1; i++)
            {
                total += mData[i];
            }

            mData[mData.Length - 1] = (byte)(total % 256);

            return mData;
        }

        /// <summary>
        /// The frame shape depends on client.Type. Types 1 to 3 and 0x0A to 0x0E get the fixed
        /// 18-byte form, and any other type gets the 14-byte form that carries NowPoint.
        /// </summary>
        public byte[] writeEEPROM(Client client)
        {
            byte total = 0;
            byte[] mData;

            switch (client.Type)
            {
                case 0X01:
                case 0X02:
                case 0X03:
                case 0X0A:
                case 0X0B:
                case 0X0C:
                case 0X0D:
                case 0X0E:

                    // Twelve fixed payload bytes: 00 00 00 20, 00 06, 00 00 00 06, 00 00. The 18
                    // bytes are 5 header bytes, 12 payload bytes and 1 checksum byte.
                    mData = new byte[18];

                    mData[0] = client.Command;
                    mData[1] = (byte)(0xFF - mData[0]);
                    mData[2] = 0;
                    mData[3] = 12;
                    mData[4] = (byte)client.FrameNum;
                    mData[5] = 0;
                    mData[6] = 0;
                    mData[7] = 0;
                    mData[8] = 0X20;
                    mData[9] = 0;
                    mData[10] = 6;

                    mData[11] = 0;
                    mData[12] = 0;
                    mData[13] = 0;
                    mData[14] = 6;

                    mData[15] = 0;
                    mData[16] = 0;

                    total = mData[0];

                    for (int i = 2; i < mData.Length - 1; i++)
                    {
                        total += mData[i];
                    }

                    mData[17] = (byte)(total % 256);

                    return mData;
                default:

                    // Eight payload bytes: 00 00 00 20 followed by NowPoint, high byte first.
                    mData = new byte[14];

                    mData[0] = client.Command;
                    mData[1] = (byte)(0xFF - mData[0]);
                    mData[2] = 0;
                    mData[3] = 8;
                    mData[4] = (byte)client.FrameNum;
                    mData[5] = 0;
                    mData[6] = 0;
                    mData[7] = 0;
                    mData[8] = 0X20;

                    mData[9] = (byte)(client.NowPoint >> 24);
                    mData[10] = (byte)(client.NowPoint >> 16);
                    mData[11] = (byte)(client.NowPoint >> 8);
                    mData[12] = (byte)(client.NowPoint);

                    total = mData[0];

                    for (int i = 2; i < mData.Length - 1; i++)
                    {
                        total += mData[i];
                    }

                    mData[13] = (byte)(total % 256);

                    return mData;
            }
        }

        /// <summary>
        /// Builds the same empty 6-byte frame as getParam and CloseConn; the bytes differ only
        /// through Command and FrameNum.
        /// </summary>
        public byte[] otherRequest(Client client)
        {
            byte[] mData = new byte[6];

            mData[0] = client.Command;
            mData[1] = (byte)(0xFF - mData[0]);
            mData[2] = 0;
            mData[3] = 0;
            mData[4] = (byte)client.FrameNum;

            byte total = mData[0];

            for (int i = 2; i < mData.Length - 1; i++)
            {
                total += mData[i];
            }

            mData[5] = (byte)(total % 256);

            return mData;
        }

        /// <summary>
        /// The reply carries status byte 0 at index 5 before the checksum, while the length byte
        /// stays 0.
        /// </summary>
        public byte[] sendRightAns(Client client)
        {
            byte[] mData = new byte[7];

            mData[0] = client.Command;
            mData[1] = (byte)(0xFF - mData[0]);
            mData[2] = 0;
            mData[3] = 0;
            mData[4] = (byte)client.FrameNum;
            mData[5] = 0;

            byte total = mData[0];

            for (int i = 2; i < mData.Length - 1; i++)
            {
                total += mData[i];
            }

            mData[6] = (byte)(total % 256);

            return mData;
        }

        /// <summary>
        /// Differs from sendRightAns only in status 0xFF, which raises the checksum by 0xFF, modulo
        /// 256.
        /// </summary>
        public byte[] sendErrorAns(Client client)
        {
            byte[] mData = new byte[7];

            mData[0] = client.Command;
            mData[1] = (byte)(0xFF - mData[0]);
            mData[2] = 0;
            mData[3] = 0;
            mData[4] = (byte)client.FrameNum;
            mData[5] = 0xff;

            byte total = mData[0];

            for (int i = 2; i < mData.Length - 1; i++)
            {
                total += mData[i];
            }

            mData[6] = (byte)(total % 256);

            return mData;
        }

        /// <summary>
        /// Length 1 with a status byte supplied by the caller. Command 0x20, FrameNum 1 and status
        /// 2 give 20 DF 00 01 01 02, and the checksum is 0x20+0+1+1+2 = 0x24.
        /// </summary>
        public byte[] ErrorAns(Client client, byte status)
        {
            byte[] mData = new byte[7];

            mData[0] = client.Command;
            mData[1] = (byte)(0xFF - mData[0]);
            mData[2] = 0;
            mData[3] = 1;
            mData[4] = (byte)client.FrameNum;

            mData[5] = status;

            byte total = mData[0];

            for (int i = 2; i < mData.Length - 1; i++)
            {
                total += mData[i];
            }

            mData[6] = (byte)(total % 256);

            return mData;
        }

        /// <summary>
        /// Empty frame with no payload; the length is 0 and the checksum is the only byte after the
        /// header.
        /// </summary>
        public byte[] CloseConn(Client client)
        {
            byte[] mData = new byte[6];

            mData[0] = client.Command;
            mData[1] = (byte)(0xFF - mData[0]);
            mData[2] = 0;
            mData[3] = 0;
            mData[4] = (byte)client.FrameNum;

            byte total = mData[0];

            for (int i = 2; i < mData.Length - 1; i++)
            {
                total += mData[i];
            }

            mData[5] = (byte)(total % 256);

            return mData;
        }

        /// <summary>
        /// Needs no client: the command is fixed at 0xD2 (complement 0x2D), the frame number is 0,
        /// and msg is the one payload byte. With msg 1 the checksum is 0xD2+0+1+0+1 = 0xD4.
        /// </summary>
        public byte[] BusySend(byte msg)
        {
            byte[] mData = new byte[7];

            mData[0] = 0XD2;
            mData[1] = (byte)(0xFF - mData[0]);
            mData[2] = 0;
            mData[3] = 1;
            mData[4] = 0;
            mData[5] = msg;

            byte total = mData[0];

            for (int i = 2; i < mData.Length - 1; i++)
            {
                total += mData[i];
            }

            mData[6] = (byte)(total % 256);

            return mData;
        }

        /// <summary>
        /// len counts the four address bytes plus the data, so the array is 6 + len. downLoadData
        /// must hold at most len - 4 bytes or Array.Copy throws, and shorter data leaves zeros.
        /// Unlike the other frames, both length bytes are filled: len 260 gives 01 04 and a
        /// 266-byte array.
        /// </summary>
        public byte[] writeFlash(Client client, UInt16 len, byte[] downLoadData)
        {
            byte[] mData = new byte[6 + len];

            mData[0] = client.Command;
            mData[1] = (byte)(0xFF - mData[0]);
            mData[2] = (byte)(len >> 8);
            mData[3] = (byte)(len);
            mData[4] = (byte)client.FrameNum;
            mData[5] = (byte)(client.DwnLoadPoint >> 24);
            mData[6] = (byte)(client.DwnLoadPoint >> 16);
            mData[7] = (byte)(client.DwnLoadPoint >> 8);
            mData[8] = (byte)(client.DwnLoadPoint);

            Array.Copy(downLoadData, 0, mData, 9, downLoadData.Length);

            byte total = mData[0];

            for (int i = 2; i < mData.Length - 1; i++)
            {
                total += mData[i];
            }

            // 5 + len is the last index, the same as mData.Length - 1.
            mData[5 + len] = (byte)(total % 256);

            return mData;
        }

        /// <summary>
        /// Eight payload bytes: UpdatePoint, high byte first, followed by four 0x01 bytes.
        /// </summary>
        public byte[] writeFlash(Client client)
        {
            byte[] mData;

            mData = new byte[14];

            mData[0] = client.Command;
            mData[1] = (byte)(0xFF - mData[0]);
            mData[2] = 0;
            mData[3] = 0x08;
            mData[4] = (byte)client.FrameNum;
            mData[5] = (byte)(client.UpdatePoint >> 24);
            mData[6] = (byte)(client.UpdatePoint >> 16);
            mData[7] = (byte)(client.UpdatePoint >> 8);
            mData[8] = (byte)(client.UpdatePoint);
            mData[9] = 0x01;
            mData[10] = 0x01;
            mData[11] = 0x01;
            mData[12] = 0x01;

            byte total = mData[0];

            for (int i = 2; i < mData.Length - 1; i++)
            {
                total += mData[i];
            }

            mData[13] = (byte)(total % 256);

            return mData;
        }
    }
}
