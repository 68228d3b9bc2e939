/*
 * Connects the app to the headset's BLE device and then opens MainPage. A tap on the old-headset
 * button, or a StartConnectPairedDevice message, checks for a connected headset and for location
 * permission and starts a scan. The shared App.bluetooth object then raises events that this page
 * follows in turn: searching started, device found (which stops the scan and connects) and device
 * ready. Device ready leads through the Done status to ReadDeviceDataAndShowMainPage, which reads
 * status, custom EQ modes and settings through App.deviceController before pushing MainPage.
 * Bluetooth events are held only between OnAppearing and OnDisappearing, permission events for the
 * page's whole life, and the bluetooth handlers post their UI changes to the main thread.
 */
using System;
using Acr.UserDialogs;
using ZalleNor.Permissions;
using Net.Galvonix.UI;
using Zalvito.Bluetooth;
using Zalvito.Data;

using Xamarin.Forms;
using Device = Xamarin.Forms.Device;

namespace Zalvito {
    public partial class ConnectPage : ContentPage {
        private const string BluetoothHeadsetName = "ZALVITO";
        private const string BluetoothLeDeviceName = "ZALVITO";

        /// <summary>
        /// Binding context for the page's texts; the language handler below relies on it being
        /// separate from the page itself.
        /// </summary>
        private ConnectPageContext context = new ConnectPageContext();
        /// <summary>
        /// Last status passed to OnBluetoothConnectStatusChanged, including values its switch does
        /// not act on.
        /// </summary>
        BluetoothConnectStatus curBluetoothConnectStatus;

        /// <summary>
        /// Return value of OnTimer, so the two-second timer keeps repeating for as long as this
        /// stays true.
        /// </summary>
        private bool resetBugTimer = true;

        public ConnectPage() {
            InitializeComponent();

            BindingContext = context;

            // Set in the constructor, before any scan this page can start, so every search runs
            // with this name as the shared object's filter.
            App.bluetooth.BluetoothDeviceNameFilter = BluetoothLeDeviceName;

            // These static events are subscribed here and unsubscribed in OnParentSet once the
            // page is closed.
            PermissionManager.PermissionGranted += OnPermissionGranted;
            PermissionManager.PermissionRejected += OnPermissionRejected;

            // Updates the texts after a language switch. They are bound to context, not to this
            // page, and the status changes below set them directly, so the page's own
            // notifications do not reach them: they are set again in the new language.
            MessagingCenter.Subscribe<SettingsPage>(this, SettingsPage.LanguageChanged, (sender) => {
                OnPropertyChanged("ConnectTip");
                OnPropertyChanged("NoPairedHeadPhone");
                OnPropertyChanged("ConnectNewHeadset");
                OnPropertyChanged("ConnectOldHeadset");
                connectTip.Text = AppResources.ConnectTip;
                connectOldBtn.Text = AppResources.ConnectOldHeadset;
                connectNewBtn.Text = AppResources.ConnectNewHeadset;
            });

            // Resumes the same path as the old-headset button once ConnectNewHeadsetPage sends
            // this message.
            MessagingCenter.Subscribe<ConnectNewHeadsetPage>(this, ConnectNewHeadsetPage.StartConnectPairedDevice, (sender) => {
                if (App.bluetooth.IsHeadsetConnected) {
                    ScanBLEDevice();
                }
                else {
                    ShowToast(AppResources.NoPairedHeadPhone);
                }
            });
        }

        protected override void OnAppearing() {
            DependencyService.Get<IOrientationHandler>().ForcePortrait();
            base.OnAppearing();

            // A link that is already up skips scanning: the buttons are locked and the device data
            // is read straight away. The call is async void, so it returns at its first await and
            // the subscriptions below still run.
            if (App.bluetooth.IsDeviceConnected()) {
                connectTip.Text = AppResources.Connecting;
                connectOldBtn.IsEnabled = false;
                connectNewBtn.IsEnabled = false;
                ReadDeviceDataAndShowMainPage();
            }

            // Added here and removed in OnDisappearing, so the page stops reacting to scan and
            // connect events while MainPage or another page covers it.
            App.bluetooth.SearchingStarted += OnSearchingStarted;
            App.bluetooth.DeviceFound += OnDeviceFound;
            App.bluetooth.DeviceReady += OnDeviceReady;
            App.bluetooth.DeviceDisconnected += OnDeviceDisconnected;
            App.bluetooth.SearchTimeOut += OnSearchTimeOut;
            App.bluetooth.DeviceConnectFailed += OnDeviceConnectFailed;
        }

        private void OnBluetoothConnectStatusChanged(BluetoothConnectStatus status) {
            curBluetoothConnectStatus = status;
            switch (status) {
                case BluetoothConnectStatus.AllInOne:
                    connectTip.Text = AppResources.ConnectTip;
                    connectOldBtn.Text = AppResources.ConnectOldHeadset;
                    connectOldBtn.IsEnabled = true;
                    connectNewBtn.IsEnabled = true;
                    break;
                case BluetoothConnectStatus.Done:
                    connectTip.Text = AppResources.ConnectTip;
                    connectOldBtn.Text = AppResources.ConnectOldHeadset;
                    ReadDeviceDataAndShowMainPage();
                    connectOldBtn.IsEnabled = true;
                    connectNewBtn.IsEnabled = true;
                    break;
            }
        }

        private void ForResetBug() {
            // Device.StartTimer calls OnTimer every two seconds until it returns false.
            Device.StartTimer(TimeSpan.FromSeconds(2), OnTimer);
        }

        private bool OnTimer() {
            App.bluetooth.StartReceiveData();
            App.deviceController.CheckConnection();

            return resetBugTimer;
        }

        protected override void OnDisappearing() {
            App.bluetooth.SearchingStarted -= OnSearchingStarted;
            App.bluetooth.DeviceFound -= OnDeviceFound;
            App.bluetooth.DeviceReady -= OnDeviceReady;
            App.bluetooth.DeviceDisconnected -= OnDeviceDisconnected;
            App.bluetooth.SearchTimeOut -= OnSearchTimeOut;
            App.bluetooth.DeviceConnectFailed -= OnDeviceConnectFailed;

            base.OnDisappearing();
        }

        /// <summary>
        /// A page loses its parent when it is popped: it is closed for good, so it lets go of the
        /// static permission events.
        /// </summary>
        protected override void OnParentSet() {
            base.OnParentSet();
            if (Parent == null) {
                PermissionManager.PermissionGranted -= OnPermissionGranted;
                PermissionManager.PermissionRejected -= OnPermissionRejected;
            }
        }

        private void OnDeviceConnectFailed(object sender, EventArgs e) {
            // Bluetooth events may arrive off the UI thread, so the controls are changed only
            // inside BeginInvokeOnMainThread.
            Device.BeginInvokeOnMainThread(() => {
                connectTip.Text = AppResources.ConnectTip;
                connectOldBtn.IsEnabled = true;
                connectNewBtn.IsEnabled = true;
            });
        }

        private void OnSearchTimeOut(object sender, EventArgs e) {
            Device.BeginInvokeOnMainThread(() => {
                connectTip.Text = AppResources.ConnectTip;
                connectOldBtn.IsEnabled = true;
                connectNewBtn.IsEnabled = true;
            });
        }

        private void OnSearchingStarted(object sender, EventArgs e) {
            Device.BeginInvokeOnMainThread(() => {
                connectTip.Text = AppResources.ConnectSearching;
                connectOldBtn.IsEnabled = false;
                connectNewBtn.IsEnabled = false;
            });
        }

        /// <summary>
        /// The first matching device ends the search: the text update is queued for the main
        /// thread, while the scan is stopped and the connection started on the calling thread.
        /// </summary>
        private void OnDeviceFound(object sender, BluetoothScanEventArgs e) {
            Device.BeginInvokeOnMainThread(() => {
                connectTip.Text = AppResources.Connecting;
            });
            App.bluetooth.StopSearching();
            App.bluetooth.ConnectDevice(e.DeviceKey);
        }

        private async void OnDeviceReady(object sender, BluetoothDeviceEventArgs e) {
            App.bluetooth.StartReceiveData();
            // Data reception is started and the connection checked before Done is raised, so the
            // reads in ReadDeviceDataAndShowMainPage run against a checked link.
            await App.deviceController.CheckConnection();
            Device.BeginInvokeOnMainThread(() => {
                OnBluetoothConnectStatusChanged(BluetoothConnectStatus.Done);
            });
        }

        private void OnDeviceDisconnected(object sender, EventArgs e) {
            Device.BeginInvokeOnMainThread(() => {
                System.Console.WriteLine("device disconnected");
                // Control matches no case in the switch, so this call only records the status; the
                // lines after it reset the text and buttons.
                OnBluetoothConnectStatusChanged(BluetoothConnectStatus.Control);
                connectTip.Text = AppResources.ConnectTip;
                connectOldBtn.IsEnabled = true;
                connectNewBtn.IsEnabled = true;
            });
        }

        /// <summary>
        /// Reads run strictly one after another: status, then each custom EQ mode by its index in
        /// the list as it stands after ReadStatus, then settings. With three modes where only index
        /// 2 is Customize, ReadEqMode(2) runs once.
        /// </summary>
        private async void ReadDeviceDataAndShowMainPage() {
            await App.deviceController.ReadStatus();
            for (var i = 0; i < App.device.EqModeList.Count; i++) {
                var mode = App.device.EqModeList[i];
                if (mode.Type == EqType.Customize) {
                    await App.deviceController.ReadEqMode(i);
                }
            }
            await App.deviceController.ReadSettings();
            // The link is checked again because it may drop during the reads; if it has, the
            // AllInOne status re-enables both buttons instead of opening MainPage.
            if (App.bluetooth.IsDeviceConnected()) {
                App.deviceController.GetRealEqIndex();
                App.deviceController.ReadRealCustomizeEqData();
                await Navigation.PushModalAsync(new MainPage());
            }
            else {
                OnBluetoothConnectStatusChanged(BluetoothConnectStatus.AllInOne);
            }
        }

        private void OnClickConnectNewHeadset(object sender, EventArgs e) {
            // Not awaited, so the handler returns before the page is shown.
            Navigation.PushModalAsync(new ConnectNewHeadsetPage());
        }

        private void OnClickConnectOldHeadset(object sender, EventArgs e) {
            // A scan starts only when a headset is reported connected; otherwise the page shows
            // the NoPairedHeadPhone toast and changes nothing else.
            if (App.bluetooth.IsHeadsetConnected) {
                ScanBLEDevice();
            }
            else {
                ShowToast(AppResources.NoPairedHeadPhone);
            }
        }

        private void ShowToast(string text) {
            ToastConfig toastConfig = new ToastConfig(text);
            // Duration in milliseconds; the colours below are given as RGB with full opacity, a
            // white background behind the message text.
            toastConfig.SetDuration(3000);
            toastConfig.SetMessageTextColor(System.Drawing.Color.FromArgb(255, 122, 84));
            toastConfig.SetBackgroundColor(System.Drawing.Color.FromArgb(255, 255, 255));
            UserDialogs.Instance.Toast(toastConfig);
        }

        private void ScanBLEDevice() {
            // Controls are locked before the permission check, so the page already shows the
            // searching state while the location request is pending.
            connectTip.Text = AppResources.ConnectSearching;
            connectOldBtn.IsEnabled = false;
            connectNewBtn.IsEnabled = false;
            // With the permission already held the scan starts here; otherwise it starts from
            // OnPermissionGranted once the request succeeds.
            if (PermissionManager.CheckPermission(CrossPermission.Location)) {
                App.bluetooth.SearchForDevices();
            }
            else {
                PermissionManager.RequestForPermission(CrossPermission.Location);
            }
        }

        private void OnSkipConnect(object sender, EventArgs e) {
            // Opens MainPage without reading any device data, unlike the connected path.
            Navigation.PushModalAsync(new MainPage());
        }

        /// <summary>
        /// Only the Location request triggers a scan; ScanBLEDevice requests it, so this handler
        /// resumes that scan once permission is granted.
        /// </summary>
        private void OnPermissionGranted(object sender, int e) {
            // Grants for any other permission are ignored.
            if (e == (int)CrossPermission.Location) {
                App.bluetooth.SearchForDevices();
            }
        }

        /// <summary>
        /// Rejection of the Location request offers to open system settings, since the scan cannot
        /// start without it.
        /// </summary>
        private async void OnPermissionRejected(object sender, int e) {
            if (e == (int)CrossPermission.Location) {
                // The scan cannot start without this permission, so confirming the alert opens the
                // system settings; cancelling does nothing more.
                var ok = await DisplayAlert(AppResources.BtNotEnable, AppResources.NeedPermissionTip, AppResources.Settings, AppResources.Cancel);
                if (ok) {
                    PermissionManager.ShowSettings();
                }
            }
        }
    }
}
