namespace IP_AcceptServer
{
    /// <summary>
    /// A listening address handed to a Listening thread; index is its slot in listener.
    /// </summary>
    public class IpAndPort
    {
        public string Ip;
        public int Port;
        public int index;
    }
}
