/*
 * Plays the WAV file named by the first argument through per-channel peaking EQ into an
 * exclusive-mode WASAPI output, with Play, Stop, an L/R swap, a gain slider and two level meters.
 * Play opens the reader, builds both cascades from the remaining arguments, wraps them in the
 * provider, pushes the current settings and starts the output with a fade-in. Stop only starts a
 * fade-out; the meter timer then sees the finished fade and tears playback down. The output and
 * provider fields are shared by every handler, and a null provider means nothing is playing.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace _20260607_parametricDDC_100
{
  /// <summary>
  /// The player's window. args[0] is the WAV file; each further argument is one peaking band
  /// "Fc:GainDb:Q" (invariant culture), applied alike to the left and the right channel.
  /// </summary>
  public class MainForm : Form
  {
    private const int LatencyMs = 100;

    private readonly string[] args;
    private readonly Button playButton = new Button { Text = "Play", Location = new Point(12, 12) };
    private readonly Button stopButton = new Button { Text = "Stop", Location = new Point(96, 12) };
    private readonly CheckBox swapCheckBox =
      new CheckBox { Text = "Swap L/R", Location = new Point(180, 14), AutoSize = true };
    private readonly Label gainLabel = new Label { Location = new Point(12, 50), AutoSize = true };
    private readonly TrackBar gainTrackBar = new TrackBar
    {
      Minimum = 0,
      Maximum = 100,
      Value = 100,
      TickFrequency = 10,
      Location = new Point(100, 44),
      Width = 180,
    };
    private readonly ProgressBar meterL =
      new ProgressBar { Maximum = 100, Location = new Point(12, 96), Width = 220 };
    private readonly ProgressBar meterR =
      new ProgressBar { Maximum = 100, Location = new Point(12, 126), Width = 220 };
    private readonly Label clipLabel =
      new Label { Text = "CLIP", Location = new Point(244, 110), AutoSize = true };
    /// <summary>
    /// A Windows Forms timer, so ticks run on the UI thread; every 50 ms it refreshes the meters
    /// and checks whether a stop's fade-out has ended.
    /// </summary>
    private readonly Timer meterTimer = new Timer { Interval = 50 };

    private WasapiOut output;
    private BiquadPcmStereoTo24StereoWaveProvider provider;

    public MainForm(string[] args)
    {
      this.args = args;
      this.Text = args.Length > 0 ? Path.GetFileName(args[0]) : "parametricDDC";
      this.ClientSize = new Size(300, 160);
      this.Controls.AddRange(new Control[]
      {
        this.playButton, this.stopButton, this.swapCheckBox, this.gainLabel, this.gainTrackBar,
        this.meterL, this.meterR, this.clipLabel,
      });

      this.playButton.Click += this.OnPlayClick;
      // Nothing is stopped here. OnMeterTick closes playback once the fade-out has finished, and
      // with no provider the click does nothing.
      this.stopButton.Click += (sender, e) => this.provider?.BeginFadeOut();
      this.swapCheckBox.CheckedChanged += (sender, e) => this.ApplySettings();
      this.gainTrackBar.ValueChanged += (sender, e) => this.ApplySettings();
      this.meterTimer.Tick += this.OnMeterTick;
      // The timer is disposed first so no tick reaches closed controls or a provider that is being
      // torn down.
      this.FormClosed += (sender, e) =>
      {
        this.meterTimer.Dispose();
        this.ClosePlayback();
      };

      // Sets the gain label's text even though no provider exists yet.
      this.ApplySettings();
      this.meterTimer.Start();
    }

    private void OnPlayClick(object sender, EventArgs e)
    {
      if (this.provider != null)
      {
        // Still playing, or a stop's fade-out is running: playback goes on.
        this.provider.CancelFadeOut();
        return;
      }

      // Declared outside the try so the catch can dispose a reader that was opened but never
      // handed to a provider.
      WaveFileReader reader = null;
      try
      {
        if (this.args.Length == 0)
        {
          throw new InvalidOperationException("No WAV file was given on the command line.");
        }

        reader = new WaveFileReader(this.args[0]);
        BiquadCascade leftFilter = new BiquadCascade();
        BiquadCascade rightFilter = new BiquadCascade();
        // Bands start at index 1. Each band goes into both cascades, so each channel keeps its own
        // filter state; for example "1000:-6:1.41" gives fc 1000, -6 dB, Q 1.41.
        for (int i = 1; i < this.args.Length; i++)
        {
          string[] parts = this.args[i].Split(':');
          if (parts.Length != 3)
          {
            throw new FormatException($"Band \"{this.args[i]}\" is not Fc:GainDb:Q.");
          }

          double fc = double.Parse(parts[0], CultureInfo.InvariantCulture);
          double gainDb = double.Parse(parts[1], CultureInfo.InvariantCulture);
          double q = double.Parse(parts[2], CultureInfo.InvariantCulture);
          // The file's own sample rate is used so the band's centre frequency lands where it was
          // asked.
          leftFilter.AddPeaking(reader.WaveFormat.SampleRate, fc, gainDb, q);
          rightFilter.AddPeaking(reader.WaveFormat.SampleRate, fc, gainDb, q);
        }

        this.provider = new BiquadPcmStereoTo24StereoWaveProvider(reader, leftFilter, rightFilter);
        // Until now the provider was null and ApplySettings skipped it, so the slider and check
        // box are pushed here before any audio is read.
        this.ApplySettings();
        this.output = new WasapiOut(AudioClientShareMode.Exclusive, LatencyMs);
        this.output.PlaybackStopped += this.OnPlaybackStopped;
        this.output.Init(this.provider);
        // Started before Play so the first block the device reads is already faded.
        this.provider.BeginFadeIn();
        this.output.Play();
      }
      catch (Exception ex)
      {
        // Once the provider exists it owns the reader, and ClosePlayback disposes both; otherwise
        // only the reader needs closing here.
        if (this.provider == null)
        {
          reader?.Dispose();
        }

        // Clears any output or provider that was half set up before the failure.
        this.ClosePlayback();
        MessageBox.Show(this, ex.Message, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    private void OnPlaybackStopped(object sender, StoppedEventArgs e)
    {
      this.ClosePlayback();
    }

    private void OnMeterTick(object sender, EventArgs e)
    {
      BiquadPcmStereoTo24StereoWaveProvider current = this.provider;
      // The peak is capped at 1.0 and scaled to the meter's 0–100 range, and the cast truncates. A
      // peak of 0.737 shows 73, and 1.2 shows 100.
      this.meterL.Value = (int)(Math.Min(current?.PeakL ?? 0.0, 1.0) * 100.0);
      this.meterR.Value = (int)(Math.Min(current?.PeakR ?? 0.0, 1.0) * 100.0);
      this.clipLabel.BackColor = current != null && current.IsClipping ? Color.Red : SystemColors.Control;
      if (current == null)
      {
        return;
      }

      // Resetting here makes each reading the peak of roughly the last 50 ms.
      current.ResetPeak();
      if (current.FadeOutFinished)
      {
        // This is how a Stop click finally ends playback.
        this.ClosePlayback();
      }
    }

    /// <summary>
    /// Hands the check box and the gain slider to the provider, if one is playing.
    /// </summary>
    private void ApplySettings()
    {
      this.gainLabel.Text = $"Gain {this.gainTrackBar.Value} %";
      if (this.provider != null)
      {
        this.provider.SwapLR = this.swapCheckBox.Checked;
        // The slider's 0–100 becomes a linear gain from 0.0 to 1.0; for example, 40 gives 0.4.
        this.provider.OutputGain = this.gainTrackBar.Value / 100.0;
      }
    }

    /// <summary>
    /// Stops and disposes the output, then the provider and with it the reader.
    /// </summary>
    private void ClosePlayback()
    {
      if (this.output != null)
      {
        // Unsubscribed first, so the stop this method causes does not call back into it.
        this.output.PlaybackStopped -= this.OnPlaybackStopped;
        this.output.Stop();
        this.output.Dispose();
        this.output = null;
      }

      if (this.provider != null)
      {
        // Disposed only after the output has stopped, so the device no longer reads the provider
        // or its reader.
        this.provider.Dispose();
        this.provider = null;
      }
    }
  }
}
