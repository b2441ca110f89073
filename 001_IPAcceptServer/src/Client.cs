using System.Collections.Generic;

namespace IP_AcceptServer
{
    /// <summary>
    /// One TCP session with a device: the frame being received and sent, the device's
    /// parameters from GetParam, its log pointers and the data still to be written or sent.
    /// </summary>
    public class Client
    {
        public byte[] ReceiveBuffer;//接收帧缓存
        public byte Type;//设备类型 0..15
        public ushort FrameNum;//帧序号
        public byte Command;//命令
        public byte NotCommand;//命令反码
        public ushort FrameLen;//帧长度
        public byte Check;
        public bool Login;
        public int AgainSendCount;
        public string IP;//客户端IP:端口
        public string ClientName;//公司/区域名
        public string DownloaderId;//探头号
        public byte[] DeviceInfo;//设备信息 8字节
        public string ProbeID;
        public ushort MaxSize;//最大帧长
        public ushort UpLoadNum;//每次读取长度
        public uint FlashStart;//配置区起始地址
        public uint FlashSize;//配置区大小
        public uint StartPoint;
        public uint EndPoint;
        public uint NowPoint;
        public uint Count;//帧数
        public uint DwnLoadPoint;//固件写入地址
        public uint UpdatePoint;//升级标志地址
        public byte ScannerType;
        public byte ModelType;
        public byte UType;
        public byte[] AlarmBuff;//报警数据
        public string AlarmFile;
        public List<byte[]> Buffer;//未写入文件的数据
        public int BufferLen;
        public string FileName;//临时文件
        public byte[] DownLoadData;//待发送的固件
        public bool NewTcpConn;//同一探头重新连接
    }
}
