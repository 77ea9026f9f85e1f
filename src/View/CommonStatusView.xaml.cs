/*
 * Runs one HTTP operation against a set of checked devices in parallel and shows each device's
 * progress as a row in a list. The caller builds the window with an operation kind. It then calls
 * SetCurrentView and, if needed, SetParam or AIBoxFactiryDefaultOption, and finally SetDeviceList,
 * all before the window loads. Window_Loaded starts a coordinator thread, which starts one worker
 * per device running SettingInfoThreadRun. The AI-box branches there report results through
 * SetStatus themselves; the other branches pass the request to HttpConnector. SetStatus moves row
 * updates onto the UI dispatcher and enables Confirm once every row is marked done.
 */
using DeviceManager.Interface;
using DeviceManager.Model;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace DeviceManager.View
{
    /// <summary>
    /// CommonStatusView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class CommonStatusView : Window
    {
        /// <summary>
        /// Device infos handed to SetDeviceList; Window_Loaded reads this list to start the
        /// workers, so it must be set before the window loads.
        /// </summary>
        private List<LIST_DEVICEINFO> m_arrCheckedList;
        /// <summary>
        /// Row models bound to DeviceList. SetDeviceList fills them, and SetStatus changes them on
        /// the UI thread and then redraws.
        /// </summary>
        private List<DeviceData> arrDeviceList = new List<DeviceData>();
        /// <summary>
        /// Operation kind fixed at construction; it picks the branch SettingInfoThreadRun takes for
        /// every device.
        /// </summary>
        private HTTP_GET_CGI httpRequirType;
        /// <summary>
        /// In SETTING mode the port columns are widened and the rows carry the target HTTP and RTSP
        /// ports.
        /// </summary>
        private SUBVIEW CurrentView = SUBVIEW.NONE;
        /// <summary>
        /// Both options are written unquoted into a JSON body, so the default "false" becomes a
        /// JSON boolean false.
        /// </summary>
        private string m_FactoryDefault_KeepNetworkDB = "false";
        private string m_FactoryDefault_KeepLog = "false";
        /// <summary>
        /// Read only by the login branch of SettingInfoThreadRun, which passes it to
        /// HttpDeviceInfo.
        /// </summary>
        private string strParam = "";
        /// <summary>
        /// Supplies the account ID and password for each device.
        /// </summary>
        private MainWindow mainWindow;

        public CommonStatusView(HTTP_GET_CGI _httpRequirType, MainWindow _mainWindow)
        {
            this.httpRequirType = _httpRequirType;
            this.mainWindow = _mainWindow;

            InitializeComponent();
        }

        /// <summary>
        /// Must come before SetDeviceList, which reads CurrentView to decide on the columns and the
        /// port fields.
        /// </summary>
        public void SetCurrentView(SUBVIEW _CurrentView)
        {
            this.CurrentView = _CurrentView;
        }

        /// <summary>
        /// Closes whichever window hosts this view.
        /// </summary>
        private void Btn_SetupConfirm(object sender, RoutedEventArgs e)
        {
            System.Windows.Window.GetWindow(this).Close();
        }

        /// <summary>
        /// Called from worker threads. BeginInvoke queues the work on the UI thread and returns at
        /// once, so the rows and the button are only touched there.
        /// </summary>
        public void SetStatus(string strIP, string strStatus, bool IsDone)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                bool bAllDone = true;
                // Every row whose IP matches is updated, so duplicate IPs all get the same status.
                // Example: with three rows where two are already done, a done report for the third
                // leaves bAllDone true and Confirm is enabled.
                foreach (var item in arrDeviceList)
                {
                    // 한개의 cell에 출력해줘야함
                    if (item.DeviceIP.Equals(strIP))
                    {
                        item.UpdateState = strStatus;

                        if (IsDone)
                        {
                            item.bDone = true;
                        }
                    }
                    // The check runs after the update, so a row that has just been marked done
                    // already counts. With an empty list the loop never clears bAllDone, so
                    // Confirm is enabled at once.
                    if (!item.bDone)
                    {
                        bAllDone = false;
                    }
                }

                if (bAllDone)
                {
                    this.btn_Corfirm.IsEnabled = true;
                }
                // Redraws the rows so the changed UpdateState values appear in the list.
                this.DeviceList.Items.Refresh();
            }));
        }

        /// <summary>
        /// Appends one row per device to arrDeviceList. Rows start as "Connected" if the connection
        /// was already checked, otherwise "Checking...", and all show "preparing" until SetStatus
        /// changes them. Calling this twice adds the rows twice.
        /// </summary>
        public void SetDeviceList(List<LIST_DEVICEINFO> arrCheckedList)
        {
            if (CurrentView == SUBVIEW.SETTING)
            {
                this.LV_HeaderHttpPort.Width = 150;
                this.LV_HeaderRtspPort.Width = 150;
            }

            foreach (LIST_DEVICEINFO deviceInfo in arrCheckedList)
            {
                string strState = "Checking...";
                if (deviceInfo.bCheckConnection)
                {
                    strState = "Connected";
                }

                if (CurrentView == SUBVIEW.SETTING)
                {
                    arrDeviceList.Add(new DeviceData { DeviceIP = deviceInfo.IPADDR, CheckConnection = strState, UpdateState = "preparing", HttpPort = deviceInfo.nToHttpPort, RtspPort = deviceInfo.nToRtspPort });
                }
                else
                {
                    arrDeviceList.Add(new DeviceData { DeviceIP = deviceInfo.IPADDR, CheckConnection = strState, UpdateState = "preparing" });
                }
            }

            m_arrCheckedList = arrCheckedList;
            // Binds the same list instance that SetStatus changes, so its edits show after
            // Items.Refresh.
            this.DeviceList.ItemsSource = arrDeviceList;
        }

        /// <summary>
        /// Each value is inserted as raw JSON text, so it should be a literal such as true or
        /// false.
        /// </summary>
        public void AIBoxFactiryDefaultOption(string FactoryDefault_KeepNetworkDB, string FactoryDefault_KeepLog)
        {
            this.m_FactoryDefault_KeepNetworkDB = FactoryDefault_KeepNetworkDB;
            this.m_FactoryDefault_KeepLog = FactoryDefault_KeepLog;
        }

        /// <summary>
        /// Lets the caller set Confirm directly; SetStatus only ever enables it.
        /// </summary>
        public void SetConfirmButton(bool bEnable)
        {
            this.btn_Corfirm.IsEnabled = bEnable;
        }

        /// <summary>
        /// Lets the borderless window be dragged with the left button from anywhere on it.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        /// <summary>
        /// Runs on its own worker thread for one device and sends the request chosen by
        /// httpRequirType, branching further on vend[2] for factory default and reboot.
        /// </summary>
        public void SettingInfoThreadRun(LIST_DEVICEINFO deviceInfo)
        {
            // For the six STEP1 login kinds, posts {"login":{userid,passwd,timestamp}} to the base
            // URL. The cast truncates seconds before the multiply, so 1700000000.7 s becomes
            // 1700000000000.
            if (httpRequirType == HTTP_GET_CGI.SET_TIMESYNC_STEP1_LOGIN_FORSET || httpRequirType == HTTP_GET_CGI.SET_NETWORK_STEP1_LOGIN_FORSET
                || httpRequirType == HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP1_LOGIN || httpRequirType == HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP1_LOGIN_FORSET
                || httpRequirType == HTTP_GET_CGI.SET_NETWORK_INFO_STEP1_LOGIN || httpRequirType == HTTP_GET_CGI.SET_NETWORK_INFO_STEP1_LOGIN_FORSET)
            {
                var now = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0));
                var login = new JObject();
                login.Add("userid", mainWindow.GetAccountID(deviceInfo));
                login.Add("passwd", mainWindow.GetAccountPass(deviceInfo));
                login.Add("timestamp", (long)now.TotalSeconds * 1000);

                var rootObject = new JObject();
                rootObject.Add("login", login);
                string _URL = string.Format("{0}://{1}:{2}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort);
                HttpConnector.HttpDeviceInfo(
                    httpRequirType,
                    _URL, strParam,
                    mainWindow.GetAccountID(deviceInfo),
                    mainWindow.GetAccountPass(deviceInfo),
                    HTTP_TYPE.POST,
                    rootObject.ToString(),
                    "");

                return;
            }
            else if(httpRequirType == HTTP_GET_CGI.SET_CAMERA_FACTORYDEFAOUT_Multi)
            {
                // A vend[2] value of 2 sends the request directly and reports the result here, 1
                // posts a login first using the stored session ID, and any other value sends a
                // plain GET.
                if(deviceInfo.mDeviceData.vend[2] == 2)
                {
                    string result = "";
                    string http_url = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_AIBOX_SETUP_FACTORIDEFAULT));
                    // Doubled braces escape string.Format. With the options false and true the
                    // body is {"keep_network_db": false, "keep_log": true}.
                    string http_sendBuffer = string.Format("{{\"keep_network_db\": {0}, \"keep_log\": {1}}}", m_FactoryDefault_KeepNetworkDB, m_FactoryDefault_KeepLog);

                    // On failure, result holds the text to show. Either way the row is marked
                    // done, so a failed device still counts toward enabling Confirm.
                    if (false == HttpConnector.HttpInterfaceRun(
                        new HttpSenderModel
                        {
                            type = HTTP_GET_CGI.SET_AIBOX_SETUP_FACTORIDEFAULT,
                            strUri = http_url,                            
                            strID = mainWindow.GetAccountID(deviceInfo),
                            strPasswd = mainWindow.GetAccountPass(deviceInfo),
                            httpType = HTTP_TYPE.POST,
                            HeaderTable = null,
                            bySendBuffer = Encoding.UTF8.GetBytes(http_sendBuffer),
                            httpConType =  HTTP_CONTYPE.JSON,
                            httpAuth = HTTP_AUTH.DIGEST,
                            strCookie = null
                        }, ref result))
                    {
                        SetStatus(deviceInfo.IPADDR, result, true);
                    }
                    else
                    {
                        SetStatus(deviceInfo.IPADDR, "Complete", true);
                    }
                    return;
                }
                else if(deviceInfo.mDeviceData.vend[2] == 1)
                {
                    // Same login shape as the STEP1 branch, but with the key "maxage" and the
                    // factory-default login kind.
                    var now = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0));
                    var login = new JObject();
                    login.Add("userid", mainWindow.GetAccountID(deviceInfo));
                    login.Add("passwd", mainWindow.GetAccountPass(deviceInfo));
                    login.Add("maxage", (long)now.TotalSeconds * 1000);

                    var rootObject = new JObject();
                    rootObject.Add("login", login);
                    string http_url = string.Format("{0}://{1}:{2}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort);

                    HttpConnector.HttpDeviceInfo2(
                        HTTP_GET_CGI.SET_NVR_SYSTEM_SETUP_FACTORY_DEFAULT_LOGIN,
                        http_url, "",
                        mainWindow.GetAccountID(deviceInfo),
                        mainWindow.GetAccountPass(deviceInfo),
                        HTTP_TYPE.POST,
                        rootObject.ToString(),
                        deviceInfo.strLoginISESSIONID);
                }
                else
                {
                    // For other vend[2] values the operation kind itself is sent as a GET with an
                    // empty body and no session.
                    string http_url = string.Format("{0}://{1}:{2}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort);
                    HttpConnector.HttpDeviceInfo2(
                        httpRequirType,
                        http_url, "",
                        mainWindow.GetAccountID(deviceInfo),
                        mainWindow.GetAccountPass(deviceInfo),
                        HTTP_TYPE.GET,
                        "",
                        "");
                }

            }
            else if(httpRequirType == HTTP_GET_CGI.SET_CAMERA_REBOOTING_Multi)
            {
                //reboot
                if(deviceInfo.mDeviceData.vend[2] == 2)
                {
                    string result = "";
                    // Reboot is a GET with no body; success and failure are reported as in the
                    // factory-default branch.
                    string http_url = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(HTTP_GET_CGI.SET_AIBOX_SETUP_REBOOT));

                    if (false == HttpConnector.HttpInterfaceRun(
                        new HttpSenderModel
                        {
                            type = HTTP_GET_CGI.SET_AIBOX_SETUP_REBOOT,
                            strUri = http_url,
                            strID = mainWindow.GetAccountID(deviceInfo),
                            strPasswd = mainWindow.GetAccountPass(deviceInfo),
                            httpType = HTTP_TYPE.GET,
                            HeaderTable = null,
                            bySendBuffer = null,
                            httpConType = HTTP_CONTYPE.JSON,
                            httpAuth = HTTP_AUTH.DIGEST,
                            strCookie = null
                        }, ref result))
                    {
                        // result holds the text to show on failure, and the row is still marked
                        // done so Confirm can be enabled.
                        SetStatus(deviceInfo.IPADDR, result, true);
                    }
                    else
                    {
                        SetStatus(deviceInfo.IPADDR, "Complete", true);
                    }
                    return;
                }
                else if(deviceInfo.mDeviceData.vend[2] == 1)
                {
                    //login
                    var now = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0));
                    var login = new JObject();
                    login.Add("userid", mainWindow.GetAccountID(deviceInfo));
                    login.Add("passwd", mainWindow.GetAccountPass(deviceInfo));
                    login.Add("maxage", (long)now.TotalSeconds * 1000);

                    var rootObject = new JObject();
                    rootObject.Add("login", login);

                    string http_url = string.Format("{0}://{1}:{2}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort);

                    HttpConnector.HttpDeviceInfo2(
                        HTTP_GET_CGI.SET_NVR_SYSTEM_SETUP_REBOOT_LOGIN,
                        http_url, "",
                        mainWindow.GetAccountID(deviceInfo),
                        mainWindow.GetAccountPass(deviceInfo),
                        HTTP_TYPE.POST,
                        rootObject.ToString(),
                        deviceInfo.strLoginISESSIONID);
                }
                else
                {
                    // For other vend[2] values, a GET with the reboot kind and no session.
                    string http_url = string.Format("{0}://{1}:{2}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort);
                    HttpConnector.HttpDeviceInfo2(
                        httpRequirType,
                        http_url, "",
                        mainWindow.GetAccountID(deviceInfo),
                        mainWindow.GetAccountPass(deviceInfo),
                        HTTP_TYPE.GET,
                        "",
                        "");
                }
            }
            else
            {
                // Every other operation kind is sent as a GET with an empty body.
                string http_url = string.Format("{0}://{1}:{2}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort);
                HttpConnector.HttpDeviceInfo2(
                    httpRequirType,
                    http_url, "",
                    mainWindow.GetAccountID(deviceInfo),
                    mainWindow.GetAccountPass(deviceInfo),
                    HTTP_TYPE.GET,
                    "",
                    "");
            }



        }

        /// <summary>
        /// Waiting on the workers happens off the UI thread, so Join never blocks the dispatcher
        /// that SetStatus relies on.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Threads are foreground by default, so this one keeps the process alive until every
            // worker returns.
            Thread thread = new Thread(() => this.GetMultiThreadRun(m_arrCheckedList));
            thread.Start();
        }

        /// <summary>
        /// Starts one thread per device with no limit on their number. Since C# 5 each foreach pass
        /// captures its own deviceInfo, so each thread handles its own device.
        /// </summary>
        public void GetMultiThreadRun(List<LIST_DEVICEINFO> arrCheckedList)
        {
           
            var workers = new List<Thread>();
            foreach (var deviceInfo in arrCheckedList)
            {
                Thread thread = new Thread(() => this.SettingInfoThreadRun(deviceInfo));
                thread.Start();

                workers.Add(thread);
            }

            // Blocks the coordinator until every worker returns; nothing runs after it.
            workers.ForEach(p => p.Join());
        }

        /// <summary>
        /// Must be called before the window loads, because the worker threads read strParam once
        /// they start.
        /// </summary>
        public void SetParam(string _strParam)
        {
            this.strParam = _strParam;
        }
    }
}
