/*
 * Tests the AdLib sound path on the sound bank that AdLibFile.Write produces. One test checks the
 * counts the driver reports. One checks that tunes and effects drive the YM3812 emulation loud,
 * and that switching to tune 0 falls to silence. The last checks that WaveOutPlayer writes PCM to
 * the file named by WAVEOUT_PCM_FILE and stops when its token is cancelled.
 */
using Golems.Audio;
using Golems.PlaceholderData;

namespace Golems.Tests;

public class AudioTests
{
    private const int _sampleRate = 44100;

    /// <summary>
    /// Each call writes a new bank into memory and rewinds it, so Load reads it from the start.
    /// </summary>
    private static MemoryStream CreateAdLibFile()
    {
        var stream = new MemoryStream();
        AdLibFile.Write(stream);
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public void DriverLoadsThePlaceholderSoundBank()
    {
        var driver = new SoundImagesAudioDriver(new YM3812(3579545, _sampleRate));
        driver.Load(CreateAdLibFile());
        Assert.Equal(3, driver.TuneCount);
        Assert.Equal(20, driver.SoundEffectCount);
    }

    [Fact]
    public void TunesAndSoundEffectsSoundThroughTheChip()
    {
        var opl = new YM3812(3579545, _sampleRate);
        var driver = new SoundImagesAudioDriver(opl);
        driver.Load(CreateAdLibFile());
        // A quarter of a second: 44100 / 4 = 11025 samples.
        var samples = new short[_sampleRate / 4];
        int Peak()
        {
            // A quarter of a second of driver updates, each followed by its share of samples.
            int step = (int)(_sampleRate / driver.UpdateRate);
            for (int start = 0; start + step <= samples.Length; start += step)
            {
                driver.Update();
                opl.GenerateSamples(samples.AsSpan(start, step));
            }
            return samples.Max(sample => Math.Abs((int)sample));
        }

        driver.PlayTune(2);
        Assert.True(Peak() > 1000);
        driver.PlayTune(0);
        // The first quarter-second after the switch is thrown away, so only the one after it must
        // be fully silent.
        _ = Peak();
        Assert.Equal(0, Peak());
        driver.PlaySoundEffect(4);
        Assert.True(Peak() > 1000);
    }

    [Fact]
    public void PlayerWritesTheSoundToTheDeviceFileUntilCancelled()
    {
        var path = Path.GetTempFileName();
        // Pointing the player at the temp file makes its output something the test can measure and
        // read back.
        Environment.SetEnvironmentVariable("WAVEOUT_PCM_FILE", path);
        try
        {
            using (var player = new WaveOutPlayer())
            {
                player.Load(CreateAdLibFile());
                player.PlayTune(1);
                // Played twice, each time cancelled once another quarter of a second of sound has
                // reached the file.
                for (var length = _sampleRate / 2; length <= _sampleRate; length += _sampleRate / 2)
                {
                    // The ten-second timeout cancels Play even if the file never grows, so the
                    // test cannot hang.
                    using var cancellationTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    // Polls the file length every 10 ms and cancels once it reaches the target, or
                    // once the timeout has fired.
                    var watcher = Task.Run(() =>
                    {
                        while (!cancellationTokenSource.IsCancellationRequested && new FileInfo(path).Length < length) Thread.Sleep(10);
                        cancellationTokenSource.Cancel();
                    });
                    // Play blocks until the token is cancelled and then throws.
                    Assert.ThrowsAny<OperationCanceledException>(() => player.Play(cancellationTokenSource.Token));
                    watcher.Wait();
                }
            }
            var bytes = File.ReadAllBytes(path);
            // At least 44100 bytes, the target of the second round.
            Assert.True(bytes.Length >= _sampleRate);
            // Some 16-bit sample in the file exceeds 1000 in magnitude, so what was written is
            // sound and not silence.
            Assert.Contains(Enumerable.Range(0, bytes.Length / 2), index => Math.Abs((int)BitConverter.ToInt16(bytes, index * 2)) > 1000);
        }
        finally
        {
            // Cleared in the finally so the variable outlives neither the test nor a failure.
            Environment.SetEnvironmentVariable("WAVEOUT_PCM_FILE", null);
            File.Delete(path);
        }
    }
}
