/*
 * Holds the display texts for the forms, menus, status messages and parameter prompts, with one
 * private string field per text. Each field is exposed through a public property whose getter and
 * setter only read and write that field. There is no constructor or other logic, so every property
 * returns null until something assigns it, and no value is checked or changed on the way in or
 * out.
 */
using System;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace IP_AcceptServer
{
    /// <summary>
    /// The public get/set properties are the only access to the texts. Nothing in this class loads
    /// text or switches language, so a caller must fill an instance before its properties are read.
    /// </summary>
    public class TextDisplay
    {
        /// <summary>
        /// All fields come from one comma-separated declaration, so each Chinese comment between
        /// the names describes the name that follows it. _port1 and _port2 are exposed as Port_PC
        /// and Port_Dev, not under names that match the fields.
        /// </summary>
        string
        //窗口名
         _formName,
         /*menu*/
         _menuStart, _menuStop, _menuParam, _menuVer, _menuExit,
         //显示当前上时间
         _nowTime,
         //客户端名字
         _clientName,
         //任务状态
         _taskState,
         //备注
         _remark,
         //连接数量
         _connectCount,
         //配置文件窗口
         _configParam,
         //开启服务
         _backSerStart,
         //关闭
         _backSerStop,
         //客户端连接成功
         _clientConnSuc,         
         //关闭网络连接
         _closeTcp,
         //再次发送
         _sendAgain,
         //断开连接
         _disConnect,
         //接收到错误的命令
         _errCommand,
         //帧超过最大长度
         _frameLenOver,
         //命令校验出错
         _commandCheckErr,
         //校验出错
         _checkErr,
         //应答错误
         _ansErr,
         //提示停止服务
         _infoStopSer,
         //超过最大发送次数
         _overMaxSendCount,
         //超时
         _overTime,
         //系统错误
         _systemErr,
         //客户端已经断开
         _clientDisconnect,
         /*客户端端口设置窗口*/
         _paramFormName,//窗口名
         _paramServerIP,//服务端IP地址：
         _paramPort,//服务端端口号
         _paramMaxConCount,//最大接入数量
         _paramMaxAcceptTime,//最大无效时间：
         _paramNoDataConTime,//无数据链路保留时间：
         _paramAgainSendCount,//最大重发次数
         _paramDisplayLang,//显示语言
         _paramBtnSave,//保存
         _paramMsgPort,//端口消息
         _paramMsgMaxConnCount,//最大连接数
         _paramMsgAcceptTime,//超时等待时间
         _paramMsgNotDataTime,//空连接时间
         _paramMsgAgainSendCnt,//最大重发次数消息
         _paramMsgSelectLang,//选择语言消息
         /*开始服务窗口*/
         //链接类型
         _type,
         //硬件版本
         _hardwareVer,
         //软件版本
         _softwareVer,
         //打印机类型
         _scannerType,
         //模块类型
         _modelType,
         /*上传下载界面*/
         //发送文件路径
         _filePath,
         //选择文件
         _selFile,
         /*确定按钮*/
         _btSubmit,
         /*主服务窗口*/
         //监听端口
         _listenPort,
         //已接入IP
         _selIp,
         /*发送指令 通道一、通道二*/
         _btnCom,
         /*终止*/
         _btnDel ,
         //发送指令错误
         _sendCommandErr,
         //发送成功 回应结果 返回成功
         _receivedOK,
         //返回失败
         _receivedError,
         //串口一
         _port1, 
         //串口二
         _port2;
        
        /// <summary>
        /// The properties follow the field order, and each name is its field name without the
        /// underscore and with a capital first letter. The exceptions are Port_PC and Port_Dev,
        /// which wrap _port1 and _port2.
        /// </summary>
        public string FormName { get { return _formName; } set { _formName = value; } }
        public string MenuStart { get { return _menuStart; } set { _menuStart = value; } }
        public string MenuStop { get { return _menuStop; } set { _menuStop = value; } }
        public string MenuParam { get { return _menuParam; } set { _menuParam = value; } }
        public string MenuVer { get { return _menuVer; } set { _menuVer = value; } }
        public string MenuExit { get { return _menuExit; } set { _menuExit = value; } }
        public string NowTime { get { return _nowTime; } set { _nowTime = value; } }
        public string ClientName { get { return _clientName; } set { _clientName = value; } }
        public string TaskState { get { return _taskState; } set { _taskState = value; } }
        public string Remark { get { return _remark; } set { _remark = value; } }
        public string ConnectCount { get { return _connectCount; } set { _connectCount = value; } }
        public string ConfigParam { get { return _configParam; } set { _configParam = value; } }
        public string BackSerStart { get { return _backSerStart; } set { _backSerStart = value; } }
        public string BackSerStop { get { return _backSerStop; } set { _backSerStop = value; } }
        /// <summary>
        /// ClientConnSuc through ClientDisconnect hold status and error message texts, running from
        /// a successful connection to timeouts, system errors and a dropped client.
        /// </summary>
        public string ClientConnSuc { get { return _clientConnSuc; } set { _clientConnSuc = value; } }
        public string CloseTcp { get { return _closeTcp; } set { _closeTcp = value; } }
        public string SendAgain { get { return _sendAgain; } set { _sendAgain = value; } }
        public string DisConnect { get { return _disConnect; } set { _disConnect = value; } }
        public string ErrCommand { get { return _errCommand; } set { _errCommand = value; } }
        public string FrameLenOver { get { return _frameLenOver; } set { _frameLenOver = value; } }
        public string CommandCheckErr { get { return _commandCheckErr; } set { _commandCheckErr = value; } }
        public string CheckErr { get { return _checkErr; } set { _checkErr = value; } }
        public string AnsErr { get { return _ansErr; } set { _ansErr = value; } }
        public string InfoStopSer { get { return _infoStopSer; } set { _infoStopSer = value; } }
        public string OverMaxSendCount { get { return _overMaxSendCount; } set { _overMaxSendCount = value; } }
        public string OverTime { get { return _overTime; } set { _overTime = value; } }
        public string SystemErr { get { return _systemErr; } set { _systemErr = value; } }
        public string ClientDisconnect { get { return _clientDisconnect;} set { _clientDisconnect = value; } }
        /// <summary>
        /// From here to ParamBtnSave the texts belong to the client port settings window: its
        /// title, its field labels and its save button.
        /// </summary>
        public string ParamFormName { get { return _paramFormName; } set { _paramFormName = value; } }
        public string ParamServerIP { get { return _paramServerIP; } set { _paramServerIP = value; } }
        public string ParamPort { get { return _paramPort; } set { _paramPort = value; } }
        public string ParamMaxConCount { get { return _paramMaxConCount; } set { _paramMaxConCount = value; } }
        public string ParamMaxAcceptTime { get { return _paramMaxAcceptTime; } set { _paramMaxAcceptTime = value; } }
        public string ParamNoDataConTime { get { return _paramNoDataConTime; } set { _paramNoDataConTime = value; } }
        public string ParamAgainSendCount { get { return _paramAgainSendCount; } set { _paramAgainSendCount = value; } }
        public string ParamDisplayLang { get { return _paramDisplayLang; } set { _paramDisplayLang = value; } }
        public string ParamBtnSave { get { return _paramBtnSave; } set { _paramBtnSave = value; } }
        /// <summary>
        /// The ParamMsg texts pair with the labels above: port, maximum connection count, wait
        /// time, empty-connection time, resend count and language selection.
        /// </summary>
        public string ParamMsgPort { get { return _paramMsgPort; } set { _paramMsgPort = value; } }
        public string ParamMsgMaxConnCount { get { return _paramMsgMaxConnCount; } set { _paramMsgMaxConnCount = value; } }
        public string ParamMsgAcceptTime { get { return _paramMsgAcceptTime; } set { _paramMsgAcceptTime = value; } }
        public string ParamMsgNotDataTime { get { return _paramMsgNotDataTime; } set { _paramMsgNotDataTime = value; } }
        public string ParamMsgAgainSendCnt { get { return _paramMsgAgainSendCnt; } set { _paramMsgAgainSendCnt = value; } }
        public string ParamMsgSelectLang { get { return _paramMsgSelectLang; } set { _paramMsgSelectLang = value; } }
        //链接类型
        public string Type { get { return _type; } set { _type = value; } }
        //硬件版本
        public string HardwareVer { get { return _hardwareVer; } set { _hardwareVer = value; } }
        //软件版本
        public string SoftwareVer { get { return _softwareVer; } set { _softwareVer = value; } }
        //打印机类型
        public string ScannerType { get { return _scannerType; } set { _scannerType = value; } }
        //模块类型
        public string ModelType { get { return _modelType; } set { _modelType = value; } }
        //发送文件路径
        public string FilePath { get { return _filePath; } set { _filePath = value; } }
        //选择文件
        public string SelFile { get { return _selFile; } set { _selFile = value; } }
        /*确定按钮*/
        public string BtSubmit { get { return _btSubmit; } set { _btSubmit = value; } }
        //监听端口 已接入 IP
        public string ListenPort { get { return _listenPort; } set { _listenPort = value; } }
        /// <summary>
        /// SelIp wraps _selIp, the accepted-IP text, and the comment above ListenPort names both of
        /// these properties.
        /// </summary>
        public string SelIp { get { return _selIp; } set { _selIp = value; } }
        /*发送指令 通道一、通道二*/
        public string BtnCom { get { return _btnCom; } set { _btnCom = value; } }
        /*终止*/
        public string BtnDel { get { return _btnDel; } set { _btnDel = value; } }
        /*发送指令错误*/
        public string SendCommandErr { get { return _sendCommandErr; } set { _sendCommandErr = value; } }
        /*发送成功 回应结果 返回成功*/
        public string ReceivedOK { get { return _receivedOK; } set { _receivedOK = value; } }
        /*返回失败*/
        public string ReceivedError { get { return _receivedError; } set { _receivedError = value; } }
        /*串口一 */
        public string Port_PC { get { return _port1; } set { _port1 = value; } }
        /*串口二*/
        public string Port_Dev { get { return _port2; } set { _port2 = value; } }
    }
    
}
