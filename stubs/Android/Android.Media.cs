// Stand-in for Android.Media: a MediaPlayer that keeps Android's player states and timing for WAV
// sources (no sound comes out), an AudioManager with focus (the stream volume is not kept), and StandIn.Audio,
// where the launcher and tests see what plays.
using System;
using System.IO;
using Android.Runtime;
using StandIn;

namespace Android.Media
{
    public enum Stream
    {
        Music = 3,
    }

    public enum AudioFocus
    {
        Loss = -1,
        Gain = 1,
    }

    public enum AudioFocusRequest
    {
        Granted = 1,
    }

    [Flags]
    public enum VolumeNotificationFlags
    {
        ShowUi = 1,
    }

    public class AudioManager : Java.Lang.Object
    {
        internal static readonly AudioManager Instance = new AudioManager();

        object focusOwner;

        /// <summary>Grants focus; the listener that held it before loses it (a null listener is this manager's own client).</summary>
        public AudioFocusRequest RequestAudioFocus(IOnAudioFocusChangeListener l, Stream streamType, AudioFocus durationHint)
        {
            object owner = (object)l ?? this;
            IOnAudioFocusChangeListener loser = null;
            lock (this)
            {
                if (focusOwner != owner)
                    loser = focusOwner as IOnAudioFocusChangeListener;
                focusOwner = owner;
            }
            if (loser != null)
                Host.Post(() => loser.OnAudioFocusChange(AudioFocus.Loss));
            // In this stub every request is granted, and the stream type and duration hint are
            // ignored. Android can refuse focus, and a transient hint gives the previous holder a
            // transient loss rather than Loss.
            return AudioFocusRequest.Granted;
        }

        /// <summary>Gives focus back if this listener (null: this manager's own client) holds it.</summary>
        public AudioFocusRequest AbandonAudioFocus(IOnAudioFocusChangeListener l)
        {
            lock (this)
            {
                if (focusOwner == ((object)l ?? this))
                    focusOwner = null;
            }
            return AudioFocusRequest.Granted;
        }

        public int GetStreamMaxVolume(Stream streamType)
        {
            // A fixed 15 for any stream in this stub. Android asks the device, and the maximum
            // differs by stream and by device.
            return 15;
        }

        /// <summary>Nothing reads the stream volume back; the sound line shows the player's own volume.</summary>
        public void SetStreamVolume(Stream streamType, int index, VolumeNotificationFlags flags)
        {
        }

        public interface IOnAudioFocusChangeListener : IJavaObject
        {
            void OnAudioFocusChange([GeneratedEnum] AudioFocus focusChange);
        }
    }

    /// <summary>Plays WAV files silently: states, position and completion follow the clock.</summary>
    public class MediaPlayer : Java.Lang.Object
    {
        enum State
        {
            Idle,
            Initialized,
            Prepared,
            Started,
            Paused,
            Stopped,
            Completed,
            End,
        }

        State state = State.Idle;
        string path;
        long offset;
        long length;
        int duration;
        int position;
        DateTime startedAt;
        bool looping;
        int generation;
        IOnCompletionListener listener;

        public void Reset()
        {
            Halt();
            state = State.Idle;
            path = null;
            duration = 0;
            position = 0;
            looping = false;
        }

        public void SetDataSource(Java.IO.FileDescriptor fd, long offset, long length)
        {
            Require(State.Idle);
            path = fd.Path;
            this.offset = offset;
            this.length = length;
            state = State.Initialized;
        }

        public void SetDataSource(string path)
        {
            SetDataSource(new Java.IO.FileDescriptor(path), 0, -1);
        }

        public bool Looping
        {
            get { return looping; }
            set
            {
                Rebase();
                looping = value;
                Schedule();
            }
        }

        public void SetVolume(float leftVolume, float rightVolume)
        {
            // This stub stores the volume once for the whole process, so a second player's call
            // overwrites the first. Android keeps a separate volume for each player.
            Audio.Volume = (leftVolume, rightVolume);
        }

        public void SetOnCompletionListener(IOnCompletionListener listener)
        {
            this.listener = listener;
        }

        /// <summary>Reads the WAV header: the duration is the data size over the byte rate.</summary>
        public void Prepare()
        {
            // Only RIFF/WAVE data with fmt and data chunks prepares here, and it is read through
            // the path rather than the descriptor. Android's player also decodes formats such as
            // MP3 or Ogg, which this stub rejects with an IOException.
            Require(State.Initialized, State.Stopped);
            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(path);
            }
            catch (System.IO.IOException e)
            {
                throw new Java.IO.IOException("Prepare failed.: " + e.Message);
            }
            int end = length < 0 ? bytes.Length : (int)Math.Min(bytes.Length, offset + length);
            int start = (int)offset;
            int byteRate = 0;
            long dataSize = -1;
            if (end - start >= 12 && ReadTag(bytes, start) == "RIFF" && ReadTag(bytes, start + 8) == "WAVE")
            {
                for (int i = start + 12; i + 8 <= end; i += 8 + ((BitConverter.ToInt32(bytes, i + 4) + 1) & ~1))
                {
                    string id = ReadTag(bytes, i);
                    int size = BitConverter.ToInt32(bytes, i + 4);
                    if (id == "fmt " && i + 20 <= end)
                        byteRate = BitConverter.ToInt32(bytes, i + 16);
                    else if (id == "data")
                        dataSize = Math.Min(size, end - i - 8);
                }
            }
            if (byteRate <= 0 || dataSize < 0)
                throw new Java.IO.IOException("Prepare failed.: status=0x1");
            duration = (int)(dataSize * 1000 / byteRate);
            position = 0;
            state = State.Prepared;
        }

        public void Start()
        {
            Require(State.Prepared, State.Started, State.Paused, State.Completed);
            if (state == State.Started)
                return;
            if (state == State.Completed)
                position = 0;
            state = State.Started;
            startedAt = DateTime.UtcNow;
            Audio.Started(this, Path.GetFileName(path));
            Schedule();
        }

        public void Pause()
        {
            Require(State.Started, State.Paused, State.Completed);
            if (state == State.Started)
            {
                Halt();
                state = State.Paused;
            }
        }

        public void Stop()
        {
            Require(State.Prepared, State.Started, State.Paused, State.Stopped, State.Completed);
            Halt();
            state = State.Stopped;
        }

        /// <summary>Frees the player; it takes no further calls.</summary>
        public void Release()
        {
            Halt();
            state = State.End;
        }

        public void SeekTo(int msec)
        {
            Require(State.Prepared, State.Started, State.Paused, State.Completed);
            position = Math.Clamp(msec, 0, duration);
            startedAt = DateTime.UtcNow;
            Schedule();
        }

        public int CurrentPosition
        {
            get
            {
                if (state != State.Started)
                    return position;
                long now = position + (long)(DateTime.UtcNow - startedAt).TotalMilliseconds;
                if (looping)
                    return duration == 0 ? 0 : (int)(now % duration);
                return (int)Math.Min(now, duration);
            }
        }

        public int Duration => duration;

        public bool IsPlaying => state == State.Started;

        static string ReadTag(byte[] bytes, int index)
        {
            return System.Text.Encoding.ASCII.GetString(bytes, index, 4);
        }

        void Require(params State[] states)
        {
            if (Array.IndexOf(states, state) < 0)
                throw new Java.Lang.IllegalStateException("MediaPlayer called in state " + state);
        }

        /// <summary>Keeps the position reached so far and restarts the clock from it.</summary>
        void Rebase()
        {
            position = CurrentPosition;
            startedAt = DateTime.UtcNow;
        }

        /// <summary>Leaves the playing state, keeping the position.</summary>
        void Halt()
        {
            if (state == State.Started)
                Rebase();
            generation++;
            Audio.Halted(this);
        }

        /// <summary>While playing and not looping, completes when the rest of the tone has passed.</summary>
        void Schedule()
        {
            int current = ++generation;
            if (state != State.Started || looping)
                return;
            Host.StartTimer(TimeSpan.FromMilliseconds(Math.Max(1, duration - position)), () =>
            {
                if (current == generation && state == State.Started)
                {
                    Halt();
                    position = duration;
                    state = State.Completed;
                    listener?.OnCompletion(this);
                }
                return false;
            });
        }

        public interface IOnCompletionListener : IJavaObject
        {
            void OnCompletion(MediaPlayer mp);
        }
    }
}

namespace StandIn
{
    /// <summary>What the stand-in media player is playing, for the launcher and tests.</summary>
    public static class Audio
    {
        static readonly object gate = new object();
        static Android.Media.MediaPlayer current;
        static string playing;

        /// <summary>The file name (e.g. "left_125hz.wav") of the player that is playing, or null.</summary>
        public static string Playing
        {
            get { lock (gate) return playing; }
        }

        /// <summary>Left and right volume of the last MediaPlayer.SetVolume.</summary>
        public static (float Left, float Right) Volume { get; internal set; } = (1f, 1f);

        internal static void Started(Android.Media.MediaPlayer player, string name)
        {
            lock (gate)
            {
                current = player;
                playing = name;
            }
        }

        internal static void Halted(Android.Media.MediaPlayer player)
        {
            lock (gate)
            {
                if (current == player)
                {
                    current = null;
                    playing = null;
                }
            }
        }
    }
}
