/*
 * Shows connection help text drawn from localized resources, binding the page to itself so its
 * markup reads the text properties below; the back handler closes it by popping the top modal
 * page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Zalvito
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ConnectHelpPage83 : ContentPage
	{
		public string DontFindDevice => AppResources.DontFindDevice;
		public string StepOneText => AppResources.StepOneText;
		public string StepOneTip => AppResources.StepOneTip;
		public string StepTwoText => AppResources.StepTwoText;
		public string StepThreeText => AppResources.StepThreeText;

		public ConnectHelpPage83()
		{
			InitializeComponent();
			// Binding to itself lets markup bindings resolve against the properties above.
			BindingContext = this;
		}

		void OnClickBack(object sender, EventArgs e)
		{
			Navigation.PopModalAsync();
		}
	}
}
