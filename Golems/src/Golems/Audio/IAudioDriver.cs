namespace Golems.Audio;

/// <summary>
/// Driver for music and sounds.
/// </summary>
interface IAudioDriver
{
    /// <summary>
    /// Tunes update rate.
    /// </summary>
    float UpdateRate { get; }

    /// <summary>
    /// Tune count.
    /// </summary>
    byte TuneCount { get; }

    /// <summary>
    /// Sound count.
    /// </summary>
    byte SoundEffectCount { get; }

    /// <summary>
    /// Loads tunes and sounds from a stream.
    /// </summary>
    /// <param name="stream">A stream containing a format-specific resource.</param>
    void Load(Stream stream);

    /// <summary>
    /// Destroys tunes and sounds.
    /// </summary>
    void Unload();

    /// <summary>
    /// Plays a tune.
    /// </summary>
    /// <param name="index">A tune index.</param>
    void PlayTune(byte index);

    /// <summary>
    /// Plays a sound effect.
    /// </summary>
    /// <param name="index">A sound effect index.</param>
    void PlaySoundEffect(byte index);

    /// <summary>
    /// Advances the tune and the sound effects by one tick.
    /// </summary>
    /// <returns>Whether a tune is playing.</returns>
    bool Update();
}
