/*
 * Shows a modal privacy policy page that binds to itself and closes by popping the modal stack.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Zalvito
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PrivacyPolicyPage : ContentPage
    {
        public PrivacyPolicyPage()
        {
            InitializeComponent();
            // XAML bindings resolve against this page's own members.
            this.BindingContext = this;
			App.isCanBack = true;
        }

		void OnClickBack(System.Object sender, System.EventArgs e)
		{
			Navigation.PopModalAsync();

		}
    }
}
