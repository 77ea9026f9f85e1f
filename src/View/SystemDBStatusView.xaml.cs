/*
 * A window that uploads a system DB file to each checked device and shows a status row per device.
 * Callers set the file with SetFwEtcInfo and the devices with SetFwList before the start button is
 * pressed. The start handler then runs DBUpdateThreadRun on a background thread, which starts one
 * thread per device and waits for all of them. A semaphore with 15 slots limits how many device
 * threads work at once. Device threads report through SendMessage, which updates the matching row
 * on the UI thread and re-enables the confirm button once every row is done.
 */
using DeviceManager.Interface;
using DeviceManager.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace DeviceManager.View
{
    /// <summary>
    /// SystemDBStatusView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SystemDBStatusView : Window
    {
        /// <summary>
        /// At most this many device threads get past WaitOne at once; the rest block until a slot
        /// is released.
        /// </summary>
        private static int _maximumThreads = 15;
        private static Semaphore _resourcePool;
        /// <summary>
        /// Rows bound to SystemDBList, one per device added by SetFwList, and matched by IP in
        /// SendMessage.
        /// </summary>
        List<DeviceData> arrDeviceList = new List<DeviceData>();
        MainWindow mainWindow;

        /// <summary>
        /// The full path is read for the upload; the bare name is sent as the multipart filename.
        /// </summary>
        private string m_strfileFullName;
        private string m_strfileName;

        /// <summary>
        /// The list passed to SetFwList; DBUpdateThreadRun starts one thread for each of its
        /// entries.
        /// </summary>
        List<LIST_DEVICEINFO> m_arrCheckedList;
        public SystemDBStatusView()
        {
            InitializeComponent();
            mainWindow = (MainWindow)Application.Current.MainWindow;

            // The semaphore is created with all 15 slots free.
            _resourcePool = new Semaphore(_maximumThreads, _maximumThreads);
        }

        private void Btn_FwConfirm(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
        }

        private void Btn_SystemDBBegin(object sender, RoutedEventArgs e)
        {
            // Both buttons are disabled so the run cannot be started twice or confirmed midway.
            // Confirm is enabled again by SendMessage or after all device threads are joined.
            btn_Corfirm.IsEnabled = false;
            btn_StartFirmwareUpdate.IsEnabled = false;
            // Runs on its own thread because the coordinator joins every device thread, which
            // would block the UI.
            Thread t = new Thread(() =>
            {
                DBUpdateThreadRun();
            });
            t.Start();
        }

        public void DBUpdateThreadRun()
        {
            if (m_strfileName.Split('.').Length == 0)
            {
                mainWindow.LogView(LOGLEVEL.ERROR, "SystemDB", "", "The file name of the selected file is invalid.");
                return;
            }
            List<Thread> thList = new List<Thread>();
            foreach (LIST_DEVICEINFO deviceInfo in m_arrCheckedList)
            {
                // The foreach variable gives each lambda its own device.
                Thread th = new Thread(() => { SystemDBDeviceThreadRun(deviceInfo); });
                th.Start();
                thList.Add(th);
            }
            // Waits for every device thread, including those still blocked on the semaphore.
            // Confirm is then enabled even if some rows were never marked done, such as skipped
            // devices.
            thList.ForEach(p => { p.Join(); });

            Application.Current.Dispatcher.BeginInvoke(new Action(() => { btn_Corfirm.IsEnabled = true; }));

        }

        public void SetFwEtcInfo(string strfileFullName, string strfileName)
        {
            // Must be called before the run, since both the file read and the multipart form use
            // these values.
            m_strfileFullName = strfileFullName;
            m_strfileName = strfileName;
        }

        /// <summary>
        /// The semaphore is taken before any work and released in finally, so an early return or
        /// exception still frees a slot for the next device; an exception, such as a missing file,
        /// is shown in the device's row, which is marked done.
        /// </summary>
        public void SystemDBDeviceThreadRun(LIST_DEVICEINFO deviceInfo)
        {
            _resourcePool.WaitOne();
            try
            {
                mainWindow.LogView(LOGLEVEL.ERROR, "SystemDB", deviceInfo.IPADDR, string.Format("SystemDB Enters Thread {0}", deviceInfo.IPADDR));

                SendMessage(deviceInfo.IPADDR, "Updating SystemDB.", false);

                // Branch on vend[2]; 0 and 1 log in and upload through HttpConnector, which marks
                // the device done through OnDeviceStatus; 2 uploads the file and reboots here.
                if(deviceInfo.mDeviceData.vend[2] == 0)
                {
                    TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);

                    JObject login = new JObject();
                    login.Add("userid", mainWindow.GetAccountID(deviceInfo));
                    login.Add("passwd", mainWindow.GetAccountPass(deviceInfo));
                    // Holds the time since the Unix epoch. The cast applies to TotalSeconds before
                    // the multiply, so the value is whole seconds times 1000; for example, 12.7 s
                    // gives 12000.
                    login.Add("timestamp", (Int64)t.TotalSeconds * 1000);

                    JObject json = new JObject();
                    json.Add("login", login);
                    string strDeviceUri = string.Format("{0}://{1}:{2}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort);

                    HttpConnector.HttpDeviceInfo2(HTTP_GET_CGI.SET_SYSTEM_SETSYSTEMDATA_STEP1_LOGIN
                        , strDeviceUri, m_strfileFullName
                        , mainWindow.GetAccountID(deviceInfo), mainWindow.GetAccountPass(deviceInfo)
                        , HTTP_TYPE.POST
                        , json.ToString()
                        , ""
                        );
                }
                else if (deviceInfo.mDeviceData.vend[2] == 1)
                {
                    TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);

                    JObject login = new JObject();
                    login.Add("userid", mainWindow.GetAccountID(deviceInfo));
                    login.Add("passwd", mainWindow.GetAccountPass(deviceInfo));
                    login.Add("maxage", (Int64)t.TotalSeconds * 1000);

                    JObject json = new JObject();
                    json.Add("login", login);
                    string strDeviceUri = string.Format("{0}://{1}:{2}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort);

                    // Unlike the branch above, this one sends the same value under maxage, uses a
                    // different login request and passes the device's stored session id.
                    HttpConnector.HttpDeviceInfo2(HTTP_GET_CGI.SET_NVR_SYSTEMDB_IMPORT_LOGIN
                        , strDeviceUri, m_strfileFullName
                        , mainWindow.GetAccountID(deviceInfo), mainWindow.GetAccountPass(deviceInfo)
                        , HTTP_TYPE.POST
                        , json.ToString()
                        , deviceInfo.strLoginISESSIONID
                        );
                }
                else if (deviceInfo.mDeviceData.vend[2] == 2)
                {
                    //systemdb import
                    byte[] bySendBuffer = File.ReadAllBytes(m_strfileFullName);
                    string strRecvBuffer = "";

                    string strDeviceUri = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_ADBOX_SYSTEMDB_IMPORT));
                    Dictionary<string, string> FormDataTable = new Dictionary<string, string>();
                    FormDataTable.Add("name", "file");
                    FormDataTable.Add("filename", m_strfileName);

                    if (!HttpConnector.HttpInterfaceRun(new HttpSenderModel()
                    {
                        type = HTTP_GET_CGI.SET_ADBOX_SYSTEMDB_IMPORT
                        ,
                        strUri = strDeviceUri
                        ,
                        strID = mainWindow.GetAccountID(deviceInfo)
                        , strPasswd = mainWindow.GetAccountPass(deviceInfo)
                        , httpType = HTTP_TYPE.POST
                        , bySendBuffer = bySendBuffer
                        , FormDataTable = FormDataTable
                        , httpConType = HTTP_CONTYPE.MULTIPART
                        , httpAuth = HTTP_AUTH.DIGEST
                    },
                    ref strRecvBuffer
                    ))
                    {
                        // On a failed import the receive buffer becomes the row message, the row
                        // is marked done and no reboot is requested.
                        SendMessage(deviceInfo.IPADDR, strRecvBuffer, true);
                        return;
                    }

                    // The reboot is requested only after the import succeeds.
                    strDeviceUri = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_AIBOX_SETUP_REBOOT));

                    if (!HttpConnector.HttpInterfaceRun(new HttpSenderModel()
                    {
                        type = HTTP_GET_CGI.SET_AIBOX_SETUP_REBOOT
                        ,
                        strUri = strDeviceUri
                        ,
                        strID = mainWindow.GetAccountID(deviceInfo)
                        , strPasswd = mainWindow.GetAccountPass(deviceInfo)
                        , httpType = HTTP_TYPE.GET
                        , httpConType = HTTP_CONTYPE.JSON
                        , httpAuth = HTTP_AUTH.DIGEST
                    },
                    ref strRecvBuffer
                    ))
                    {
                        SendMessage(deviceInfo.IPADDR, strRecvBuffer, true);
                        return;
                    }
                    SendMessage(deviceInfo.IPADDR, "SystemDB Update Complete", true);
                }
                else
                {
                    // The row is not marked done here, so SendMessage never sees every row
                    // finished. Confirm comes back only after the coordinator's join.
                    SendMessage(deviceInfo.IPADDR, "Skip - Updating SystemDB.", false);
                }
            }
            catch (Exception e)
            {
                SendMessage(deviceInfo.IPADDR, e.Message, true);
            }
            finally
            {
                _resourcePool.Release();
            }
        }

        public void SendMessage(string strIP, string strMessage, bool IsDone)
        {
            // Called from device threads, so all row and button updates are queued to the
            // dispatcher, which owns them.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {

            bool bAllDone = true;
            foreach (DeviceData device in arrDeviceList)
            {
                // Every row with this IP is updated, so two devices sharing an IP would both show
                // the message.
                if (device.DeviceIP.Equals(strIP))
                {
                    device.UpdateState = strMessage;
                    if (IsDone)
                    {
                        device.bDone = true;
                    }
                }
                // Checks all rows after the update. Any row not done keeps confirm disabled on
                // this path.
                if (!device.bDone)
                {
                    bAllDone = false;
                }
            }

            if (bAllDone)
            {
                btn_Corfirm.IsEnabled = true;
            }

            // Refresh re-reads every row, so the changed state appears in the list.
            SystemDBList.Items.Refresh();
            }));
        }

        public void SetFwList(List<LIST_DEVICEINFO> arrCheckedList)
        {
            // Rows are appended, so calling this twice on one window duplicates them.
            foreach (LIST_DEVICEINFO device in arrCheckedList)
            {
                arrDeviceList.Add(new DeviceData()
                {
                    DeviceIP = device.IPADDR,
                    UpdateState = "preparing"
                });
            }
            m_arrCheckedList = arrCheckedList;
            SystemDBList.ItemsSource = arrDeviceList;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // Lets the window be dragged by pressing the left button anywhere on it.
                this.DragMove();
            }
        }
    }
}
