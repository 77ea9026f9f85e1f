/*
 * Runs HttpConnector against a DeviceStub listening on 127.0.0.1. xUnit makes a new instance of
 * the class for each test, so each test gets its own DeviceStub and an empty report list. Each
 * test checks what the connector returns or reports, and what DeviceStub recorded in Actions,
 * Settings, strFileName and byFile. Run calls HttpInterfaceRun directly with digest, while the
 * HttpDeviceInfo tests go through the login chains and read the reports that the constructor's
 * OnDeviceStatus handler collects.
 */
using DeviceManager.Interface;
using DeviceManager.Model;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace DeviceManager.Tests
{
    /// <summary>
    /// The jobs through HttpConnector, called as the views call it, against the device stand-in
    /// on a free loopback port. One class, so tests never share the static OnDeviceStatus at once.
    /// </summary>
    public class DeviceJobTests : IDisposable
    {
        /// <summary>
        /// DeviceStub accepts only this account, and the tests pass "wrong" as the password to get
        /// a 401.
        /// </summary>
        const string ID = "admin";
        const string PASSWD = "pw1234";
        readonly DeviceStub m_Stub = new DeviceStub(ID, PASSWD);
        readonly string m_strUri;
        readonly List<string> m_Reports = new List<string>();

        public DeviceJobTests()
        {
            m_strUri = m_Stub.Start("127.0.0.1", 0);
            HttpConnector.OnDeviceStatus = (strIP, strText, bDone) => m_Reports.Add(strIP + " " + strText + " " + bDone);
        }

        public void Dispose()
        {
            m_Stub.Dispose();
        }

        /// <summary>
        /// Always uses digest and never a cookie. A null strBody sends no body.
        /// </summary>
        bool Run(HTTP_GET_CGI type, HTTP_TYPE httpType, string strPasswd, string strBody, out string strRecvBuffer)
        {
            strRecvBuffer = "";
            return HttpConnector.HttpInterfaceRun(new HttpSenderModel
            {
                type = type,
                strUri = m_strUri + "/" + HttpConnector.GetHttpProtocol(type),
                strID = ID,
                strPasswd = strPasswd,
                httpType = httpType,
                httpAuth = HTTP_AUTH.DIGEST,
                httpConType = HTTP_CONTYPE.JSON,
                nTimeOutTime = 10000,
                bySendBuffer = strBody == null ? null : Encoding.UTF8.GetBytes(strBody)
            }, ref strRecvBuffer);
        }

        static string Login(string strPasswd)
        {
            // Builds {"login":{"userid":…,"passwd":…}}, the shape that DeviceStub's login reads.
            return new JObject { { "login", new JObject { { "userid", ID }, { "passwd", strPasswd } } } }.ToString();
        }

        [Fact]
        public void LicenceList_ReadWithDigest_WrongPasswordGivesStatus()
        {
            Assert.True(Run(HTTP_GET_CGI.SET_ADBOX_LICENSE, HTTP_TYPE.GET, PASSWD, null, out string strTable));
            JArray table = JArray.Parse(strTable);
            Assert.Equal(4, table.Count);
            Assert.All(table, slot => Assert.Equal("", (string)slot["key"]));

            // DeviceStub refuses the digest again, so the final status is 401 and the text starts
            // with it.
            Assert.False(Run(HTTP_GET_CGI.SET_ADBOX_LICENSE, HTTP_TYPE.GET, "wrong", null, out string strError));
            Assert.StartsWith("401", strError);
        }

        [Fact]
        public void LicenceTable_PutThenReadBack()
        {
            Run(HTTP_GET_CGI.SET_ADBOX_LICENSE, HTTP_TYPE.GET, PASSWD, null, out string strTable);
            JArray table = JArray.Parse(strTable);
            table[0]["key"] = "KEY-1";
            table[0]["name"] = "Model A";

            // DeviceStub answers this PUT with an empty 200, so true is all that can be checked.
            Assert.True(Run(HTTP_GET_CGI.SET_ADBOX_LICENSE, HTTP_TYPE.PUT, PASSWD, table.ToString(), out _));
            Run(HTTP_GET_CGI.SET_ADBOX_LICENSE, HTTP_TYPE.GET, PASSWD, null, out strTable);
            Assert.Equal("KEY-1", (string)JArray.Parse(strTable)[0]["key"]);
        }

        [Fact]
        public void LicenceValidation_Refused()
        {
            // The answer is 200, so Run returns true, and the refusal is only in the body.
            Assert.True(Run(HTTP_GET_CGI.SET_ADBOX_LICENSE_VALIDATE, HTTP_TYPE.POST, PASSWD, "{ \"key\": \"KEY-1\"}", out string strAnswer));
            Assert.False(JObject.Parse(strAnswer)["valid"].ToObject<bool>());
        }

        [Fact]
        public void AiBoxFactoryDefaultAndReboot_ReachDevice()
        {
            Assert.True(Run(HTTP_GET_CGI.SET_AIBOX_SETUP_FACTORIDEFAULT, HTTP_TYPE.POST, PASSWD, "{\"keep_network_db\": true, \"keep_log\": false}", out _));
            Assert.True(Run(HTTP_GET_CGI.SET_AIBOX_SETUP_REBOOT, HTTP_TYPE.GET, PASSWD, null, out _));
            // Compared in order: each action must appear once, in the order the calls were made.
            Assert.Equal(new[] { "factory default api/system/factorydefault keep_network_db=true keep_log=false", "reboot api/system/reboot" }, m_Stub.Actions);
        }

        [Fact]
        public void AiBoxSystemDbUpload_ArrivesWithBytesAndName()
        {
            // The 0 and 255 show that the bytes pass through multipart unchanged.
            byte[] bySendBuffer = { 1, 2, 3, 0, 255 };
            string strRecvBuffer = "";
            // nTimeOutTime is left at 0, so HttpClient's default timeout applies.
            Assert.True(HttpConnector.HttpInterfaceRun(new HttpSenderModel
            {
                type = HTTP_GET_CGI.SET_ADBOX_SYSTEMDB_IMPORT,
                strUri = m_strUri + "/" + HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_ADBOX_SYSTEMDB_IMPORT),
                strID = ID,
                strPasswd = PASSWD,
                httpType = HTTP_TYPE.POST,
                bySendBuffer = bySendBuffer,
                FormDataTable = new Dictionary<string, string> { { "name", "file" }, { "filename", "system.db" } },
                httpConType = HTTP_CONTYPE.MULTIPART,
                httpAuth = HTTP_AUTH.DIGEST
            }, ref strRecvBuffer));
            Assert.Equal("system.db", m_Stub.strFileName);
            Assert.Equal(bySendBuffer, m_Stub.byFile);
        }

        [Fact]
        public void NvrReboot_LogsInThenReboots_WrongPasswordReportsFailure()
        {
            // An empty strSessionID means the login carries no cookie, and strParam is not needed
            // for a reboot.
            HttpConnector.HttpDeviceInfo2(HTTP_GET_CGI.SET_NVR_SYSTEM_SETUP_REBOOT_LOGIN, m_strUri, "", ID, PASSWD, HTTP_TYPE.POST, Login(PASSWD), "");
            // There is one report only, from the reboot step, whose empty answer becomes
            // "Complete".
            Assert.Equal(new[] { "127.0.0.1 Complete True" }, m_Reports);
            Assert.Contains("reboot nvr/system/reboot", m_Stub.Actions);

            m_Reports.Clear();
            // The login gets a 401, so no next step runs and that failure is the only report.
            HttpConnector.HttpDeviceInfo2(HTTP_GET_CGI.SET_NVR_SYSTEM_SETUP_REBOOT_LOGIN, m_strUri, "", ID, "wrong", HTTP_TYPE.POST, Login("wrong"), "");
            string strReport = Assert.Single(m_Reports);
            Assert.StartsWith("127.0.0.1 401", strReport);
            // done is true even though the job failed.
            Assert.EndsWith("True", strReport);
            // The only reboot is still the one from the first half.
            Assert.Single(m_Stub.Actions, strAction => strAction.StartsWith("reboot"));
        }

        [Fact]
        public void Setting_ForSetStored_ThenGetReportsIt()
        {
            string strParam = "{\"enable\": true}";
            // FORSET makes the second step a PUT of strParam to motionsensor.cgi.
            HttpConnector.HttpDeviceInfo(HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP1_LOGIN_FORSET, m_strUri, strParam, ID, PASSWD, HTTP_TYPE.POST, Login(PASSWD), "");
            Assert.Equal(strParam, m_Stub.Settings["cgi-bin/motionsensor.cgi"]);

            // The plain login makes the second step a GET, and its body, the stored JSON, becomes
            // the report text.
            HttpConnector.HttpDeviceInfo(HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP1_LOGIN, m_strUri, "", ID, PASSWD, HTTP_TYPE.POST, Login(PASSWD), "");
            // The first report is "Complete" because the PUT answered with no body.
            Assert.Equal(new[] { "127.0.0.1 Complete True", "127.0.0.1 " + strParam + " True" }, m_Reports);
        }

        [Fact]
        public void CameraSystemDb_ThroughLogin_ArrivesWithFileBytes()
        {
            byte[] byFile = { 9, 8, 7, 6 };
            // A unique temporary file keeps separate runs from clashing. It is deleted after the
            // call, since the upload reads it before HttpDeviceInfo2 returns.
            string strFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
            File.WriteAllBytes(strFile, byFile);
            HttpConnector.HttpDeviceInfo2(HTTP_GET_CGI.SET_SYSTEM_SETSYSTEMDATA_STEP1_LOGIN, m_strUri, strFile, ID, PASSWD, HTTP_TYPE.POST, Login(PASSWD), "");
            File.Delete(strFile);

            Assert.Equal(new[] { "127.0.0.1 Complete True" }, m_Reports);
            // The form's filename is Path.GetFileName of strParam.
            Assert.Equal(Path.GetFileName(strFile), m_Stub.strFileName);
            Assert.Equal(byFile, m_Stub.byFile);
        }

        [Fact]
        public void CameraReboot_PlainDigestCommand()
        {
            // This command is not a login, so it goes straight out with digest and no cookie.
            // DeviceStub requires no session for cgi-bin/reboot.cgi.
            HttpConnector.HttpDeviceInfo2(HTTP_GET_CGI.SET_CAMERA_REBOOTING_Multi, m_strUri, "", ID, PASSWD, HTTP_TYPE.GET, "", "");
            Assert.Equal(new[] { "127.0.0.1 Complete True" }, m_Reports);
            Assert.Equal(new[] { "reboot cgi-bin/reboot.cgi" }, m_Stub.Actions);
        }
    }
}
