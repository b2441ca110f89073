using System.Security.Cryptography;

namespace IP_AcceptServer
{
    public static class Algorithm
    {
        /// <summary>
        /// MD5 of the data (16 bytes), as firmware files carry it in their last 16 bytes.
        /// </summary>
        public static byte[] GetMD5(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(data);
            }
        }
    }
}
