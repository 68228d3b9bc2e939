/*
 * Plays looping music on Android for the shared Xamarin.Forms audio interface, registered through
 * DependencyService. One MediaPlayer is held at a time. PlayMusic creates it or resets it for a
 * new source, and Stop releases it and clears the field. While the field is null, the query and
 * control methods do nothing or return 0. PlayAsset and Play() ask the AudioManager for music
 * focus with the nested listener before starting, that listener pauses on a lasting loss, and Stop
 * gives the focus back.
 */
using System;
using Android.Content.Res;
using Android.Media;
using Android.Runtime;
using Xamarin.Forms;

[assembly: Dependency(typeof(Zalvito.Droid.AudioPlayerService))]

namespace Zalvito.Droid
{
    public class AudioPlayerService : IAudioPlayerService
    {
        /// <summary>
        /// Read only when PlayMusic builds its completion listener, so a value assigned later
        /// reaches the player only at the next PlayMusic call.
        /// </summary>
        public Action OnFinishedPlaying { get; set; }
        public Action PlayingChange { get; set; }
        MediaPlayer _mediaPlayer;
        AudioManager audioManager;
        /// <summary>
        /// Created once so that RequestAudioFocus and AbandonAudioFocus receive the same listener
        /// instance.
        /// </summary>
        MyAudioFocusChangeListener myAudioFocusChangeListener;
        public AudioPlayerService()
        {
            audioManager = (AudioManager)Forms.Context.GetSystemService(global::Android.Content.Context.AudioService);
            myAudioFocusChangeListener = new MyAudioFocusChangeListener(this);

        }

        /// <summary>
        /// Starts a file-path source straight away, without requesting audio focus first.
        /// </summary>
        public void Play(string pathToAudioFile)
        {
            PlayMusic(false, pathToAudioFile);
        }

        public void PlayAsset(string FileName)
        {
            // Playback begins only when focus is granted; a refused request leaves the current
            // player untouched.
            AudioFocusRequest focusResult = audioManager.RequestAudioFocus(myAudioFocusChangeListener, Stream.Music, AudioFocus.Gain);
            if (focusResult == AudioFocusRequest.Granted)
            {
                PlayMusic(true, FileName);
            }
        }

        void PlayMusic(bool isAssetFile, string FileName)
        {
            // Reset returns an existing player to its idle state so SetDataSource can be called
            // again; a newly created player is already idle.
            if (_mediaPlayer == null)
            {
                _mediaPlayer = new MediaPlayer();
            }
            else
            {
                _mediaPlayer.Reset();
            }

            AssetFileDescriptor afd = null;
            if (isAssetFile)
            {
                try
                {
                    afd = Forms.Context.Assets.OpenFd(FileName);
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("Error openfd: " + e);
                }

                // When OpenFd threw, the error has been logged and nothing plays; the player stays
                // in its reset state.
                if (afd == null)
                    return;

                _mediaPlayer.SetDataSource(afd.FileDescriptor, afd.StartOffset, afd.Length);
                afd.Close();
            }
            else//自定义音乐目录
            {
                _mediaPlayer.SetDataSource(FileName);
            }
            _mediaPlayer.Looping = true;
            _mediaPlayer.SetVolume(1f, 1f);
            _mediaPlayer.SetOnCompletionListener(new MyOnCompletionListener(OnFinishedPlaying));

            // Prepare runs synchronously on the calling thread, so Start is reached only after the
            // source has loaded.
            _mediaPlayer.Prepare();
            _mediaPlayer.Start();
        }

        void MediaPlayer_Completion(object sender, EventArgs e)
        {
            OnFinishedPlaying?.Invoke();
        }
        public void Pause()
        {
            _mediaPlayer?.Pause();
        }

        public void Play()
        {
            // Resumes the current player after Pause; with no player nothing starts, even when
            // focus is granted.
            AudioFocusRequest focusResult = audioManager.RequestAudioFocus(myAudioFocusChangeListener, Stream.Music, AudioFocus.Gain);
            if (focusResult == AudioFocusRequest.Granted)
            {
                _mediaPlayer?.Start();
            }

        }

        public void Stop()
        {
            if (_mediaPlayer != null)
            {
                // Release frees the native player, so the field is cleared and the next PlayMusic
                // builds a new one.
                _mediaPlayer.Stop();
                _mediaPlayer.Release();
                _mediaPlayer = null;
            }
            audioManager.AbandonAudioFocus(myAudioFocusChangeListener);
        }

        public void SeekTo(int msec)
        {
            if (_mediaPlayer != null)
            {
                _mediaPlayer.SeekTo(msec);
            }
        }

        public int CurrentPosition()
        {
            if (_mediaPlayer != null)
            {
                return _mediaPlayer.CurrentPosition;
            }
            return 0;
        }

        public int Duration()
        {
            if (_mediaPlayer != null)
            {
                return _mediaPlayer.Duration;
            }
            else
            {
                System.Console.WriteLine("======_mediaPlayer=null");
                return 0;
            }

        }

        public void SetVolume(float left, float right)
        {
            if (_mediaPlayer != null)
            {
                _mediaPlayer.SetVolume(left, right);
            }

        }

        public bool IsPlaying()
        {
            return _mediaPlayer != null && _mediaPlayer.IsPlaying;
        }


        class MyOnCompletionListener : Java.Lang.Object, MediaPlayer.IOnCompletionListener
        {
            System.Action action;
            public MyOnCompletionListener(System.Action action)
            {
                this.action = action;
            }

            public void OnCompletion(MediaPlayer mp)
            {
                action?.Invoke();
            }
        }

        class MyAudioFocusChangeListener : Java.Lang.Object, AudioManager.IOnAudioFocusChangeListener
        {
            IAudioPlayerService player;
            public MyAudioFocusChangeListener(IAudioPlayerService player)
            {
                this.player = player;
            }
            /// <summary>
            /// Only a permanent Loss pauses; transient losses and regained focus are ignored, so
            /// nothing here resumes playback.
            /// </summary>
            public void OnAudioFocusChange([GeneratedEnum] AudioFocus audioChange)
            {
                if (audioChange == AudioFocus.Loss)
                {
                    player.Pause();
                }
            }
        }

    }

}
