/*
 * Loads the device list from devices.json next to the executable and shows it in LV_DeviceList.
 * Each button opens a modal status window for the checked rows. Before that window is shown,
 * HttpConnector.OnDeviceStatus is pointed at one of its methods, so device reports land in the
 * window that is open. GetAccountID and GetAccountPass give out the account boxes' values, and
 * LogView adds lines to LB_Log from any thread.
 */
using DeviceManager.Interface;
using DeviceManager.Model;
using DeviceManager.View;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DeviceManager
{
    /// <summary>
    /// The device list, the account and the buttons that open the status windows.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// If loading fails, this empty list stays in place, so the window shows no devices.
        /// </summary>
        private List<LIST_DEVICEINFO> m_arrDeviceList = new List<LIST_DEVICEINFO>();
        private AiBoxSetUpView m_AiBoxSetUpView;

        public MainWindow()
        {
            InitializeComponent();

            LV_HeaderIPAddr.Header = Properties.Resources.DEVICELIST_IPADDR;
            LV_HeaderMacAddr.Header = Properties.Resources.DEVICELIST_MACADDR;
            LV_HeaderHttpPort.Header = Properties.Resources.DEVICELIST_HTTP_PORT;
            LV_HeaderRtspPort.Header = Properties.Resources.DEVICELIST_RTSP_PORT;
            LV_HeaderStatus.Header = Properties.Resources.DEVICELIST_STATUS;

            // All six choices are keys of HttpConnector.m_NextStep, so a setting always logs in
            // first. The FORSET entries write Tb_SettingParam, and the others read the setting
            // back.
            Cb_Setting.ItemsSource = new HTTP_GET_CGI[]
            {
                HTTP_GET_CGI.SET_TIMESYNC_STEP1_LOGIN_FORSET,
                HTTP_GET_CGI.SET_NETWORK_STEP1_LOGIN_FORSET,
                HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP1_LOGIN,
                HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP1_LOGIN_FORSET,
                HTTP_GET_CGI.SET_NETWORK_INFO_STEP1_LOGIN,
                HTTP_GET_CGI.SET_NETWORK_INFO_STEP1_LOGIN_FORSET
            };
            // Index 0 makes sure SelectedItem is set before Btn_Setting casts it.
            Cb_Setting.SelectedIndex = 0;

            m_AiBoxSetUpView = new AiBoxSetUpView(this);
            CC_AiBoxSetUp.Content = m_AiBoxSetUpView;

            try
            {
                // The path is based on BaseDirectory, not the working directory, so starting from
                // another folder still finds the file.
                string strFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "devices.json");
                m_arrDeviceList = JsonConvert.DeserializeObject<List<LIST_DEVICEINFO>>(File.ReadAllText(strFile));
            }
            catch (Exception e)
            {
                // A missing file and bad JSON alike are only logged here.
                LogView(LOGLEVEL.ERROR, "DeviceList", "", e.Message);
            }
            LV_DeviceList.ItemsSource = m_arrDeviceList;
        }

        /// <summary>
        /// Worker threads ask too, so the box is read on the UI thread.
        /// </summary>
        public string GetAccountID(LIST_DEVICEINFO deviceInfo)
        {
            // deviceInfo is not used, so every device gets the same account. Invoke waits for the
            // UI thread, and runs directly when called on it.
            return Dispatcher.Invoke(() => Tb_AccountID.Text);
        }

        public string GetAccountPass(LIST_DEVICEINFO deviceInfo)
        {
            return Dispatcher.Invoke(() => Pb_AccountPass.Password);
        }

        public List<LIST_DEVICEINFO> GetCheckedDevice()
        {
            // Returns a new list, so later changes to the checks don't change a list already
            // handed out.
            return m_arrDeviceList.Where(x => x.bChecked).ToList();
        }

        /// <summary>
        /// Callable from any thread; the line is added on the UI dispatcher.
        /// </summary>
        public void LogView(LOGLEVEL logLevel, string strTitle, string strIP, string strMessage)
        {
            // For example, "14:03:07 [ERROR] DeviceList  Could not find file …", where the double
            // space is the empty IP.
            string strLine = string.Format("{0:HH:mm:ss} [{1}] {2} {3} {4}", DateTime.Now, logLevel, strTitle, strIP, strMessage);
            // BeginInvoke queues the line and returns without waiting.
            Dispatcher.BeginInvoke(new Action(() => { LB_Log.Items.Add(strLine); }));
        }

        private void LV_DeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Deselecting the row passes null.
            m_AiBoxSetUpView.SetSelectedDevice(LV_DeviceList.SelectedItem as LIST_DEVICEINFO);
        }

        /// <summary>
        /// Opens the status window for the checked devices, with setUp called before
        /// SetDeviceList as the window asks.
        /// </summary>
        private void ShowCommonStatusView(HTTP_GET_CGI httpRequirType, Action<CommonStatusView> setUp)
        {
            List<LIST_DEVICEINFO> arrCheckedList = GetCheckedDevice();
            if (arrCheckedList.Count <= 0)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            // Owner keeps the dialog above the main window.
            CommonStatusView view = new CommonStatusView(httpRequirType, this) { Owner = this };
            setUp(view);
            view.SetDeviceList(arrCheckedList);
            // OnDeviceStatus is static, so this replaces the handler of any earlier window.
            HttpConnector.OnDeviceStatus = view.SetStatus;
            // Blocks until the window is closed.
            view.ShowDialog();
        }

        private void Btn_Reboot(object sender, RoutedEventArgs e)
        {
            ShowCommonStatusView(HTTP_GET_CGI.SET_CAMERA_REBOOTING_Multi, view => { });
        }

        private void Btn_FactoryDefault(object sender, RoutedEventArgs e)
        {
            // IsChecked is a bool?, so an unset box counts as "false".
            ShowCommonStatusView(HTTP_GET_CGI.SET_CAMERA_FACTORYDEFAOUT_Multi, view => view.AIBoxFactiryDefaultOption(
                Cb_KeepNetworkDB.IsChecked == true ? "true" : "false",
                Cb_KeepLog.IsChecked == true ? "true" : "false"));
        }

        private void Btn_Setting(object sender, RoutedEventArgs e)
        {
            ShowCommonStatusView((HTTP_GET_CGI)Cb_Setting.SelectedItem, view =>
            {
                view.SetCurrentView(SUBVIEW.SETTING);
                view.SetParam(Tb_SettingParam.Text);
            });
        }

        private void Btn_SystemDB(object sender, RoutedEventArgs e)
        {
            // The check comes before the file dialog, so nobody is asked for a file with no device
            // checked.
            List<LIST_DEVICEINFO> arrCheckedList = GetCheckedDevice();
            if (arrCheckedList.Count <= 0)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Title = "System DB File Select";
            // Cancel returns false and closing the dialog returns null; both end here.
            if (ofd.ShowDialog() != true)
            {
                return;
            }

            SystemDBStatusView view = new SystemDBStatusView() { Owner = this };
            view.SetFwEtcInfo(ofd.FileName, ofd.SafeFileName);
            view.SetFwList(arrCheckedList);
            // The handler is set before ShowDialog, so no report arrives before it is in place.
            HttpConnector.OnDeviceStatus = view.SendMessage;
            view.ShowDialog();
        }
    }
}
