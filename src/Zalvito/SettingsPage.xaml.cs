/*
 * Backs a modal settings page that shows three on/off device settings as paired On/Off images and
 * lets the user change them, reset the device and switch the display language. The constructor
 * builds the XAML, makes the page its own binding source and sets the language labels, then reads
 * settings through App.deviceController without blocking, so the toggles reflect the device only
 * once that read finishes. A tap on a toggle image flips one field of App.device.Settings, swaps
 * the image pair and writes the settings back. A language change updates AppResources.AppLanguage,
 * sends LanguageChanged through MessagingCenter and raises PropertyChanged for the localized
 * properties so bound text reloads.
 */
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;
using Zalvito.Data;
using Acr.UserDialogs;

namespace Zalvito
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        /// <summary>
        /// Message key sent with MessagingCenter after each language change; subscribers elsewhere
        /// must use this same string to hear it.
        /// </summary>
        public static string LanguageChanged = "LanguageChanged";

        /// <summary>
        /// Each getter reads AppResources on every access instead of caching, so raising
        /// PropertyChanged with the property's name makes its bindings pick up text in the newly
        /// selected language.
        /// </summary>
        public string Settings { get => AppResources.Settings; }
        public string SmartPlayPause { get => AppResources.SmartPlayPause; }
        public string SmartPlayPauseTip { get => AppResources.SmartPlayPauseTip; }
        public string TransparencyMode { get => AppResources.TransparencyMode; }
        public string TransparencyModeTip { get => AppResources.TransparencyModeTip; }
        public string AirplaneMode { get => AppResources.AirplaneMode; }
        public string AirplaneModeTip { get => AppResources.AirplaneModeTip; }
        public string SysSetting { get => AppResources.SysSetting; }

        public string DeviceModel { get => AppResources.DeviceModel; }
        public string DeviceReset { get => AppResources.DeviceReset; }
        public string DeviceResetTip { get => AppResources.DeviceResetTip; }

        public string SwitchLanguage { get => AppResources.SwitchLanguage; }
        public string SwitchLanguageTip { get => AppResources.SwitchLanguageTip; }
        public string Language { get => AppResources.Language; }

        public SettingsPage()
        {
            // InitializeComponent has to run first, because InitLanguage and UpdateSettings write
            // to named XAML elements that exist only after it.
            InitializeComponent();

            // The page is its own binding source, so XAML bindings resolve to the string
            // properties above.
            BindingContext = this;

            InitLanguage();

            LoadSettings();
        }

        void InitLanguage() {
            // Japanese shows the Chinese labels and any other language shows the Japanese ones.
            // These two labels are set in code instead of being bound to AppResources.
            if (AppResources.AppLanguage == DefaultLanguage.JAPANESE)
            {
                this.selectLabel.Text = "切换语言";
                this.languageLabel.Text = "中文";
            }
            else
            {
                this.selectLabel.Text = "言語選択";
                this.languageLabel.Text = "日本語";
            }
        }

        async void LoadSettings()
        {
            // The constructor does not wait for this, so the page appears before the read
            // completes and UpdateSettings runs only after it.
            await App.deviceController.ReadSettings();
            UpdateSettings();
        }

        void UpdateSettings()
        {
            // Each setting drives a pair of images where exactly one is visible: lightSensor
            // drives SmartSwitch, touch drives QuickCommunication and alwaysOn drives FlightMode.
            SettingsData settings = App.device.Settings;

            SmartSwitchOn.IsVisible = settings.lightSensor;
            SmartSwitchOff.IsVisible = !settings.lightSensor;

            QuickCommunicationOn.IsVisible = settings.touch;
            QuickCommunicationOff.IsVisible = !settings.touch;

            FlightModeOn.IsVisible = settings.alwaysOn;
            FlightModeOff.IsVisible = !settings.alwaysOn;
        }

        void OnClickBack(object sender, System.EventArgs e)
        {
            Navigation.PopModalAsync();
        }

        void OnClickModel(object sender, System.EventArgs e)
        {
            // While a device is connected this tap does nothing; otherwise the settings page is
            // closed and the connect page is opened in its place.
            if (App.bluetooth.IsDeviceConnected()) return;
            Navigation.PopModalAsync();
            Navigation.PushModalAsync(new ConnectPage());
        }

        void OnClickSwitch(object sender, System.EventArgs e)
        {
            // The tapped image is matched by reference against the six toggle images; a sender
            // that matches none leaves every setting unchanged, but the settings are still stored
            // back and written below.
            var image = sender as Image;

            SettingsData settings = App.device.Settings;
            if (image == SmartSwitchOff)
            {
                settings.lightSensor = true;
                SmartSwitchOn.IsVisible = true;
                SmartSwitchOff.IsVisible = false;
            }
            else if (image == SmartSwitchOn)
            {
                settings.lightSensor = false;
                SmartSwitchOn.IsVisible = false;
                SmartSwitchOff.IsVisible = true;
            }
            else if (image == QuickCommunicationOn)
            {
                settings.touch = false;
                QuickCommunicationOn.IsVisible = false;
                QuickCommunicationOff.IsVisible = true;
            }
            else if (image == QuickCommunicationOff)
            {
                settings.touch = true;
                QuickCommunicationOff.IsVisible = false;
                QuickCommunicationOn.IsVisible = true;
            }
            else if (image == FlightModeOff)
            {
                settings.alwaysOn = true;
                FlightModeOn.IsVisible = true;
                FlightModeOff.IsVisible = false;
            }
            else if (image == FlightModeOn)
            {
                settings.alwaysOn = false;
                FlightModeOn.IsVisible = false;
                FlightModeOff.IsVisible = true;
            }

            // Storing the edited settings before WriteSettings is called lets that write see the
            // new value, for example lightSensor true after a tap on SmartSwitchOff.
            App.device.Settings = settings;
            App.deviceController.WriteSettings();
        }

        void OnClickFactoryReset(object sender, System.EventArgs e)
        {
            var config = new ConfirmConfig();
            // UseYesNo is followed by SetOkText and SetCancelText, so the localized reset strings
            // label the two buttons.
            config.UseYesNo()
                  .SetMessage(AppResources.IsResetTip)
                  .SetOkText(AppResources.ResetConfirm)
                  .SetCancelText(AppResources.ResetCancel)
                  .SetAction(ResetHandleAction);
            // Confirm shows the dialog and returns at once; the reset runs later inside
            // ResetHandleAction, once the user picks a button.
            UserDialogs.Instance.Confirm(config);
        }

        /// <summary>
        /// confirmed is true only when the user picks the OK choice. isReset is set only while
        /// connected, but FactoryReset is called either way.
        /// </summary>
        void ResetHandleAction(bool confirmed){
            if (confirmed)
            {
                if (App.bluetooth.IsDeviceConnected())
                {
                    App.isReset = true;
                }
                App.deviceController.FactoryReset();
            }
        }

        void OnClickSwitchLanguage(object sender, System.EventArgs e)
        {
            // Any language but English becomes English, and English becomes Chinese.
            AppResources.AppLanguage = AppResources.AppLanguage != DefaultLanguage.ENGLISH ? DefaultLanguage.ENGLISH : DefaultLanguage.CHINA;

            // Listeners are told before this page's own text is refreshed; the two labels here are
            // given the same text whatever language was chosen.
            MessagingCenter.Send<SettingsPage>(this, LanguageChanged);
            this.selectLabel.Text = "言語選択";
            this.languageLabel.Text = "日本語";
            // All 14 localized properties are raised, so every bound string re-reads AppResources
            // in the new language.
            this.OnPropertyChanged("Settings");
            this.OnPropertyChanged("SmartPlayPause");
            this.OnPropertyChanged("SmartPlayPauseTip");
            this.OnPropertyChanged("TransparencyMode");
            this.OnPropertyChanged("TransparencyModeTip");
            this.OnPropertyChanged("AirplaneMode");
            this.OnPropertyChanged("AirplaneModeTip");
            this.OnPropertyChanged("SysSetting");
            this.OnPropertyChanged("DeviceModel");
            this.OnPropertyChanged("SwitchLanguage");
            this.OnPropertyChanged("SwitchLanguageTip");
            this.OnPropertyChanged("Language");
            this.OnPropertyChanged("DeviceReset");
            this.OnPropertyChanged("DeviceResetTip");
        }

        void OnClickSwitchLanguageJa(object sender, System.EventArgs e)
        {
            // This toggles between Japanese and Chinese. Any other language, such as English,
            // becomes Japanese.
            AppResources.AppLanguage = AppResources.AppLanguage == DefaultLanguage.JAPANESE ? DefaultLanguage.CHINA : DefaultLanguage.JAPANESE;
            // After the assignment above the language is always JAPANESE or CHINA, so one of these
            // two branches always runs. For example, from English the first tap gives Japanese and
            // the Chinese label text, and a second tap gives Chinese and the Japanese label text.
            if (AppResources.AppLanguage == DefaultLanguage.JAPANESE)
            {
                this.selectLabel.Text = "切换语言";
                this.languageLabel.Text = "中文";
            }
            else if (AppResources.AppLanguage == DefaultLanguage.CHINA) {
                this.selectLabel.Text = "言語選択";
                this.languageLabel.Text = "日本語";
            }
            // The message goes out after the labels are set, and the same 14 localized properties
            // are raised as in OnClickSwitchLanguage.
            MessagingCenter.Send<SettingsPage>(this, LanguageChanged);
            this.OnPropertyChanged("Settings");
            this.OnPropertyChanged("SmartPlayPause");
            this.OnPropertyChanged("SmartPlayPauseTip");
            this.OnPropertyChanged("TransparencyMode");
            this.OnPropertyChanged("TransparencyModeTip");
            this.OnPropertyChanged("AirplaneMode");
            this.OnPropertyChanged("AirplaneModeTip");
            this.OnPropertyChanged("SysSetting");
            this.OnPropertyChanged("DeviceModel");
            this.OnPropertyChanged("SwitchLanguage");
            this.OnPropertyChanged("SwitchLanguageTip");
            this.OnPropertyChanged("Language");
            this.OnPropertyChanged("DeviceReset");
            this.OnPropertyChanged("DeviceResetTip");
        }
    }
}
