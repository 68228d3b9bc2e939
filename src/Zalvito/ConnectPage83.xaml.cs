/*
 * Drives a Bluetooth headset connection screen with a spinning indicator that circles inside
 * imgLayout. When the page appears, it subscribes to the shared App.bluetooth events and, one
 * second later, either searches for devices or asks for Location permission. A found device is
 * connected, and a ready device is checked. The Done status then reads status, EQ modes, settings
 * and firmware, sends ReceiveDataCompleted and swaps this modal page for MainPage83. Bluetooth
 * handlers are attached in OnAppearing and detached in OnDisappearing, while the permission
 * handlers last until the page loses its parent.
 */
using System;
using System.Timers;
using ZalleNor.Permissions;
using Zalvito.Bluetooth;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Zalvito
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ConnectPage83 : ContentPage
	{
		/// <summary>
		/// Message name sent through MessagingCenter, with this page as sender, after device data
		/// is read and the link is still up.
		/// </summary>
		public static string ReceiveDataCompleted = "receiveDataCompleted";

		private int count = -1;
		/// <summary>
		/// OnTimer returns this value, so the two-second timer from ForResetBug repeats while it
		/// stays true.
		/// </summary>
		private bool resetBugTimer = true;

		private bool isShowConnectTip = false;

		/// <summary>
		/// Notifies only on a real change; because the page is its own BindingContext, XAML
		/// bindings on IsShowConnectTip follow it.
		/// </summary>
		public bool IsShowConnectTip {
			get => isShowConnectTip;
			set {
				if (isShowConnectTip != value) {
					isShowConnectTip = value;
					OnPropertyChanged ("IsShowConnectTip");
				}
			}
		}

		/// <summary>
		/// The headset name becomes App.bluetooth's device name filter in the constructor.
		/// </summary>
		const string BluetoothHeadsetName = "Zalvito Space 2";
		const string BluetoothLeDeviceName = "Zalvito Space 2";

		ConnectPageContext context = new ConnectPageContext ();

		private bool isPointSelectedState = false;

		BluetoothConnectStatus curBluetoothConnectStatus;

		/// <summary>
		/// Only AllInOne and Done change the screen; other statuses, such as Control, are just
		/// stored. Done starts the data read without awaiting it.
		/// </summary>
		void OnBluetoothConnectStatusChanged (BluetoothConnectStatus status)
		{
			curBluetoothConnectStatus = status;
			switch (status) {
			case BluetoothConnectStatus.AllInOne:
				connectTip.Text = AppResources.ConnectEarPhone;
				IsShowConnectTip = true;
				break;
			case BluetoothConnectStatus.Done:
				IsShowConnectTip = false;
				ReadDeviceDataAndShowMainPage83();
				break;
			}
		}

		private float curDegress = 0;

		void ForResetBug ()
		{
			Device.StartTimer (TimeSpan.FromSeconds (2), OnTimer);
		}

		bool OnTimer ()
		{
			App.bluetooth.StartReceiveData ();
			App.deviceController.CheckConnection ();
			return resetBugTimer;
		}

		public ConnectPage83 ()
		{
			InitializeComponent ();

			BindingContext = this;

			connectTip.Text = AppResources.ConnectEarPhone;

			// Runs for the life of the page: the callback returns false once the page is closed
			// (popped pages lose their parent). Each 100 ms tick advances the angle 3 degrees, so
			// one lap takes 12 seconds.
			Device.StartTimer (TimeSpan.FromMilliseconds (100), () => {
				curDegress += 3;
				// Wrapping at 3,600,000, a multiple of 360, leaves the sine and cosine unchanged,
				// so the indicator does not jump.
				if (curDegress >= 360 * 10000) {
					curDegress = 0;
				}

				indicatorImg.Rotation += 3.0;
				// Moves the indicator on an ellipse relative to its laid-out spot: with 200 spare
				// pixels each way, 0° gives (0,0), 90° gives (100,100) and 180° gives (0,200).
				indicatorImg.TranslationX = Math.Sin (curDegress * Math.PI / 180) * (imgLayout.Width - indicatorImg.Width) / 2;
				indicatorImg.TranslationY = (imgLayout.Height - indicatorImg.Height) / 2 - Math.Cos (curDegress * Math.PI / 180) * (imgLayout.Height - indicatorImg.Height) / 2;
				return Parent != null;
			});

			App.bluetooth.BluetoothDeviceNameFilter = BluetoothHeadsetName;

			// These handlers are added in the constructor and removed in OnParentSet once the page
			// is closed.
			PermissionManager.PermissionGranted += OnPermissionGranted;
			PermissionManager.PermissionRejected += OnPermissionRejected;
		}

		/// <summary>
		/// A page loses its parent when it is popped: it is closed for good, so it lets go of the
		/// static permission events.
		/// </summary>
		protected override void OnParentSet ()
		{
			base.OnParentSet ();
			if (Parent == null) {
				PermissionManager.PermissionGranted -= OnPermissionGranted;
				PermissionManager.PermissionRejected -= OnPermissionRejected;
			}
		}

		protected override void OnAppearing ()
		{
			base.OnAppearing ();

			// Puts the connect prompt back each time the page is shown.
			OnBluetoothConnectStatusChanged (BluetoothConnectStatus.AllInOne);

			App.bluetooth.SearchingStarted += OnSearchingStarted;
			App.bluetooth.DeviceFound += OnDeviceFound;
			App.bluetooth.DeviceReady += OnDeviceReady;
			App.bluetooth.DeviceDisconnected += OnDeviceDisconnected;
			App.bluetooth.SearchTimeOut += OnSearchTimeOut;
			App.bluetooth.DeviceConnectFailed += OnDeviceConnectFailed;
			curDegress = 0;

			// One-shot timer, because the callback returns false; the first connect attempt waits
			// a second after appearing.
			Device.StartTimer (TimeSpan.FromMilliseconds (1000), () => {
				OnClickConnect ();
				return false;
			});
		}

		protected override void OnDisappearing ()
		{
			// Detaches from the shared bluetooth object so a hidden page gets no events; this
			// mirrors the subscriptions in OnAppearing.
			App.bluetooth.SearchingStarted -= OnSearchingStarted;
			App.bluetooth.DeviceFound -= OnDeviceFound;
			App.bluetooth.DeviceReady -= OnDeviceReady;
			App.bluetooth.DeviceDisconnected -= OnDeviceDisconnected;
			App.bluetooth.SearchTimeOut -= OnSearchTimeOut;
			App.bluetooth.DeviceConnectFailed -= OnDeviceConnectFailed;
			base.OnDisappearing ();
		}

		private void OnDeviceConnectFailed (object sender, EventArgs e)
		{
			// Bluetooth events may arrive off the UI thread, so label changes are queued on the
			// main thread.
			Device.BeginInvokeOnMainThread (() => {
				connectTip.Text = AppResources.ConnectEarPhone;
				connectTip.IsEnabled = true;
			});
		}

		private void OnSearchTimeOut (object sender, EventArgs e)
		{
			Device.BeginInvokeOnMainThread (() => {
				connectTip.Text = AppResources.ConnectEarPhone;
				connectTip.IsEnabled = true;

				// Replaces this modal with the help page; neither navigation call is awaited.
				Navigation.PopModalAsync ();
				Navigation.PushModalAsync (new ConnectHelpPage83 ());
			});
		}

		private void OnSearchingStarted (object sender, EventArgs e)
		{
			Device.BeginInvokeOnMainThread (() => {
				connectTip.IsEnabled = false;
				connectTip.Text = AppResources.ConnectSearching;
			});
		}

		private void OnDeviceFound (object sender, BluetoothScanEventArgs e)
		{
			Device.BeginInvokeOnMainThread (() => {
				connectTip.Text = AppResources.Connecting;
			});
			// Scanning stops before connecting, and the key is stored in App.device; the label
			// update is only queued, so these calls may run first.
			App.bluetooth.StopSearching ();
			App.device.DeviceKey = e.DeviceKey;
			App.bluetooth.ConnectDevice (e.DeviceKey);
		}

		void OnClickBack (object sender, EventArgs e)
		{
			Navigation.PopModalAsync ();
		}

		async void OnDeviceReady (object sender, BluetoothDeviceEventArgs e)
		{
			App.bluetooth.StartReceiveData ();
			// Switching to Done, and so reading data, waits until the connection check finishes.
			await App.deviceController.CheckConnection ();

			Device.BeginInvokeOnMainThread (() => {
				OnBluetoothConnectStatusChanged (BluetoothConnectStatus.Done);
			});
		}

		private void OnDeviceDisconnected (object sender, EventArgs e)
		{
			Device.BeginInvokeOnMainThread (() => {
				Console.WriteLine ("device disconnected");
				// Control is only recorded by the switch, so the tip is reset here directly.
				OnBluetoothConnectStatusChanged (BluetoothConnectStatus.Control);
                connectTip.IsEnabled = true;
				connectTip.Text = AppResources.ConnectEarPhone;
			});
		}

		async void ReadDeviceDataAndShowMainPage83 ()
		{
			// Each read is awaited in turn; only Customize and Auditory EQ entries are read
			// individually, by list index.
			await App.deviceController.ReadStatus ();

			for (var i = 0; i < App.device.EqModeList.Count; i++) {
				var mode = App.device.EqModeList [i];
				if (mode.Type == Data.EqType.Customize || mode.Type == Data.EqType.Auditory) {
					await App.deviceController.ReadEqMode (i);
				}
			}

			await App.deviceController.ReadSettings ();
			await App.deviceController.ReadFirmwareVersion ();

			// If the link dropped during the reads, the page goes back to the connect prompt
			// instead of moving on.
			if (App.bluetooth.IsDeviceConnected ()) {
				App.deviceController.GetRealEqIndex ();
				App.deviceController.ReadRealCustomizeEqData ();

				// Sent before navigation is queued, so subscribers get the data signal before the
				// main page shows.
				MessagingCenter.Send<ConnectPage83> (this, ReceiveDataCompleted);

				Device.BeginInvokeOnMainThread (ShowMainPage83);
			} else {
				OnBluetoothConnectStatusChanged (BluetoothConnectStatus.AllInOne);
			}
		}

		void OnClickConnect ()
		{
			// Scanning needs Location permission; when it is missing, the search resumes in
			// OnPermissionGranted after the user grants it.
			if (PermissionManager.CheckPermission (CrossPermission.Location)) {
				App.bluetooth.SearchForDevices ();
			} else {
				PermissionManager.RequestForPermission (CrossPermission.Location);
			}
		}

		private void OnSkipConnect (object sender, EventArgs e)
		{
			Console.WriteLine ("skip connect 83");
			ShowMainPage83 ();
		}

		private void ShowMainPage83 ()
		{
			Console.WriteLine ("show main page 83");
			var nextPage = new MainPage83 ();
			// Pops this modal and pushes MainPage83 without awaiting either call.
			Navigation.PopModalAsync ();
			Navigation.PushModalAsync (nextPage);
		}

		void OnPermissionGranted (object sender, int e)
		{
			// Only the Location request restarts the search; other codes are ignored.
			if (e == (int)CrossPermission.Location) {
				App.bluetooth.SearchForDevices ();
			}
		}

		async void OnPermissionRejected (object sender, int e)
		{
			if (e == (int)CrossPermission.Location) {
				// Only the Settings choice opens system settings; Cancel leaves the search
				// stopped.
				var ok = await DisplayAlert (AppResources.BtNotEnable, AppResources.NeedPermissionTip, AppResources.Settings, AppResources.Cancel);
				if (ok) {
					PermissionManager.ShowSettings ();
				}
			}
		}

		void OnClick (object sender, EventArgs e)
		{
		}

		void OnClickMain (object sender, EventArgs e)
		{
			// Performs the same swap to MainPage83 as ShowMainPage83, without the log line.
			MainPage83 nextPage = new MainPage83 ();

			Navigation.PopModalAsync ();
			Navigation.PushModalAsync (nextPage);
		}
	}
}
