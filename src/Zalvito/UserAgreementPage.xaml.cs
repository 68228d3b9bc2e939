/*
 * Shows the user agreement page with bindings resolved against the page itself, and closes it by
 * popping the modal stack on back.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Zalvito
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserAgreementPage : ContentPage
    {
        public UserAgreementPage()
        {
            InitializeComponent();
            BindingContext = this;
            App.isCanBack = true;
        }

        void OnClickBack(object sender, EventArgs e)
        {

            // Closes this page only if it was pushed modally.
            Navigation.PopModalAsync();
        }
    }

}
