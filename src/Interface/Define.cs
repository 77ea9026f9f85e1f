/*
 * Holds the enums that HttpConnector, MainWindow and the tests share, plus a helper that turns a
 * device's nHttpType into a URL scheme.
 */
namespace DeviceManager.Interface
{
    /// <summary>
    /// The device commands; HttpConnector.GetHttpProtocol gives each one's path.
    /// </summary>
    public enum HTTP_GET_CGI
    {
        SET_ADBOX_LICENSE,
        SET_ADBOX_LICENSE_VALIDATE,
        SET_AIBOX_SETUP_FACTORIDEFAULT,
        SET_AIBOX_SETUP_REBOOT,
        SET_ADBOX_SYSTEMDB_IMPORT,
        SET_CAMERA_REBOOTING_Multi,
        SET_CAMERA_FACTORYDEFAOUT_Multi,
        /// <summary>
        /// These *_STEP1_LOGIN* members, and the NVR *_LOGIN members below, are logins.
        /// HttpConnector.m_NextStep maps each one to the step that runs after it.
        /// </summary>
        SET_TIMESYNC_STEP1_LOGIN_FORSET,
        SET_NETWORK_STEP1_LOGIN_FORSET,
        SET_MOSTIONSENSOR_STEP1_LOGIN,
        SET_MOSTIONSENSOR_STEP1_LOGIN_FORSET,
        SET_NETWORK_INFO_STEP1_LOGIN,
        SET_NETWORK_INFO_STEP1_LOGIN_FORSET,
        SET_SYSTEM_SETSYSTEMDATA_STEP1_LOGIN,
        SET_TIMESYNC_STEP2,
        SET_NETWORK_STEP2,
        SET_MOSTIONSENSOR_STEP2,
        SET_NETWORK_INFO_STEP2,
        SET_SYSTEM_SETSYSTEMDATA_STEP2,
        SET_NVR_SYSTEM_SETUP_REBOOT_LOGIN,
        SET_NVR_SYSTEM_SETUP_FACTORY_DEFAULT_LOGIN,
        SET_NVR_SYSTEMDB_IMPORT_LOGIN,
        SET_NVR_SYSTEM_SETUP_REBOOT,
        SET_NVR_SYSTEM_SETUP_FACTORY_DEFAULT,
        SET_NVR_SYSTEMDB_IMPORT
    }

    /// <summary>
    /// HttpInterfaceRun sends ToString() of a member as the HTTP method, so a member's name is the
    /// method's name on the wire.
    /// </summary>
    public enum HTTP_TYPE
    {
        GET,
        POST,
        PUT
    }

    public enum HTTP_AUTH
    {
        NONE,
        DIGEST
    }

    public enum HTTP_CONTYPE
    {
        JSON,
        MULTIPART
    }

    public enum SUBVIEW
    {
        NONE,
        SETTING
    }

    public enum LOGLEVEL
    {
        /// <summary>
        /// LogView writes the member's name into each log line, e.g. "[ERROR]".
        /// </summary>
        ERROR
    }

    public static class Define
    {
        /// <summary>
        /// 1 is https; any other value is http.
        /// </summary>
        public static string GetHttpType(int nHttpType)
        {
            // For example, 0 and 2 both give "http".
            return nHttpType == 1 ? "https" : "http";
        }
    }
}
