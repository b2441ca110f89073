namespace IP_AcceptServer
{
    /// <summary>
    /// The JSON reply of setalarm.php.
    /// </summary>
    public class ServerResponse
    {
        public object result;
    }
}
