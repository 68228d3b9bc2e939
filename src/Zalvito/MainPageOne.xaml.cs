/*
 * Code-behind for a frame with two selectable AncMode options, shown as a bus option and a quiet
 * option, that sends the chosen mode to the device. The frame is its own binding context.
 * IsSelectedBus sets the image, text colour and background colour properties that the XAML binds
 * to, and each of those raises a change notification. A tap sets the selection and then calls
 * SyncDeviceStatus, which stores the mode in App.device and lets only one
 * App.deviceController.WriteStatus run at a time. Messages from SettingsPage and App refresh the
 * localized text and reload the selection from App.device.CurAncMode.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using CarouselView.FormsPlugin.Abstractions;
using Zalvito.Data;

namespace Zalvito
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPageOne : Frame
    {
        /// <summary>
        /// The field defaults match the unselected state of IsSelectedBus. Like the other
        /// appearance setters, this one raises a notification only when the value actually changes.
        /// </summary>
        String ancModeNormalImg = "anc_quiet_checked.png";
        public string AncModeNormalImg
        {
            get { return ancModeNormalImg; }
            set
            {
                if (ancModeNormalImg != value)
                {
                    ancModeNormalImg = value;
                    OnPropertyChanged("AncModeNormalImg");
                }
            }
        }

        String ancModeBusImg = "anc_bus_unchecked.png";

        public string AncModeBusImg
        {
            get { return ancModeBusImg; }
            set
            {
                if (ancModeBusImg != value)
                {
                    ancModeBusImg = value;
                    OnPropertyChanged("AncModeBusImg");
                }
            }
        }

        String busBgColor = "#00000000";

        public string BusBgColor
        {
            get { return busBgColor; }
            set
            {
                if (busBgColor != value)
                {
                    busBgColor = value;
                    OnPropertyChanged("BusBgColor");
                }
            }
        }

        String busTextColor = "#8F8F8F";
        public string BusTextColor
        {
            get { return busTextColor; }
            set
            {
                if (busTextColor != value)
                {
                    busTextColor = value;
                    OnPropertyChanged("BusTextColor");
                }
            }
        }

        String quietBgColor = "#FFFFFF";
        public string QuietBgColor
        {
            get { return quietBgColor; }
            set
            {
                if (quietBgColor != value)
                {
                    quietBgColor = value;
                    OnPropertyChanged("QuietBgColor");
                }
            }
        }

        String quietTextColor = "#4B4A52";

        public string QuietTextColor
        {
            get { return quietTextColor; }
            set
            {
                if (quietTextColor != value)
                {
                    quietTextColor = value;
                    OnPropertyChanged("QuietTextColor");
                }
            }
        }

        /// <summary>
        /// This getter and the other text getters read AppResources on every call. Raising their
        /// change notifications is enough for bindings to show text in a newly chosen language.
        /// </summary>
        public string AncModeItemWidth
        {
            get
            {
                return AppResources.AncModeItemWidth;

            }
        }

        public string AncModeWidth
        {
            get
            {
                return AppResources.AncModeWidth;
            }
        }

        /// <summary>
        /// Depends on IsSelectedBus, so the IsSelectedBus setter raises this notification itself.
        /// </summary>
        public string AncModeTip
        {
            get
            {
                return IsSelectedBus ? AppResources.AncModeBusTip : AppResources.AncModeNormalTip;
            }
        }

        public string AncModeBus
        {
            get { return AppResources.AncModeBus; }
        }

        public string AncModeNormal
        {
            get { return AppResources.AncModeNormal; }
        }

        /// <summary>
        /// Starts false to match the field defaults. Assigning false in the constructor is
        /// therefore a no-op and leaves the initial colours as they are.
        /// </summary>
        bool isSelectedBus = false;
        public bool IsSelectedBus
        {
            get => isSelectedBus;
            set
            {
                if (isSelectedBus != value)
                {
                    isSelectedBus = value;
                    if (isSelectedBus)
                    {
                        BusBgColor = "#ffffff";
                        BusTextColor = "#4B4A52";
                        QuietBgColor = "#00000000";
                        QuietTextColor = "#8F8F8F";
                        AncModeBusImg = "anc_bus_checked.png";
                        AncModeNormalImg = "anc_quiet_unchecked.png";
                    }
                    else
                    {
                        QuietBgColor = "#ffffff";
                        QuietTextColor = "#4B4A52";
                        BusBgColor = "#00000000";
                        BusTextColor = "#8F8F8F";
                        AncModeBusImg = "anc_bus_unchecked.png";
                        AncModeNormalImg = "anc_quiet_checked.png";
                    }
                    // Raised once after both branches, because the tip text changes whenever the
                    // selection flips.
                    OnPropertyChanged("AncModeTip");
                }
            }
        }

        public MainPageOne()
        {
            InitializeComponent();
            // Binding to itself makes the OnPropertyChanged calls in the setters update the XAML
            // directly.
            this.BindingContext = this;

            // On a language change, raising these names makes every binding re-read its text from
            // AppResources.
            MessagingCenter.Subscribe<SettingsPage>(this, SettingsPage.LanguageChanged, (sender) =>
            {
                OnPropertyChanged("AncTip");
                OnPropertyChanged("AncModeTip");
                OnPropertyChanged("AncModeBus");
                OnPropertyChanged("AncModeNormal");
                OnPropertyChanged("AncModeWidth");
                OnPropertyChanged("AncModeItemWidth");
            });

            MessagingCenter.Subscribe<App>(this, App.ReceivedStatusDataComplete, (sender) =>
            {
                // The IsSelectedBus setter updates bound properties, so the change is moved onto
                // the UI thread whatever thread sent the message.
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Only the displayed selection is set here. SyncDeviceStatus is not called, so
                    // status received from the device is not written back to it.
                    this.IsSelectedBus = App.device.CurAncMode == AncMode.Quiet;
                });
            });

            // Sets the first selection from the stored mode, before any status message arrives.
            this.IsSelectedBus = App.device.CurAncMode == AncMode.Quiet;

            AdjustEarImageHeight();
        }

        private void AdjustEarImageHeight()
        {
            var displayInfo = DeviceDisplay.ScreenMetrics;
            // Converts pixels to device-independent units. For example, 1600 px at density 2 gives
            // 800, and 800 - 314 = 486, which is at least 288, so the image is left unchanged. A
            // height of 1200 px at density 2 gives 600 - 314 = 286, so HeightRequest becomes 286.
            var screenHeight = displayInfo.Height / displayInfo.Density;
            var currentLeftHeight = screenHeight - 314;
            if (currentLeftHeight < 288)
            {
                image.HeightRequest = currentLeftHeight;
            }
        }

        void OnClickBus(System.Object sender, System.EventArgs e)
        {
            // The display is updated first, so the tap shows at once while the write to the device
            // is still running.
            this.IsSelectedBus = true;
            SyncDeviceStatus(AncMode.Quiet);
        }

        void OnClickQuiet(System.Object sender, System.EventArgs e)
        {
            this.IsSelectedBus = false;
            SyncDeviceStatus(AncMode.VeryQuiet);
        }

        /// <summary>
        /// Only read or written in SyncDeviceStatus.
        /// </summary>
        bool isDeviceBusy = false;

        /// <summary>
        /// The chosen mode is stored before the busy check, so the latest tap is always recorded.
        /// While a write is in progress, a tap only updates CurAncMode and does not start a second
        /// WriteStatus: once the pending write completes, a mode that changed meanwhile is written.
        /// </summary>
        async void SyncDeviceStatus(AncMode ancMode)
        {
            App.device.CurAncMode = ancMode;

            if (isDeviceBusy)
            {
                return;
            }

            isDeviceBusy = true;

            await App.deviceController.WriteStatus();

            isDeviceBusy = false;

            // Example: a bus tap starts writing Quiet. A quiet tap during that write sets
            // CurAncMode to VeryQuiet and returns. After the await, VeryQuiet differs from Quiet,
            // so the call repeats with VeryQuiet. isDeviceBusy is already false, so that call goes
            // ahead and writes.
            if (App.device.CurAncMode != ancMode)
            {
                SyncDeviceStatus(App.device.CurAncMode);
            }
        }
    }
}
