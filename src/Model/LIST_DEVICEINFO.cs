namespace DeviceManager.Model
{
    /// <summary>
    /// What the device reports of itself; vend[2] is its kind: 0 camera, 1 NVR, 2 AI box.
    /// </summary>
    public class DEVICE_DATA
    {
        public int[] vend { get; set; } = new int[3];
    }

    /// <summary>
    /// One row of the device list, as read from devices.json.
    /// </summary>
    public class LIST_DEVICEINFO
    {
        public DEVICE_DATA mDeviceData { get; set; } = new DEVICE_DATA();
        public string IPADDR { get; set; }
        public int HTTPPort { get; set; }
        public int nHttpType { get; set; }
        public string MACADDR { get; set; }
        public bool bCheckConnection { get; set; }
        public int nToHttpPort { get; set; }
        public int nToRtspPort { get; set; }
        public string strLoginISESSIONID { get; set; }
        /// <summary>
        /// The row's check box in the main window.
        /// </summary>
        public bool bChecked { get; set; }
    }
}
