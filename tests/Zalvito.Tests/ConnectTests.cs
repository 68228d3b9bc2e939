using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using SkiaSharp;
using Xunit;
using static Zalvito.Tests.Steps;

namespace Zalvito.Tests
{
    /// <summary>
    /// Connecting to the stand-in headset and the jobs of MainPage and SettingsPage,
    /// played through the launcher as a user would.
    /// </summary>
    public class ConnectTests
    {
        /// <summary>SettingsPage's three switches as shown, top to bottom ("on"/"off").</summary>
        static string Switches(string screen) =>
            string.Join(",", Regex.Matches(screen, @"\(switch_(on|off)\.png\)").Select(m => m.Groups[1].Value));

        /// <summary>Opens SettingsPage and lets the headset's settings arrive.</summary>
        static string OpenSettings(Phone phone)
        {
            // Only the header is checked here; the switch images are read from the screen after
            // the wait.
            Assert.StartsWith("== SettingsPage", phone.Do("tap settings.png"));
            // Half a second lets the reply carrying the headset's switch values repaint the page,
            // so the screen returned here shows the headset's values rather than the page's
            // defaults.
            return phone.Do("wait 0.5");
        }

        /// <summary>
        /// A point in sector i of MainPageTwo's ring, in Forms units, from the size of its last
        /// frame (density 3): the ring's radius leaves 18 units inside the shorter side, its hole is a
        /// third of that; sectors run counter-clockwise from 3 o'clock, 60 degrees each. The point
        /// sits off the sector's middle line, clear of its icon and label.
        /// </summary>
        static string RingPoint(Phone phone, int sector)
        {
            // A fresh frame is saved for each call, so the size reflects the ring's current
            // layout.
            using (SKBitmap frame = RingFrame(phone))
            {
                // The frame is in pixels; dividing by the density of 3 gives Forms units, which is
                // what the touch command expects.
                double w = frame.Width / 3.0, h = frame.Height / 3.0;
                // The factor 0.85 puts the point between the hole (a third of the radius) and the
                // outer edge. For example, a 1080 by 1080 frame gives w = h = 360 and r = 0.85 *
                // (180 - 18) = 137.7.
                double r = 0.85 * (Math.Min(w, h) / 2 - 18);
                // Sector 0 spans 0 to 60 degrees, so adding 20 lands off its 30-degree middle
                // line. Sector 4 gives 260 degrees.
                double a = Math.PI * (60 * sector + 20) / 180;
                // The y value is subtracted because screen y grows downward while the angle runs
                // counter-clockwise. With r = 137.7 and 20 degrees this gives "309.4 132.9". The
                // invariant culture keeps the decimal point a dot, so the point parses back the
                // same way.
                return string.Format(CultureInfo.InvariantCulture, "{0:0.#} {1:0.#}", w / 2 + r * Math.Cos(a), h / 2 - r * Math.Sin(a));
            }
        }

        /// <summary>True when the ring paints the point highlighted (the selected sector's colour).</summary>
        static bool Highlighted(Phone phone, string point)
        {
            // Parses the "x y" string that RingPoint produced, again with the invariant culture.
            double[] p = point.Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            // Scaling by 3 turns units back into pixels, and the cast truncates. The comparison is
            // exact, so an antialiased or blended pixel counts as not highlighted.
            using (SKBitmap frame = RingFrame(phone))
                return frame.GetPixel((int)(p[0] * 3), (int)(p[1] * 3)) == SKColor.Parse("#FF7A54");
        }

        static SKBitmap RingFrame(Phone phone)
        {
            // A fixed file name means each save overwrites the previous frame. Callers dispose the
            // decoded bitmap.
            string png = Path.Combine(phone.DataDir, "ring.png");
            // An "error:" line means the view could not be saved, for example before it has
            // painted, and decoding would then fail or read a stale file.
            Assert.DoesNotContain("error:", phone.Do("save canvasView " + png));
            return SKBitmap.Decode(png);
        }

        /// <summary>Hands frames to the stand-in headset of this phone, as another phone would have
        /// written them before: it sets up what the headset holds.</summary>
        static void HeadsetHears(Phone phone, params string[] frames)
        {
            var context = (AssemblyLoadContext)typeof(Phone).GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                .First(f => typeof(AssemblyLoadContext).IsAssignableFrom(f.FieldType)).GetValue(phone);
            // StandIn.Devices is looked up by name, so a rename there surfaces here as a null
            // reference rather than a compile error.
            Type devices = context.LoadFromAssemblyName(new AssemblyName("Mono.Android")).GetType("StandIn.Devices");
            // Zalvito is read as a static property, so the value is one headset shared by
            // everything in that context.
            object headset = devices.GetProperty("Zalvito").GetValue(null);
            // Spaces are removed before hex parsing; Convert.FromHexString throws on an odd number
            // of digits or a non-hex character. Frames are received in the order given.
            foreach (string frame in frames)
                headset.GetType().GetMethod("Receive").Invoke(headset, new object[] { Convert.FromHexString(frame.Replace(" ", "")) });
        }

        [Fact]
        public void ConnectingAsksForLocationOnceThenReadsTheHeadsetIntoMainPage()
        {
            using (var phone = Returning())
            {
                // The headset holds Commute (ANC 0) and a custom node 2 of 500 Hz, -8.0 dB, Q 0.5.
                HeadsetHears(phone,
                    "FF 01 00 08 00 0A 02 1A 05 00 00 00 00 00 00 00",
                    "FF 01 00 08 00 0A 02 1A 01 02 01 F4 FF B0 08 00");
                // The frames are fed before the connect, so the first read after connecting finds
                // them.
                OpenConnectPage(phone);
                string s = phone.Do("tap connectOldBtn");
                Assert.Contains("Searching for your headset", s);
                // The location request appears on this tap, before any search runs.
                Assert.Contains(Location, s);
                phone.Do("answer Allow");
                s = phone.WaitFor("MainPage");
                Assert.StartsWith("== MainPage\n", s);
                Assert.Contains("Commute: reduces engine and traffic noise", s);
                Assert.Contains("(anc_bus_checked.png)", s);
                Assert.Contains("(anc_quiet_unchecked.png)", s);
                string prefs = Preferences(phone);
                // Each preference line is key, tab, value; the node values read as frequency, gain
                // and Q. The 500 Hz node from the headset is stored, and the others keep 0 dB at Q
                // 1.5.
                Assert.Contains("node0\t31,0,1.5\n", prefs);
                Assert.Contains("node1\t500,-8,0.5\n", prefs);
                Assert.Contains("node4\t8000,0,1.5\n", prefs);
                // That curve matches no preset, so the ring shows Custom with its button.
                Assert.Contains("[Personal EQ]", phone.Do("swipe carouselViewControl 1"));
                Assert.Null(phone.Error);
            }
        }

        [Fact]
        public void HeadsetOffGivesAToastAndBluetoothOffGivesTheEnableRequest()
        {
            using (var phone = Returning())
            {
                phone.Do("headset zalvito off");
                phone.Do("headset space2 off");
                OpenConnectPage(phone);
                string s = phone.Do("tap connectOldBtn");
                Assert.Contains("toast: No paired headset found.", s);
                // With no headset found, no permission dialog is opened; the only feedback is the
                // toast, and ConnectPage stays.
                Assert.DoesNotContain("dialog:", s);
                Assert.Contains("Connect your Zalvito headset", s);
                phone.Do("headset zalvito on");
                // Once a headset is on, the same button reaches the location request.
                Assert.Contains(Location, phone.Do("tap connectOldBtn"));
                // Bluetooth goes off while the permission request is open.
                phone.Do("bluetooth off");
                s = phone.Do("answer Allow");
                // The Bluetooth check runs after the permission answer, so switching Bluetooth off
                // while the request is open yields the enable request, not a failed search.
                Assert.Contains("dialog: Zalvito wants to turn on Bluetooth [Allow] [Deny]", s);
                phone.Do("answer Allow");
                Assert.StartsWith("== MainPage\n", phone.WaitFor("MainPage"));
                Assert.Null(phone.Error);
            }
        }

        [Fact]
        public void RefusedLocationOffersTheSettings()
        {
            using (var phone = Returning())
            {
                OpenConnectPage(phone);
                phone.Do("tap connectOldBtn");
                string s = phone.Do("answer Deny");
                Assert.Contains("dialog: Bluetooth unavailable / The app needs the location permission", s);
                Assert.Contains("[Settings] [Cancel]", s);
                // Choosing Settings opens the system App info screen, and Back returns to the page
                // that was open.
                s = phone.Do("answer Settings");
                Assert.Contains("dialog: App info", s);
                Assert.StartsWith("== ConnectPage\n", phone.Do("answer Back"));
                Assert.Null(phone.Error);
            }
        }

        [Fact]
        public void NewlyPairedHeadsetIsSearchedOnceConnectNewHeadsetPageCloses()
        {
            using (var phone = Returning())
            {
                // A first try while ZALVITO is off: location is granted, the connect fails.
                phone.Do("headset zalvito off");
                OpenConnectPage(phone);
                phone.Do("tap connectOldBtn");
                phone.Do("answer Allow");
                // The wait lets the failed connect return the page to its prompt; location is now
                // granted, so the next search starts without asking.
                Assert.Contains("Connect your Zalvito headset", phone.Do("wait 0.5"));
                // Now granted, the search runs at once: ConnectPage must be showing to hear it.
                phone.Do("headset zalvito on");
                Assert.StartsWith("== ConnectNewHeadsetPage\n", phone.Do("tap connectNewBtn"));
                // No new tap on connectOldBtn is made; returning to ConnectPage alone must start
                // the search that reaches MainPage.
                Assert.StartsWith("== ConnectPage\n", phone.Do("tap Next"));
                Assert.StartsWith("== MainPage\n", phone.WaitFor("MainPage"));
                Assert.Null(phone.Error);
            }
        }

        [Fact]
        public void ConnectTipOpensMainPageWithoutAHeadset()
        {
            using (var phone = Returning())
            {
                OpenConnectPage(phone);
                string s = phone.Do("tap connectTip");
                Assert.StartsWith("== MainPage\n", s);
                // Without a headset, MainPage opens on its Quiet default, and taps still change
                // what it shows.
                Assert.Contains("Quiet: the strongest noise cancellation", s);
                Assert.Contains("Commute: reduces", phone.Do("tap Commute"));
                Assert.Null(phone.Error);
            }
        }

        [Fact]
        public void NoiseCancellingTapsChangeTheHeadsetsMode()
        {
            using (var phone = Returning())
            {
                Assert.Contains("(anc_quiet_checked.png)", Connect(phone));
                string s = phone.Do("tap Commute");
                Assert.Contains("Commute: reduces engine and traffic noise", s);
                Assert.Contains("(anc_bus_checked.png)", s);
                // Reconnect reads the mode back from the headset, which proves the tap was written
                // and not only shown.
                Assert.Contains("(anc_bus_checked.png)", Reconnect(phone));
                // A tap while the last tap's write is pending is written once that write is done.
                phone.Do("tap Commute");
                phone.Do("tap Quiet");
                // The wait covers the pending write plus the queued one; the reconnect shows that
                // the later tap, Quiet, is what the headset kept.
                phone.Do("wait 0.3");
                s = Reconnect(phone);
                Assert.Contains("Quiet: the strongest noise cancellation", s);
                Assert.Contains("(anc_quiet_checked.png)", s);
                Assert.Null(phone.Error);
            }
        }

        [Fact]
        public void RingTouchWritesThePresetToTheHeadsetAndShowsIt()
        {
            using (var phone = Returning())
            {
                Connect(phone);
                Assert.Contains("[Personal EQ]", phone.Do("swipe carouselViewControl 1"));
                string pop = RingPoint(phone, 0);
                string custom = RingPoint(phone, 4);
                // The seeded curve matches no preset, so the Custom sector starts selected.
                Assert.True(Highlighted(phone, custom));
                // Touching a preset sector removes the Personal EQ button, which belongs only to
                // Custom.
                Assert.DoesNotContain("[Personal EQ]", phone.Do("touch canvasView " + pop));
                Assert.True(Highlighted(phone, pop));
                Assert.False(Highlighted(phone, custom));
                // Five nodes 100 ms apart, then SaveChanges: a restart of the headset keeps Pop.
                phone.Do("wait 1");
                Reconnect(phone);
                Assert.DoesNotContain("[Personal EQ]", phone.Do("swipe carouselViewControl 1"));
                Assert.True(Highlighted(phone, pop));
                // Touching Custom again brings the button back.
                Assert.Contains("[Personal EQ]", phone.Do("touch canvasView " + custom));
                Assert.Null(phone.Error);
            }
        }

        [Fact]
        public void SettingsShowTheHeadsetsValuesAndEachSwitchIsStored()
        {
            using (var phone = Returning())
            {
                Connect(phone);
                // Each switch reads from the headset as on at the start.
                Assert.Equal("on,on,on", Switches(OpenSettings(phone)));
                Assert.Equal("off,on,on", Switches(phone.Do("tap SmartSwitchOn")));
                // Each wait lets one switch write finish before the next tap.
                phone.Do("wait 0.2");
                // FlightModeOn changes the third switch, leaving the middle one untouched.
                Assert.Equal("off,on,off", Switches(phone.Do("tap FlightModeOn")));
                phone.Do("wait 0.2");
                Assert.StartsWith("== MainPage\n", phone.Do("tap back.png"));
                // Opening again reads them back from the headset.
                Assert.Equal("off,on,off", Switches(OpenSettings(phone)));
                Assert.Equal("on,on,off", Switches(phone.Do("tap SmartSwitchOff")));
                phone.Do("wait 0.2");
                // The system back command is used here instead of back.png; both leave the page,
                // and the values survive either way.
                phone.Do("back");
                Assert.Equal("on,on,off", Switches(OpenSettings(phone)));
                Assert.Null(phone.Error);
            }
        }

        [Fact]
        public void BothLanguageRowsSwitchTheOpenPagesAndSaveTheLanguage()
        {
            using (var phone = Returning())
            {
                OpenConnectPage(phone);
                phone.Do("tap connectTip");
                phone.Do("tap settings.png");
                string s = phone.Do("tap Switch language");
                // The first language row switches SettingsPage to the heading 设置 and stores
                // language 1; the second row stores 2.
                Assert.Contains("  设置\n", s);
                Assert.Contains("language\t1\n", Preferences(phone));
                s = phone.Do("tap 言語選択");
                Assert.Contains("  設定\n", s);
                Assert.Contains("language\t2\n", Preferences(phone));
                // Pages already open below SettingsPage are shown in the new language when
                // revealed, so each back checks one more page: MainPage, then ConnectPage, then
                // the select page.
                Assert.Contains("静寂モード：最大のノイズキャンセリング", phone.Do("back"));
                s = phone.Do("back");
                Assert.StartsWith("== ConnectPage\n", s);
                Assert.Contains("Zalvito ヘッドホンを接続してください", s);
                Assert.Contains("[新しいヘッドホンをペアリング]", s);
                Assert.Contains("デバイスを選択", phone.Do("back"));
                Assert.Null(phone.Error);
            }
        }

        [Fact]
        public void FactoryResetResetsTheHeadsetOnYesOnly()
        {
            using (var phone = Returning())
            {
                Connect(phone);
                OpenSettings(phone);
                phone.Do("tap SmartSwitchOn");
                // Tapping Factory reset only asks for confirmation; nothing is written until an
                // answer is given.
                Assert.Contains("[Confirm] [Cancel]", phone.Do("tap Factory reset"));
                phone.Do("answer Cancel");
                phone.Do("back");
                // Cancel keeps the SmartSwitch change made above.
                Assert.Equal("off,on,on", Switches(OpenSettings(phone)));
                phone.Do("tap Factory reset");
                phone.Do("answer Confirm");
                phone.Do("wait 0.2");
                phone.Do("back");
                // Confirm followed by the wait restores every switch to on.
                Assert.Equal("on,on,on", Switches(OpenSettings(phone)));
                Assert.Null(phone.Error);
            }
        }

        [Fact]
        public void DeviceModelRowOpensConnectPageOnlyWhileNotConnected()
        {
            using (var phone = Returning())
            {
                Connect(phone);
                OpenSettings(phone);
                // While connected, the row does nothing and SettingsPage stays on top.
                Assert.StartsWith("== SettingsPage", phone.Do("tap Device model"));
                phone.Do("headset zalvito off");
                // Turning the headset off drops the connection, which returns the app to
                // SelectDevicePage.
                phone.WaitFor("SelectDevicePage");
                OpenConnectPage(phone);
                phone.Do("tap connectTip");
                phone.Do("tap settings.png");
                // Reached through connectTip with no headset, the same row opens ConnectPage.
                Assert.StartsWith("== ConnectPage\n", phone.Do("tap Device model"));
                Assert.Null(phone.Error);
            }
        }

        [Fact]
        public void HeadsetTurnedOffUnderSettingsPopsBackToSelectDevicePage()
        {
            using (var phone = Returning())
            {
                Connect(phone);
                OpenSettings(phone);
                // The outputs are joined because the page change and the Dropped message may come
                // with either command.
                string s = phone.Do("headset zalvito off") + phone.WaitFor("SelectDevicePage");
                Assert.Contains("== SelectDevicePage", s);
                Assert.Contains(Dropped, s);
                // Top must be SelectDevicePage itself, not a page pushed over it.
                Assert.Equal("SelectDevicePage", phone.Top);
                Assert.Null(phone.Error);
            }
        }
    }
}
