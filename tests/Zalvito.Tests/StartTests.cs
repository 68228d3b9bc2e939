/*
 * Plays the first-run path and the select page through launcher commands and checks the printed
 * screens and the stored preferences. The first test reuses one data folder for a second Phone, so
 * the second start sees the first start's saved choices. The other tests start from Returning(),
 * on SelectDevicePage. Every test ends by checking that the app threw no exception.
 */
using System.IO;
using Xunit;
using static Zalvito.Tests.Steps;

namespace Zalvito.Tests
{
    /// <summary>
    /// The first launch, the legal pages, the choice of model and leaving the app,
    /// played through the launcher as a user would.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void FirstLaunchPicksLanguageAfterTheAgreementAndTheNextStartSkipsIt()
        {
            string dir;
            // No folder is given, so this start gets a new, empty data folder.
            using (var phone = new Phone())
            {
                // Kept so that the second start below runs on the same saved preferences.
                dir = phone.DataDir;
                Assert.StartsWith("== WelcomePage", phone.Screen());
                string s = phone.WaitFor("SelectLanguagePage");
                // On a first launch the language page has no back icon.
                Assert.DoesNotContain("(icon_back.png)", s);
                Assert.Contains("  同意\n", s);
                phone.Do("tap 日本語");
                // The chosen language is not yet saved: 暂不使用 hides the overlay, and OK brings it
                // back instead of leaving the page.
                Assert.DoesNotContain("同意", phone.Do("tap 暂不使用"));
                s = phone.Do("tap OK");
                Assert.StartsWith("== SelectLanguagePage", s);
                Assert.Contains("  同意\n", s);
                // Only 同意 hides the overlay and lets OK go on to SelectDevicePage, now in
                // Japanese.
                Assert.DoesNotContain("同意", phone.Do("tap 同意"));
                s = phone.Do("tap OK");
                Assert.StartsWith("== SelectDevicePage", s);
                Assert.Contains("  デバイスを選択\n", s);
                // The choice of 日本語 is stored in the preferences file as "language\t2".
                Assert.Contains("language\t2", File.ReadAllText(Path.Combine(dir, "preferences.txt")));
                Assert.Null(phone.Error);
            }
            // With the agreement and language stored, the start goes from WelcomePage straight to
            // SelectDevicePage.
            using (var again = new Phone(dir))
            {
                Assert.StartsWith("== WelcomePage", again.Screen());
                string s = again.WaitFor("SelectDevicePage");
                Assert.Contains("  デバイスを選択\n", s);
                Assert.Null(again.Error);
            }
        }

        [Fact]
        public void LegalPagesOpenFromTheOverlayAndTheFooterAndGoBack()
        {
            using (var phone = new Phone())
            {
                phone.WaitFor("SelectLanguagePage");
                Assert.StartsWith("== UserAgreementPage", phone.Do("tap 用户协议"));
                // The hardware back key returns to the language page, just as icon_back.png does
                // below.
                Assert.StartsWith("== SelectLanguagePage", phone.Do("back"));
                string s = phone.Do("tap 隐私政策");
                Assert.StartsWith("== PrivacyPolicyPage", s);
                Assert.Contains("1.隐私保护", s);
                s = phone.Do("tap icon_back.png");
                Assert.StartsWith("== SelectLanguagePage", s);
                Assert.Contains("  同意\n", s);
                Assert.Null(phone.Error);
            }
            // The same pages open from SelectDevicePage's footer, and both ways back lead to it.
            using (var phone = Returning())
            {
                string s = phone.Do("tap 用户协议");
                Assert.StartsWith("== UserAgreementPage", s);
                Assert.Contains("1.使用说明", s);
                Assert.StartsWith("== SelectDevicePage", phone.Do("tap icon_back.png"));
                Assert.StartsWith("== PrivacyPolicyPage", phone.Do("tap 隐私政策"));
                Assert.StartsWith("== SelectDevicePage", phone.Do("back"));
                Assert.Null(phone.Error);
            }
        }

        [Fact]
        public void TheModelChoiceOpensTheMatchingConnectPage()
        {
            using (var phone = Returning())
            {
                // The carousel holds two models and starts at index 0.
                Assert.Contains("carousel carouselViewControl: 0 of 2", phone.Screen());
                string s = phone.Do("tap icon_arrow_right.png");
                Assert.Contains("carousel carouselViewControl: 1 of 2", s);
                // On the last item, the right arrow is no longer shown.
                Assert.DoesNotContain("icon_arrow_right.png", s);
                // Item 1 opens ConnectPage, and item 0 opens ConnectPage83.
                Assert.StartsWith("== ConnectPage\n", phone.Do("tap icon_device_selected.png"));
                Assert.StartsWith("== SelectDevicePage", phone.Do("back"));
                Assert.Contains("carousel carouselViewControl: 0 of 2", phone.Do("swipe carouselViewControl 0"));
                Assert.StartsWith("== ConnectPage83\n", phone.Do("tap icon_device_selected.png"));
                Assert.Null(phone.Error);
            }
        }

        [Fact]
        public void BackOnSelectDevicePageEndsTheApp()
        {
            using (var phone = Returning())
            {
                // Back on this page prints only "app finished" and sets Finished.
                Assert.Equal("app finished\n", phone.Do("back"));
                Assert.True(phone.Finished);
                Assert.Null(phone.Error);
            }
        }
    }
}
