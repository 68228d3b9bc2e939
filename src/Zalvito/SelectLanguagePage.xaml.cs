/*
 * Lets the user pick an app language by tapping one of several buttons and keeps the choice as an
 * index into a button list. Confirm writes that index to AppResources.AppLanguage and broadcasts
 * LanguageChanged through MessagingCenter. When no "language" preference exists yet, OnAppearing
 * hides the back button, which also opens the agreement dialog, and confirm is held until the user
 * agrees. After agreeing on that first run, confirm also pushes SelectDevicePage. The page is its
 * own BindingContext, so the property setters' change notifications drive the XAML.
 */
using System;
using System.Collections.Generic;
using Acr.UserDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace Zalvito
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectLanguagePage : ContentPage
    {
        /// <summary>
        /// Message name that subscribers listen for, sent with this page as the sender.
        /// </summary>
        public static string LanguageChanged = "languangChanged";
        bool isShowAgreement; // 是否展示服务协议弹框

        bool isCheckedAgreement; // 是否同意服务协议

        /// <summary>
        /// Setting this also sets IsShowAgreement to the opposite value. So hiding the back button
        /// on first launch opens the agreement dialog.
        /// </summary>
        public bool IsShowBack
        {
            set
            {
                if (isShowBack != value)
                {
                    isShowBack = value;
                    IsShowAgreement = !value;
                    OnPropertyChanged("IsShowBack");
                }
            }
            get { return isShowBack; }
        }
        bool isShowBack = true; // 是否显示返回按钮

        public bool IsShowAgreement
        {
            set
            {
                if (isShowAgreement != value)
                {
                    isShowAgreement = value;
                    OnPropertyChanged("IsShowAgreement");
                }
            }
            get { return isShowAgreement; }
        }

        public bool IsCheckedAgreement
        {
            set
            {
                if (isCheckedAgreement != value)
                {
                    isCheckedAgreement = value;
                    OnPropertyChanged("IsCheckedAgreement");
                }
            }
            get { return isCheckedAgreement; }
        }

        /// <summary>
        /// Each button's position equals the language number used by AppResources.AppLanguage.
        /// Position 1 holds a button created here rather than one from the page.
        /// </summary>
        List<Button> listBtn = new List<Button>(); // 存储按钮控件
        int selectedLanguang; // 选中的语言
        public SelectLanguagePage()
        {
            InitializeComponent();
            BindingContext = this;
            listBtn.Add(englishButton);
            listBtn.Add(new Button());
            listBtn.Add(japaneseButton);
            listBtn.Add(traditionalChineseButton);
            listBtn.Add(germanButton);
            listBtn.Add(frenchButton);
            listBtn.Add(spanishButton);
            // 初始化选择语言按钮
            listBtn[AppResources.AppLanguage].BackgroundColor = Color.FromRgb(30, 34, 169);
            selectedLanguang = AppResources.AppLanguage;
        }



        protected override void OnAppearing()
        {

            base.OnAppearing();

            if (!Xamarin.Essentials.Preferences.ContainsKey("language")) // 应用首次启动
            {
                App.isCanBack = false;
                IsShowBack = false;
                return;
            }

            IsShowBack = true;
        }

        /// <summary>
        /// Resets every button to gray, then marks the tapped one blue. Tapping japaneseButton, for
        /// example, sets selectedLanguang to 2.
        /// </summary>
        void OnSelectLanguage(object sender, EventArgs e)
        {
            foreach (var btn in listBtn)
            {
                btn.BackgroundColor = Color.Gray;
            }

            var button = sender as Button;
            button.BackgroundColor = Color.FromRgb(30, 34, 169);
            selectedLanguang = listBtn.IndexOf(button);

        }

        void OnClickBack(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
        }



        void OnClickConfirm(object sender, EventArgs e)
        {

            // Only on first launch, when back is hidden, is agreement required. After Disagree,
            // tapping confirm reopens the dialog instead of continuing.
            if (!IsShowBack && !IsCheckedAgreement) // 首次启动并且未同意用户协议 显示用户协议弹框
            {

                IsShowAgreement = true;

                return;

            }

            // Re-enables going back once the language screen can be left.
            App.isCanBack = true;
            Navigation.PopModalAsync();
            // 设置语言首次配置并且同意用户协议页面 跳转到选择设备页面 设置过则不跳转
            if (!Xamarin.Essentials.Preferences.ContainsKey("language"))
            {

                Navigation.PushModalAsync(new SelectDevicePage());

            }
            AppResources.AppLanguage = selectedLanguang;
            MessagingCenter.Send(this, LanguageChanged);
        }

        void OnStartUserAgreement(object sender, EventArgs e)
        {

            Navigation.PushModalAsync(new UserAgreementPage());

        }

        void OnStartPrivacyPolicy(object sender, EventArgs e)
        {

            Navigation.PushModalAsync(new PrivacyPolicyPage());

        }

        /// <summary>
        /// Records agreement and closes the dialog. The next confirm then passes the first-launch
        /// check.
        /// </summary>
        void OnClickAgree(object sender, EventArgs e)
        {
            IsCheckedAgreement = true;
            IsShowAgreement = false;

        }

        void OnClickDisagree(object sender, EventArgs e)
        {
            IsCheckedAgreement = false;
            IsShowAgreement = false;

        }

        public string ConfirmStr
        {
            get { return AppResources.ResetConfirm; }
        }

        /// <summary>
        /// Shows a three-second toast with white text on the same blue as the selected button. The
        /// text is prefixed with two spaces.
        /// </summary>
        void ShowToast(string text)
        {

            var toastConfig = new ToastConfig("  " + text);
            toastConfig.SetDuration(3000);
            toastConfig.SetMessageTextColor(System.Drawing.Color.FromArgb(255, 255, 255));
            toastConfig.SetBackgroundColor(System.Drawing.Color.FromArgb(30, 34, 169));
            UserDialogs.Instance.Toast(toastConfig);
        }
    }
}
