/*
 * Shows the licences installed on the selected device and applies licences from a CSV file to one
 * device or to every checked device. LoadList parses a file picked in the dialog into
 * m_LicenseList, keyed by MAC address with colons removed and lower-cased, and both apply buttons
 * look devices up by the same form of their MAC. Each apply runs LicenseInput on its own thread.
 * That method reads the device's licence array, validates each new key with the device, writes
 * validated keys into empty slots and sends the whole array back. It then refreshes the view on
 * the UI thread if that device is still selected.
 */
using DeviceManager.Interface;
using DeviceManager.Model;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace DeviceManager.View
{
    /// <summary>
    /// AiBoxSetUpView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class AiBoxSetUpView : UserControl
    {
        /// <summary>
        /// Supplies account credentials, the checked device list and the log view used by every
        /// request below.
        /// </summary>
        MainWindow mainWindow;
        /// <summary>
        /// Licences read from the selected device and bound to LV_LicenseList. A successful read
        /// replaces this with a new list instead of filling the old one.
        /// </summary>
        List<LicenseModel> arrLicenseInfo = new List<LicenseModel>();

        /// <summary>
        /// Both names change only when the dialog is confirmed. fileFullName being empty is what
        /// makes both apply buttons refuse to run.
        /// </summary>
        private string fileName;
        private string fileFullName;
        /// <summary>
        /// Last non-null device passed to SetSelectedDevice. A null argument returns before this is
        /// assigned, so the previous device stays selected for the single apply.
        /// </summary>
        private LIST_DEVICEINFO m_selectedDeviceinfo;

        /// <summary>
        /// Holds one list per normalised MAC, because a file may hold several rows for one device,
        /// each with its own licence key.
        /// </summary>
        Dictionary<string, List<AiboxLicenseModel>> m_LicenseList = new Dictionary<string, List<AiboxLicenseModel>>();

        public AiBoxSetUpView(MainWindow _mainWindow)
        {
            mainWindow = _mainWindow;
            InitializeComponent();

        }

        public string GetFileName()
        {
            return fileName;
        }

        public string GetFileFullName()
        {
            return fileFullName;
        }

        public void SetSelectedDevice(LIST_DEVICEINFO selectedDeviceinfo)
        {
            // Emptied first, so a null device, a device whose vend[2] is not 2, a failed request
            // or a parse error all leave an empty list instead of the previous device's licences.
            arrLicenseInfo.Clear();
            LV_LicenseList.Items.Refresh();
            if (selectedDeviceinfo == null)
            {
                return;
            }


            m_selectedDeviceinfo = selectedDeviceinfo;
            // Only devices with vend[2] equal to 2 are queried; any other value keeps the empty
            // list.
            if (m_selectedDeviceinfo.mDeviceData.vend[2] != 2)
            {
                return;
            }

            string strRecvBuffer = "";

            string strURL = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(m_selectedDeviceinfo.nHttpType), m_selectedDeviceinfo.IPADDR, m_selectedDeviceinfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_ADBOX_LICENSE));
            // A GET with digest authentication and a timeout value of 10000. On failure it returns
            // without logging, leaving the list empty.
            if (!HttpConnector.HttpInterfaceRun(new HttpSenderModel()
            {
                type = HTTP_GET_CGI.SET_ADBOX_LICENSE
                ,
                strUri = strURL
                ,
                strID = mainWindow.GetAccountID(m_selectedDeviceinfo)
                , strPasswd = mainWindow.GetAccountPass(m_selectedDeviceinfo)
                , httpType = HTTP_TYPE.GET
                , httpAuth = HTTP_AUTH.DIGEST
                , nTimeOutTime = 10000
            },
                ref strRecvBuffer
                ))
            {
                return;
            }

            try
            {
                // A malformed reply is logged against the device's IP, and the view keeps the
                // emptied list.
                arrLicenseInfo = PasingLicense(strRecvBuffer);
            }
            catch (Exception e)
            {
                mainWindow.LogView(LOGLEVEL.ERROR, "License", m_selectedDeviceinfo.IPADDR, e.Message);
                return;
            }
            LV_LicenseList.ItemsSource = arrLicenseInfo;
        }

        /// <summary>
        /// Expects a JSON array of objects, each with no, name, key and valid. An element that is
        /// not an object, or that lacks one of those fields, throws and aborts the whole parse, so
        /// no partial list is returned.
        /// </summary>
        List<LicenseModel> PasingLicense(string strSource)
        {
            JArray array = JArray.Parse(strSource);
            

            List<LicenseModel> retList = new List<LicenseModel>();
            foreach (JObject o in array)
            {
                LicenseModel newLicense = new LicenseModel();

                JToken reqNo = o["no"];
                JToken reqName = o["name"];
                JToken reqKey = o["key"];
                JToken reqValid = o["valid"];

                newLicense.No = reqNo.ToObject<int>();
                newLicense.Name = reqName.ToObject<string>();
                newLicense.Key = reqKey.ToObject<string>();
                newLicense.Valid = reqValid.ToObject<bool>();

                // Entries with an empty name are dropped from the result. LicenseInput still keeps
                // them in its raw array and sends them back.
                if (!string.IsNullOrEmpty(newLicense.Name))
                {
                    retList.Add(newLicense);
                }
            }

            return retList;
        }

        private void Bt_Aibox_FileSelect(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = "AIBOX License CSV File Select";
            ofd.FileName = "*.csv";
            ofd.Filter = "AIBOX License CSV File (*.csv) | *.csv; ";
            bool? result = ofd.ShowDialog();
            // On cancel both names keep their old values, so the text box and LoadList below show
            // and reload the previous file again, or LoadList returns at once if none was ever
            // chosen.
            if (result == true)
            {
                fileName = ofd.SafeFileName;
                fileFullName = ofd.FileName;
            }

            Tb_LicenseFile.Text = fileFullName;
            LoadList(fileFullName);

        }

        public void LoadList(string strfile)
        {
            if(string.IsNullOrEmpty(strfile))
            {
                return;
            }
            // Cleared before reading, so a rejected or unreadable file leaves only the rows read
            // before the failing line.
            m_LicenseList.Clear();
            try
            {
                string line;
                StreamReader sr = new StreamReader(strfile, Encoding.Default);
                // Fields may be separated by tabs or commas. ReadLine has already removed the line
                // break, so the newline separator only matters for a stray one inside a line.
                char[] sep = { '\n', '\t', ',' };
                while ((line = sr.ReadLine()) != null)
                {
                    System.Console.WriteLine(line);

                    string[] array = line.Split(sep);

                    AiboxLicenseModel tpLicenseModel = new AiboxLicenseModel();

                    // Every line needs exactly five fields, so a blank line (one field) or a
                    // header with another count rejects the file at that point. The fifth field is
                    // read nowhere.
                    if(array.Length != 5)
                    {
                        MessageBox.Show("This is not a License file.");
                        sr.Close();
                        return;
                    }
                    else
                    {
                        tpLicenseModel.strMacAddr = array[0];
                        tpLicenseModel.strModelNum = array[1];
                        tpLicenseModel.strModelName = array[2];
                        tpLicenseModel.strLicense = array[3];
                        // Normalises the MAC so it matches the device lookups. For example,
                        // "00:1A:2B:3C:4D:5E" becomes "001a2b3c4d5e".
                        tpLicenseModel.strMacAddr = tpLicenseModel.strMacAddr.Replace(":", "").ToLower();

                        if (!m_LicenseList.ContainsKey(tpLicenseModel.strMacAddr))
                        {
                            List<AiboxLicenseModel> lList = new List<AiboxLicenseModel>();
                            lList.Add(tpLicenseModel);
                            m_LicenseList.Add(tpLicenseModel.strMacAddr, lList);
                        }
                        else
                        {
                            m_LicenseList[tpLicenseModel.strMacAddr].Add(tpLicenseModel);
                        }
                        
                    }
                }

                sr.Close();
            }
            catch (Exception e)
            {
                // Read errors, such as a missing or locked file, are only shown; rows read before
                // the error stay in the map.
                MessageBox.Show(e.Message);
            }
        }

        private void Btn_Single_LicenseInput(object sender, RoutedEventArgs e)
        {
            if(string.IsNullOrEmpty(fileFullName))
            {
                MessageBox.Show("There is no registered license file.");
                return;
            }

            if (m_selectedDeviceinfo == null)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            // Normalised the same way as in LoadList, so the key lookup matches the file's rows.
            string strMacaddr = m_selectedDeviceinfo.MACADDR;
            strMacaddr = strMacaddr.Replace(":", "").ToLower();
            if (!m_LicenseList.ContainsKey(strMacaddr))
            {
                MessageBox.Show("The device does not exist in the license file.");
                return;
            }

            // On a worker thread, as in the multi-device apply, so a slow device does not freeze
            // the window.
            LIST_DEVICEINFO deviceInfo = m_selectedDeviceinfo;
            // The lambda captures the local copy, so a change of selection before the thread
            // starts does not change which device it works on.
            Thread thread = new Thread(() => { LicenseInputThreadRun(deviceInfo, strMacaddr); });
            thread.Start();

        }

        private void Btn_Multi_LicenseInput(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(fileFullName))
            {
                MessageBox.Show("There is no registered license file.");
                return;
            }

            List<LIST_DEVICEINFO> deviceInfoList = mainWindow.GetCheckedDevice();

            if (deviceInfoList.Count <= 0)
            {
                MessageBox.Show("No item selected.");
                return;
            }
            
            // Devices without an entry in the file are skipped silently; each matching one is
            // handled on its own thread without any limit on concurrency; a device's error is
            // logged instead of ending the program.
            foreach (LIST_DEVICEINFO deviceInfo in deviceInfoList)
            {

                // Both variables are declared inside the loop, so each thread's lambda captures
                // its own device and MAC rather than the last one.
                string strMacaddr = deviceInfo.MACADDR;
                strMacaddr = strMacaddr.Replace(":", "").ToLower();
                if (m_LicenseList.ContainsKey(strMacaddr))
                {
                    Thread thread = new Thread(() => { LicenseInputThreadRun(deviceInfo, strMacaddr); });
                    thread.Start();

                }

            }

        }

        /// <summary>
        /// The body of a licence apply thread: a device's error is logged instead of ending the
        /// program.
        /// </summary>
        void LicenseInputThreadRun(LIST_DEVICEINFO deviceInfo, string strMacaddr)
        {
            try
            {
                // The map is read when the thread runs. If the file was reloaded without this MAC
                // in the meantime, the resulting KeyNotFoundException is logged below.
                LicenseInput(deviceInfo, m_LicenseList[strMacaddr]);
            }
            catch (Exception e)
            {
                mainWindow.LogView(LOGLEVEL.ERROR, "License", deviceInfo.IPADDR, e.Message);
            }
        }

        /// <summary>
        /// Fills the first element whose key is empty with the validated key and with the info,
        /// name and valid values from the device's reply. The array never grows, so when no empty
        /// slot is left the key is dropped without any error.
        /// </summary>
        void AddJSon(JArray jarray, JObject json, string strKey)
        {
            foreach (JObject j in jarray)
            {
                if (string.IsNullOrEmpty(j["key"].ToString()))
                {
                    j["info"] = json["info"];
                    j["key"] = strKey;
                    j["name"] = json["name"];
                    j["valid"] = json["valid"];
                    break;
                }
            }
        }

        /// <summary>
        /// Called only from LicenseInputThreadRun, so it runs off the UI thread. strRecvBuffer is
        /// reused by every request here, and each call overwrites the previous reply.
        /// </summary>
        void LicenseInput(LIST_DEVICEINFO deviceInfo, List<AiboxLicenseModel> tparrList )
        {
            // A device with no rows sends no request at all.
            if (tparrList.Count <= 0)
            {
                return;
            }

            string strRecvBuffer = "";

            string strUrl = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_ADBOX_LICENSE));
            if (!HttpConnector.HttpInterfaceRun(new HttpSenderModel()
            {
                type = HTTP_GET_CGI.SET_ADBOX_LICENSE
                ,
                strUri = strUrl
                ,
                strID = mainWindow.GetAccountID(deviceInfo)
                , strPasswd = mainWindow.GetAccountPass(deviceInfo)
                , httpType = HTTP_TYPE.GET
                , httpAuth = HTTP_AUTH.DIGEST
                , nTimeOutTime = 10000
            },
                ref strRecvBuffer
                ))
            {
                return;
            }

            // The same reply is parsed twice: the model list answers which keys the device already
            // has, and the raw array is kept to be edited and sent back with its other fields
            // untouched.
            List<LicenseModel> currentList = PasingLicense(strRecvBuffer);
            JArray jarray = JArray.Parse(strRecvBuffer);
            
            foreach (AiboxLicenseModel license in tparrList)
            {
                // Keys already on the device are skipped, so applying the same file again adds
                // nothing twice.
                if (currentList.Exists(x => x.Key == license.strLicense))
                {
                    continue;
                }

                // The body is built by concatenation as {"key": "<licence>"}, with the licence
                // inserted as it appears in the file.
                string json = "{ \"key\": \"" + license.strLicense + "\"}";

                strUrl = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_ADBOX_LICENSE_VALIDATE));
                if (!HttpConnector.HttpInterfaceRun(new HttpSenderModel()
                {
                    type = HTTP_GET_CGI.SET_ADBOX_LICENSE_VALIDATE
                    ,
                    strUri = strUrl
                    ,
                    strID = mainWindow.GetAccountID(deviceInfo)
                    , strPasswd = mainWindow.GetAccountPass(deviceInfo)
                    , bySendBuffer = Encoding.UTF8.GetBytes(json)
                    , httpType = HTTP_TYPE.POST
                    , httpConType = HTTP_CONTYPE.JSON
                    , httpAuth = HTTP_AUTH.DIGEST
                },
                    ref strRecvBuffer
                    ))
                {
                    // A failed validation skips only this key; the loop goes on with the device's
                    // other rows.
                    continue;
                }

                // Reads the validate reply, which must be a JSON object. A reply that is not an
                // object throws and ends the whole apply for this device.
                JObject checkValidJson = JObject.Parse(strRecvBuffer);
                // A reply with no valid field, or with valid false, leaves the key out of the
                // array.
                if ( null == checkValidJson["valid"] || !checkValidJson["valid"].ToObject<bool>())
                {
                    continue;
                }

                AddJSon(jarray, checkValidJson, license.strLicense);
            }


            // The whole array is sent with PUT even when no key was added, in which case the
            // device gets back exactly what it returned.
            strUrl = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_ADBOX_LICENSE));
            if (!HttpConnector.HttpInterfaceRun(new HttpSenderModel()
            {
                type = HTTP_GET_CGI.SET_ADBOX_LICENSE
                ,
                strUri = strUrl
                ,
                strID = mainWindow.GetAccountID(deviceInfo)
                , strPasswd = mainWindow.GetAccountPass(deviceInfo)
                , bySendBuffer = Encoding.UTF8.GetBytes(jarray.ToString())
                , httpType = HTTP_TYPE.PUT
                , httpConType = HTTP_CONTYPE.JSON
                , httpAuth = HTTP_AUTH.DIGEST
            },
                ref strRecvBuffer
                ))
            {
                return;
            }

            // UI work is queued to the dispatcher because this runs on a worker thread. The list
            // reloads only if the device is still selected, compared by MAC.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if(m_selectedDeviceinfo != null && m_selectedDeviceinfo.MACADDR.Equals(deviceInfo.MACADDR))
                {
                    SetSelectedDevice(m_selectedDeviceinfo);
                }
            }));
        }




    }
}
