// Stands in for the phone's audio playback: no speaker here, so a player reads its sound and the
// manager records each sound played (its length in bytes) and tells its file's name to Playing;
// the sound ends as soon as it is played.
namespace Plugin.Maui.Audio;

public interface IAudioPlayer : IDisposable
{
    bool IsPlaying { get; }
    event EventHandler? PlaybackEnded;
    void Play();
}

public interface IAudioManager
{
    IAudioPlayer CreatePlayer(Stream audioStream);
}

public class AudioManager : IAudioManager
{
    public static AudioManager Current { get; } = new();

    /// <summary>Each sound played, by its length in bytes.</summary>
    public List<long> Played { get; } = [];

    /// <summary>Told the file name of each sound played.</summary>
    public event Action<string>? Playing;

    public IAudioPlayer CreatePlayer(Stream audioStream)
    {
        using var copy = new MemoryStream();
        audioStream.CopyTo(copy);
        return new AudioPlayer(this, copy.ToArray(), Path.GetFileName((audioStream as FileStream)?.Name) ?? "sound");
    }

    private sealed class AudioPlayer(AudioManager manager, byte[] sound, string name) : IAudioPlayer
    {
        public bool IsPlaying { get; private set; }
        public event EventHandler? PlaybackEnded;

        public void Play()
        {
            IsPlaying = true;
            lock (manager.Played) manager.Played.Add(sound.Length);
            manager.Playing?.Invoke(name);
            PlaybackEnded?.Invoke(this, EventArgs.Empty); // no speaker: the sound ends at once
        }

        public void Dispose() => IsPlaying = false;
    }
}
