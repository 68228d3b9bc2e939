/*
 * Modal info page that binds to its own resource-backed title and content and, only while shown,
 * forces landscape whenever the app posts its resume message.
 */
using Net.Galvonix.UI;
using System;
using System.Diagnostics.CodeAnalysis;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;


namespace Zalvito
{
 public partial class CurveTestInfoPage : ContentPage
 {
		public string InfoTitle => AppResources.InfoTitle;
        public string InfoContent => AppResources.InfoContent;
	public CurveTestInfoPage ()
 {
   InitializeComponent ();
			// Self-binding lets the XAML read InfoTitle and InfoContent.
			BindingContext = this;
 }

		void OnClickBack(object sender, System.EventArgs e) {
			Navigation.PopModalAsync();
		}

    protected override void OnAppearing() {
            base.OnAppearing();
            // Paired with the unsubscribe in OnDisappearing, so resumes stop forcing landscape
            // once the page is hidden.
            MessagingCenter.Subscribe<App>(this, App.OnResumeStr, (sender) =>
            {
                DependencyService.Get<IOrientationHandler>().ForceLandscape();
            });
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Unsubscribe
        MessagingCenter.Unsubscribe<App>(this, App.OnResumeStr);
    }
 }
}
