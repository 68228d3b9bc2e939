/*
 * Draws a six-sector ring of equalizer modes on a SkiaSharp canvas, lets a tap pick a sector, and
 * keeps the choice in step with App.device. The constructor starts the icon load, binds the page
 * to itself and subscribes to language and device-status messages. Each paint computes the radii
 * from the canvas size and then draws the layers in a fixed order. It also builds the hit regions
 * that the touch handler tests, so touches are only matched after a paint. A changed selection is
 * written to the device through App.deviceController, and the custom-settings button shows only
 * while the custom mode is selected.
 */
using System;
using System.Collections.Generic;
using Net.Galvonix.UI;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Zalvito.Data;

namespace Zalvito
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MainPageTwo : Frame
    {
        /// <summary>
        /// Message name sent by OnClickPersionalEQ; listeners subscribe with this string and
        /// MainPageTwo as the sender type.
        /// </summary>
        public static string ClickPersionalEQ = "ClickPersionalEQ";

		bool isShowEQBtn = false;// 是否展示自定义EQ按钮
        public bool IsShowEQBtn 
        {
			set 
            {
				// Raises the change notification only on a real change, so repeated assignments
				// from ShowDeviceMode and every touch do not refresh the binding needlessly.
				if(isShowEQBtn != value)
                {
					isShowEQBtn = value;
					OnPropertyChanged("IsShowEQBtn");
				}
			}
			get { return isShowEQBtn; }
		}

		/// <summary>
		/// 个性化EQ
		/// </summary>
		/// <value>The personal eq.</value>
		public string PersioanalEq 
        {
            // Read from AppResources on each get, so raising a change for this property after a
            // language switch makes the binding pick up the new text.
            get {return AppResources.PersioanalEq; }
		}

		//EqMode对应的图片信息
		class EqModeBitmap
        {
			public string nameKey;
			public string grayImagePath;// 灰色图标的路径
            public string whiteImagePath;// 白色图标的路径
            public SKBitmap resourceBitmapsGray;// 灰色图标
            public SKBitmap resourceBitmapsWhite;// 白色图标

			public EqModeBitmap(string nameKey, string grayImagePath, string whiteImagePath)
            {
				this.nameKey = nameKey;
				this.grayImagePath = grayImagePath;
				this.whiteImagePath = whiteImagePath;
			}
		}

		/// <summary>
		/// List index is also the sector index. Sector i covers 60*i to 60*(i+1) degrees
		/// counterclockwise from the right-hand horizontal. For example, index 0 (Pop) is upper
		/// right and index 1 (Original) is at the top. The paint code assumes six entries, one per
		/// 60 degrees.
		/// </summary>
		List<EqModeBitmap> eqModes = new List<EqModeBitmap>
        {
			new EqModeBitmap("EqModePop", "eq_pop_gray.png", "eq_pop_white.png"),
			new EqModeBitmap("EqModeOriginal", "eq_original_gray.png", "eq_original_white.png"),
			new EqModeBitmap("EqModeRock", "eq_rock_gray.png", "eq_rock_white.png"),
			new EqModeBitmap("EqModeJazz", "eq_jazz_gray.png", "eq_jazz_white.png"),
			new EqModeBitmap("EqModeCustom", "eq_custom_gray.png", "eq_custom_white.png"),
			new EqModeBitmap("EqModeHiFi", "eq_hifi_gray.png", "eq_hifi_white.png"),
			};

		bool eqBitmapsLoaded;// 是否已经解析完Eqbitmap
		List<SKRegion> sKRegions = new List<SKRegion>();
		SKPoint regionsCentre;// centre the regions were built for
		List<SKRect> bitmapRects = new List<SKRect>();
		/// <summary>
		/// Both positions start at 1, so no device write happens before ShowDeviceMode syncs them.
		/// </summary>
		int selectedPosition = 1;
		int lastSelectedPosition = 1;
		float bigCircleRadius, smallCircleRadius;

		/// <summary>
		/// Gets the eq bitmaps.
		/// </summary>
		async void LoadEqBitmaps()
        {
			// Loads every gray and white icon one after another. OnCanvasViewPaint draws nothing
			// until eqBitmapsLoaded is set, so the invalidate at the end triggers the first real
			// paint.
			for (int i = 0; i < eqModes.Count; i++)
            {
				EqModeBitmap eqMode=eqModes[i];
				eqModes[i].resourceBitmapsGray = await ImageUtils.BitmapFromNativeFile(eqMode.grayImagePath);
				eqModes[i].resourceBitmapsWhite = await ImageUtils.BitmapFromNativeFile(eqMode.whiteImagePath);
			}
			eqBitmapsLoaded = true;
			canvasView.InvalidateSurface();
		}

		public MainPageTwo ()
		{
			InitializeComponent ();
			BindingContext = this;
			LoadEqBitmaps();

               //设置中心监听切换语音的方法
               MessagingCenter.Subscribe<SettingsPage>(this, SettingsPage.LanguageChanged,sender => 
               { 
                   OnPropertyChanged ("EqTip"); 
                   OnPropertyChanged ("PersioanalEq"); 
                   canvasView.InvalidateSurface (); 
               }); 
			//这个订阅是为了接收收到数据之后进行的操作（刷新页面数据）
			MessagingCenter.Subscribe<App>(this, App.ReceivedStatusDataComplete , sender => 
            {
				// The status message may arrive off the UI thread, and ShowDeviceMode sets a bound
				// property and invalidates the view, so it is marshalled to the main thread.
				Device.BeginInvokeOnMainThread(() => {
					ShowDeviceMode();
				});
			});
			ShowDeviceMode();//初始化加载的时候给eq赋值
		}
		//根据当前device的EQ模式来显示数据
		void ShowDeviceMode()
        {
			selectedPosition = App.device.CurEqIndex;
			// Syncing lastSelectedPosition here means a mode reported by the device is only shown,
			// never written back to it by the next touch check.
			lastSelectedPosition = selectedPosition;
			IsShowEQBtn = selectedPosition == MyDevice.CUSTOM_INDEX;
			canvasView.InvalidateSurface();
		}
		protected void OnCanvasViewPaint(object sender, SKPaintSurfaceEventArgs args)
        {
			if(!eqBitmapsLoaded)
            {
				return;
			}

			SKImageInfo info = args.Info;
			SKSurface surface = args.Surface;
			SKCanvas canvas = surface.Canvas;

			canvas.Clear();

			int width = info.Width, height = info.Height;// 画布高度

			// Ring fits the shorter side with an 18 dp margin. For example, a 1080 by 1920 canvas
			// gives 540 minus dp2px(18) for the big radius, and the inner circle is a third of
			// that.
			bigCircleRadius = (Math.Min(width, height) / 2f)
								- DensityUtils.dp2px(18);
			smallCircleRadius = bigCircleRadius / 3;

			float canvasHightHalf = height / 2f;// 画布长度的一半
			float canvasWidthHalf = width / 2f;// 画布宽度的一半

			// 创建画笔
			using SKPaint paint = new SKPaint
			{
				Style = SKPaintStyle.StrokeAndFill,
				IsAntialias = true,
				IsDither = true,
				StrokeWidth = DensityUtils.dp2px(1),
                StrokeCap = SKStrokeCap.Round,
			};

			// Order matters: the base circles, then the separator lines, then the selected sector
			// drawn over them, then icons and labels on top. Regions are built here because they
			// need the radii computed above. The shared paint is mutated by each step, so later
			// steps rely on what earlier ones set.
			DrawCircle(canvas, canvasWidthHalf, canvasHightHalf, paint);// 画Circle
			DrawLines(canvas, canvasWidthHalf, canvasHightHalf, paint);// 画线
			GetSKRegions(canvas, canvasWidthHalf, canvasHightHalf);// 获取areaOne
			DrawSelectedRegion(canvas, canvasWidthHalf, canvasHightHalf, paint);// 画选中的
			DrawBitmapAndText(canvas, canvasWidthHalf, canvasHightHalf, paint);// 画一些文字还有部分图片
		}

		/**
		  * 画选中的部分，根据selectedPosition
		  */
		void DrawSelectedRegion(SKCanvas canvas, float canvasWidthHalf, float canvasHightHalf, SKPaint paint)
        {
			paint.Color = SKColor.Parse("#FF7A54");
			paint.Style = SKPaintStyle.StrokeAndFill;
			using SKPath path = new SKPath();
			SKRect areaRect = new SKRect(canvasWidthHalf - bigCircleRadius,
				canvasHightHalf - bigCircleRadius,
				canvasWidthHalf + bigCircleRadius,
				canvasHightHalf + bigCircleRadius);
			// Arc on the big circle from mathematical angle 60*sel to 60*(sel+1). With sel 2 this
			// runs from 120 to 180 degrees.
			path.ArcTo(areaRect, -60 * (selectedPosition), -60, false);
			SKPoint LineToPoint1 = new SKPoint(canvasWidthHalf + smallCircleRadius * (float)Math.Cos(Math.PI / 3 * (selectedPosition + 1)),
				canvasHightHalf - smallCircleRadius * (float)Math.Sin(Math.PI / 3 * (selectedPosition + 1)));
			path.LineTo(LineToPoint1);
			SKRect areaRectPoint1 = new SKRect(canvasWidthHalf - smallCircleRadius,
				canvasHightHalf - smallCircleRadius,
				canvasWidthHalf + smallCircleRadius,
				canvasHightHalf + smallCircleRadius);
			// Back along the inner circle from 60*(sel+1) to 60*sel degrees. The line below then
			// returns to the outer arc's start, closing the ring-shaped sector.
			path.ArcTo(areaRectPoint1,
				-60 * (selectedPosition + 1),
				60, false);
			SKPoint LineToPoint2 = new SKPoint(canvasWidthHalf + bigCircleRadius * (float)Math.Cos(Math.PI / 3 * selectedPosition),
				canvasHightHalf - bigCircleRadius * (float)Math.Sin(Math.PI / 3 * selectedPosition));
			path.LineTo(LineToPoint2);
			canvas.DrawPath(path, paint);
		}

		/// <summary>
		/// 获取每个Eq按钮的区域
		/// </summary>
		void GetSKRegions(SKCanvas canvas, float canvasWidthHalf, float canvasHightHalf)
        {
			// Regions are built from the radii and centre of the paint, and built again when the
			// centre moves (the canvas size changed), so touch hit-testing follows the drawing.
			if (sKRegions.Count > 0 && regionsCentre == new SKPoint(canvasWidthHalf, canvasHightHalf))
            {
				return;
			}
			sKRegions.Clear();
			regionsCentre = new SKPoint(canvasWidthHalf, canvasHightHalf);
			for (int i = 0; i < eqModes.Count; i++)
            {
				SKRegion skRegion = new SKRegion();
				using SKPath path = new SKPath();
				path.MoveTo(canvasWidthHalf, canvasHightHalf);// 画到画布的中间
				// 获取一部分区域，一个大圆
				SKRect skRectBigCircle = new SKRect(canvasWidthHalf - bigCircleRadius,
					canvasHightHalf - bigCircleRadius,
					canvasWidthHalf + bigCircleRadius,
					canvasHightHalf + bigCircleRadius);
				// Pie wedge from the centre out to the big circle for sector i. The next path is
				// the same wedge on the small circle.
				path.ArcTo(skRectBigCircle, -60 * (i), -60, false);

				using SKPath skPathTemp = new SKPath();
				skPathTemp.MoveTo(canvasWidthHalf, canvasHightHalf);// 画到画布的中间
				SKRect skRectSMallCircle = new SKRect(canvasWidthHalf - smallCircleRadius,
						canvasHightHalf - smallCircleRadius,
						canvasWidthHalf + smallCircleRadius,
						canvasHightHalf + smallCircleRadius);
				skPathTemp.ArcTo(skRectSMallCircle, -60 * (i), -60, false);
                
				using SKPath skPathOp = new SKPath();
				// ReverseDifference keeps the big wedge minus the small wedge, so each region is
				// the ring segment and a tap inside the inner circle matches no mode.
				skPathTemp.Op(path, SKPathOp.ReverseDifference, skPathOp);
				skRegion.SetPath(skPathOp);
				sKRegions.Add(skRegion);
			}
		}

		/// <summary>
		/// 画圆的
		/// </summary>
		void DrawCircle(SKCanvas canvas, float canvasWidthHalf, float canvasHightHalf, SKPaint paint)
        {
			paint.Color = SKColor.Parse("#29272E");
			canvas.DrawCircle(canvasWidthHalf, canvasHightHalf, bigCircleRadius, paint);
			// Inherits the fill color set earlier only for the outer disc. From here the paint
			// stays in Stroke style, which DrawLines then uses.
			paint.Style = SKPaintStyle.Stroke;
			paint.Color = SKColor.Parse("#0C0C0D");
			canvas.DrawCircle(canvasWidthHalf, canvasHightHalf, smallCircleRadius, paint);

		}
        /// <summary>
        /// 画线
        /// </summary>
        void DrawLines(SKCanvas canvas, float canvasWidthHalf, float canvasHightHalf, SKPaint paint)
        {
            // Each pass draws a radial separator at the left (180 degrees), then turns the canvas
            // 60 degrees about the centre. Six passes add up to 360 degrees, which leaves the
            // transform where it started for the steps that follow.
            for (int i = 0; i < eqModes.Count; i++)
            {
                paint.Color = SKColor.Parse("#0C0C0D");
                SKPoint startPoint = new SKPoint(canvasWidthHalf - bigCircleRadius,
                                                 canvasHightHalf);

                SKPoint endPoint = new SKPoint(canvasWidthHalf - smallCircleRadius,
                                               canvasHightHalf);
                canvas.DrawLine(startPoint, endPoint, paint);
                canvas.RotateDegrees(60, canvasWidthHalf, canvasHightHalf);
            }
        }
        /// <summary>
        /// 文字和图片
        /// </summary>
        void DrawBitmapAndText(SKCanvas canvas, float canvasWidthHalf, float canvasHightHalf, SKPaint paint)
        {
            // Icons sit on the circle midway between the two radii, at the centre angle of each
            // sector (60*i + 30 degrees).
            float bitmapRadios = (bigCircleRadius + smallCircleRadius) / 2;

            paint.StrokeWidth = 1;
            paint.TextSize = DensityUtils.sp2px(10);
            paint.TextAlign = SKTextAlign.Center;

            for (int i = 0; i < eqModes.Count; i++)
            {
                EqModeBitmap eqMode = eqModes[i];
                // 计算矩阵区域，然后算出坐标
                float top = canvasHightHalf - bitmapRadios * (float)Math.Sin(Math.PI * (60 * i + 30) / 180) - DensityUtils.dp2px(4);
                float centerX= canvasWidthHalf + bitmapRadios * (float)Math.Cos(Math.PI * (60 * i + 30) / 180);
                // Both icon variants are placed using the gray bitmap's size.
                float left = centerX- eqMode.resourceBitmapsGray.Width / 2f;
                float topNew = top - eqMode.resourceBitmapsGray.Height / 2f;
                float right = centerX + eqMode.resourceBitmapsGray.Width / 2f;
                float bottom = top + eqMode.resourceBitmapsGray.Height / 2f;
                //画图片....
                SKRect SKRectBitmap = new SKRect(left, topNew, right, bottom);
                canvas.DrawBitmap(i == selectedPosition ? eqMode.resourceBitmapsWhite : eqMode.resourceBitmapsGray, SKRectBitmap, paint);

                bitmapRects.Add(new SKRectI((int)SKRectBitmap.Left, (int)SKRectBitmap.Top, (int)SKRectBitmap.Bottom, (int)SKRectBitmap.Right));
                //画文字....
                SKPoint TextPosition = new SKPoint(centerX, bottom + DensityUtils.dp2px(16));
                paint.Color = i == selectedPosition ? SKColor.Parse("#FFFFFF") : SKColor.Parse("#9A9A9A");
                //绘制文字
                String textString = AppResources.GetString(eqMode.nameKey);
                if (AppResources.AppLanguage == LanguageEnum.ar || AppResources.AppLanguage == LanguageEnum.fa)
                {
                    var fontManager = SKFontManager.Default;
                    // For Arabic or Persian, picks a typeface able to render the label's first
                    // character.
                    SKTypeface typeface = fontManager.MatchCharacter(textString[0]);
                    paint.Typeface = typeface;
                }
                canvas.DrawText(textString, TextPosition, paint);
            }


            //画 中间的文字
            paint.Color = SKColor.Parse("#FFFFFF");
            paint.TextSize = DensityUtils.sp2px(12);
            SKFontMetrics fullFontMetrics = paint.FontMetrics;
            // FontMetrics.Top is negative above the baseline, so this moves the baseline down to
            // centre the glyphs vertically. For example, Top -30 and Bottom 8 put the baseline 11
            // px below the centre.
            float textTop = canvasHightHalf - (fullFontMetrics.Top / 2 + fullFontMetrics.Bottom / 2);
            SKPoint centerTextPoint = new SKPoint(canvasWidthHalf, textTop);

            if (AppResources.AppLanguage == LanguageEnum.ar || AppResources.AppLanguage == LanguageEnum.fa)
            {
                var fontManager = SKFontManager.Default;
                SKTypeface typeface = fontManager.MatchCharacter('a');
                paint.Typeface = typeface;
            }

            canvas.DrawText("Equalizer", centerTextPoint, paint);
        }

		//touch事件点击
		void OnTouchEffectAction(object sender, TouchActionEventArgs args)
        {
			Point point = args.Location;
			// Touch locations come in view units while the regions are in canvas pixels, so both
			// coordinates are scaled before hit-testing.
			float touchX = ConvertToPixel((float)point.X);
			float touchY = ConvertToPixel((float)point.Y);
			SKPointI skPointI = new SKPointI((int)touchX, (int)touchY);
			TouchActionType touchActionType = args.Type;
			switch (touchActionType)
            {
				case TouchActionType.Pressed:
					{
						// Only a press changes the selection. The first region that contains the
						// point wins, and a press outside every region leaves the previous
						// selection.
						for (int i = 0; i < sKRegions.Count; i++)
                        {
							if (sKRegions[i].Contains(skPointI))
                            {
								selectedPosition = i;
								break;
							}
						}
					}
					break;
				case TouchActionType.Moved:

					break;
				case TouchActionType.Released:

					break;
				case TouchActionType.Exited:

					break;
				case TouchActionType.Cancelled:

					break;
				default:
					break;
			}
			// The device is written only when the selection really changes, so tapping the current
			// sector again sends nothing.
			if (selectedPosition != lastSelectedPosition)
            {
				canvasView.InvalidateSurface();
				App.device.CurEqIndex =selectedPosition;
                lastSelectedPosition = selectedPosition;
				App.deviceController.WriteEqMode (App.device.CurEqIndex); 
			}
			// eqModes is in the order of the device's modes, so CUSTOM_INDEX is EqModeCustom here
			// too, and the personal-settings button shows only for it.
			IsShowEQBtn = selectedPosition == MyDevice.CUSTOM_INDEX;
		}
		/// <summary>
		/// Converts view units to canvas pixels.
		/// </summary>
		float ConvertToPixel(float units)
        {
			// Scale factor is canvas pixels per view unit. With a 1080 px canvas on a
			// 360-unit-wide view, 120 units map to 360 px.
			return (float)(canvasView.CanvasSize.Width * units / canvasView.Width);
		}
		/// <summary>
		/// Sends ClickPersionalEQ, which opens the custom curve page.
		/// </summary>
		void OnClickPersionalEQ(object sender, EventArgs e)
        {
			MessagingCenter.Send<MainPageTwo>(this, ClickPersionalEQ);
		}
	}
}
