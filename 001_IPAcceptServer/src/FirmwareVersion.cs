namespace IP_AcceptServer
{
    /// <summary>
    /// One firmware file in HttpFirmware, offered to HTTP devices by UPLOAD and sent by UPDATE.
    /// </summary>
    public class FirmwareVersion
    {
        public string DeviceName;
        public byte Hardware;
        public byte Firmware;
        public byte UserType;
        public string Module;
        public int Len;//固件长度(不含MD5)
        public string File;//HttpFirmware 中的文件名
    }

    /// <summary>
    /// Device type codes as the devices report them (Client.Type).
    /// </summary>
    public enum FirMwareTypeEnum
    {
        pc = 0,//PC
        pd = 1,//IP-Ethernet
        pdg = 2,//IP-GPRS
        pdw = 3,//IP-WIFI
        v8 = 4,//V8-GPRS
        v64 = 5,//V64-GPRS-EM
        v65 = 6,//V65-GPRS-15693
        v66 = 7,//V66-GPRS-M1A
        v6 = 8,//V6-GPRS-M1B
        v69 = 9,//V6-Bluetooth-15693
        v512 = 10,//IPDL-II-GPRS
        v513 = 11,//IPDL-II-3G
        v514 = 12,//IPDL-II-WiFi
        v515 = 13,//IPDL-II-Ethernet
        v51s = 14//VT51S
    }
}
