using Xamarin.Forms;
using System;
using Xamarin.Essentials;

namespace Zalvito
{
	public partial class TestPage : ContentPage
	{
		private const int firstStartNum = 16;
		private const float firstStartVolume = 0.00001f;
		private const float othersStartVolume = 0.00001f;

		public string TestParam
		{
			get { return testParam; }
			set
			{
				if (testParam != value)
				{
					testParam = value;
					OnPropertyChanged("TestParam");
				}
			}
		}
		private string testParam = "当前音量值：";

		private int curTestNum = firstStartNum;

		/// <summary>
		/// Worked example: 0.00001 × (√2)^16 = 0.00001 × 256 = 0.00256. Each step of the exponent
		/// is a 3 dB gain.
		/// </summary>
		private float curVolume = (float)(firstStartVolume * System.Math.Pow(System.Math.Sqrt(2), firstStartNum));

		private float[] freqList = new float[] { 31.5f, 125f, 500f, 2000f, 8000f };
		private string[] musicList = new string[] { "left_31.5hz.wav", "right_31.5hz.wav", "left_125hz.wav", "right_125hz.wav", "left_500hz.wav", "right_500hz.wav", "left_2000hz.wav", "right_2000hz.wav", "left_8000hz.wav", "right_8000hz.wav" };

		/// <summary>
		/// 播放音乐的服务service
		/// </summary>
		private IAudioPlayerService service;

		public TestPage()
		{
			InitializeComponent();
			BindingContext = this;

			service = DependencyService.Get<IAudioPlayerService>();
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			// OnDisappearing clears the service, so it is fetched again each time the page shows.
			service = DependencyService.Get<IAudioPlayerService>();
		}

		protected override void OnDisappearing()
		{
			if (service != null)
			{
				service.Stop();
			}
			// Cleared after stopping, so the null checks in the slider handler skip playback calls
			// while the page is hidden.
			service = null;
			base.OnDisappearing();
		}

		private void OnClickBack(object sender, EventArgs e)
		{
			Navigation.PopModalAsync();
		}

		void Handle_Clicked(object sender, System.EventArgs e)
		{
			// There is no null check here, so this throws if the service could not be resolved.
			service.PlayAsset("31.5hz_test_finish.wav");
			service.SetVolume(1, 1);
		}

		void Handle_ValueChanged(object sender, Xamarin.Forms.ValueChangedEventArgs e)
		{
			var newVolume = (float)e.NewValue;
			System.Console.WriteLine("当前音量值：" + newVolume.ToString());
			// The setter raises the change only when the text differs, which updates the bound
			// label.
			TestParam = "当前音量值：" + newVolume.ToString();
			if (service != null)
			{
				service.SetVolume(newVolume, newVolume);
			}
		}
	}

}
