/*
 * Shows a headset-connection prompt with three dot images that appear one by one on a half-second
 * timer, and re-raises its two tip properties when a language-change message arrives so bound text
 * updates. Tapping next closes the modal and then sends StartConnectPairedDevice to subscribers.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Zalvito
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConnectNewHeadsetPage : ContentPage
    {
        /// <summary>
        /// Both tips read AppResources on every get, so raising PropertyChanged makes bindings
        /// fetch the text in the new language.
        /// </summary>
        public String FirstConnectTip { get => AppResources.FirstConnectTip; }
        public String ConnectBtnTip { get => AppResources.ConnectBtnTip; }
        
        public static readonly string StartConnectPairedDevice = "startConnectPairedDevice";

        //存放循环显示的小圆点
        private Image[] imageArr;

        public ConnectNewHeadsetPage()
        {
            InitializeComponent();
            BindingContext = this;
            imageArr = new Image[] { pointSmall, pointMiddle, pointBig };

            //小圆点旋转动画
            Device.StartTimer(TimeSpan.FromSeconds(0.5), () =>
               {
                   count++;
                   if (count <= 2)
                   {
                       // From count -1, ticks reach 0, 1 and 2, showing small, middle and big in
                       // turn; the fourth tick hides all but small and resets to -1, repeating.
                       imageArr[count % 3].IsVisible = true;
                   }
                   else
                   {
                       pointSmall.IsVisible = true;
                       pointMiddle.IsVisible = false;
                       pointBig.IsVisible = false;
                       count = -1;
                   }
                   // The timer repeats while the page is open; a closed (popped) page has lost
                   // its parent, and the timer stops.
                   return Parent != null;
               });

            MessagingCenter.Subscribe<SettingsPage>(this, SettingsPage.LanguageChanged, (sender) =>
                {
                    OnPropertyChanged("FirstConnectTip");
                    OnPropertyChanged("ConnectBtnTip");
                });

        }

        private int count = -1;

        private async void OnClickNext(Object sender, EventArgs e)
        {
            // ConnectPage attaches its Bluetooth handlers when it shows again, so it is popped to
            // first.
            await Navigation.PopModalAsync();
            MessagingCenter.Send(this, StartConnectPairedDevice);
        }
    }
}
