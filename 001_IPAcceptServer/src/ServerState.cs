namespace IP_AcceptServer
{
    /// <summary>
    /// 服务器状态枚举类型，表示服务器的不同状态。
    /// </summary>
    public enum ServerState
    {
        /// <summary>
        /// 等待状态，服务器处于等待客户端连接的状态。
        /// </summary>
        STATE_WAIT = 0,

        /// <summary>
        /// 已连接状态，服务器已与客户端建立连接。
        /// </summary>
        STATE_CONNECTED = 1,

        /// <summary>
        /// 接收数据状态，服务器正在接收客户端发送的数据。
        /// </summary>
        STATE_RECEIVE = 2,

        /// <summary>
        /// 发送数据状态，服务器正在向客户端发送数据。
        /// </summary>
        STATE_SEND = 3
    }
}
