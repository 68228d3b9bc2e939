/*
 * Runs the app's main page, which binds to itself, and holds a second class that binds localized
 * connection strings. A message from MainPageTwo hides the main view, rotates an image, then opens
 * CustomPage once. A device disconnect can arrive from the Bluetooth event or from two messages.
 * Each of these closes every modal above the bottom one and shows a toast. The constructor
 * subscribes to the messages and the event, and OnParentSet drops them. The guard flags are reset
 * in OnAppearing, so each visit can open CustomPage or SettingsPage once.
 */
using System;
using System.Threading.Tasks;
using Acr.UserDialogs;
using CarouselView.FormsPlugin.Abstractions;
using Zalvito.Libs;
using Net.Galvonix.UI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Zalvito
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// This starts false while isShowMainView starts true, and the IsShowMainView setter keeps
        /// the two opposite from then on.
        /// </summary>
        bool isShowRotateImage;
        /// <summary>
        /// Set when CustomPage is pushed, so repeated messages before the page reappears push it
        /// only once.
        /// </summary>
        bool hasGoCustomPage;
        /// <summary>
        /// Set on the first settings tap, so further taps before the page reappears push nothing.
        /// </summary>
        bool hasClickSettings;

        public string IndicatorOneBgColor
        {
            get { return indicatorOneBgColor; }
            set
            {
                if (indicatorOneBgColor != value)
                {
                    indicatorOneBgColor = value;
                    OnPropertyChanged("IndicatorOneBgColor");
                }
            }
        }

        public string IndicatorTwoBgColor
        {
            get { return indicatorTwoBgColor; }
            set
            {
                if (indicatorTwoBgColor != value)
                {
                    indicatorTwoBgColor = value;
                    OnPropertyChanged("IndicatorTwoBgColor");
                }
            }
        }

        public bool IsShowMainView
        {
            get { return isShowMainView; }
            set
            {
                if (isShowMainView != value)
                {
                    isShowMainView = value;
                    // The rotating image is visible exactly when the main view is hidden, and both
                    // change notifications fire.
                    IsShowRotateImage = !isShowMainView;
                    OnPropertyChanged("IsShowMainView");
                }
            }
        }

        public bool IsShowRotateImage
        {
            get { return isShowRotateImage; }
            set
            {
                if (isShowRotateImage != value)
                {
                    isShowRotateImage = value;
                    OnPropertyChanged("IsShowRotateImage");
                }
            }
        }

        /// <summary>
        /// These starting colors match position 0 in Handle_PositionSelected, so the indicators are
        /// right before any swipe.
        /// </summary>
        string indicatorOneBgColor = "#FFFFFF";
        string indicatorTwoBgColor = "#605F64";

        bool isShowMainView = true;

        public MainPage()
        {
            InitializeComponent();
            // Binding to the page itself lets the XAML bindings read the properties above.
            BindingContext = this;

            // This sequence hides the main view, waits 300 ms, turns the image to 90 degrees over
            // 600 ms and waits 200 ms more. That is about 1.1 seconds before the push.
            MessagingCenter.Subscribe<MainPageTwo>(this, MainPageTwo.ClickPersionalEQ, async (sender) => {
                IsShowMainView = false;
                await Task.Delay(300);
                await image.RotateTo(90, 600, Easing.SinIn);

                await Task.Delay(200);

                if (!hasGoCustomPage)
                {
                    hasGoCustomPage = true;

                    await Navigation.PushModalAsync(new CustomPage());
                }
                // The rotation goes back to 0 so the next RotateTo(90) animates again, since it
                // would not move from 90.
                image.Rotation = 0;
                IsShowMainView = true;
            });

            // This event and the two messages below all end in DoDeviceDisconnected.
            App.bluetooth.DeviceDisconnected += OnDeviceDisconnected;

            // Here the device is disconnected only if it still reports a connection.
            MessagingCenter.Subscribe<IActivityUtil>(this, App.BluetoothDisConnected, (sender) => 
            {
                if (App.bluetooth != null && App.bluetooth.IsDeviceConnected())
                {
                    App.bluetooth.DisconnectDevice();
                }

                DoDeviceDisconnected();
            });

            // Unlike the handler above, this one calls DisconnectDevice without first checking
            // IsDeviceConnected.
            MessagingCenter.Subscribe<Bluetooth.IBluetooth>(this, App.BluetoothDisConnected, (sender) =>
            {
                if (App.bluetooth != null)
                {
                    App.bluetooth.DisconnectDevice();
                }

                DoDeviceDisconnected();
            });
        }

        /// <summary>
        /// A page loses its parent when it is popped: it is closed for good, so it drops the
        /// subscriptions the constructor made.
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Parent == null)
            {
                MessagingCenter.Unsubscribe<MainPageTwo>(this, MainPageTwo.ClickPersionalEQ);
                App.bluetooth.DeviceDisconnected -= OnDeviceDisconnected;
                MessagingCenter.Unsubscribe<IActivityUtil>(this, App.BluetoothDisConnected);
                MessagingCenter.Unsubscribe<Bluetooth.IBluetooth>(this, App.BluetoothDisConnected);
            }
        }

        async void DoDeviceDisconnected()
        {
            App.canRotate = false;

            // The bottom modal stays, so only the pages opened on top of it, such as the settings
            // or custom page, are closed. Each pop is awaited so the count is correct on the next
            // check. The app's navigation is asked, since a page that has been popped no longer
            // sees the stack.
            while (Application.Current.MainPage.Navigation.ModalStack.Count > 1)
            {
                await Application.Current.MainPage.Navigation.PopModalAsync();
            }

            // The toast is shown only after all the awaited pops have finished.
            ShowToast(AppResources.ConnectionDropped);
        }

        void ShowToast(string text) 
        {
            var toastConfig = new ToastConfig(text);
            // The duration is given in milliseconds, so the toast stays for three seconds.
            toastConfig.SetDuration(3000);
            // The three-argument FromArgb makes an opaque color with alpha 255.
            toastConfig.SetMessageTextColor(System.Drawing.Color.FromArgb(255, 122, 84));
            toastConfig.SetBackgroundColor(System.Drawing.Color.FromArgb(255, 255, 255));
            UserDialogs.Instance.Toast(toastConfig);
        }

        void OnDeviceDisconnected(object sender, EventArgs e)
        {
            // The cleanup is queued to the main thread because it navigates and shows UI,
            // whichever thread raised the event.
            Device.BeginInvokeOnMainThread(DoDeviceDisconnected);
        }

        protected override void OnAppearing()
        {
            App.canRotate = false;

            // Back navigation is blocked only while a device is connected, and OnDisappearing
            // allows it again.
            if (App.bluetooth.IsDeviceConnected())
            {
                App.isCanBack = false;
            }

            DependencyService.Get<IOrientationHandler>().ForcePortrait();
            base.OnAppearing();

            IsShowMainView = true;

            // Clearing both guards lets CustomPage or SettingsPage open again after the user
            // returns from one.
            hasGoCustomPage = false;

            hasClickSettings = false;
        }

        protected override void OnDisappearing()
        {
            App.isCanBack = true;
        }

        void Handle_PositionSelected(object sender, PositionSelectedEventArgs e)
        {
            // Position 0 makes the first indicator white and any other position makes the second
            // one white. For example, position 1 sets one to "#605F64" and two to "#FFFFFF".
            if (e.NewValue == 0)
            {
                IndicatorOneBgColor = "#FFFFFF";
                IndicatorTwoBgColor = "#605F64";
            }
            else
            {
                IndicatorTwoBgColor = "#FFFFFF";
                IndicatorOneBgColor = "#605F64";
            }
        }

        void OnClickSettings(object sender, EventArgs e)
        {
            if (!hasClickSettings)
            {
                // The flag is set before the push, which is not awaited, so a second tap during
                // the transition is ignored.
                hasClickSettings = true;

                Navigation.PushModalAsync(new SettingsPage());
            }
        }
    }

    /// <summary>
    /// Most getters read AppResources on every call and never notify. Only ConnectOldHeadset and
    /// ConnectPrompt raise PropertyChanged.
    /// </summary>
    public class ConnectPageContext : System.ComponentModel.INotifyPropertyChanged
    {
        string connectPrompt;
        /// <summary>
        /// This holds a resource key, not display text, and the getter looks up the string for it.
        /// </summary>
        string connectOldHeadset = "ConnectOldHeadset";
        public string ConnectTip
        {
            get
            {
                return AppResources.ConnectTip;
            }
        }
        public string NoPairedHeadPhone
        {
            get
            {
                return AppResources.NoPairedHeadPhone;
            }
        }
        public string ConnectNewHeadset
        {
            get
            {
                return AppResources.ConnectNewHeadset;
            }
        }
        public string ConnectOldHeadset
        {
            get
            {
                return AppResources.GetString(connectOldHeadset);
            }
            set
            {
                // Setting a new key raises the notification, so bound text updates to the string
                // looked up for that key.
                if (connectOldHeadset != value)
                {
                    connectOldHeadset = value;
                    OnPropertyChanged("ConnectOldHeadset");
                }
            }
        }

        public string ConnectPrompt
        {
            get { return connectPrompt; }
            set
            {
                if (value != connectPrompt)
                {
                    connectPrompt = value;

                    // The event is raised directly with nameof, which gives the same property name
                    // that OnPropertyChanged would send.
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ConnectPrompt)));
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name of the calling member when the argument is left out.
        /// </summary>
        void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
