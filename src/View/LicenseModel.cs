/*
 * One licence entry read from a device: its number, name, key and validity.
 */
namespace DeviceManager.View
{
    public class LicenseModel
    {
        public int No { get; set; }
        public string Name { get; set; }
        public string Key { get; set; }
        public bool Valid { get; set; }

    }
}
