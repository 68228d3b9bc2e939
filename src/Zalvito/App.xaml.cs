/*
 * Holds the app's global state as statics: the device controller and its device, the Bluetooth
 * service and the saved test curve. The constructor restores that curve from Preferences and links
 * the controller to the device. It routes incoming Bluetooth data either to the controller's
 * parser or, while IsUpdate is set, to DeviceUpdateDataReceived. Controller events and app resume
 * are rebroadcast through MessagingCenter under the message names below, so pages subscribe by
 * those names with App as the sender.
 */
using Zalvito.Bluetooth;
using Zalvito.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Zalvito
{
	public partial class App : Application
	{
        public static bool IsStartUpdating = false;
        public static bool IsUpdate = false;
        public static bool isReset = false;

        private static bool isZH = false;
        public static bool canRotate = false;
        public static bool isTestCurveJustNow = false;
        public static bool isCanBack = true;

        #region Message Names

        public const string BluetoothDisConnected = "BluetoothDisConnected";
        public const string ReceivedCheckConnectionData = "ReceivedCheckConnectionData";
        public const string ReceivedStatusDataComplete = "ReceivedStatusDataComplete";
        public readonly static string TestResultParamsStr = "TestResultParams";
        public readonly static string TestGainsStr = "TestGains";
        public readonly static string AndroidOnBackPressed = "AndroidOnBackPressed";
        public readonly static string OnResumeStr = "onResume";

        public static List<Node> testNodes = new List<Node>();

        /// <summary>
        /// Test frequencies in Hz; saved curve entries are matched to these by index.
        /// </summary>
        public readonly static float[] freqList = { 31.5f, 125f, 500f, 2000f, 8000f };

        public static float[] goldenCurveResultsNum = { 25.5F, 7.5F, 7.5F, 7.5F, 7.5F };

        public static List<float> gainList = new List<float>();
        public static bool hadTestCurve;
        #endregion

        #region Events
        public static event EventHandler<byte[]> DeviceUpdateDataReceived;
        #endregion

        #region Public Static Method
        public static DeviceController deviceController = new DeviceController();
        public static MyDevice device = new MyDevice();
        public static IBluetooth bluetooth;
        #endregion
        public static bool MoveToBackgroundOnHardwareBack { get; set; }

        public App()
		{
			InitializeComponent();

			deviceController.device = device;
            device.CurAncMode = Data.AncMode.VeryQuiet;

            // Both saved strings are comma-separated with one entry per freqList frequency. More
            // than five entries, or fewer gains than params, throws. Both are written and parsed
            // in the invariant culture, as the node keys are.
            if (Preferences.ContainsKey(TestResultParamsStr))
            {
                // hadTestCurve is set as soon as the params key exists, before any entry is
                // parsed.
                hadTestCurve = true;
                testNodes.Clear();
                gainList.Clear();
                string[] volumes = Preferences.Get(TestResultParamsStr, "").Split(',', StringSplitOptions.None);
                string[] gains = Preferences.Get(TestGainsStr, "").Split(',', StringSplitOptions.None);
                for (int i = 0; i < volumes.Length; i++)
                {
                    float volume = float.Parse(volumes[i], CultureInfo.InvariantCulture);
                    float gain = float.Parse(gains[i], CultureInfo.InvariantCulture);
                    // Node ids start at 1 and the frequency is truncated to int, so 31.5 Hz
                    // becomes 31; every node gets the same default Q.
                    testNodes.Add(new Node(i + 1, (int)App.freqList[i], volume, CurveTestResultPage.TestResultDefaultQ));
                    gainList.Add(gain);
                }
            }
            bluetooth = DependencyService.Get<IBluetooth>(DependencyFetchTarget.GlobalInstance);
            deviceController.ReceivedStatusData += OnReceivedStatusData;
            deviceController.ReceivedCheckConnectionData += OnReceivedCheckConnectionData;
            // The handler is attached to the shared GlobalInstance, so one app-wide Bluetooth
            // object feeds both paths below.
            bluetooth.DeviceDataReceived += (sender, e) =>
            {
                //不在更新界面时
                if (IsUpdate == false)
                {
                    //解析返回的蓝牙信息
                    deviceController.ParseReceivedData(e.Data);
                }
                else //更新界面时
                {
                    // In update mode only non-empty frames whose first byte is Gaia.SOF are
                    // forwarded; all other data is dropped and never reaches the parser.
                    if (e.Data != null && e.Data.Length > 0 && e.Data[0] == Gaia.SOF)
                    {
                        DeviceUpdateDataReceived?.Invoke(sender, e.Data);
                    }
                }
            };

            MainPage = new WelcomePage();
		}

        private void OnReceivedStatusData(object sender, EventArgs e)
        {
            // Subscribers must register with App as the sender type and no argument to receive
            // these messages.
            MessagingCenter.Send(this, ReceivedStatusDataComplete);
        }

        private void OnReceivedCheckConnectionData(object sender, EventArgs e)
        {
            MessagingCenter.Send(this, ReceivedCheckConnectionData);
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        /// <summary>
        /// Pages listening for onResume can refresh when the app returns to the foreground.
        /// </summary>
        protected override void OnResume()
        {
            // Handle when your app resumes
            MessagingCenter.Send(this, OnResumeStr);
        }
    }
}
