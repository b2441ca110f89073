namespace IP_AcceptServer
{
    /// <summary>
    /// The chunk folder and the device key (name_IMEI) whose chunks MergeBIN joins.
    /// </summary>
    public class MergePath
    {
        public string path;
        public string imei;
    }
}
