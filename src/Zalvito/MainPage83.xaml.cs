/*
 * Shows and edits a connected device's settings: an ANC mode choice between two modes, two on/off
 * switches held in SettingsData, and links to the reset, language and firmware pages. Localized
 * text comes from AppResources through read-only bound properties, while the switches use backed
 * properties that raise change notifications. Device state reaches the page in App.device, either
 * after App.deviceController reads it or on a ReceivedStatusDataComplete message, and flows
 * through UpdateSettings into the properties and mode images. Taps write it back through
 * WriteSettings or WriteStatus. Disconnect signals from three sources end in DoDeviceDisconnected,
 * and all subscriptions are dropped once the page loses its parent.
 */
using System;
using Acr.UserDialogs;
using Zalvito.Bluetooth;
using Zalvito.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Zalvito
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage83 : ContentPage
    {
        /// <summary>
        /// The text getters read AppResources on every call, so bound labels show a new language
        /// only when the LanguageChanged handler raises that property's name; a new text property
        /// must be added to that handler too.
        /// </summary>
        public string AncModeSelected
        {
            get
            {
                return AppResources.AncModeSelected;
            }
        }

        public string AncModeTitle
        {
            get
            {
                // The title depends on which mode image is visible, not on App.device, so
                // ShowModeAncUI and ShowModeBusUI raise this name after changing visibility.
                return modeBusSelectedBg.IsVisible ? AppResources.BusMode : AppResources.SmartMode;
            }
        }

        public string AncModeTip
        {
            get
            {
                return AppResources.SmartModeTip;
            }
        }

        public string FuncSetting
        {
            get
            {
                return AppResources.FuncSetting;
            }
        }

        public string AutoOff
        {
            get
            {
                return AppResources.AutoOff;
            }
        }

        public string AutoOffTip
        {
            get
            {
                return AppResources.AutoOffTip;
            }
        }

        public string AutoStart
        {
            get
            {
                return AppResources.AutoStart;
            }
        }

        public string AutoStartTip
        {
            get
            {
                return AppResources.AutoStartTip;
            }
        }

        public string SystemSetting
        {
            get
            {
                return AppResources.SystemSetting;
            }
        }

        public string DeviceReset
        {
            get
            {
                return AppResources.DeviceReset;
            }
        }

        public string SelectLanguageStr
        {
            get
            {
                return AppResources.SelectLanguage;
            }
        }

        public string FirmwareUpadte
        {
            get
            {
                return AppResources.FirmwareUpadte;
            }
        }

        public int TitleSize
        {
            get
            {
                // Chinese gets 14, every other language gets 12. This is re-raised on language
                // change together with the layout height.
                return AppResources.AppLanguage == DefaultLanguage.CHINA ? 14 : 12;
            }
        }

        /// <summary>
        /// UpdateSettings and OnClickSmartStart always set this pair as complements, giving each
        /// state its own bindable flag; ToggleAutOn and ToggleAutOff work the same way for
        /// alwaysOn.
        /// </summary>
        bool smartStartOn = false;
        public bool SmartStartOn
        {
            set
            {
                // Skipping equal values means PropertyChanged fires only on a real change.
                if (value != smartStartOn)
                {
                    smartStartOn = value;
                    OnPropertyChanged("SmartStartOn");
                }
            }
            get { return smartStartOn; }
        }

        bool smartStartOff = false;
        public bool SmartStartOff
        {
            set
            {
                if (value != smartStartOff)
                {
                    smartStartOff = value;
                    OnPropertyChanged("SmartStartOff");
                }
            }
            get { return smartStartOff; }
        }

        bool toggleAutOn = false;
        public bool ToggleAutOn
        {
            set
            {
                if (value != toggleAutOn)
                {
                    toggleAutOn = value;
                    OnPropertyChanged("ToggleAutOn");
                }
            }
            get { return toggleAutOn; }
        }

        bool toggleAutOff = false;
        public bool ToggleAutOff
        {
            set
            {
                if (value != toggleAutOff)
                {
                    toggleAutOff = value;
                    OnPropertyChanged("ToggleAutOff");
                }
            }
            get { return toggleAutOff; }
        }

        bool showfirmwareUpdate = true;
        public bool ShowfirmwareUpdate
        {
            set
            {
                if (value != showfirmwareUpdate)
                {
                    showfirmwareUpdate = value;
                    OnPropertyChanged("ShowfirmwareUpdate");
                }
            }
            get { return showfirmwareUpdate; }
        }

        /// <summary>
        /// 110 holds only until the constructor calls ChangeModeLayoutSize, which replaces it with
        /// 100, 114, 96 or 140.
        /// </summary>
        int modeLayoutHeight = 110;
        public int ModeLayoutHeight
        {
            get { return modeLayoutHeight; }
            set
            {
                if (value != modeLayoutHeight)
                {
                    modeLayoutHeight = value;
                    OnPropertyChanged("ModeLayoutHeight");
                }
            }
        }

        /// <summary>
        /// Set only while SyncDeviceStatus awaits WriteStatus, so at most one status write from
        /// this page is in flight.
        /// </summary>
        bool isDeviceBusy = false;

        public MainPage83()
        {
            InitializeComponent();

            // The page is its own binding source, and this must follow InitializeComponent,
            // because AncModeTitle reads modeBusSelectedBg, which exists only after it.
            BindingContext = this;

            ChangeModeLayoutSize();

            // LoadSettings is async void, so the constructor goes on at once and the page shows
            // default values until ReadSettings completes and UpdateSettings runs.
            LoadSettings();

            // Removed again in OnParentSet; without that, a closed page would still react to
            // disconnects.
            App.bluetooth.DeviceDisconnected += OnDeviceDisconnected;

            MessagingCenter.Subscribe<Libs.IActivityUtil>(this, App.BluetoothDisConnected, (sender) =>
            {
                // While App.IsStartUpdating is set, this message does nothing at all: no
                // disconnect and no popping of pages.
                if (!App.IsStartUpdating)
                {
                    if (App.bluetooth != null && App.bluetooth.IsDeviceConnected())
                    {
                        App.bluetooth.DisconnectDevice();
                    }

                    DoDeviceDisconnected();
                }
            });

            // Unlike the handler above, this one checks neither App.IsStartUpdating nor whether a
            // device is connected before calling DisconnectDevice.
            MessagingCenter.Subscribe<Bluetooth.IBluetooth>(this, App.BluetoothDisConnected, (sender) =>
            {
                if (App.bluetooth != null)
                {
                    App.bluetooth.DisconnectDevice();
                }
                Console.WriteLine("BluetoothDisConnected");
                DoDeviceDisconnected();
            });

            MessagingCenter.Subscribe<SelectLanguagePage>(this, SelectLanguagePage.LanguageChanged, (sender) =>
             {
                 // Height and TitleSize both depend on the language, so they are refreshed
                 // together with the texts.
                 ChangeModeLayoutSize();
                 OnPropertyChanged("TitleSize");
                 OnPropertyChanged("AncModeSelected");
                 OnPropertyChanged("AncModeTip");
                 OnPropertyChanged("AncModeTitle");
                 OnPropertyChanged("FuncSetting");
                 OnPropertyChanged("AutoOff");
                 OnPropertyChanged("AutoOffTip");
                 OnPropertyChanged("AutoStart");
                 OnPropertyChanged("AutoStartTip");
                 OnPropertyChanged("SystemSetting");
                 OnPropertyChanged("DeviceReset");
                 OnPropertyChanged("FirmwareUpadte");
                 OnPropertyChanged("SelectLanguageStr");
             });

            // Status data can arrive off the UI thread. UpdateSettings sets bound properties and
            // image visibility from the reply just parsed, so it is marshalled to the main thread.
            MessagingCenter.Subscribe<App>(this, App.ReceivedStatusDataComplete, (sender) =>
            {
                // UpdateSettings sets image visibility and bound properties, so it must run on the
                // main thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    UpdateSettings();
                });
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
                App.bluetooth.DeviceDisconnected -= OnDeviceDisconnected;
                MessagingCenter.Unsubscribe<Libs.IActivityUtil>(this, App.BluetoothDisConnected);
                MessagingCenter.Unsubscribe<Bluetooth.IBluetooth>(this, App.BluetoothDisConnected);
                MessagingCenter.Unsubscribe<SelectLanguagePage>(this, SelectLanguagePage.LanguageChanged);
                MessagingCenter.Unsubscribe<App>(this, App.ReceivedStatusDataComplete);
            }
        }

        /// <summary>
        /// Pops modal pages until one remains: with three on the stack, two are popped. The toast
        /// shows only after the last pop completes.
        /// </summary>
        private async void DoDeviceDisconnected()
        {
            App.isReset = true;
            while (Navigation.ModalStack.Count > 1)
                await Navigation.PopModalAsync();

            ShowToast(AppResources.ConnectionDropped);
        }

        void ShowToast(string text)
        {
            // The two leading spaces pad the toast text; the duration is given in milliseconds.
            var config = new ToastConfig("  " + text);
            config.SetDuration(3000);
            config.SetMessageTextColor(System.Drawing.Color.FromArgb(255, 255, 255));
            config.SetBackgroundColor(System.Drawing.Color.FromArgb(30, 34, 169));
            UserDialogs.Instance.Toast(config);
        }

        private void OnDeviceDisconnected(object sender, EventArgs e)
        {
            if (!App.IsStartUpdating)
            {
                // The event may be raised off the UI thread, so DoDeviceDisconnected, which
                // navigates, is passed to the main thread as an Action.
                Device.BeginInvokeOnMainThread(DoDeviceDisconnected);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // App.isCanBack stays false while this page is visible and is set back to true in
            // OnDisappearing.
            App.isCanBack = false;
        }

        private async void LoadSettings()
        {
            // UpdateSettings reads App.device, so it must wait for ReadSettings to fill it.
            await App.deviceController.ReadSettings();
            UpdateSettings();
        }

        void OnClickBack(object sender, EventArgs e)
        {
            // The pop is not awaited, so the handler returns before the page is gone.
            Navigation.PopModalAsync();
        }

        /// <summary>
        /// Picks the height of the auto-off/auto-start row per language. Chinese gives 100, English
        /// or Japanese give 114, Traditional Chinese gives 96, and any other value gives 140.
        /// </summary>
        private void ChangeModeLayoutSize()
        {

            if (AppResources.AppLanguage == DefaultLanguage.CHINA)
            {
                ModeLayoutHeight = 100;
            }
            else if (AppResources.AppLanguage == DefaultLanguage.ENGLISH || AppResources.AppLanguage == DefaultLanguage.JAPANESE)
            {
                ModeLayoutHeight = 114;
            }
            else if (AppResources.AppLanguage == AppLanguage.zh_TW)
            {
                ModeLayoutHeight = 96;
            }
            else
            {
                ModeLayoutHeight = 140;
            }
        }

        void UpdateSettings()
        {
            // Both switches are derived from the two booleans; for example, lightSensor true gives
            // SmartStartOn true and SmartStartOff false.
            SettingsData settings = App.device.Settings;

            SmartStartOn = settings.lightSensor;
            SmartStartOff = !settings.lightSensor;

            ToggleAutOn = settings.alwaysOn;
            ToggleAutOff = !settings.alwaysOn;

            // Any mode other than Quiet, such as VeryQuiet, shows the bus UI.
            if (App.device.CurAncMode == AncMode.Quiet)
            {
                ShowModeAncUI();
            }
            else
            {
                ShowModeBusUI();
            }
        }

        void OnClickAutoOff(object sender, EventArgs e)
        {
            SettingsData settings = App.device.Settings;

            // The new state is the opposite of ToggleAutOff: if it was showing off, alwaysOn
            // becomes true.
            if (ToggleAutOff)
            {
                ToggleAutOff = false;
                ToggleAutOn = true;
                settings.alwaysOn = true;
            }
            else
            {
                ToggleAutOff = true;
                ToggleAutOn = false;
                settings.alwaysOn = false;
            }
            // The settings are stored back on App.device before WriteSettings, so the write sends
            // the changed value; the write is not awaited.
            App.device.Settings = settings;
            App.deviceController.WriteSettings();

        }

        void OnClickSmartStart(object sender, EventArgs e)
        {
            SettingsData settings = App.device.Settings;

            if (SmartStartOn)
            {
                SmartStartOn = false;
                SmartStartOff = true;
                settings.lightSensor = false;
            }
            else
            {
                SmartStartOn = true;
                SmartStartOff = false;
                settings.lightSensor = true;
            }
            // Same write-back order as OnClickAutoOff: App.device.Settings first, then
            // WriteSettings.
            App.device.Settings = settings;
            App.deviceController.WriteSettings();
        }

        void OnClickModeAnc(object sender, EventArgs e)
        {

            // Tapping the mode that is already selected does nothing; otherwise the UI changes
            // before the device is written.
            if (!modeAncSelectedBg.IsVisible)
            {
                ShowModeAncUI();
                SyncDeviceStatus(AncMode.Quiet);
            }
        }

        void OnClickModeBus(object sender, EventArgs e)
        {
            if (!modeBusSelectedBg.IsVisible)
            {
                ShowModeBusUI();
                // The bus button maps to AncMode.VeryQuiet.
                SyncDeviceStatus(AncMode.VeryQuiet);
            }
        }

        void OnClickReset(object sender, EventArgs e)
        {
            ConfirmConfig config = new ConfirmConfig();
            // Confirm calls ResetHandleAction with the user's choice once the dialog closes.
            config.UseYesNo()
                .SetMessage(AppResources.IsResetTip)
                .SetOkText(AppResources.ResetConfirm)
                .SetCancelText(AppResources.ResetCancel)
                .SetAction(ResetHandleAction);
            UserDialogs.Instance.Confirm(config);
        }

        void ShowModeAncUI()
        {
            // For each mode exactly one of its selected and unselected images is visible, and the
            // two modes are opposite.
            modeAncSelectedBg.IsVisible = true;
            modeAncUnselectedBg.IsVisible = false;
            modeBusSelectedBg.IsVisible = false;
            modeBusUnselectedBg.IsVisible = true;
            OnPropertyChanged("AncModeTitle");
        }

        void ShowModeBusUI()
        {
            modeBusSelectedBg.IsVisible = true;
            modeBusUnselectedBg.IsVisible = false;
            modeAncSelectedBg.IsVisible = false;
            modeAncUnselectedBg.IsVisible = true;
            OnPropertyChanged("AncModeTitle");
        }

        void OnClickUpdate(object sender, EventArgs e)
        {
            // The update page is pushed modally and not awaited.
            Navigation.PushModalAsync(new UpdatePage83());
        }

        void OnClickSelectLanguage(object sender, EventArgs e)
        {
            Navigation.PushModalAsync(new SelectLanguagePage());
        }

        /// <summary>
        /// confirmed is true only when the user picks the OK choice. App.isReset is set only while
        /// a device is connected.
        /// </summary>
        void ResetHandleAction(bool confirmed)
        {
            if (confirmed)
            {
                if (App.bluetooth.IsDeviceConnected())
                {
                    App.isReset = true;
                }
                // FactoryReset is called even when no device is connected.
                App.deviceController.FactoryReset();
            }
        }

        /// <summary>
        /// The mode is stored on the device model before the busy check, so a tap during a pending
        /// write still updates App.device.CurAncMode. That tap starts no write of its own: once
        /// the pending write completes, a mode that changed meanwhile is written.
        /// </summary>
        private async void SyncDeviceStatus(AncMode ancMode)
        {
            App.device.CurAncMode = ancMode;

            if (isDeviceBusy)
            {
                return;
            }

            // Example: a tap on bus starts a VeryQuiet write; a tap on ANC during it sets
            // CurAncMode to Quiet and returns at the busy check. When the write ends, Quiet
            // differs from VeryQuiet, so a second write sends Quiet.
            isDeviceBusy = true;

            await App.deviceController.WriteStatus();

            isDeviceBusy = false;

            if (App.device.CurAncMode != ancMode)
            {
                // The recursive call is not awaited; it sets isDeviceBusy again before its own
                // await.
                SyncDeviceStatus(App.device.CurAncMode);
            }
        }

        protected override void OnDisappearing()
        {
            // Set before the base call, so back navigation is allowed again once this page is
            // hidden.
            App.isCanBack = true;
            base.OnDisappearing();
        }
    }
}
