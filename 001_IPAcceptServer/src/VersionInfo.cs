namespace IP_AcceptServer
{
    /// <summary>
    /// The header an HTTP device sends with UPLOAD and UPDATE, and that stored BIN files carry.
    /// </summary>
    public class VersionInfo
    {
        public string Method;//UPLOAD / UPDATE
        public string IMEI;
        public byte Hardware;
        public byte Firmware;
        public byte UserType;
        public byte Display;
        public byte Purchase;
        public string DeviceName;
        public string Module;
        public string SerialNo;
        public int FrameNum;
        public int FrameSum;
        public int TotalBytes;
        public string Company;
        public string ALARM;//报警数据(十六进制) 或 "FFFF"
        public string IP;
        public string Deadline;
    }
}
