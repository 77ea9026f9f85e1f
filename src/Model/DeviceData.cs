namespace DeviceManager.Model
{
    /// <summary>
    /// One row of a status window.
    /// </summary>
    public class DeviceData
    {
        public string DeviceIP { get; set; }
        public string CheckConnection { get; set; }
        public string UpdateState { get; set; }
        public int HttpPort { get; set; }
        public int RtspPort { get; set; }
        public bool bDone { get; set; }
    }
}
