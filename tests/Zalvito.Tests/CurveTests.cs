using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SkiaSharp;
using Xunit;
using static Zalvito.Tests.Steps;

namespace Zalvito.Tests
{
    /// <summary>
    /// The custom EQ curve, the hearing-curve test, its Info page and its result, played
    /// through the launcher as a user would.
    /// </summary>
    public class CurveTests
    {
        /// <summary>A start up to MainPage, through the headset or (connectTip) without one.</summary>
        static Phone AtMainPage(string dir, bool headset)
        {
            var phone = new Phone(dir);
            phone.WaitFor("SelectDevicePage");
            if (headset)
                Connect(phone);
            else
            {
                OpenConnectPage(phone);
                phone.Do("tap connectTip");
                Assert.StartsWith("== MainPage\n", phone.WaitFor("MainPage"));
            }
            return phone;
        }

        /// <summary>MainPageTwo: the Custom sector (4, below the centre) of the ring, then its button.</summary>
        static void OpenCustomPage(Phone phone)
        {
            phone.Do("swipe carouselViewControl 1");
            phone.Do("touch canvasView 163 278");
            phone.Do("tap Personal EQ");
            Assert.Contains("screen: landscape", phone.WaitFor("CustomPage"));
        }

        /// <summary>Waits (6 s at most) until the tone of the band plays; returns its ear and volume.</summary>
        static (string Ear, double Volume) WaitForTone(Phone phone, string hz)
        {
            var tone = new Regex(@"sound: (left|right)_" + Regex.Escape(hz) + @"hz\.wav volume ([0-9.]+)");
            for (int i = 0; i < 20; i++)
            {
                Match m = tone.Match(phone.Do("wait 0.3"));
                if (m.Success)
                    return (m.Groups[1].Value, double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
            }
            throw new Xunit.Sdk.XunitException("no " + hz + " Hz tone plays:\n" + phone.Screen());
        }

        static string Other(string ear) => ear == "left" ? "right" : "left";

        [Fact]
        public void CustomCurveDragQAndResetReachTheHeadsetAndBothBacksSave()
        {
            using (var phone = AtMainPage(DataDir(), true))
            {
                OpenCustomPage(phone);
                // The 500 Hz ball sits on the 0 dB line; 30 units up is +4 dB (the grid shrinks a
                // little as the ball's values and the Q slider show).
                string s = phone.Do("touch canvasView 283.3 119 283.3 100 283.3 89");
                Assert.Contains("  500 HZ\n  +4.0dB\n", s);
                Assert.Matches(@"node2\t500,4\.0\d*,", Preferences(phone));
                s = phone.Do("slide Slider 0.75");
                Assert.Contains("Q:4.50", s);
                Assert.Matches(@"node2\t500,4\.0\d*,4\.5\n", Preferences(phone));
                s = phone.Do("tap back.png");
                Assert.StartsWith("== MainPage\n", s);
                Assert.DoesNotContain("landscape", s);

                // The restarted headset holds what was saved; the app reads it back into "node*".
                Reconnect(phone);
                Assert.Contains("node2\t500,4,4.5\n", Preferences(phone));

                OpenCustomPage(phone);
                phone.Do("tap Reset");
                phone.Do("wait 0.6");
                // The 125 Hz ball, 30 units down; the hardware back key saves it.
                Assert.Contains("  125 HZ\n  -4.0dB\n", phone.Do("touch canvasView 161.3 119 161.3 149"));
                Assert.Matches(@"node1\t12\d,-4\.0\d*,", Preferences(phone));
                s = phone.Do("back");
                Assert.StartsWith("== MainPage\n", s);
                Assert.DoesNotContain("landscape", s);
                Reconnect(phone);
                string prefs = Preferences(phone);
                Assert.Matches(@"node1\t12\d,-4,1\.\d+\n", prefs);
                Assert.Contains("node2\t500,0,1.5\n", prefs);
                Assert.Null(phone.Error);
            }
        }

        [Fact]
        public void HearingTestGoesOnBehindItsInfoPageAndOpensTheResult()
        {
            using (var phone = AtMainPage(DataDir(), false))
            {
                OpenCustomPage(phone);
                Assert.StartsWith("== CurveTestPage\n", phone.Do("tap Personalize curve"));
                Assert.StartsWith("== CurveTestInfoPage\n", phone.Do("tap eq_test_info.png"));
                Assert.StartsWith("== CurveTestPage\n", phone.Do("tap back.png"));
                phone.Do("tap Next");
                phone.Do("tap Start");
                // A six-second countdown, then a tone every 1.5 s.
                phone.Do("wait 7");

                // The first band grows louder each tick; the wrong ear keeps the band.
                var first = WaitForTone(phone, "31.5");
                phone.Do("wait 1.6");
                var louder = WaitForTone(phone, "31.5");
                Assert.True(louder.Volume > first.Volume, louder.Volume + " after " + first.Volume);
                phone.Do("tap eq_test_headset_" + Other(louder.Ear) + "_white.png");
                phone.Do("wait 1.6");
                phone.Do("tap eq_test_headset_" + WaitForTone(phone, "31.5").Ear + "_white.png");

                foreach (string hz in new[] { "125", "500", "2000", "8000" })
                {
                    string ear = WaitForTone(phone, hz).Ear;
                    if (hz == "500")
                    {
                        // The Info page covers the test; the band's tone plays on behind it and
                        // back on the test page.
                        string info = phone.Do("tap eq_test_info.png");
                        Assert.StartsWith("== CurveTestInfoPage\n", info);
                        Assert.Contains("sound: " + ear + "_500hz.wav", info);
                        Assert.StartsWith("== CurveTestPage\n", phone.Do("back"));
                        ear = WaitForTone(phone, hz).Ear;
                    }
                    phone.Do("tap eq_test_headset_" + ear + "_white.png");
                }

                string s = phone.WaitFor("CurveTestResultPage");
                Assert.StartsWith("== CurveTestResultPage\n", s);
                Assert.Contains("  Your result\n", s);
                Assert.DoesNotContain("sound:", s);
                s = phone.Do("tap OK");
                Assert.DoesNotContain("Your result", s);
                Assert.StartsWith("== CurveTestInfoPage\n", phone.Do("tap eq_test_info.png"));
                Assert.StartsWith("== CurveTestResultPage\n", phone.Do("tap back.png"));
                Assert.Null(phone.Error);
            }
        }

        [Fact]
        public void SavedResultReloadsUnderGermanAndConfirmRebuildsTheCustomCurve()
        {
            // Both keys as a confirmed result leaves them: invariant culture, one value a band.
            string dir = DataDir("TestResultParams\t-4.8,1.5,3,-2.25,0.5\nTestGains\t-1.5,2.5,4,-3,0.5\n");
            CultureInfo before = CultureInfo.DefaultThreadCurrentCulture;
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var phone = AtMainPage(dir, true))
                {
                    OpenCustomPage(phone);
                    string s = phone.Do("tap custom_ear.png");
                    Assert.StartsWith("== CurveTestResultPage\n", s);
                    Assert.DoesNotContain("Your result", s);
                    // The saved curve is drawn in its colour, #FF704F, beside the golden one.
                    string png = Path.Combine(dir, "result.png");
                    phone.Do("save canvasView " + png);
                    using (SKBitmap bitmap = SKBitmap.Decode(png))
                        Assert.Contains(new SKColor(0xFF, 0x70, 0x4F), bitmap.Pixels);

                    // The start has read both keys; Confirm writes them anew.
                    string file = Path.Combine(dir, "preferences.txt");
                    File.WriteAllLines(file, File.ReadAllLines(file).Where(l => !l.StartsWith("TestResultParams\t") && !l.StartsWith("TestGains\t")));
                    s = phone.Do("tap Confirm");
                    Assert.StartsWith("== CustomPage\n", s);
                    string prefs = Preferences(phone);
                    Assert.Contains("TestResultParams\t-4.8,1.5,3,-2.25,0.5\n", prefs);
                    Assert.Contains("TestGains\t-1.5,2.5,4,-3,0.5\n", prefs);
                    // The redrawn 500 Hz ball stands at the band's gain, +4 dB (shown the German way).
                    Assert.Contains("  500 HZ\n  +4,", phone.Do("touch canvasView 283.3 87.3 283.3 87.3"));
                    phone.Do("wait 0.6");
                    Assert.StartsWith("== MainPage\n", phone.Do("tap back.png"));

                    // The headset holds the rebuilt custom mode.
                    Reconnect(phone);
                    prefs = Preferences(phone);
                    Assert.Contains("node0\t31,-1.5,1.5\n", prefs);
                    Assert.Contains("node1\t125,2.5,1.5\n", prefs);
                    Assert.Contains("node3\t2000,-3,1.5\n", prefs);
                    Assert.Contains("node4\t8000,0.5,1.5\n", prefs);
                    Assert.Null(phone.Error);
                }
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = before;
            }
        }
    }
}
