/*
 * Writes small PCM WAV files at 48 kHz to the temp folder and opens each one through the provider
 * with two cascades, as MainForm does. The output is read back in blocks of at most 4096 bytes and
 * compared as doubles. The tests cover band gain, 24-bit input, fade timing, fade cancelling,
 * calls made during a Read, where swap and gain sit relative to the meters, and which formats are
 * refused.
 */
using System;
using System.IO;
using System.Threading;
using NAudio.Wave;
using Xunit;

namespace _20260607_parametricDDC_100.Tests
{
  /// <summary>
  /// The provider and its cascades as MainForm joins them, on WAV files written here.
  /// </summary>
  public class ProviderTests
  {
    /// <summary>
    /// Also used as a frame count, where it means one second of audio.
    /// </summary>
    private const int Rate = 48000;

    [Fact]
    public void BandCutsItsFrequencyAndLeavesAFarToneAlone()
    {
      // Left: a tone at the band's centre; right: one far below it.
      string path = WriteWav(16, 2, Rate, (frame, channel) =>
        0.5 * Math.Sin(2.0 * Math.PI * (channel == 0 ? 1000.0 : 100.0) * frame / Rate));
      BiquadCascade left = new BiquadCascade();
      BiquadCascade right = new BiquadCascade();
      left.AddPeaking(Rate, 1000.0, -6.0, 1.41);
      right.AddPeaking(Rate, 1000.0, -6.0, 1.41);

      int[] output = ReadFrames(Open(path, left, right), Rate);

      // -6 dB at the centre gives 0.5 × 10^(-6/20) ≈ 0.2506. The first half second is skipped so
      // the filter's start-up transient is not measured. The 100 Hz tone should stay near 0.5.
      Assert.Equal(0.5 * Math.Pow(10.0, -6.0 / 20.0), PeakAfter(output, 0, Rate / 2), 2);
      Assert.Equal(0.5, PeakAfter(output, 1, Rate / 2), 1);
    }

    [Fact]
    public void TwentyFourBitInputKeepsItsSignAndScale()
    {
      // At 24 bits the scale is 2^23, so -0.5 is written as -4194304.
      string path = WriteWav(24, 2, 10, (frame, channel) => channel == 0 ? -0.5 : 0.25);

      int[] output = ReadFrames(Open(path), 10);

      Assert.Equal(-0.5, ToDouble(output[0]), 5);
      Assert.Equal(0.25, ToDouble(output[1]), 5);
    }

    [Fact]
    public void FadeInIsSeventyMillisecondsOfSilenceThenATwentyMillisecondRamp()
    {
      BiquadPcmStereoTo24StereoWaveProvider provider = Open(WriteWav(16, 2, Rate, (frame, channel) => 0.5));

      provider.BeginFadeIn();
      int[] output = ReadFrames(provider, 5000);

      // 3360 frames are 70 ms at 48 kHz. The loop covers both channels of frames 0–3359 and the
      // left sample of frame 3360.
      for (int i = 0; i <= 3360 * 2; i++)
      {
        Assert.Equal(0, output[i]);
      }

      // 480 frames (10 ms) into the 20 ms ramp, the level is half of 0.5; at 960 frames it is
      // full. This is what a linear ramp gives.
      Assert.Equal(0.25, ToDouble(output[(3360 + 480) * 2]), 3);
      Assert.Equal(0.5, ToDouble(output[(3360 + 960) * 2]), 3);
    }

    [Fact]
    public void FadeOutEndsInSilenceUnlessCancelled()
    {
      BiquadPcmStereoTo24StereoWaveProvider provider = Open(WriteWav(16, 2, Rate, (frame, channel) => 0.5));

      provider.BeginFadeOut();
      int[] fading = ReadFrames(provider, 481);
      provider.CancelFadeOut();
      int[] resumed = ReadFrames(provider, 1);

      Assert.Equal(0.5, ToDouble(fading[0]), 3);
      // The fade-out also ramps linearly over 960 frames, so frame 480 is at half level.
      Assert.Equal(0.25, ToDouble(fading[480 * 2]), 3);
      // Cancelling brings back full level at once, not by a ramp.
      Assert.Equal(0.5, ToDouble(resumed[0]), 3);
      Assert.False(provider.FadeOutFinished);

      provider.BeginFadeOut();
      ReadFrames(provider, 960);
      Assert.False(provider.FadeOutFinished);
      byte[] buffer = new byte[80];
      // After the ramp the provider still fills the whole request, 10 frames of zeros, rather than
      // ending the stream. FadeOutFinished becomes true only after that silent Read.
      Assert.Equal(80, provider.Read(buffer, 0, 80));
      Assert.All(buffer, b => Assert.Equal(0, b));
      Assert.True(provider.FadeOutFinished);
    }

    [Fact]
    public void StopAndPlayDuringAReadNeverRaiseTheLevel()
    {
      // Twenty seconds of audio keep the reading thread busy while this thread toggles the fade as
      // fast as it can.
      BiquadPcmStereoTo24StereoWaveProvider provider =
        Open(WriteWav(16, 2, Rate * 20, (frame, channel) => 0.5));
      int[] output = null;
      Thread audio = new Thread(() => output = ReadFrames(provider, Rate * 20));
      audio.Start();

      // The buttons' calls, made while the device's thread is inside Read.
      while (audio.IsAlive)
      {
        provider.BeginFadeOut();
        provider.CancelFadeOut();
      }

      audio.Join();
      // 0.5001 leaves room for rounding. No sample may go above the source's level.
      Assert.All(output, sample => Assert.InRange(Math.Abs(ToDouble(sample)), 0.0, 0.5001));
    }

    [Fact]
    public void SwapAndOutputGainActAfterTheMeters()
    {
      BiquadPcmStereoTo24StereoWaveProvider provider =
        Open(WriteWav(16, 2, 10, (frame, channel) => channel == 0 ? 0.5 : -1.0));
      provider.SwapLR = true;
      provider.OutputGain = 0.5;

      int[] output = ReadFrames(provider, 10);

      // After the swap, left carries the right source (-1.0) times 0.5, and right carries 0.5 ×
      // 0.5.
      Assert.Equal(-0.5, ToDouble(output[0]), 3);
      Assert.Equal(0.25, ToDouble(output[1]), 3);
      // The peaks are taken before swap and gain, so PeakR holds the unscaled full-scale -1.0,
      // which also sets the clip flag.
      Assert.Equal(0.5, provider.PeakL, 3);
      Assert.Equal(1.0, provider.PeakR, 3);
      Assert.True(provider.IsClipping);

      provider.ResetPeak();
      Assert.Equal(0.0, provider.PeakL);
      Assert.Equal(0.0, provider.PeakR);
      Assert.False(provider.IsClipping);
    }

    /// <summary>
    /// Mono 16-bit and stereo 8-bit stand for the formats the constructor refuses.
    /// </summary>
    [Theory]
    [InlineData(1, 16)]
    [InlineData(2, 8)]
    public void RejectsAnythingButStereoSixteenOrTwentyFourBit(int channels, int bits)
    {
      string path = WriteWav(bits, channels, 10, (frame, channel) => 0.0);
      using (WaveFileReader reader = new WaveFileReader(path))
      {
        Assert.Throws<InvalidOperationException>(() =>
          new BiquadPcmStereoTo24StereoWaveProvider(reader, new BiquadCascade(), new BiquadCascade()));
      }
    }

    private static string WriteWav(int bits, int channels, int frames, Func<int, int, double> sample)
    {
      string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
      using (WaveFileWriter writer = new WaveFileWriter(path, new WaveFormat(Rate, bits, channels)))
      {
        for (int frame = 0; frame < frames; frame++)
        {
          for (int channel = 0; channel < channels; channel++)
          {
            // For 16 bits the scale is 32768. Clamping keeps 1.0 at 32767 and -1.0 at -32768, and
            // on a little-endian machine the first bits/8 bytes of GetBytes are the low bytes, in
            // WAV's order.
            int scale = 1 << (bits - 1);
            double value = Math.Round(sample(frame, channel) * scale);
            int clamped = (int)Math.Max(-scale, Math.Min(scale - 1, value));
            writer.Write(BitConverter.GetBytes(clamped), 0, bits / 8);
          }
        }
      }

      return path;
    }

    private static BiquadPcmStereoTo24StereoWaveProvider Open(string path)
    {
      return Open(path, new BiquadCascade(), new BiquadCascade());
    }

    private static BiquadPcmStereoTo24StereoWaveProvider Open(string path, BiquadCascade left, BiquadCascade right)
    {
      return new BiquadPcmStereoTo24StereoWaveProvider(new WaveFileReader(path), left, right);
    }

    /// <summary>
    /// Reads the given number of frames in small blocks, as a device would, into L, R pairs.
    /// </summary>
    private static int[] ReadFrames(IWaveProvider provider, int frames)
    {
      // Eight bytes per frame: the output is read as two 32-bit samples, L then R.
      byte[] bytes = new byte[frames * 8];
      int done = 0;
      while (done < bytes.Length)
      {
        // A Read of 0 before the requested length fails the test, since the sources are long
        // enough.
        int read = provider.Read(bytes, done, Math.Min(4096, bytes.Length - done));
        Assert.NotEqual(0, read);
        done += read;
      }

      int[] samples = new int[frames * 2];
      Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
      return samples;
    }

    private static double PeakAfter(int[] samples, int channel, int fromFrame)
    {
      double peak = 0.0;
      // Starting at fromFrame × 2 + channel and stepping by 2 visits one channel only.
      for (int i = fromFrame * 2 + channel; i < samples.Length; i += 2)
      {
        peak = Math.Max(peak, Math.Abs(ToDouble(samples[i])));
      }

      return peak;
    }

    private static double ToDouble(int sample)
    {
      // Full-scale 32-bit samples map to about ±1.0.
      return sample / 2147483647.0;
    }
  }
}
