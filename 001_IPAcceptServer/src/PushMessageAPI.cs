using System.Collections.Specialized;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace IP_AcceptServer
{
    /// <summary>
    /// Calls to the web server's PHP API.
    /// </summary>
    public static class PushMessageAPI
    {
        /// <summary>
        /// Posts the alarm state as JSON in the form field "data" (as UploadDate does) and reads
        /// the JSON reply. alarmNumber gets the reply text as the server sent it.
        /// </summary>
        public static ServerResponse WELLARENLogin(string url, SendAlarm sendAlarm, ref string alarmNumber)
        {
            WebClient WC = new WebClient();
            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("data", JsonConvert.SerializeObject(sendAlarm));
            byte[] retVal = WC.UploadValues(url, "POST", nvc);
            string strResult = Encoding.UTF8.GetString(retVal);//utf-8编码
            alarmNumber = strResult;
            return JsonConvert.DeserializeObject<ServerResponse>(strResult);
        }
    }
}
