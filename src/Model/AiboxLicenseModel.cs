namespace DeviceManager.Model
{
    /// <summary>
    /// One line of the licence CSV: MAC, model no, model name, licence.
    /// </summary>
    public class AiboxLicenseModel
    {
        public string strMacAddr { get; set; }
        public string strModelNum { get; set; }
        public string strModelName { get; set; }
        public string strLicense { get; set; }
    }
}
