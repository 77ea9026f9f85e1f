using DeviceManager.Interface;
using System.Collections.Generic;

namespace DeviceManager.Model
{
    /// <summary>
    /// One request for HttpConnector.HttpInterfaceRun.
    /// </summary>
    public class HttpSenderModel
    {
        public HTTP_GET_CGI type { get; set; }
        public string strUri { get; set; }
        public string strID { get; set; }
        public string strPasswd { get; set; }
        public HTTP_TYPE httpType { get; set; }
        public HTTP_AUTH httpAuth { get; set; }
        public HTTP_CONTYPE httpConType { get; set; }
        /// <summary>
        /// Milliseconds; 0 keeps the client's default.
        /// </summary>
        public int nTimeOutTime { get; set; }
        public byte[] bySendBuffer { get; set; }
        public Dictionary<string, string> HeaderTable { get; set; }
        /// <summary>
        /// "name" and "filename" of the multipart form-data part.
        /// </summary>
        public Dictionary<string, string> FormDataTable { get; set; }
        public string strCookie { get; set; }
    }
}
