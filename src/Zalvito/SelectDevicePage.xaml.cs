/*
 * Code-behind for a page whose carousel moves between positions 0 and 1, driven by the arrow
 * buttons and by messages from DeviceContentPage. The page is its own binding context. It clears
 * App.isCanBack while shown and opens the agreement and privacy pages modally.
 */
using CarouselView.FormsPlugin.Abstractions;
using System;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Zalvito
{
    public partial class SelectDevicePage : ContentPage
    {
        #region ============================ 属性 =================================
        /// <summary>
        /// Raises the change notification only when the value actually differs. XAML bindings
        /// resolve against this page.
        /// </summary>
        public bool IsShowMainView
        {
            get { return isShowMainView; }
            set
            {
                if (isShowMainView != value)
                {
                    isShowMainView = value;
                    OnPropertyChanged(nameof(IsShowMainView));
                }
            }
        }
        bool isShowMainView = true;
        #endregion

        #region ============================ 初始化方法 =================================
        public SelectDevicePage()
        {
            InitializeComponent();
            BindingContext = this;

            // Each such message toggles the carousel: (Position + 1) % 2 maps 0 to 1 and 1 to 0.
            MessagingCenter.Subscribe<DeviceContentPage>(this, DeviceContentPage.DEVICE_CONTENT_PAGE_CHANGED, (sender) =>
            {
                carouselViewControl.Position = (carouselViewControl.Position + 1) % 2;
            });
        }
        #endregion

        //页面显示
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // App.isCanBack stays false while this page is visible, and OnDisappearing sets it
            // back to true.
            App.isCanBack = false;
        }

        //页面消失
        protected override void OnDisappearing()
        {
            App.isCanBack = true;
            base.OnDisappearing();
        }

        void OnClickLeftArrow(object sender, EventArgs e)
        {
            // The left arrow moves to position 1 and the right arrow to position 0.
            carouselViewControl.Position = 1;
        }
        void OnClickRightArrow(object sender, EventArgs e)
        {
            carouselViewControl.Position = 0;
        }

        void OnStartUserAgreement(object sender, EventArgs e)
        {
            // The push is started without being awaited.
            Navigation.PushModalAsync(new UserAgreementPage());
        }

        void OnStartPrivacyPolicy(object sender, EventArgs e)
        {
            Navigation.PushModalAsync(new PrivacyPolicyPage());
        }

    }
}
