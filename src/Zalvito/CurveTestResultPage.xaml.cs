/*
 * Shows the result of a curve test as a chart, drawn with SkiaSharp from the canvas paint handler.
 * The chart has the golden curve and, once a test has been run, the test curve. Each curve's nodes
 * become balls, and each ball adds a Gaussian bump. The bumps are summed pixel by pixel into a
 * shared point list, which the drawing step reads straight after. Right after a test, a level
 * overlay grades the result. Confirm saves the test gains to preferences and to the current EQ
 * mode, notifies subscribers, writes the device and closes the modal page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Net.Galvonix.UI;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Zalvito.Data;

namespace Zalvito
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CurveTestResultPage : ContentPage
    {
        /// <summary>
        /// Canvas pixel size, refreshed on every paint and read by the helpers that build and draw
        /// the curves; zero until the first paint.
        /// </summary>
        private int canvasWidth;
        private int canvasHight;
        /// <summary>
        /// Message key sent on Confirm so subscribers learn the saved test result is to be used.
        /// </summary>
        public static readonly string UseCurveTestResult = "UseCurveTestResult";

        /// <summary>
        /// Localized captions for XAML bindings, which resolve against this page because the
        /// constructor sets it as the BindingContext.
        /// </summary>
        public string CurveTestResultTitle
        {
            get { return AppResources.CurveTestResultTitle; }
        }

        public string Reset
        {
            get { return AppResources.Reset; }
        }

        public string Confirm
        {
            get { return AppResources.Confirm; }
        }

        public string GoldenCurve
        {
            get { return AppResources.GoldenCurve; }
        }

        public string TestCurve
        {
            get { return AppResources.TestCurve; }
        }
        /// <summary>
        /// Margin in pixels between the canvas edge and the plot on every side; the plot spans gap
        /// to canvasWidth - gap horizontally.
        /// </summary>
        float gap = DensityUtils.dp2px(24);
        /// <summary>
        /// Balls for the test curve, built on the first draw and reused, so they keep the canvas
        /// size of that first paint.
        /// </summary>
        List<CustomBall> customBalls = new List<CustomBall>();
        /// <summary>
        /// Bounds for the bump width in GetCurvePath: the Gaussian spread is minQ + maxQ - q, so a
        /// larger q gives a narrower bump; with q = 0.1 the spread is 0.93, about 93 pixels.
        /// </summary>
        static float minQ = 0.03f, maxQ = 1;
        /// <summary>
        /// Divides node Q before it reaches a ball: 0.8 / 8 gives 0.1.
        /// </summary>
        public static float zoomRateQ = 8;

        /// <summary>
        /// Shared buffer of summed curve heights, one per pixel column; GetCurvePath overwrites it
        /// and DrawCurvePath reads it, so each curve must be built and drawn back to back.
        /// </summary>
        List<SKPoint> listPoints = new List<SKPoint>();
        List<CustomBall> goldenCurveBalls = new List<CustomBall>();
        /// <summary>
        /// Built in the constructor; the first node's Q also sets the Q of every ball, test balls
        /// included.
        /// </summary>
        List<Node> goldenNodes = new List<Node>();
        string goldenColor = "#696969";// 金曲线颜色
        public static readonly float TestResultDefaultQ = 0.8f;
        /// <summary>
        /// Grades ordered best (index 0) to worst (index 3), as CalcLevel picks them by index.
        /// </summary>
        List<Level> levelList;

        public CurveTestResultPage()
        {
            InitializeComponent();
            BindingContext = this;
            InitGoldenNodes();
            // Must run before JudgeShowLevel, which may call CalcLevel and index into levelList.
            InitLevelList();
            JudgeShowLevel();
        }

        void JudgeShowLevel()
        {
            // The flag is cleared once read, so the overlay appears only on the first visit after
            // a fresh test, not when the page is opened again.
            if (App.isTestCurveJustNow)
            {
                App.isTestCurveJustNow = false;// 重置
                levelView.IsVisible = true;
                levelView.CurLevel = CalcLevel();
            }
            else
            {
                levelView.IsVisible = false;
            }
        }

        /// <summary>
        /// Each entry scores 100 minus ten times the difference computed below, clamped to 0..100,
        /// and the average picks the grade: 90 or more gives levelList[0], 70 to below 90 gives
        /// [1], 50 to below 70 gives [2], below 50 gives [3]. Example: a difference of 1.5 scores
        /// 85, and an average of 85 lands in [1].
        /// </summary>
        Level CalcLevel()
        {
            float sum = 0;
            for (int i = 0; i < App.goldenCurveResultsNum.Length; i++)
            {
                float diff = App.gainList[i] - App.goldenCurveResultsNum.Length;
                float percent = 100 - diff * 10;
                sum += Math.Max(Math.Min(100, percent), 0);
            }
            // With an empty array this is 0 / 0, which is NaN for floats; every comparison below
            // is then false and the best grade is returned.
            float avg = sum / App.goldenCurveResultsNum.Length;
            Level level = null;
            if (avg < 50)
            {
                level = levelList[3];
            }
            else if (avg < 70)
            {
                level = levelList[2];
            }
            else if (avg < 90)
            {
                level = levelList[1];
            }
            else
            {
                level = levelList[0];
            }
            // The score is written onto the shared Level instance in levelList, replacing any
            // earlier score; the float is formatted with the current culture.
            level.Score = avg + "%";
            return level;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // While the page is visible, an app resume forces landscape again; OnDisappearing
            // removes the subscription so the handler is not kept after the page leaves.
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

        /// <summary>
        /// 初始化等级列表
        /// </summary>
        void InitLevelList()
        {
            // Each entry holds a title, an image, a threshold text and a description; order
            // matters because CalcLevel picks by index.
            this.levelList = new List<Level>
            {
                new Level(AppResources.Level1Title,"level_01.png","90%",AppResources.Level1Desc),
                new Level(AppResources.Level2Title,"level_02.png","70%",AppResources.Level2Desc),
                new Level(AppResources.Level3Title,"level_03.png","50%",AppResources.Level3Desc),
                new Level(AppResources.Level4Title,"level_04.png","45%",AppResources.Level4Desc)
            };
        }

        void Handle_ClickBtnEvent(object sender, Level e)
        {
            // Dismisses the level overlay when its button event fires.
            levelView.IsVisible = false;
        }

        /// <summary>
        /// 按返回按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnClickBack(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
        }

        /// <summary>
        /// 重置按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnClickReset(object sender, EventArgs e)
        {
            // Closes this result page and opens a fresh test page; neither navigation call is
            // awaited.
            Navigation.PopModalAsync();
            Navigation.PushModalAsync(new CurveTestPage());
        }

        /// <summary>
        /// 弹出测试指引页面
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnClickInfo(object sender, EventArgs e)
        {
            Navigation.PushModalAsync(new CurveTestInfoPage());
        }

        /// <summary>
        /// 确认按钮
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void OnClickConfirm(object sender, EventArgs e)
        {
            // Confirm does nothing unless exactly five test nodes exist.
            if (App.testNodes.Count != 5)
            {
                return;
            }
            // Preferences and the rebuilt EQ nodes are in place before subscribers are notified
            // and the device is written.
            SaveTestResultParams();
            SaveTestGains();
            MessagingCenter.Send(this, UseCurveTestResult);
            App.deviceController.WriteEqMode(App.device.CurEqIndex); // 对设备写参数（写死当前EQ Mode为自定义）
            Navigation.PopModalAsync();
        }
        void SaveTestResultParams()
        {
            // Builds a comma-separated list of test node gains, e.g. 1.5,-2,0,3,4; the invariant
            // culture keeps the decimal point a dot so it cannot clash with the comma separator.
            string str = "";
            for (int i = 0; i < App.testNodes.Count; i++)
            {
                if (i == 0)
                {
                    str = App.testNodes[i].gain.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    str += ("," + App.testNodes[i].gain.ToString(CultureInfo.InvariantCulture));
                }
            }
            Preferences.Set(App.TestResultParamsStr, str);
        }

        void SaveTestGains()
        {
            // The current EQ mode's nodes are replaced outright, one per entry of App.gainList, so
            // App.freqList needs at least as many entries.
            App.device.CurEqMode.listNodes.Clear();
            string str = "";
            for (int i = 0; i < App.gainList.Count; i++)
            {
                if (i == 0)
                {
                    str = App.gainList[i].ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    str += ("," + App.gainList[i].ToString(CultureInfo.InvariantCulture));
                }
                // Node numbers are 1-based and the frequency is truncated to int; every node gets
                // CustomPage.DefaultQ, not the golden Q.
                App.device.CurEqMode.listNodes.Add(new Node(i + 1, (int)App.freqList[i], App.gainList[i], CustomPage.DefaultQ));
            }
            // Stored in the same comma format as SaveTestResultParams.
            Preferences.Set(App.TestGainsStr, str);
        }

        protected void OnCanvasViewPaint(object sender, SKPaintSurfaceEventArgs args)
        {
            SKImageInfo info = args.Info;
            SKSurface surface = args.Surface;
            SKCanvas canvas = surface.Canvas;
            canvasWidth = info.Width;
            canvasHight = info.Height;
            // Tiny or unset surfaces are skipped so the size arithmetic below never runs on a
            // degenerate canvas.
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
            //画背景框
            DrawBg(canvas, paint);
            DrawGoldenCurve(canvas, customCanvasWidth);
            // The test curve is drawn only once App.hadTestCurve is set.
            if (App.hadTestCurve)
            {
                DrawTestCurve(canvas, customCanvasWidth);
            }
        }

        /// <summary>
        /// 画金曲线
        /// </summary>
        /// <param name="canvas"></param>
        void DrawGoldenCurve(SKCanvas canvas, float customCanvasWidth)
        {
            // Balls are built only on the first call; the path is recomputed on every paint into
            // listPoints and drawn right after.
            InitBall(customCanvasWidth, true);
            GetCurvePath(canvas, true);
            DrawCurvePath(canvas, true);
        }

        /// <summary>
        /// 画测试曲线
        /// </summary>
        /// <param name="canvas"></param>
        void DrawTestCurve(SKCanvas canvas, float customCanvasWidth)
        {
            InitBall(customCanvasWidth, false);
            GetCurvePath(canvas, false);
            DrawCurvePath(canvas, false);
        }

        void InitGoldenNodes()
        {
            for (int i = 0; i < 5; i++)
            {
                // Maps a result value to a gain as (value - 40) * 0.3, so 50 gives 3 and 40 gives
                // 0. Only the first five entries of App.goldenCurveResultsNum and App.freqList are
                // read, so both need at least five.
                float gain = (App.goldenCurveResultsNum[i] - 40) / (20.0f / 6);
                goldenNodes.Add(new Node(i + 1, (int)App.freqList[i], gain, TestResultDefaultQ));
            }
        }

        /// <summary>
        /// 使用球的运动轨迹到曲线图
        /// </summary>
        /// <param name="canvas"></param>
        /// <param name="isGoldenCurve"></param>
        void GetCurvePath(SKCanvas canvas, bool isGoldenCurve)
        {
            using SKPath linePath = new SKPath();
            // Cleared so the first ball can append one point per pixel column; later balls add
            // onto the same indexes.
            listPoints.Clear();
            List<CustomBall> balls = isGoldenCurve ? goldenCurveBalls : customBalls;
            for (int j = 0; j < balls.Count; j++)
            {//球的个数判断
                CustomBall b = balls[j];
                int index = 0;
                // Walks every pixel column of the plot from gap to canvasWidth - gap; each ball
                // walks the same columns, so index lines up across balls.
                for (float i = (int)gap; i < canvasWidth - gap; i++)
                {// 从左到右遍历每个像素点的高度
                    // Distance from the ball's centre in hundreds of pixels, fed into a Gaussian
                    // of spread minQ + maxQ - q. Example: topY 100, centre 300, q 0.1: column 300
                    // gets height 100, column 393 gets 100 * exp(-0.5), about 61.
                    double x = ((i / 100) - (b.translationX / 100));

                    double y = Math.Exp(-Math.Pow(x, 2) / (2 * (Math.Pow((minQ + maxQ - b.q), 2))));
                    float pointOfX = i;
                    float pointOfY = canvasHight / 2 - (float)(b.topY * y);
                    // The column within one pixel of the ball's centre records the ball's screen
                    // position, using this ball's own height rather than the summed one.
                    if (i >= b.translationX && i < b.translationX + 1)
                    {
                        b.centerX = pointOfX;
                        b.centerY = pointOfY;
                    }
                    if (j == 0)
                    {//第一个球，形成整条线的第一段
                        // listPoints holds heights above the centre line, not screen Y;
                        // DrawCurvePath converts with canvasHight / 2 - Y.
                        listPoints.Add(new SKPoint(pointOfX, (float)(b.topY * y)));
                    }
                    else
                    {//之后的球增幅
                        // SKPoint is a struct, so it is copied out, changed and stored back.
                        var point = listPoints[index];
                        point.Y += (float)(b.topY * y);
                        listPoints[index] = point;
                    }
                    index++;
                }
            }
        }

        /// <summary>
        /// 画曲线path
        /// </summary>
        /// <param name="canvas"></param>
        /// <param name="isGoldenCurve"></param>
        void DrawCurvePath(SKCanvas canvas, bool isGoldenCurve)
        {
            using SKPaint paint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = DensityUtils.dp2px(1),
                IsAntialias = true,
                PathEffect = SKPathEffect.CreateDash(new[] { DensityUtils.dp2px(6), DensityUtils.dp2px(6) }, DensityUtils.dp2px(6)),
                StrokeCap = SKStrokeCap.Round,
            };

            // Dashed paint for the shadow copies; this colour is replaced per copy below.
            paint.Color = isGoldenCurve ? SKColor.Parse(goldenColor) : SKColor.Parse("#655F5F");

            //画多条连续曲线
            int count = 5;
            using SKPath nextPath = new SKPath();
            // Same hue per curve, with alpha prefixes falling from DD to 33, so each copy drawn
            // further down is fainter.
            SKColor[] colors = isGoldenCurve
                ? new[]
                {
                    SKColor.Parse("#DD" + goldenColor.Substring(1, 6)),
                    SKColor.Parse("#aa" + goldenColor.Substring(1, 6)),
                    SKColor.Parse("#99" + goldenColor.Substring(1, 6)),
                    SKColor.Parse("#77" + goldenColor.Substring(1, 6)),
                    SKColor.Parse("#33" + goldenColor.Substring(1, 6))
                }
                : new[]
                {
                    SKColor.Parse("#DDFF704F"),
                    SKColor.Parse("#aaFF704F"),
                    SKColor.Parse("#99FF704F"),
                    SKColor.Parse("#77FF704F"),
                    SKColor.Parse("#33FF704F")
                };
            // Draws five copies, copy i shifted down by i * 6 dp. In the left 20% of the plot the
            // shift ramps up from zero at the left edge; in the right 20% it ramps back to zero at
            // the right edge; in between it is full. Example: plot width 1000, copy 2, column 100
            // past the left edge: shift is 12 dp * 100 / 200 = 6 dp.
            for (int i = 1; i <= count; i++)
            {
                // The path is reused for every copy, so it is reset first.
                nextPath.Reset();
                for (int j = 0; j < listPoints.Count; j++)
                {
                    var point = listPoints[j];
                    float customCanvasWidth = canvasWidth - gap * 2;
                    float time = DensityUtils.dp2px(6);//里面加的值为每次偏移间隔，值越大间隔越大
                    float lab = 0.2f;

                    if (point.X - gap <= customCanvasWidth * lab)
                    {
                        if (j == 0)
                        {
                            // The first point lies at the left edge, inside the left ramp, so only
                            // here does the path need MoveTo.
                            nextPath.MoveTo(point.X, canvasHight / 2 - point.Y + (time * i) * ((point.X - gap) / (customCanvasWidth * lab)));
                        }
                        else
                        {
                            nextPath.LineTo(point.X, canvasHight / 2 - point.Y + (time * i) * ((point.X - gap) / (customCanvasWidth * lab)));
                        }
                    }
                    else if (point.X - gap >= customCanvasWidth * (1 - lab))
                    {
                        //从右往左，从没有偏移到有偏移。（canvasWidth - point.X - gap）:(取余，得到偏移部分长度)
                        nextPath.LineTo(point.X, canvasHight / 2 - point.Y + (time * i) * ((canvasWidth - point.X - gap) / (customCanvasWidth * lab)));
                    }
                    else//（gap+2,width-gap-2）
                    {
                        nextPath.LineTo(point.X, canvasHight / 2 - point.Y + (time * i));
                    }
                }

                paint.Color = colors[i - 1];
                canvas.DrawPath(nextPath, paint);
            }

            //画单条不偏移的曲线
            using SKPaint nativPaint = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                StrokeWidth = DensityUtils.dp2px(2),
                IsAntialias = true
            };
            // Solid 2 dp line along the unshifted heights, drawn last so it sits on top of the
            // shadow copies.
            nativPaint.Color = isGoldenCurve ? SKColor.Parse(goldenColor) : SKColor.Parse("#FF704F");
            using SKPath path = new SKPath();
            for (int j = 0; j < listPoints.Count; j++)
            {
                var point = listPoints[j];
                if (j == 0)
                {
                    path.MoveTo(point.X, canvasHight / 2 - point.Y);
                }
                else
                {
                    path.LineTo(point.X, canvasHight / 2 - point.Y);
                }
            }

            canvas.DrawPath(path, nativPaint);
        }

        /// <summary>
        /// 初始化球
        /// </summary>
        /// <param name="customCanvasWidth"></param>
        void InitBall(float customCanvasWidth, bool isGoldenCurve)
        {
            // Each ball list is filled once and then kept, so later canvas size changes do not
            // move the balls.
            if (isGoldenCurve)
            {
                if (goldenCurveBalls.Count > 0)
                {
                    return;
                }
            }
            else
            {
                if (customBalls.Count > 0)
                {
                    return;
                }
            }
            // Seven positions: 0 and 6 are anchors at the plot's left and right edges, 1 to 5 come
            // from the five nodes.
            for (int i = 0; i <= 6; i++)
            {
                CustomBall customBall = null;
                Node node = null;
                if (i == 0 || i == 6)
                {// 起始、终止虚点
                    // Test curve anchors are left out when no test has been run.
                    if (!isGoldenCurve && !App.hadTestCurve)
                    {
                        continue;
                    }
                    if (i == 0)
                    {
                        customBall = new CustomBall
                        {
                            topY = (canvasHight / 2f - gap) * 1,
                            translationX = gap,
                            q = goldenNodes[0].q / zoomRateQ
                        };

                    }
                    else if (i == 6)
                    {
                        // The right anchor has zero height, so its bump adds nothing to the summed
                        // curve.
                        customBall = new CustomBall
                        {
                            topY = (canvasHight / 2f - gap) * 0,
                            translationX = canvasWidth - gap,
                            q = goldenNodes[0].q / zoomRateQ,
                        };
                    }
                }
                else
                {
                    node = !isGoldenCurve ? App.testNodes[i - 1] : goldenNodes[i - 1];
                    // Height scales so a gain of 12 reaches canvasHight / 2 - gap and a gain of 3
                    // a quarter of it. Position is log10(freq / 20) / 3 of the canvas width, so
                    // freq 20 maps to 0, 200 to one third and 20000 to the full width.
                    customBall = new CustomBall
                    {
                        topY = (canvasHight / (2f) - gap) * node.gain / (12f),
                        translationX = (float)(Math.Log10(node.freq / (20f)) / (3.0f) * (canvasWidth)),
                        q = goldenNodes[0].q / zoomRateQ
                    };
                }

                if (isGoldenCurve)
                {
                    goldenCurveBalls.Add(customBall);
                }
                else
                {
                    customBalls.Add(customBall);
                }
            }
        }

        /// <summary>
        /// 画视图的背景框
        /// </summary>
        /// <param name="canvas"></param>
        /// <param name="paint"></param>
        void DrawBg(SKCanvas canvas, SKPaint paint)
        {
            float customCanvasWidth = canvasWidth - gap * 2;
            float customCanvasHight = canvasHight - gap * 2;

            paint.Color = SKColor.Parse("#262424");
            // DrawRect takes x, y, width and height, so this fills exactly the plot area.
            canvas.DrawRect(gap, gap, canvasWidth - 2 * gap, canvasHight - 2 * gap, paint);

            //画横坐标🔹
            paint.Style = SKPaintStyle.Stroke;
            // From here the shared paint is stroke-style with centred 10 sp text for the rest of
            // the background.
            paint.TextSize = DensityUtils.sp2px(10);
            paint.TextAlign = SKTextAlign.Center;
            // Five horizontal grid lines split the plot height evenly from top to bottom, labelled
            // 80, 60, 40, 20 and 0.
            for (int i = 0; i < 5; i++)
            {
                var height = customCanvasHight / 4 * i + gap;

                var fontMetrics = paint.FontMetrics;
                // Subtracting the mean of the font's Top and Bottom metrics puts the text's
                // vertical centre on the line.
                var baseline = height - (fontMetrics.Top / 2 + fontMetrics.Bottom / 2); //求出文字垂直中心偏移量 go
                SKPoint textPoint = new SKPoint(DensityUtils.dp2px(8), baseline);
                paint.Color = SKColor.Parse("#8F8C93");
                canvas.DrawText((80 - i * 20).ToString(), textPoint, paint);
                paint.Color = SKColor.Parse("#363435");
                canvas.DrawLine(gap, height, canvasWidth - gap, height, paint);
            }

            //文本方向，Left:默认，从左往右;
            //Center：将整段文字相对于坐标点从左往右，一半在坐标点的左边，一半在坐标点的右边
            //Right:将整段文字相对于坐标点从左往右，全部在坐标点的左边

            //竖坐标🔹
            string[] freqs = { "100", "1k", "10k" };
            //竖坐标
            float[] freqHeights = { DensityUtils.dp2px(100), canvasWidth / 2f, canvasWidth - gap };
            canvas.DrawLine(gap, gap, gap, customCanvasHight + gap, paint);//竖轴最左边

            // Frequency labels sit centred about 8 dp from the top, each above a full-height
            // vertical line at 100 dp, half the canvas width and canvasWidth - gap.
            for (int i = 0; i < 3; i++)
            {
                var fontMetrics = paint.FontMetrics;
                float baseline = DensityUtils.dp2px(8) - (fontMetrics.Top / 2 + fontMetrics.Bottom / 2); //求出文字垂直中心偏移量 go
                SKPoint textPoint = new SKPoint(freqHeights[i], baseline);
                paint.Color = SKColor.Parse("#8F8C93");
                canvas.DrawText(freqs[i], textPoint, paint);
                paint.Color = SKColor.Parse("#363435");
                canvas.DrawLine(freqHeights[i], gap, freqHeights[i], canvasHight - gap, paint);
            }
            //最右边封线
            float lastX = customCanvasWidth - DensityUtils.dp2px(24) + gap;
            // customCanvasWidth + gap equals canvasWidth - gap, so this closing line sits 24 dp
            // inside the plot's right edge.
            canvas.DrawLine(lastX, gap, lastX, canvasHight - gap, paint);

            //间隔线条
            paint.Color = SKColor.Parse("#44363435");

            // Faint lines every 16 dp; count uses an 18 dp step and the loop stops before count -
            // 1, so the last line stays left of the right edge. Example: a 360 dp plot gives count
            // 20 and lines from 16 to 288 dp past gap.
            int count = (int)(customCanvasWidth / DensityUtils.dp2px(18));
            for (int i = 1; i < count - 1; i++)
            {
                float intervalLineWid = DensityUtils.dp2px(16) * i + gap;
                canvas.DrawLine(intervalLineWid, gap, intervalLineWid, canvasHight - gap, paint);
            }
        }
    }
}
