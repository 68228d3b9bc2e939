using System.IO;
using Xunit;

namespace Zalvito.Tests
{
    /// <summary>
    /// The user's steps that several test classes take: a returning start, the way to ConnectPage
    /// and MainPage through the paired ZALVITO headset, and a reconnect.
    /// </summary>
    static class Steps
    {
        public const string Location = "dialog: Allow Zalvito to access this device's location?";
        public const string Dropped = "toast: The headset was disconnected";

        /// <summary>A data folder of a returning user (English), with more preference lines if given.</summary>
        public static string DataDir(string more = "")
        {
            string dir = Directory.CreateTempSubdirectory("zalvito-test-").FullName;
            File.WriteAllText(Path.Combine(dir, "preferences.txt"), "language\t0\n" + more);
            return dir;
        }

        /// <summary>A start where English was picked before, so the picker is skipped.</summary>
        public static Phone Returning()
        {
            var phone = new Phone(DataDir());
            Assert.StartsWith("== SelectDevicePage", phone.WaitFor("SelectDevicePage"));
            return phone;
        }

        public static string Preferences(Phone phone) => File.ReadAllText(Path.Combine(phone.DataDir, "preferences.txt"));

        /// <summary>From SelectDevicePage: the ZALVITO item, then its icon.</summary>
        public static void OpenConnectPage(Phone phone)
        {
            phone.Do("swipe carouselViewControl 1");
            Assert.StartsWith("== ConnectPage\n", phone.Do("tap icon_device_selected.png"));
        }

        /// <summary>From SelectDevicePage to MainPage through "Connect paired headset".</summary>
        public static string Connect(Phone phone)
        {
            OpenConnectPage(phone);
            if (phone.Do("tap connectOldBtn").Contains(Location))
                phone.Do("answer Allow");
            string s = phone.WaitFor("MainPage");
            Assert.StartsWith("== MainPage\n", s);
            return s;
        }

        /// <summary>The headset restarts (its EQ comes back as last saved): the lost link closes the
        /// pages down to SelectDevicePage with the toast, and the app connects and reads it anew.</summary>
        public static string Reconnect(Phone phone)
        {
            string s = phone.Do("headset zalvito off"), seen = s;
            for (int i = 0; i < 10 && !s.StartsWith("== SelectDevicePage\n"); i++)
                seen += s = phone.Do("wait 0.3");
            Assert.StartsWith("== SelectDevicePage\n", s);
            Assert.Contains(Dropped, seen);
            phone.Do("headset zalvito on");
            return Connect(phone);
        }
    }
}
