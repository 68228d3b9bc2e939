/*
 * Drives the model 83 branch through launcher commands and checks both the screens and the
 * Bluetooth frames the app logs. Each test opens a Log before its Phone, so the Log's capture of
 * Console output is in place when the app starts writing. The nested usings dispose the Phone
 * first and then the Log, so Console.Out is restored only after the phone's loop is parked. The
 * Connect helper is the shared entry point: it taps the model 83 item, answers the location dialog
 * if it appears and waits until MainPage83 shows the switch rows. The tests then compare
 * log.Sent() counts or slices against the frame prefixes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static Zalvito.Tests.Steps;

namespace Zalvito.Tests
{
    /// <summary>
    /// The model 83 branch, connect, MainPage83 and the firmware update on UpdatePage83,
    /// played through the launcher against the stand-in "Zalvito Space 2".
    /// </summary>
    public class Model83Tests
    {
        /// <summary>Lets time pass until the screen shows the text; returns that screen.</summary>
        static string Until(Phone phone, string text, double seconds)
        {
            // The screen is checked before the first wait, so a text that is already shown returns
            // at once without letting time pass.
            string s = phone.Screen();
            for (double t = 0; t < seconds && !s.Contains(text); t += 0.25)
                s = phone.Do("wait 0.25");
            // If the time runs out, this assert fails and prints the text it wanted beside the
            // last screen.
            Assert.Contains(text, s);
            return s;
        }

        /// <summary>The 83 item, allowing the location request if it comes, up to MainPage83
        /// showing the headset's settings.</summary>
        static string Connect(Phone phone)
        {
            // A failure here means the tap opened some page other than ConnectPage83.
            Assert.StartsWith("== ConnectPage83\n", phone.Do("tap icon_device_selected.png"));
            string s = phone.Screen();
            // Up to 40 steps of 0.25 s, about 10 s; the location dialog is answered whenever it is
            // on screen, which also covers it never appearing.
            for (int i = 0; i < 40 && !s.StartsWith("== MainPage83\n"); i++)
                s = s.Contains("dialog: Allow Zalvito") ? phone.Do("answer Allow") : phone.Do("wait 0.25");
            // Reaching MainPage83 is not enough: the auto-off row followed by a switch icon only
            // shows once the headset's settings have been read, for which up to 2 s more is
            // allowed.
            return Until(phone, "(icon_auto_off_83.png)\n  (icon_", 2);
        }

        /// <summary>
        /// Builds the two-line fragment a switch row prints, its icon and then the open or closed
        /// switch icon, so one Contains checks both the row and its state.
        /// </summary>
        static string Switch(string icon, bool on) => "(" + icon + ")\n  (" + (on ? "icon_open_83.png" : "icon_closed_83.png") + ")\n";

        /// <summary>
        /// Multiline mode lets ^ and $ match a single screen line of the form "  NN%", and the
        /// first such line's number is returned.
        /// </summary>
        static int Percent(string screen) => int.Parse(Regex.Match(screen, @"^  (\d+)%$", RegexOptions.Multiline).Groups[1].Value);

        [Fact]
        public void ConnectReadsSpace2AndOpensMainPage83AndWithItOffTheHelpPageOpens()
        {
            using (var log = new Log())
            using (var phone = Returning())
            {
                // Connect returns the settled MainPage83 screen, so the mode and switch states
                // below come from the headset's first read.
                string s = Connect(phone);
                Assert.Contains("  Commute mode\n", s);
                Assert.Contains(Switch("icon_auto_off_83.png", true), s);
                // Each sent frame is text of hex bytes with three characters per byte, so
                // Substring(24, 5) skips the eight-byte prefix and keeps the next two bytes; the
                // nine reads must go out in exactly this order.
                Assert.Equal(new[] { "06 00", "04 00", "02 01", "02 02", "02 03", "02 04", "02 05", "08 00", "0B 00" },
                    log.Sent().Where(f => f.StartsWith("FF 01 00 08 00 0A 02 1A ")).Select(f => f.Substring(24, 5)).Take(9));

                Assert.StartsWith("== SelectDevicePage", phone.Do("headset space2 off"));
                // The search takes the bonded Space 2 whenever any A2DP headset is connected, so
                // with ZALVITO on it would try Space 2 and fail instead of timing out.
                phone.Do("headset zalvito off");
                // With no headset to find, the tap should end on the help page rather than on
                // MainPage83; WaitFor allows up to 15 s for the search to give up.
                phone.Do("tap icon_device_selected.png");
                s = phone.WaitFor("ConnectHelpPage83");
                Assert.Contains("  Can't find your headset?\n", s);
                Assert.StartsWith("== SelectDevicePage", phone.Do("tap icon_back.png"));
                Assert.Null(phone.Error);
            }
        }

        [Fact]
        public void MainPage83WritesModeAndSwitchesResetsOnlyOnConfirmAndChangesLanguage()
        {
            using (var log = new Log())
            using (var phone = Returning())
            {
                Connect(phone);
                // A settings reply starts no further read.
                int reads = log.Sent().Count(f => f.StartsWith("FF 01 00 08 00 0A 02 1A 08"));
                phone.Do("wait 1");
                Assert.Equal(reads, log.Sent().Count(f => f.StartsWith("FF 01 00 08 00 0A 02 1A 08")));

                // Each mode tap writes the mode to the headset once its last write (100 ms) is done.
                string s = phone.Do("tap anc_strong_unselected.png");
                // The label and the selected icon change on the tap itself, before any write
                // reaches the headset.
                Assert.Contains("  Smart noise cancelling\n", s);
                Assert.Contains("(anc_strong_selected.png)", s);
                phone.Do("wait 0.2");
                Assert.Contains("  Commute mode\n", phone.Do("tap anc_weak_unselected.png"));
                phone.Do("wait 0.2");
                // Four bytes after the prefix are compared, and exactly two mode writes must
                // appear, in tap order, with only their last byte differing.
                Assert.Equal(new[] { "05 00 00 00", "05 00 00 01" },
                    log.Sent().Where(f => f.StartsWith("FF 01 00 08 00 0A 02 1A 05")).Select(f => f.Substring(24, 11)));
                Assert.Contains(Switch("icon_auto_off_83.png", false), phone.Do("tap Auto power off"));
                Assert.Contains(Switch("icon_smart_start_83.png", false), phone.Do("tap Smart start"));
                // Factory reset only asks; the buttons show as "[Confirm] [Cancel]" in the screen
                // text.
                Assert.Contains("[Confirm] [Cancel]", phone.Do("tap Factory reset"));
                phone.Do("answer Cancel");

                // A new connect shows what the headset holds: the writes, and no reset.
                phone.Do("headset space2 off");
                phone.Do("headset space2 on");
                s = Connect(phone);
                Assert.Contains("  Commute mode\n", s);
                Assert.Contains(Switch("icon_auto_off_83.png", false), s);
                Assert.Contains(Switch("icon_smart_start_83.png", false), s);
                // No frame with the reset prefix may have been sent, because the dialog was
                // cancelled.
                Assert.DoesNotContain(log.Sent(), f => f.StartsWith("FF 01 00 08 00 0A 02 1A 0A"));
                phone.Do("tap Factory reset");
                phone.Do("answer Confirm");
                // After Confirm, exactly one reset frame is sent.
                Assert.Single(log.Sent(), f => f.StartsWith("FF 01 00 08 00 0A 02 1A 0A"));

                Assert.StartsWith("== SelectLanguagePage", phone.Do("tap Language"));
                // The language choice takes effect only on OK, which returns to MainPage83 with
                // German labels.
                phone.Do("tap Deutsch");
                s = phone.Do("tap OK");
                Assert.StartsWith("== MainPage83", s);
                Assert.Contains("  Smart-Start\n", s);
                Assert.Contains("  Sprache\n", s);
                Assert.Null(phone.Error);
            }
        }

        [Fact]
        public void FirmwareUpdateCancelsThenRunsThroughRebootAndCommitToVersion1()
        {
            using (var log = new Log())
            using (var phone = Returning())
            {
                Connect(phone);
                string s = phone.Do("tap Firmware update");
                // The update page shows the version read at connect, V1.0 here.
                Assert.StartsWith("== UpdatePage83", s);
                Assert.Contains("  Current version: V1.0\n", s);
                Assert.Contains("  Updating firmware\n", phone.Do("tap connectBtn"));
                // Cancel closes the progress view at once; the half-second wait lets the frames it
                // sets off reach the log.
                Assert.DoesNotContain("Updating firmware", phone.Do("tap Cancel"));
                phone.Do("wait 0.5");
                List<string> sent = log.Sent();
                int abort = sent.IndexOf("FF 01 00 03 00 0A 06 42 07 00 00");
                Assert.True(abort >= 0);
                // The frame with prefix 41 must be sent after the abort frame, not merely
                // somewhere in the log.
                Assert.Contains("FF 01 00 00 00 0A 06 41", sent.Skip(abort));

                // Left and opened again, the page starts the transfer over.
                phone.Do("tap icon_back.png");
                phone.Do("tap Firmware update");
                // The progress percent right after the start must be lower than 0.4 s later, which
                // shows that the transfer is running.
                int first = Percent(phone.Do("tap connectBtn"));
                Assert.True(Percent(phone.Do("wait 0.4")) > first);
                Until(phone, "dialog: Transfer complete", 5);
                // Answering Yes to the finished transfer brings up the "Updating" dialog while the
                // headset reboots.
                Assert.Contains("dialog: Updating", phone.Do("answer Yes"));
                // The headset reboots; 20 s later the app reconnects and resumes at the commit.
                Until(phone, "dialog: Finish update", 25);
                // Answering Yes to "Finish update" leads to the success dialog, and its OK ends
                // the session with the headset.
                Assert.Contains("dialog: The firmware was updated successfully. [OK]", phone.Do("answer Yes"));
                s = phone.Do("answer OK");
                Assert.StartsWith("== SelectDevicePage", s);
                Assert.Contains("toast:   The headset was disconnected\n", s);

                // A fresh connect reads V2.0, and a second update attempt stops with the
                // up-to-date toast instead of transferring.
                Connect(phone);
                Assert.Contains("  Current version: V2.0\n", phone.Do("tap Firmware update"));
                Assert.Contains("toast: Firmware version is up to date.\n", phone.Do("tap connectBtn"));
                Assert.Null(phone.Error);
            }
        }

        /// <summary>The app's own log lines while a test runs; the frames it sent.</summary>
        sealed class Log : IDisposable
        {
            /// <summary>
            /// Kept so that Dispose can put back whatever Console.Out was before this Log.
            /// </summary>
            readonly TextWriter old = Console.Out;
            readonly StringWriter text = new StringWriter();
            readonly TextWriter writer;

            public Log()
            {
                // App threads and the test thread both write to Console, so the StringWriter is
                // only reached through this synchronized wrapper.
                writer = TextWriter.Synchronized(text);
                Console.SetOut(writer);
            }

            public List<string> Sent()
            {
                const string prefix = "bluetooth send data: ";
                string all;
                // The synchronized writer locks itself while it writes.
                lock (writer)
                    all = text.ToString();
                // Only lines holding the send prefix count; from each, the text after "content="
                // is kept and trimmed, giving frames such as "FF 01 00 08 ...".
                return all.Split('\n').Where(l => l.Contains(prefix)).Select(l => l.Substring(l.IndexOf("content=") + 8).Trim()).ToList();
            }

            public void Dispose()
            {
                Console.SetOut(old);
            }
        }
    }
}
