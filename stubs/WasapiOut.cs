// Stand-in for the audio device. WASAPI (Windows' own audio API, NAudio.Wasapi) cannot be reached
// here, so this file is compiled in its place off Windows. It holds only what MainForm calls: it
// plays nothing, but reads the provider in blocks of `latency` ms at the pace of real time, as a
// sound card would, and where STANDIN_OUTPUT_WAV names a file it writes what it reads there.
using System;
using System.Diagnostics;
using System.Threading;
using NAudio.CoreAudioApi;

namespace NAudio.CoreAudioApi
{
  /// <summary>
  /// Stand-in: the share mode that the program asks for.
  /// </summary>
  public enum AudioClientShareMode
  {
    Exclusive,
  }
}

namespace NAudio.Wave
{
  /// <summary>
  /// Stand-in for the default audio device's output.
  /// </summary>
  public class WasapiOut : IDisposable
  {
    private readonly int latency;
    private readonly SynchronizationContext synchronizationContext;
    private IWaveProvider source;
    private Thread playThread;
    private volatile bool stopRequested;

    /// <summary>
    /// Raised on the thread that made this object once the source ends or Stop is called.
    /// </summary>
    public event EventHandler<StoppedEventArgs> PlaybackStopped;

    public WasapiOut(AudioClientShareMode shareMode, int latency)
    {
      this.latency = latency;
      this.synchronizationContext = SynchronizationContext.Current;
    }

    public void Init(IWaveProvider waveProvider)
    {
      this.source = waveProvider;
    }

    public void Play()
    {
      if (this.playThread != null)
      {
        return;
      }

      this.stopRequested = false;
      this.playThread = new Thread(this.PlayLoop) { IsBackground = true };
      this.playThread.Start();
    }

    /// <summary>
    /// Ends the reading thread and waits for it, so the source is no longer read afterwards.
    /// </summary>
    public void Stop()
    {
      this.stopRequested = true;
      if (this.playThread != null)
      {
        this.playThread.Join();
        this.playThread = null;
      }
    }

    public void Dispose()
    {
      this.Stop();
    }

    private void PlayLoop()
    {
      WaveFormat format = this.source.WaveFormat;
      int blockBytes = format.AverageBytesPerSecond / 1000 * this.latency;
      blockBytes -= blockBytes % format.BlockAlign;
      byte[] buffer = new byte[blockBytes];
      string path = Environment.GetEnvironmentVariable("STANDIN_OUTPUT_WAV");
      WaveFileWriter writer = null;
      Exception error = null;
      long bytesPlayed = 0;
      Stopwatch clock = Stopwatch.StartNew();

      try
      {
        if (!string.IsNullOrEmpty(path))
        {
          writer = new WaveFileWriter(path, format);
        }

        while (!this.stopRequested)
        {
          int read = this.source.Read(buffer, 0, buffer.Length);
          if (read == 0)
          {
            break;
          }

          writer?.Write(buffer, 0, read);
          bytesPlayed += read;

          // Wait until the device would have played what it has been given.
          long aheadMs = bytesPlayed * 1000 / format.AverageBytesPerSecond - clock.ElapsedMilliseconds;
          if (aheadMs > 0)
          {
            Thread.Sleep((int)aheadMs);
          }
        }
      }
      catch (Exception e)
      {
        error = e;
      }
      finally
      {
        writer?.Dispose();
      }

      StoppedEventArgs args = new StoppedEventArgs(error);
      if (this.synchronizationContext == null)
      {
        this.PlaybackStopped?.Invoke(this, args);
      }
      else
      {
        this.synchronizationContext.Post(state => this.PlaybackStopped?.Invoke(this, args), null);
      }
    }
  }
}
