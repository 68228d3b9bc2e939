/*
 * Declares an audio player: play from an asset or path, pause, stop, seek, volume per side,
 * position and duration queries, plus two callbacks.
 */
using System;

namespace Zalvito
{
    public interface IAudioPlayerService
    {
        void PlayAsset(string pathToAudioFile);
        void Play(string path);
        void Play();
        void Pause();
        void Stop();
        void SetVolume(float left, float right);
        bool IsPlaying();
        void SeekTo(int msec);
        int CurrentPosition();
        int Duration();
        Action OnFinishedPlaying { get; set; }
        Action PlayingChange { get; set; }
    }
}
