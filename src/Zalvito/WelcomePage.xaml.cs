/*
 * Plays a two-second splash animation on a SkiaSharp canvas and then moves on to language or
 * device selection. A Device timer ticks about every 16 ms, lowers countDown and asks the canvas
 * to repaint. The paint handler reads countDown to grow a black wedge into a circle and to fade a
 * vector logo from black toward white. When the countdown ends, a saved "language" preference sets
 * the app language and opens SelectDevicePage after one second. Without that preference,
 * IsShowSelectLanguage is raised and SelectLanguagePage is pushed. Painting is skipped until the
 * asynchronously loaded logo bitmap arrives.
 */
using System;

using Android.OS;
using Net.Galvonix.UI;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Zalvito
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class WelcomePage : ContentPage
	{
		bool isShowSelectLanguage = false;

		public bool IsShowSelectLanguage
		{
			get
			{
				return isShowSelectLanguage;
			}
			set
			{
				if (isShowSelectLanguage != value)
				{
					isShowSelectLanguage = value;
					// The change event lets bindings against this page, which is its own
					// BindingContext, react to the new value.
					OnPropertyChanged("IsShowSelectLanguage");
				}
			}
		}

		private readonly float INTERVAL = 0.016f;
		private readonly float DURATION = 2f;

		int canvasWidth, canvasHight;

		float countDown = 2;

		SKBitmap logo;
		/// <summary>
		/// Marks that the end-of-countdown branch has run, so navigation is started only once.
		/// </summary>
		bool hasComplete = false;

		public WelcomePage()
		{
			InitializeComponent();

			BindingContext = this;

			LoadBitmap();
			Device.StartTimer(TimeSpan.FromSeconds(INTERVAL), OnTimer);
		}

		async void LoadBitmap()
		{
			logo = await ImageUtils.BitmapFromNativeFile("welcome_logo.png");

		}

		bool OnTimer()
		{
			// Each tick removes one INTERVAL, so about 125 ticks pass before the else branch ends
			// the animation.
			if (countDown > INTERVAL)
			{
				countDown = countDown - INTERVAL;

				canvasView.InvalidateSurface();
			}
			else
			{
				if (!hasComplete)
				{
					hasComplete = true;
					canvasView.InvalidateSurface();
					if (Preferences.ContainsKey("language"))
					{
						AppResources.AppLanguage = Preferences.Get("language", DefaultLanguage.ENGLISH);
						Device.StartTimer(TimeSpan.FromSeconds(1), OnTimerGoMain);
					}
					else
					{
						IsShowSelectLanguage = true;
						Device.BeginInvokeOnMainThread(() =>
						{
							Navigation.PushModalAsync(new SelectLanguagePage());
						});
					}

					// Returning false stops this Device timer.
					return false;
				}
				else
				{
					return false;
				}
			}
			return true;
		}

		bool OnTimerGoMain()
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				Navigation.PushModalAsync(new SelectDevicePage());
			});

			return false;
		}

		protected void OnCanvasViewPaint(object sender, SKPaintSurfaceEventArgs args)
		{
			if (logo == null)
			{
				return;
			}

			// A leftover smaller than one tick is snapped to zero, so the final frame keeps the
			// logo colour at 255 and the sweep at full size.
			if (countDown < INTERVAL)
			{
				countDown = 0;
			}

			SKImageInfo info = args.Info;
			SKSurface surface = args.Surface;
			SKCanvas canvas = surface.Canvas;

			canvasWidth = info.Width;
			canvasHight = info.Height;

			float width = canvasWidth / 2f;
			float height = canvasHight / 2f;

			// Very small surfaces are left unpainted.
			if (canvasWidth <= 3)
			{
				return;
			}

			canvas.Clear();

			using SKPaint paint = new SKPaint
			{
				Color = SKColor.Parse("#000000"),
				Style = SKPaintStyle.StrokeAndFill,
				IsAntialias = true,
				StrokeWidth = 0.1f
			};

			// Six degrees per elapsed tick; after 1 s, (2 - 1) / 0.016 * 6 = 375, so the full
			// circle appears from about 0.96 s on.
			float angele = (DURATION - countDown) / INTERVAL * 6f;
			// At the end, 125 ticks give canvasHight / 2 plus 125 times dp2px(2f).
			float radius = (DURATION - countDown) / INTERVAL * (canvasHight / 2f / (DURATION / INTERVAL) + DensityUtils.dp2px(2f));

			if (angele < 360)
			{
				using var path = new SKPath();
				path.MoveTo(width, height);
				var rect = new SKRect(width - radius, height - radius, width + radius, height + radius);
				// With forceMoveTo false, a line joins the centre to the arc starting at 180
				// degrees, which closes the wedge.
				path.ArcTo(rect, 180, angele, false);

				canvas.DrawPath(path, paint);
			}
			else
			{
				canvas.DrawCircle(width, height, radius, paint);
			}

			byte alternateColor = 255;

			if (countDown > 0)
			{
				// Grey rises two steps per tick; after 1 s it is 1 / 0.016 * 2 = 125.
				alternateColor = (byte)((DURATION - countDown) / INTERVAL * DURATION);
			}

			paint.Color = new SKColor(alternateColor, alternateColor, alternateColor);

			DrawSVG(info, canvas, paint);
		}

		void DrawSVG(SKImageInfo info, SKCanvas canvas, SKPaint paint)
		{
			string path1 = "M 126.7,69.67 H 109.45 A 1.48,1.48,0,0,0,108,71.15 V 88.46 a 25.72,25.72,0,0,1 -51.45,0 V 71.16 A 1.48,1.48,0,0,0,55,69.67 H 37.76 a 1.48,1.48,0,0,0 -1.48,1.48 v 17.3 a 46,46,0,1,0,91.93,0 l 0 -17.31 A 1.48,1.48,0,0,0,126.7,69.67 Z";
			string path2 = "M 185.42,52.43 H 179 a 1.48 , 1.48,0,0,0 -1.48,1.48 V 71.21 A 1.48,1.48,0,0,0,179,72.69 l 5.53,0 a 20.73,20.73,0,1,1 -20.74, 20.74 c 0 -.06 -.14 -47.45 -.14 -47.45 A 45.95,45.95,0,0,0,81.81,17.23,45.95,45.95,0,0,0,0,46 V 71.11 a 1.48,1.48,0,0,0,1.48,1.48 H 18.76 a 1.48,1.48,0,0,0,1.48 -1.48 V 46 a 25.72,25.72,0,1,1,51.45,0 V 71.11 a 1.48,1.48,0,0,0,1.48,1.48 H 90.47 a 1.48,1.48,0,0,0,1.48 -1.48 l 0 -25.14 a 25.72,25.72,0,1,1,51.45,0 s .12,47.15 .12,47.44 a 41,41,0,1,0,41.92 -41 Z";

			using var path = SKPath.ParseSvgPathData(path1 + path2);

			var density = (float)DeviceDisplay.ScreenMetrics.Density;

			// The bounds of the combined path centre it after scaling by density / 3; this
			// transform stays on the canvas for the rest of this paint.
			path.GetTightBounds(out SKRect r);

			canvas.Translate((info.Width - r.Width / 3 * density) / 2,
				(info.Height - r.Height / 3 * density) / 2);
			canvas.Scale(density / 3);

			canvas.DrawPath(path, paint);
		}

		/// <summary>
		/// Copies the template as Rgba8888 and replaces every pixel whose alpha is not zero with
		/// sKColor, alpha included.
		/// </summary>
		SKBitmap ChangeSKBitmapColor(SKBitmap template, SKColor sKColor)
        {

			SKBitmap result = template.Copy(SKColorType.Rgba8888);

			for (int x = 0; x < result.Width; x++)
			{
				for (int y = 0; y < result.Height; y++)
				{
					SKColor tempColor = result.GetPixel(x, y);
					int alpha = tempColor.Alpha;

					if (alpha != 0)
					{
						result.SetPixel(x, y, sKColor);
					}

				}
			}

			return result;
		}

		void OnStartMain(object sender, EventArgs e)
        {
			var button = sender as Button;

			// The language is chosen from the button's label, and any label other than the two
			// listed falls back to Japanese.
			if (button.Text.Equals("EN"))
			{
				AppResources.AppLanguage = DefaultLanguage.ENGLISH;
			}
			else if (button.Text.Equals("中文"))
			{
				AppResources.AppLanguage = DefaultLanguage.CHINA;
			}
			else
            {
				AppResources.AppLanguage = DefaultLanguage.JAPANESE;
			}

			Navigation.PushModalAsync(new SelectDevicePage());
		}
	}
}
