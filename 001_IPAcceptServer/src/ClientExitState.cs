namespace IP_AcceptServer
{
    /// <summary>
    /// 表示客户端退出状态的枚举类型。
    /// </summary>
    public enum ClientExitState
    {
        /// <summary>
        /// 表示正常退出。
        /// </summary>
        Normal,
        /// <summary>
        /// 表示超时退出。
        /// </summary>
        Timeout,
        /// <summary>
        /// 表示异常退出。
        /// </summary>
        Exception
    }
}
