using Android.App;
using Android.Content;
using Android.Media;

namespace Zalvito.Droid
{
    public static class MediaPlayerUtils
    {
        public static void SetAudioIsFocus(bool isActive)
        {
            AudioManager manager = (AudioManager)Xamarin.Forms.Forms.Context.GetSystemService(Context.AudioService);
            // With a null listener, later focus changes are not reported to the app. False gives
            // back the focus taken that way.
            if (isActive)
            {
                manager.RequestAudioFocus(null, Stream.Music, AudioFocus.Gain);
            }
            else
            {
                manager.AbandonAudioFocus(null);
            }
        }

        public static void SetAudioMaxVolume()
        {
            AudioManager manager = (AudioManager)Xamarin.Forms.Forms.Context.GetSystemService(Context.AudioService);
            var maxValue = manager.GetStreamMaxVolume(Stream.Music);
            // Sets the music stream to the device maximum; ShowUi displays the system volume
            // panel.
            manager.SetStreamVolume(Stream.Music, maxValue, VolumeNotificationFlags.ShowUi);
        }
    }
}
