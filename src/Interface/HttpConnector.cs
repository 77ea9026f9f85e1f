/*
 * Sends device commands over HTTP and waits for each answer, using System.Net.Http.
 * HttpDeviceInfo2 turns a command into an HttpSenderModel whose URI is strUri plus the path from
 * GetHttpProtocol, then sends it through HttpInterfaceRun. When the command is a login in
 * m_NextStep, it reads "sessionid" from the JSON answer and calls itself once for the next step,
 * sending that id as an ISESSIONID cookie. No next step is itself a login, so a chain has at most
 * two requests. Only the last result goes to the static OnDeviceStatus, so every report goes to
 * whichever handler was assigned last.
 */
using DeviceManager.Model;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace DeviceManager.Interface
{
    /// <summary>
    /// Sends the device requests. It holds no WPF types, so the tests compile it on any platform.
    /// </summary>
    public static class HttpConnector
    {
        /// <summary>
        /// HttpDeviceInfo2 reports each device's outcome here once: IP, text, done. MainWindow
        /// points it at the status window it opens.
        /// </summary>
        public static Action<string, string, bool> OnDeviceStatus;

        /// <summary>
        /// A login that succeeds goes on to this step with the session id it got.
        /// </summary>
        private static readonly Dictionary<HTTP_GET_CGI, HTTP_GET_CGI> m_NextStep = new Dictionary<HTTP_GET_CGI, HTTP_GET_CGI>
        {
            { HTTP_GET_CGI.SET_TIMESYNC_STEP1_LOGIN_FORSET, HTTP_GET_CGI.SET_TIMESYNC_STEP2 },
            { HTTP_GET_CGI.SET_NETWORK_STEP1_LOGIN_FORSET, HTTP_GET_CGI.SET_NETWORK_STEP2 },
            { HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP1_LOGIN, HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP2 },
            { HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP1_LOGIN_FORSET, HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP2 },
            { HTTP_GET_CGI.SET_NETWORK_INFO_STEP1_LOGIN, HTTP_GET_CGI.SET_NETWORK_INFO_STEP2 },
            { HTTP_GET_CGI.SET_NETWORK_INFO_STEP1_LOGIN_FORSET, HTTP_GET_CGI.SET_NETWORK_INFO_STEP2 },
            { HTTP_GET_CGI.SET_SYSTEM_SETSYSTEMDATA_STEP1_LOGIN, HTTP_GET_CGI.SET_SYSTEM_SETSYSTEMDATA_STEP2 },
            { HTTP_GET_CGI.SET_NVR_SYSTEM_SETUP_REBOOT_LOGIN, HTTP_GET_CGI.SET_NVR_SYSTEM_SETUP_REBOOT },
            { HTTP_GET_CGI.SET_NVR_SYSTEM_SETUP_FACTORY_DEFAULT_LOGIN, HTTP_GET_CGI.SET_NVR_SYSTEM_SETUP_FACTORY_DEFAULT },
            { HTTP_GET_CGI.SET_NVR_SYSTEMDB_IMPORT_LOGIN, HTTP_GET_CGI.SET_NVR_SYSTEMDB_IMPORT }
        };

        /// <summary>
        /// The path after host:port/ of each command.
        /// </summary>
        public static string GetHttpProtocol(HTTP_GET_CGI type)
        {
            // Any value without a case, such as a cast integer, throws
            // ArgumentOutOfRangeException. The login commands share one path per device kind, and
            // m_NextStep alone decides which step follows.
            switch (type)
            {
                case HTTP_GET_CGI.SET_ADBOX_LICENSE: return "api/license";
                case HTTP_GET_CGI.SET_ADBOX_LICENSE_VALIDATE: return "api/license/validate";
                case HTTP_GET_CGI.SET_AIBOX_SETUP_FACTORIDEFAULT: return "api/system/factorydefault";
                case HTTP_GET_CGI.SET_AIBOX_SETUP_REBOOT: return "api/system/reboot";
                case HTTP_GET_CGI.SET_ADBOX_SYSTEMDB_IMPORT: return "api/system/systemdb";
                case HTTP_GET_CGI.SET_CAMERA_REBOOTING_Multi: return "cgi-bin/reboot.cgi";
                case HTTP_GET_CGI.SET_CAMERA_FACTORYDEFAOUT_Multi: return "cgi-bin/factorydefault.cgi";
                case HTTP_GET_CGI.SET_TIMESYNC_STEP1_LOGIN_FORSET:
                case HTTP_GET_CGI.SET_NETWORK_STEP1_LOGIN_FORSET:
                case HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP1_LOGIN:
                case HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP1_LOGIN_FORSET:
                case HTTP_GET_CGI.SET_NETWORK_INFO_STEP1_LOGIN:
                case HTTP_GET_CGI.SET_NETWORK_INFO_STEP1_LOGIN_FORSET:
                case HTTP_GET_CGI.SET_SYSTEM_SETSYSTEMDATA_STEP1_LOGIN: return "cgi-bin/login.cgi";
                case HTTP_GET_CGI.SET_TIMESYNC_STEP2: return "cgi-bin/timesync.cgi";
                case HTTP_GET_CGI.SET_NETWORK_STEP2: return "cgi-bin/network.cgi";
                case HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP2: return "cgi-bin/motionsensor.cgi";
                case HTTP_GET_CGI.SET_NETWORK_INFO_STEP2: return "cgi-bin/networkinfo.cgi";
                case HTTP_GET_CGI.SET_SYSTEM_SETSYSTEMDATA_STEP2: return "cgi-bin/systemdata.cgi";
                case HTTP_GET_CGI.SET_NVR_SYSTEM_SETUP_REBOOT_LOGIN:
                case HTTP_GET_CGI.SET_NVR_SYSTEM_SETUP_FACTORY_DEFAULT_LOGIN:
                case HTTP_GET_CGI.SET_NVR_SYSTEMDB_IMPORT_LOGIN: return "nvr/login";
                case HTTP_GET_CGI.SET_NVR_SYSTEM_SETUP_REBOOT: return "nvr/system/reboot";
                case HTTP_GET_CGI.SET_NVR_SYSTEM_SETUP_FACTORY_DEFAULT: return "nvr/system/factorydefault";
                case HTTP_GET_CGI.SET_NVR_SYSTEMDB_IMPORT: return "nvr/system/systemdb";
                default: throw new ArgumentOutOfRangeException("type");
            }
        }

        /// <summary>
        /// Sends one request. On a 2xx answer returns true with the body in strRecvBuffer;
        /// otherwise false, with the status and body, or the error's message, in strRecvBuffer.
        /// </summary>
        public static bool HttpInterfaceRun(HttpSenderModel sender, ref string strRecvBuffer)
        {
            // Every exception thrown here, such as an unreachable host, a timeout or a missing
            // form key, becomes a false return with the message in strRecvBuffer.
            try
            {
                // The session goes as a plain Cookie header, so the handler keeps no cookies.
                HttpClientHandler handler = new HttpClientHandler() { UseCookies = false };
                if (sender.httpAuth == HTTP_AUTH.DIGEST)
                {
                    // The credential is keyed on the full request URI. HttpClientHandler first
                    // sends without credentials, and on a 401 with a Digest challenge it retries
                    // with the computed response.
                    handler.Credentials = new CredentialCache { { new Uri(sender.strUri), "Digest", new NetworkCredential(sender.strID, sender.strPasswd) } };
                }

                // A new client is made for each call, and disposing it also disposes the handler,
                // so no connection is reused between calls.
                using (HttpClient client = new HttpClient(handler))
                {
                    // A zero or negative value leaves HttpClient's default timeout of 100 seconds.
                    if (sender.nTimeOutTime > 0)
                    {
                        client.Timeout = TimeSpan.FromMilliseconds(sender.nTimeOutTime);
                    }

                    HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(sender.httpType.ToString()), sender.strUri);
                    // With no buffer, the request has no body at all, e.g. the reboot GET.
                    if (sender.bySendBuffer != null)
                    {
                        if (sender.httpConType == HTTP_CONTYPE.MULTIPART)
                        {
                            MultipartFormDataContent form = new MultipartFormDataContent();
                            // FormDataTable must hold both "name" and "filename". A missing key or
                            // a null table throws, and the catch below turns that into false.
                            form.Add(new ByteArrayContent(sender.bySendBuffer), sender.FormDataTable["name"], sender.FormDataTable["filename"]);
                            request.Content = form;
                        }
                        else
                        {
                            // The bytes go out unchanged, labelled application/json with no
                            // charset.
                            request.Content = new ByteArrayContent(sender.bySendBuffer);
                            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                        }
                    }
                    if (!string.IsNullOrEmpty(sender.strCookie))
                    {
                        request.Headers.Add("Cookie", sender.strCookie);
                    }
                    if (sender.HeaderTable != null)
                    {
                        foreach (KeyValuePair<string, string> header in sender.HeaderTable)
                        {
                            // Headers.Add checks names, so a content header such as Content-Type
                            // in HeaderTable throws, and the call returns false.
                            request.Headers.Add(header.Key, header.Value);
                        }
                    }

                    // Blocks the calling thread until the answer arrives or the timeout ends.
                    HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult();
                    // The body is read before the status check, so a failure report still carries
                    // the device's text.
                    strRecvBuffer = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                    {
                        // For example, "401 Unauthorized digest authentication required".
                        strRecvBuffer = string.Format("{0} {1} {2}", (int)response.StatusCode, response.ReasonPhrase, strRecvBuffer);
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                strRecvBuffer = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Passes every argument unchanged to HttpDeviceInfo2.
        /// </summary>
        public static void HttpDeviceInfo(HTTP_GET_CGI type, string strUri, string strParam, string strID, string strPasswd, HTTP_TYPE httpType, string strSendData, string strSessionID)
        {
            HttpDeviceInfo2(type, strUri, strParam, strID, strPasswd, httpType, strSendData, strSessionID);
        }

        /// <summary>
        /// Sends type to strUri (scheme://host:port). A login that succeeds goes on to its next
        /// step with the session id from its answer: a *_FORSET login PUTs strParam, the other
        /// settings logins GET the setting, an upload step sends the file at path strParam. The
        /// last step's outcome, or the first failure, is reported once through OnDeviceStatus.
        /// </summary>
        public static void HttpDeviceInfo2(HTTP_GET_CGI type, string strUri, string strParam, string strID, string strPasswd, HTTP_TYPE httpType, string strSendData, string strSessionID)
        {
            string strRecvBuffer = "";
            bool bSuccess = false;
            string strNewSessionID = null;
            // This is true for the ten login commands, because they are exactly the keys of
            // m_NextStep.
            bool bLogin = m_NextStep.ContainsKey(type);
            try
            {
                HttpSenderModel sender = new HttpSenderModel
                {
                    type = type,
                    strUri = strUri + "/" + GetHttpProtocol(type),
                    strID = strID,
                    strPasswd = strPasswd,
                    httpType = httpType,
                    // A login carries the account in its body; every other path asks for digest.
                    httpAuth = bLogin ? HTTP_AUTH.NONE : HTTP_AUTH.DIGEST,
                    httpConType = HTTP_CONTYPE.JSON,
                    nTimeOutTime = 10000,
                    strCookie = string.IsNullOrEmpty(strSessionID) ? null : "ISESSIONID=" + strSessionID
                };
                // Upload steps ignore strSendData and read the file at strParam. That path is the
                // same strParam the login was given, passed on unchanged. A missing file throws
                // and is reported through the catch.
                if (type == HTTP_GET_CGI.SET_SYSTEM_SETSYSTEMDATA_STEP2 || type == HTTP_GET_CGI.SET_NVR_SYSTEMDB_IMPORT)
                {
                    sender.bySendBuffer = File.ReadAllBytes(strParam);
                    sender.httpConType = HTTP_CONTYPE.MULTIPART;
                    sender.FormDataTable = new Dictionary<string, string> { { "name", "file" }, { "filename", Path.GetFileName(strParam) } };
                }
                else if (!string.IsNullOrEmpty(strSendData))
                {
                    // A null or empty strSendData sends no body.
                    sender.bySendBuffer = Encoding.UTF8.GetBytes(strSendData);
                }

                bSuccess = HttpInterfaceRun(sender, ref strRecvBuffer);
                if (bSuccess && bLogin)
                {
                    // An answer that is not a JSON object throws, and the chain stops with that
                    // message. If "sessionid" is missing, the next step gets null and sends no
                    // cookie.
                    strNewSessionID = (string)JObject.Parse(strRecvBuffer)["sessionid"];
                }
            }
            catch (Exception e)
            {
                strRecvBuffer = e.Message;
                bSuccess = false;
            }

            // After a successful login, the report comes from the next step, and the return stops
            // this call from reporting the login as well.
            if (bSuccess && bLogin)
            {
                // The default, POST with an empty body, applies to the SETSYSTEMDATA and NVR
                // logins. The empty string sends no body, and the file upload supplies its own.
                HTTP_TYPE nextType = HTTP_TYPE.POST;
                string strNextData = "";
                switch (type)
                {
                    case HTTP_GET_CGI.SET_TIMESYNC_STEP1_LOGIN_FORSET:
                    case HTTP_GET_CGI.SET_NETWORK_STEP1_LOGIN_FORSET:
                    case HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP1_LOGIN_FORSET:
                    case HTTP_GET_CGI.SET_NETWORK_INFO_STEP1_LOGIN_FORSET:
                        // The setting in strParam becomes the JSON body of the PUT.
                        nextType = HTTP_TYPE.PUT;
                        strNextData = strParam;
                        break;
                    case HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP1_LOGIN:
                    case HTTP_GET_CGI.SET_NETWORK_INFO_STEP1_LOGIN:
                        // This sends a GET with no body. A successful answer becomes the report
                        // text, so the caller sees the device's current setting.
                        nextType = HTTP_TYPE.GET;
                        break;
                }
                // The same account goes along so that the next step can answer the digest
                // challenge.
                HttpDeviceInfo2(m_NextStep[type], strUri, strParam, strID, strPasswd, nextType, strNextData, strNewSessionID);
                return;
            }

            // For example, a reboot that answers 200 with no body is reported as "Complete".
            if (bSuccess && string.IsNullOrEmpty(strRecvBuffer))
            {
                strRecvBuffer = "Complete";
            }
            OnDeviceStatus?.Invoke(new Uri(strUri).Host, strRecvBuffer, true);
        }
    }
}
