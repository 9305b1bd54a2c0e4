using System.Threading;
using System.Threading.Tasks;

namespace Telronex.Core.Voice
{
    /// <summary>Abstraction over the audio output.</summary>
    public interface IVoiceOutput
    {
        void PlayPcm(byte[] pcm, int rate);
        void Clear();
        /// <summary>
        /// Read once per microphone frame. While it is true, the live path sends silence unless the
        /// user has cut in.
        /// </summary>
        bool Playing { get; }
        Task PlayMp3Async(byte[] mp3, CancellationToken ct);
    }

    public enum VoiceState
    {
        /// <summary>
        /// Keep Idle and Connecting first: VoiceSession.Mic drops frames while State is at or below
        /// Connecting.
        /// </summary>
        Idle, Connecting, Listening, Hearing, Thinking, Speaking, Paused, MicBlocked, Error,
        /// <summary>The owner muted the microphone.</summary>
        Muted,
        /// <summary>The owner talks over the reply.</summary>
        StillSpeaking,
        /// <summary>The microphone could not be opened: the same state as <see cref="MicBlocked"/>.</summary>
        MicError = MicBlocked,
        /// <summary>The session failed: the same state as <see cref="Error"/>.</summary>
        Failed = Error,
    }
}

namespace Telronex.Core.Session
{
    public enum ThemeChoice { System, Light, Dark }

    public enum SettingsSection
    {
        Account, Appearance, Shortcuts, General, Notifications, LocalAi, ThisPc,
        Browser, Privacy, About
    }
}
