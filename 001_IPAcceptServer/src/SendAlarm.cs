namespace IP_AcceptServer
{
    /// <summary>
    /// The alarm state reported to setalarm.php; the names are the JSON keys.
    /// </summary>
    public class SendAlarm
    {
        public string company;
        public string ipdl_mode;
        public string ipdl_id;
        public string state;
    }
}
