/*
 * Draws an interactive equaliser curve on a SkiaSharp canvas in landscape and lets the user edit
 * it by touch and by slider. Each node in listNodes becomes a CustomBall. Its height comes from
 * gain, its horizontal place from a logarithmic frequency axis and its width from q. The balls are
 * built lazily during paint, so clearing customBalls and invalidating the canvas is how handlers
 * force a rebuild from the nodes. Paint draws the grid, sums one Gaussian bump per ball into
 * listPoints, strokes the curve and then draws the balls on top. Dragging or moving the slider
 * maps ball state back into the focused node and sends it through App.deviceController, and
 * leaving the page saves changes and restores portrait.
 */
namespace Zalvito
{
    using Data;
    using Libs;
    using Net.Galvonix.UI;
    using SkiaSharp;
    using SkiaSharp.Views.Forms;
    using System;
    using System.Collections.Generic;
    using Xamarin.Essentials;
    using Xamarin.Forms;

    public partial class CustomPage : ContentPage
    {
        /// <summary>
        /// Bounds of a ball's q on the canvas scale. GetCurvePath uses minQ + maxQ - q as the
        /// bump's standard deviation in hundreds of pixels, so q = maxQ gives a peak about 6.6
        /// pixels wide and q = minQ one about 220 pixels wide.
        /// </summary>
        public static float minQ = 0.066f;
        public static float maxQ = 2.2f;
        public static float zoomRateQ = 3.6363635f;
        public static float DefaultQ = 1.5f;

        /// <summary>
        /// Backs a bindable property; the setter raises PropertyChanged only when the value really
        /// changes.
        /// </summary>
        private bool isShowSlider;
        public bool IsShowSlider
        {
            get { return isShowSlider; }
            set
            {
                if (isShowSlider != value)
                {
                    isShowSlider = value;
                    OnPropertyChanged("IsShowSlider");
                }
            }
        }


        public string PersonalizeCurve
        {
            get { return AppResources.PersonalizeCurve; }
        }

        public string Reset
        {
            get { return AppResources.Reset; }
        }


        private double sliderValue;

        /// <summary>
        /// Slider position from 0 to 1, set on press from the focused ball's q so the slider starts
        /// where that ball is. Unlike the other setters, it raises PropertyChanged even when the
        /// value is unchanged.
        /// </summary>
        public double SliderValue
        {
            get { return sliderValue; }
            set
            {
                sliderValue = value;
                OnPropertyChanged("SliderValue");
            }
        }

        /// <summary>
        /// Text such as "Q:4.50", written by OnSliderValueChanged.
        /// </summary>
        private string qValue = "";
        public string QValue
        {
            get {return qValue;}
            set{
                if(qValue != value)
                {
                    qValue = value;
                    OnPropertyChanged("QValue");
                }
            }
        }

        private int canvasWidth;
        private int canvasHight;

        /// <summary>
        /// Margin in pixels around the plot area; the curve, the grid and dragged balls are kept
        /// inside it.
        /// </summary>
        private float gap = DensityUtils.dp2px(24);
        /// <summary>
        /// One ball per equaliser node, built only when the list is empty; ball indices match
        /// listNodes indices.
        /// </summary>
        private List<CustomBall> customBalls = new List<CustomBall>();
        /// <summary>
        /// -1 means no ball is focused, and handlers check for it before indexing customBalls.
        /// </summary>
        private int curFocusBallIndex = -1;
        private readonly int[] freqList = new int[5] { 100, 315, 1000, 3150, 10000 };
        /// <summary>
        /// Drag anchor: finger position and ball position at the last handled touch. They are
        /// refreshed after each move, so each drag step is applied relative to the previous one.
        /// </summary>
        private float lastPressY;
        private float lastPressBallTopY;
        private float lastPressX;
        private float lastPressBallTopX;
        /// <summary>
        /// One point per pixel column of the plot, holding the summed offset of all balls at that
        /// column, in pixels above the horizontal centre line.
        /// </summary>
        private List<SKPoint> listPoints = new List<SKPoint>();
        /// <summary>
        /// Nodes of the current equaliser mode, read when the page is created; ball edits are
        /// written straight into these node objects.
        /// </summary>
        private List<Data.Node> listNodes = App.device.CurEqMode.listNodes;

        public CustomPage()
        {
            InitializeComponent();

            // Rotation is allowed while this page is open and is switched off again in DoBack.
            App.canRotate = true;
            // Makes the page its own binding source for IsShowSlider, SliderValue, QValue and the
            // two label strings.
            this.BindingContext = this;

            App.deviceController.SelectMode();

            DependencyService.Get<IOrientationHandler>().ForceLandscape();

            // Clearing the balls makes the next paint rebuild them from listNodes, and it also
            // drops any focus and hides the slider.
            MessagingCenter.Subscribe<CurveTestResultPage>(this, CurveTestResultPage.UseCurveTestResult, (sender) => {
                curFocusBallIndex = -1;
                IsShowSlider = false;
                customBalls.Clear();
                canvasView.InvalidateSurface();
            });

            // One-shot timer, since OnTimer returns false. After 0.2 seconds it clears the balls
            // so they are rebuilt at the canvas size then in force, because InitBall places them
            // from the size at build time and the page has just asked for landscape.
            Device.StartTimer(TimeSpan.FromSeconds(0.2), OnTimer);

            // The Android back press only saves device changes here; this handler does not restore
            // portrait or pop the page as DoBack does.
            MessagingCenter.Subscribe<IActivityUtil>(this, App.AndroidOnBackPressed, (sender) =>
            {

                App.deviceController.SaveChanges();
            });
        }

        private bool OnTimer() {
            customBalls.Clear();
            canvasView.InvalidateSurface();
            return false;
        }

        /// <summary>
        /// A page loses its parent when it is popped: it is closed for good, so it drops the
        /// subscriptions the constructor made.
        /// </summary>
        protected override void OnParentSet()
        {
            base.OnParentSet();
            if (Parent == null)
            {
                MessagingCenter.Unsubscribe<CurveTestResultPage>(this, CurveTestResultPage.UseCurveTestResult);
                MessagingCenter.Unsubscribe<IActivityUtil>(this, App.AndroidOnBackPressed);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Resuming the app forces landscape again. The subscription lasts only while the page
            // is shown, matching the unsubscribe in OnDisappearing.
            MessagingCenter.Subscribe<App>(this, App.OnResumeStr, (sender) =>
            {
                DependencyService.Get<IOrientationHandler>().ForceLandscape();

            });

        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            MessagingCenter.Unsubscribe<App>(this, App.OnResumeStr);

        }


        protected void OnCanvasViewPaint(object sender, SKPaintSurfaceEventArgs args)
        {
            SKImageInfo info = args.Info;
            SKSurface surface = args.Surface;
            SKCanvas canvas = surface.Canvas;

            canvasWidth = info.Width;
            canvasHight = info.Height;
            // A canvas of three pixels or less is skipped entirely; the balls are then not built,
            // so touches find nothing to focus.
            if (canvasWidth <= 3)
            {
                return;
            }
            canvas.Clear();

            float customCanvasWidth = canvasWidth - gap * 2;
            float customCanvasHight = canvasHight - gap * 2;

            using SKPaint paint = new SKPaint
            {
                Style = SKPaintStyle.StrokeAndFill,
                IsAntialias = true,
                StrokeWidth = DensityUtils.dp2px(1),
                StrokeCap = SKStrokeCap.Round
            };

            // Order matters. InitBall needs the canvas size stored above, GetCurvePath sets each
            // ball centre that DrawBall uses, and the balls are drawn last so they sit over the
            // curve.
            DrawBg(canvas, paint);

            InitBall(customCanvasWidth);
            GetCurvePath(canvas);
            DrawCurvePath(canvas);

            DrawBall(canvas, paint);
        }

        /// <summary>
        /// Evaluates each ball's bump v = exp(-(dx/100)^2 / (2 s^2)), where dx is the pixel
        /// distance from the ball's translationX and s = minQ + maxQ - q, over every pixel column
        /// from gap to canvasWidth - gap. The first ball creates the points and each later ball
        /// adds to them. The canvas argument is not used, so TouchMove passes null.
        /// </summary>
        private void GetCurvePath(SKCanvas canvas)
        {
            using SKPath path = new SKPath();
            listPoints.Clear();

            for (int index = 0; index < customBalls.Count; index++)
            {
                CustomBall curBall = customBalls[index];

                int pointIndex = 0;
                for (float x = (int)gap; x < canvasWidth - gap; x++)
                {
                    double curX = x / 100f;
                    double ballCenterX = curBall.translationX / 100f;
                    // For example, a node q of 1 gives ball q 1.133 and so s = 1.133; at 113
                    // pixels from the centre the exponent is -0.5, so v is about 0.61 of the peak.
                    double v = Math.Exp(-Math.Pow(curX - ballCenterX, 2) / (2 * Math.Pow(minQ + maxQ - curBall.q, 2)));
                    float pointOfX = x;
                    // A ball's own centre uses only its own bump, not the sum with its neighbours,
                    // so the ball sits on its bump's peak while the drawn curve may pass above or
                    // below it.
                    float pointOfY = canvasHight / 2 - (float)(curBall.topY * v);
                    // The column within one pixel of translationX fixes the ball centre; if
                    // translationX lies outside the scanned columns, the centre keeps its previous
                    // value.
                    if (x >= curBall.translationX && x < curBall.translationX + 1)
                    {
                        curBall.centerX = pointOfX;
                        curBall.centerY = pointOfY;
                    }

                    // Columns are visited in the same order for every ball, so pointIndex lines
                    // each ball's value up with the first ball's point for the same x.
                    if (index == 0)
                    {
                        listPoints.Add(new SKPoint(pointOfX, (float)(curBall.topY * v)));
                    }
                    else
                    {
                        SKPoint skPoint = listPoints[pointIndex];
                        skPoint.Y = skPoint.Y + (float)(curBall.topY * v);
                        listPoints[pointIndex] = skPoint;
                    }
                    pointIndex++;
                }
            }
        }

        /// <summary>
        /// Draws 15 thin grey curves at 1/15, 2/15 and so on up to 15/15 of the summed offset. They
        /// fan out from the centre line and shade the area under the curve. The thick orange curve
        /// at the full offset comes last. Y is canvasHight / 2 minus the offset, so positive gain
        /// is drawn upward.
        /// </summary>
        private void DrawCurvePath(SKCanvas canvas)
        {
            using SKPaint paint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = DensityUtils.dp2px(1),
                IsAntialias = true,
                Color = SKColor.Parse("#655F5F")
            };
            int pathCount = 15;
            using SKPath tmpPath = new SKPath();
            for (int j = 1; j <= pathCount; j++)
            {
                tmpPath.Reset();
                for (int k = 0; k < listPoints.Count; k++)
                {
                    SKPoint pos = listPoints[k];
                    float curY = pos.Y / pathCount * j;
                    if (k == 0)
                    {
                        tmpPath.MoveTo(pos.X, canvasHight / 2 - curY);
                    }
                    else
                    {
                        tmpPath.LineTo(pos.X, canvasHight / 2 - curY);
                    }
                }
                canvas.DrawPath(tmpPath, paint);
            }

            using SKPaint mainPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                IsAntialias = true,
                StrokeWidth = DensityUtils.dp2px(4),
                Color = SKColor.Parse("#FF704F")
            };
            using SKPath mainPath = new SKPath();

            for (int k = 0; k < listPoints.Count; k++)
            {
                SKPoint pos = listPoints[k];
                if (k == 0)
                {
                    mainPath.MoveTo(pos.X, canvasHight / 2 - pos.Y);
                }
                else
                {
                    mainPath.LineTo(pos.X, canvasHight / 2 - pos.Y);
                }
            }
            canvas.DrawPath(mainPath, mainPaint);
        }

        /// <summary>
        /// Draws the focused ball in red and the others in white, at the centres GetCurvePath has
        /// just set.
        /// </summary>
        private void DrawBall(SKCanvas canvas, SKPaint paint)
        {
            float customCanvasWidth = canvasWidth - gap * 2;
            paint.Style = SKPaintStyle.StrokeAndFill;
            for (int index = 0; index < customBalls.Count; index++)
            {
                CustomBall ball = customBalls[index];
                paint.Color = curFocusBallIndex == index ? SKColor.Parse("#FF0000") : SKColor.Parse("#FFFFFF");
                canvas.DrawCircle(ball.centerX, ball.centerY, ball.radius, paint);
            }
        }

        /// <summary>
        /// Builds the balls from the first MyDevice.MAX_EQ_NODE_COUNT nodes. It returns at once if
        /// balls already exist, so clearing customBalls is the only way to make it read the nodes
        /// again.
        /// </summary>
        private void InitBall(float customCanvasWidth)
        {
            if (customBalls.Count > 0)
            {
                return;
            }
            //initial customBall
            for (int i = 1; i <= MyDevice.MAX_EQ_NODE_COUNT; i++)
            {
                Data.Node node = listNodes[i - 1];
                // Gain of plus or minus 12 dB spans the half-height of the plot: with canvasHight
                // 400 and gap 24, a 6 dB node rises 88 pixels. The x axis covers three decades
                // from 20 Hz, so 1000 Hz lands at log10(50) / 3, about 0.57 of canvasWidth.
                CustomBall customBall = new CustomBall
                {
                    topY = node.gain / 12 * (canvasHight / 2f - gap),
                    translationX = (float)(Math.Log10(node.freq / 20f) / 3 * canvasWidth)
                };
                // Device q is split at 1. The range 0.25 to 1 maps linearly to 0 to 0.5, and 1 to
                // 8 maps to 0.5 to 1. For example q = 1 gives 0.5, so the ball q is 0.066 + 2.134
                // * 0.5 = 1.133, while q = 8 gives 1, the narrowest bump.
                double zoomRate = node.q > 1 ? (node.q - 1) / 7.0f * 0.5f + 0.5f : (node.q - 0.25f) / 0.75f * 0.5f;
                customBall.q = (float)(minQ + (maxQ - minQ) * zoomRate);
                customBalls.Add(customBall);
            }
        }

        /// <summary>
        /// Fills the plot area and draws five horizontal lines at quarter heights labelled 12, 6,
        /// 0, -6 and -12 dB. It also draws vertical lines at 100 Hz, 1 kHz and 10 kHz on the same
        /// log axis as InitBall, lines at both plot edges and faint minor lines every 18 dp.
        /// </summary>
        private void DrawBg(SKCanvas canvas, SKPaint paint)
        {
            float customCanvasWidth = canvasWidth - gap * 2;
            float customCanvasHight = canvasHight - gap * 2;

            //draw background
            paint.Color = SKColor.Parse("#262424");
            canvas.DrawRect(gap, gap, canvasWidth - 2 * gap, canvasHight - 2 * gap, paint);


            paint.Style = SKPaintStyle.Stroke;
            paint.TextSize = DensityUtils.sp2px(10);
            paint.TextAlign = SKTextAlign.Center;

            for (int i = 0; i < 5; i++)
            {
                float curY = customCanvasHight / 4 * i + gap;
                SKFontMetrics fontMetrics = paint.FontMetrics;
                // Half of Top plus Bottom is the offset from the baseline to the text's vertical
                // middle; subtracting it centres each label on its grid line.
                float fontHeight = fontMetrics.Top / 2f + fontMetrics.Bottom / 2f;
                float yHeight = curY - fontHeight;
                SKPoint position = new SKPoint(DensityUtils.dp2px(8), yHeight);
                paint.Color = SKColor.Parse("#8F8C93");
                canvas.DrawText((12 - i * 6).ToString(), position, paint);
                paint.Color = SKColor.Parse("#363435");
                canvas.DrawLine(gap, curY, canvasWidth - gap, curY, paint);
            }

            //draw vertical line
            string[] tips = new string[] {"100", "1k", "10k" };
            float[] freqList = new float[] { 100f, 1000f, 10000f };
            //draw left vertical line
            canvas.DrawLine(gap, gap, gap, canvasHight - gap, paint);

            for (int i = 0; i < 3; i++)
            {
                SKFontMetrics fontMetrics = paint.FontMetrics;
                float fontHeight = DensityUtils.dp2px(8) - (fontMetrics.Top / 2f + fontMetrics.Bottom / 2f);
                // Uses the same axis as InitBall, so a ball at 1000 Hz sits on the 1k line; the
                // label is drawn near the top edge of the canvas, above the plot.
                float xWidth = (float)(Math.Log10(freqList[i] / 20) / 3 * canvasWidth);
                SKPoint position = new SKPoint(xWidth, fontHeight);
                //draw tip
                paint.Color = SKColor.Parse("#8F8C93");
                canvas.DrawText(tips[i], position, paint);
                //draw line
                paint.Color = SKColor.Parse("#363435");
                canvas.DrawLine(xWidth, gap, xWidth, canvasHight - gap, paint);
            }

            //draw right vertical line
            float rVerticalLineX = canvasWidth - gap;
            canvas.DrawLine(rVerticalLineX, gap, rVerticalLineX, canvasHight - gap, paint);



            //draw minor vertical line
            paint.Color = SKColor.Parse("#44363435");
            // Number of 18 dp steps that fit in the plot width; lines are drawn only at the inner
            // steps, starting one step in from the left edge.
            int minorSpaceCount = (int)(customCanvasWidth / DensityUtils.dp2px(18));
            for (int i = 1; i < minorSpaceCount; i++)
            {
                float curX = DensityUtils.dp2px(18) * i + gap;
                canvas.DrawLine(curX, gap, curX, canvasHight - gap, paint);
            }
        }

        /// <summary>
        /// A press focuses a ball and records the drag anchor, a move drags it, and a release or
        /// cancel applies the last move and sends the focused node to the device.
        /// </summary>
        private void OnTouchEffectAction(object sender, TouchActionEventArgs args)
        {
            Xamarin.Forms.Point point = args.Location;
            // Touch positions arrive in view units and are scaled to canvas pixels so they can be
            // compared with ball centres.
            float x = ConvertToPixel((float)point.X);
            float y = ConvertToPixel((float)point.Y);
            CustomBall curFocusBall = null;
            if (curFocusBallIndex != -1)
            {
                curFocusBall = customBalls[curFocusBallIndex];
            }
            switch (args.Type)
            {
                case TouchActionType.Pressed:
                    // Picks the nearest ball, and it is focused only if it lies within
                    // CustomBall.touchRadius. Before a repaint rebuilds the balls there are none,
                    // and nothing is focused.
                    int minRadiusBallIndex = 0;
                    for (int index = 0; index < customBalls.Count; index++)
                    {
                        CustomBall ball = customBalls[index];
                        ball.distanceFromTouch = DistanceOf(x, y, ball.centerX, ball.centerY);

                        if (index != 0 && ball.distanceFromTouch < customBalls[minRadiusBallIndex].distanceFromTouch)
                        {
                            minRadiusBallIndex = index;
                        }

                    }
                    if (customBalls.Count > 0 && customBalls[minRadiusBallIndex].distanceFromTouch <= CustomBall.touchRadius)
                    {
                        curFocusBallIndex = minRadiusBallIndex;
                        IsShowSlider = true;
                        curFocusBall = customBalls[minRadiusBallIndex];
                        curFocusBall.isCanMove = true;
                        lastPressY = y;
                        lastPressBallTopY = curFocusBall.topY;
                        lastPressX = x;
                        lastPressBallTopX = curFocusBall.translationX;
                        SliderValue = (curFocusBall.q - minQ) / (maxQ - minQ);
                    }
                    else
                    {
                        curFocusBallIndex = -1;
                        IsShowSlider = false;
                    }
                    break;
                case TouchActionType.Moved:
                    if (curFocusBallIndex != -1)
                    {
                        TouchMove(curFocusBall, x, y);
                    }
                    break;
                case TouchActionType.Released:
                case TouchActionType.Cancelled:
                    //stop moving
                    if (curFocusBallIndex != -1)
                    {
                        // The final position is applied before the node is sent, so the device
                        // gets the value at the point where the finger lifted.
                        TouchMove(curFocusBall, x, y);
                        curFocusBall.isCanMove = false;
                        // During a drag, only release or cancel writes to the device; Moved
                        // updates the node in memory only.
                        App.deviceController.WriteNode(App.device.CurEqIndex, curFocusBallIndex);
                    }
                    break;
            }
            // Keeps lastPressX following the finger once it has moved more than 3 pixels; after a
            // handled move, TouchMove has already set it to x.
            if (Math.Abs(x - lastPressX) > 3)
            {
                lastPressX = x;
            }
        }

        /// <summary>
        /// Moves the ball by the finger's change since the last event and repaints. It then
        /// converts the ball back into the node's frequency, q and gain and shows them on the
        /// labels.
        /// </summary>
        private void TouchMove(CustomBall curFocusBall, float curX, float curY)
        {
            if (curFocusBall.isCanMove)
            {
                // Works in screen y. The ball's peak at canvasHight / 2 - topY is shifted by the
                // finger's change and clamped into the plot, so dragging down 10 pixels lowers
                // topY by 10.
                float newY = InRangeOf(canvasHight / 2 - (lastPressBallTopY - (curY - lastPressY)), gap, canvasHight - gap);
                curFocusBall.topY = canvasHight / 2 - newY;

                // Horizontal position is clamped to the plot edges, so the frequency stays between
                // the values at gap and at canvasWidth - gap.
                curFocusBall.translationX = InRangeOf(lastPressBallTopX + (curX - lastPressX), gap, canvasWidth - gap);

                lastPressY = curY;
                lastPressBallTopY = curFocusBall.topY;
                lastPressX = curX;
                lastPressBallTopX = curFocusBall.translationX;
            }
            canvasView.InvalidateSurface();
            // The repaint may come later; the curve pass places the ball's centre now, so the
            // values below follow this move.
            GetCurvePath(null);

            Data.Node node = listNodes[curFocusBallIndex];
            // Inverse of the axis in InitBall. It reads centerX as set by the curve pass above
            // rather than translationX.
            node.freq = (int)(20 * Math.Pow(10, (3 * curFocusBall.centerX / canvasWidth)));

            double zoomRate = (curFocusBall.q - minQ) / (maxQ - minQ);
            // Inverse of the split in InitBall: a ball zoom rate of 0.5 gives q 1, 1 gives 8, and
            // 0 gives 0.25.
            double valueQ = zoomRate >= 0.5 ? (1 + 7 * (zoomRate - 0.5) / 0.5) : (0.25 + 0.75 * zoomRate / 0.5);
            node.q = (float)valueQ;

            // Inverse of topY in InitBall, taken from the bump's peak height; a centre at gap, the
            // top of the plot, gives +12 dB.
            node.gain = (canvasHight / 2 - curFocusBall.centerY) / (canvasHight / 2f - gap) * 12;

            ShowValueText(node);
        }

        private void ShowValueText(Data.Node node) {

            freq.IsVisible = true;
            gain.IsVisible = true;

            // Frequency is shown as an integer. Gain gets an explicit plus sign when positive and
            // one decimal, as in "+3.5dB".
            string strFreq = node.freq + " HZ";

            string strGain = node.gain > 0 ? "+" : "";

            strGain += string.Format("{0:0.0}", node.gain) + "dB";

            freq.Text = strFreq;
            gain.Text = strGain;
        }

        private float InRangeOf(float v, float min, float max)
        {
            return Math.Min(Math.Max(v, min), max);
        }

        private float DistanceOf(float x1, float y1, float x2, float y2)
        {
            return (float)Math.Sqrt(Math.Pow(x1 - x2, 2) + Math.Pow(y1 - y2, 2));
        }

        /// <summary>
        /// Scales by the ratio of canvas pixels to view units; with a 2000-pixel canvas in a
        /// 1000-unit view, a touch at 100 becomes 200.
        /// </summary>
        private float ConvertToPixel(float units)
        {
            return (float)(canvasView.CanvasSize.Width * units / canvasView.Width);
        }

        private void OnClickBack(object sender, EventArgs e)
        {
            DoBack();
        }

        /// <summary>
        /// Saves before leaving, turns rotation off again and restores portrait before popping this
        /// modal page.
        /// </summary>
        private void DoBack()
        {
            App.deviceController.SaveChanges();
            App.canRotate = false;
            DependencyService.Get<IOrientationHandler>().ForcePortrait();
            Navigation.PopModalAsync();
        }

        /// <summary>
        /// Clears the balls and the focus so the next paint rebuilds them from the nodes, then
        /// resets the current customised mode on the device object and writes the whole mode.
        /// </summary>
        private void OnClickReset(object sender, EventArgs e)
        {
            customBalls.Clear();
            curFocusBallIndex = -1;
            canvasView.InvalidateSurface();
            IsShowSlider = false;
            App.device.resetCurCustomizeMode();
            App.deviceController.WriteEqMode(App.device.CurEqIndex);
        }

        private void OnClickEar(object sender, EventArgs e)
        {
            Navigation.PushModalAsync(new CurveTestResultPage());
        }

        private void OnClickCurveTest(object sender, EventArgs e)
        {
            Navigation.PushModalAsync(new CurveTestPage());
        }

        /// <summary>
        /// Uses the slider position from 0 to 1 directly as the ball's zoom rate. For example, 0.75
        /// sets ball q to 1.6665 and node q to 4.5, shown as "Q:4.50". Each change is written to
        /// the device at once.
        /// </summary>
        private void OnSliderValueChanged(object sender, ValueChangedEventArgs e)
        {
            if (curFocusBallIndex != -1)
            {
                float zoomRate = (float)e.NewValue;
                customBalls[curFocusBallIndex].q = minQ + (maxQ - minQ) * zoomRate;
                // The device-scale q, using the same two-part mapping as TouchMove.
                double valueQ = zoomRate >= 0.5 ? (1 + 7 * (zoomRate - 0.5) / 0.5) : (0.25 + 0.75 * zoomRate / 0.5);
                listNodes[curFocusBallIndex].q = (float)valueQ;
                QValue = "Q:" + string.Format("{0:0.00}", valueQ);

                canvasView.InvalidateSurface();
                App.deviceController.WriteNode(App.device.CurEqIndex, curFocusBallIndex);
            }
        }
    }
}
