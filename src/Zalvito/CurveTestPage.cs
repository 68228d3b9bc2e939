/*
 * Runs a five-band hearing test and turns its results into equalizer gains. Next shows a
 * language-specific tip, Start runs a six-second countdown, and then a 1.5-second timer raises the
 * tone volume by a factor of √2 per tick while the user presses the left or right headset image
 * for the ear that hears the tone. A correct press records the band's volume and step count and
 * moves to the next band, and any press resets the volume and picks a new random ear. After the
 * fifth band, OnTestDone fills App.testNodes and App.gainList and replaces this page with the
 * result page.
 */
using System;
using System.Linq;
using Net.Galvonix.UI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;




using Zalvito.Data;

using CarouselView.FormsPlugin.Abstractions;

namespace Zalvito
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class CurveTestPage : ContentPage
	{
		/// <summary>
		/// Localized labels are exposed as properties because the page is its own BindingContext.
		/// </summary>
		public string Next { get { return AppResources.Next; } }
		public string Cancel { get { return AppResources.Cancel; } }
		public string Start { get { return AppResources.Start; } }

		public string CurveTestTitle { get { return AppResources.CurveTestTitle; } }
		public string CurveTestTip { get { return AppResources.CurveTestTip; } }
		public string CurveTestPressTip { get { return AppResources.CurveTestPressTip; } }

		private bool isInitialState = true;
		public bool IsInitialState {
			set {
				if (isInitialState != value)
				{
					isInitialState = value;
					OnPropertyChanged ("IsInitialState");
				}
			}
			get { return isInitialState; }
		}

		private bool isNext = false;
		public bool IsNext {
			set {
				if (isNext != value)
				{
					isNext = value;
					OnPropertyChanged ("IsNext");
				}
			}
			get { return isNext; }
		}

		private bool isShowEnTip = false;
		public bool IsShowEnTip {
			set {
				if (isShowEnTip != value)
				{
					isShowEnTip = value;
					OnPropertyChanged ("IsShowEnTip");
				}
			}
			get { return isShowEnTip; }
		}

		private bool isShowZhTip = false;
		public bool IsShowZhTip {
			set {
				if (isShowZhTip != value)
				{
					isShowZhTip = value;
					OnPropertyChanged ("IsShowZhTip");
				}
			}
			get { return isShowZhTip; }
		}

		/// <summary>
		/// Hiding the start button shows the cancel button for the countdown, and setting IsStart
		/// later hides it again once tones begin.
		/// </summary>
		private bool isShowStartBtn = true;
		public bool IsShowStartBtn {
			set {
				if (isShowStartBtn != value)
				{
					isShowStartBtn = value;
					OnPropertyChanged ("IsShowStartBtn");

					if (!isShowStartBtn)
					{
						IsShowCancelBtn = true;
					}
				}
			}
			get { return isShowStartBtn; }
		}

		private bool isShowCancelBtn = false;
		public bool IsShowCancelBtn {
			set {
				if (isShowCancelBtn != value)
				{
					isShowCancelBtn = value;
					OnPropertyChanged ("IsShowCancelBtn");
				}
			}
			get { return isShowCancelBtn; }
		}

		private bool isStart = false;
		public bool IsStart {
			set {
				if (isStart != value)
				{
					isStart = value;
					OnPropertyChanged ("IsStart");

					if (isStart)
					{
						IsShowCancelBtn = false;
					}
				}
			}
			get { return isStart; }
		}

		private string beforeTestTip = "";
		public string BeforeTestTip {
			set {
				if (beforeTestTip != value)
				{
					beforeTestTip = value;
					OnPropertyChanged ("BeforeTestTip");
				}
			}
			get { return beforeTestTip; }
		}

		private string leftImage = "eq_test_headset_left_white.png";
		public string LeftImage {
			set {
				if (leftImage != value)
				{
					leftImage = value;
					OnPropertyChanged ("LeftImage");
				}
			}
			get { return leftImage; }
		}
		private string rightImage = "eq_test_headset_right_white.png";
		public string RightImage {
			set {
				if (rightImage != value)
				{
					rightImage = value;
					OnPropertyChanged ("RightImage");
				}
			}
			get { return rightImage; }
		}

		private string testParam = "";
		public string TestParam {
			set {
				if (testParam != value)
				{
					testParam = value;
					OnPropertyChanged ("TestParam");
				}
			}
			get { return testParam; }
		}


		/// <summary>
		/// Counts volume steps within a band. The first band starts at 16 to match curVolume's
		/// start of 0.00001·√2^16 = 0.00256, and OnTestDone counts each step as 1.5 in its gain
		/// formula.
		/// </summary>
		private int curTestNum = CurveTestPage.firstStartNum;

		//声音Volume从Hz以1.5dB的速度增加
		private float curVolume = CurveTestPage.firstStartVolume * (float)Math.Pow(Math.Sqrt(2), CurveTestPage.firstStartNum);

		/// <summary>
		/// Entry i of freqList goes with musicList entries 2i (left) and 2i+1 (right); for example,
		/// band 1 is 125 Hz with left_125hz.wav or right_125hz.wav.
		/// </summary>
		private float[] freqList = { 31.5f, 125f, 500f, 2000f, 8000f };
		private string[] musicList =  { "left_31.5hz.wav", "right_31.5hz.wav", "left_125hz.wav", "right_125hz.wav", "left_500hz.wav", "right_500hz.wav", "left_2000hz.wav", "right_2000hz.wav", "left_8000hz.wav","right_8000hz.wav" };

		private int countDownSeconds = 6;

		private int curPosition;
		/// <summary>
		/// Holds the index of the file now playing, so OnTimer restarts playback only when the
		/// chosen file changes; -1 matches no file.
		/// </summary>
		private int lastPosition = -1;
		private int curProgress;
		private int whichEar; // 0: left  1: right 

		/// <summary>
		/// Returned by OnTimer as its repeat flag, so clearing it stops the tone timer at its next
		/// tick.
		/// </summary>
		private bool isContinue = true;
		private bool isShowingInfo;

		private IAudioPlayerService service;

		const int firstStartNum = 16;
		const float firstStartVolume = 0.00001f;
		const float othersStartVolume = 0.00001f;

		/// <summary>
		/// TestResults holds the volume heard per band and TestResultsNum its step count, both
		/// written by OnEarChoice at index curProgress.
		/// </summary>
		public float[] TestResults = { 0f, 0f, 0f, 0f, 0f};
		public float[] TestResultsNum ={ 0f, 0f, 0f, 0f, 0f};

		public CurveTestPage()
		{
			InitializeComponent();

			service = DependencyService.Get<IAudioPlayerService>();
			BindingContext = this;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			isShowingInfo = false;
			// Back from the Info page, the next tick plays the band's tone again: the focus
			// request below takes audio focus from the player, which pauses it.
			lastPosition = -1;

			// Audio focus is requested each time the page appears and released in OnDisappearing.
			Zalvito.Droid.MediaPlayerUtils.SetAudioIsFocus(true);

			// The resume handler forces landscape again, and OnDisappearing unsubscribes it so
			// handlers don't pile up across appearances.
			MessagingCenter.Subscribe<App>(this, App.OnResumeStr, (sender) => {
				DependencyService.Get<IOrientationHandler>().ForceLandscape();
			});



		}

		void OnClickBack(object sender, EventArgs e)
		{
            Navigation.PopModalAsync();
		}

		void OnClickInfo(object sender, EventArgs e)
		{
			isShowingInfo = true;
			Navigation.PushModalAsync(new CurveTestInfoPage());
		}

		/// <summary>
		/// Leaves the intro state for the tip state, showing the Chinese tip for zh_CN and zh_TW
		/// and the English tip otherwise.
		/// </summary>
		void OnClickNext(object sender, EventArgs e)
		{
			Zalvito.Droid.MediaPlayerUtils.SetAudioIsFocus(true);

			IsInitialState = false;
			IsNext = true;
			if (AppResources.AppLanguage == AppLanguage.zh_CN || AppResources.AppLanguage == AppLanguage.zh_TW)
			{
				IsShowZhTip = true;
			}
			else
			{
				IsShowEnTip = true;
			}
		}

		void OnClickCancel(object sender, EventArgs e)
		{
			Navigation.PopModalAsync ();

		}

		void OnClickStart(object sender, EventArgs e)
		{
			Zalvito.Droid.MediaPlayerUtils.SetAudioIsFocus(true);

			IsShowStartBtn = false;
			IsShowEnTip = false;
			IsShowZhTip = false;

			// The countdown callback returns true until it hands over to the tone timer.
			Device.StartTimer (TimeSpan.FromSeconds(1), OnTimerCountDown);
		}

		/// <summary>
		/// A press turns the image red and counts as correct only if its ear matches whichEar;
		/// release restores the white image.
		/// </summary>
		void OnPressedLeft(object sender, EventArgs e)
		{
			LeftImage = "eq_test_headset_left_red.png";
			OnEarChoice (whichEar == 0);
		}
		void OnReleasedLeft(object sender, EventArgs e)
		{
			LeftImage = "eq_test_headset_left_white.png";
		}
		void OnPressedRight(object sender, EventArgs e)
		{
			RightImage = "eq_test_headset_right_red.png";
			OnEarChoice (whichEar == 1);
		}
		void OnReleasedRight(object sender, EventArgs e)
		{
			RightImage = "eq_test_headset_right_white.png";
		}

		bool OnTimerCountDown()
		{
			// Starting from 6, ticks show 5 down to 1, and the sixth tick starts the test about
			// six seconds after Start.
			countDownSeconds--;
			if (countDownSeconds <= 0)
			{
				IsStart = true;
				IsNext = false;

				SelectRandomChannel();

				Device.StartTimer (TimeSpan.FromSeconds(1.5), OnTimer);
				return false;
			}
			BeforeTestTip = countDownSeconds.ToString ();
			return true;
		}

		bool OnTimer()
		{
			//上一个是错的，curVolume增加为没加之前的  根号2倍
			curVolume *= (float)Math.Sqrt(2);

			// Volume and step count rise together, so the volume stays at start·√2^steps until a
			// wrap.
			curTestNum++;

			// Above full scale the volume wraps to the band's start value. From othersStartVolume
			// 0.00001 this happens on the tick where curTestNum reaches 34, since √2^34 = 131072
			// gives 1.31; curTestNum itself is not reset here.
			if (curVolume > 1)
			{
				if (curProgress == 0)
				{
					curVolume = CurveTestPage.firstStartVolume * (float)Math.Pow(Math.Sqrt(2), CurveTestPage.firstStartNum);
				}
				else
				{
					curVolume = CurveTestPage.othersStartVolume;
				}
			}
				
			if (curProgress < 5)
			{
				if (service != null)
				{
					// After a wrong press that randomly picks the same ear again, the tone is not
					// restarted; only its volume changes.
					if (curPosition != lastPosition)
					{
						lastPosition = curPosition;
						service.PlayAsset (musicList[curPosition]);
						service.SetVolume (curVolume, curVolume);
					}
					else 
					{
						service.SetVolume (curVolume, curVolume);
					}

					//更新对应信息
					TestParam = string.Format(AppResources.Freq + "：{1}Hz   " + AppResources.Volume + "：{0:F6}", curVolume, freqList[curProgress]);
				}
			}
			else
			{
				// Called once curProgress reaches 5, and returning false ends the timer.
				OnTestDone ();
				return false;
			}
			return isContinue;
		}

		void SelectRandomChannel()
		{
			Random random = new Random();

			//random.Next(x,y)，取值x，x+1，x+2，...，y-1
			curPosition = random.Next(curProgress*2, curProgress*2+2);

			// Even positions are left-ear files and odd ones right-ear, matching the musicList
			// order.
			whichEar = (curPosition%2 == 0 ? 0 : 1);
		}

		void OnEarChoice(bool isCorrect)
		{
			// Presses after all five bands are ignored.
			if (curProgress < 5)
			{
				System.Console.WriteLine("curTestNum=" + curTestNum);
				if (isCorrect)
				{
					System.Console.WriteLine("correct choice: channel=" + (whichEar == 0 ? "left" : "right") + ", curVolume=" + curVolume);	

					// Stores the heard volume and step count, then advances. A wrong press keeps
					// the band and only restarts its ramp.
					TestResults[curProgress] = curVolume;
					TestResultsNum[curProgress] = curTestNum;
					curProgress ++;
				}
				else
				{
					System.Console.WriteLine("wrong choice");
				}

				//选中或没选中后，复位curVolume初值
				curVolume = ( curProgress == 0 ? CurveTestPage.firstStartVolume * (float)Math.Pow(Math.Sqrt(2), CurveTestPage.firstStartNum) : CurveTestPage.othersStartVolume);

				//复位测试次数
				curTestNum = ( curProgress == 0 ? CurveTestPage.firstStartNum : 0);

				//进入下一步，选择下一次在哪个声道
				SelectRandomChannel();
			}
		}

		protected override void OnDisappearing()
		{
			Zalvito.Droid.MediaPlayerUtils.SetAudioIsFocus(false);

			//注销MessagingCenter
			MessagingCenter.Unsubscribe<App> (this, App.OnResumeStr);

			// The Info page only covers this page, so a running test and its tone go on behind
			// it.
			if (isShowingInfo)
			{
				base.OnDisappearing ();
				return;
			}

			// Clearing isContinue ends the tone timer at its next tick, and nulling service makes
			// that tick skip playback.
			isContinue = false;
			if (service != null)
			{
				service.Stop ();
			}
			service = null;
			base.OnDisappearing ();
		}

		private void OnTestDone()
		{
			App.hadTestCurve = true;

			float minABS = 0f;
			float minSigned = 0f;
			App.gainList.Clear ();
			App.testNodes.Clear ();

			for (int i = 0; i < 5; i++) 
			{
				// Each step counts as 1.5 here; for example, 20 steps give (30 − 40) / 3.3333333 =
				// −3, and 34 steps give about 3.3.
				float threshold = (1.5f * TestResultsNum [i] - 40) / 3.3333333f;
				// The int cast turns 31.5 Hz into 31.
				App.testNodes.Add (new Node (i+1, (int)freqList[i], threshold, CurveTestResultPage.TestResultDefaultQ));
	
				// The stored gain is 1.5·steps minus the golden value for that band.
				float gainDifference = App.goldenCurveResultsNum[i] - 1.5f*TestResultsNum[i];
				App.gainList.Add (-gainDifference);

				// minSigned ends as the gainDifference with the smallest magnitude, and the
				// earliest band wins ties because the comparison is strict.
				if (i == 0) {            // 增益
					minABS = Math.Abs (gainDifference);
					minSigned = gainDifference;
				} else if (Math.Abs (gainDifference) < minABS) {
					minABS = Math.Abs (gainDifference);
					minSigned = gainDifference;
				}
			}
			for (int i = 0; i < 5; i++) 
			{
				// Adding minSigned makes the closest band's gain exactly 0 before clamping to ±12;
				// for example, differences 4, −2, 6, 1, −3 give minSigned 1 and gains −3, 3, −5,
				// 0, 4.
				App.gainList[i] = Math.Min (12, Math.Max (-12, App.gainList [i] + minSigned));
			}

			App.isTestCurveJustNow = true;
			// This page is popped first, and then the result page is pushed in its place.
			Navigation.PopModalAsync ();

			Navigation.PushModalAsync (new CurveTestResultPage());
		}
	}
}
