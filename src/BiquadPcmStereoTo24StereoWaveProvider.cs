/*
 * Reads 16- or 24-bit stereo PCM from a WAV reader, runs each channel through its own biquad
 * cascade, and produces 32-bit stereo PCM for whatever calls Read. Each Read converts input frames
 * to doubles in roughly -1..1 and filters them. It then records running peaks before gain, applies
 * the output gain, the startup mute or fade-in, and then the fade-out. Finally it clamps each
 * sample and writes it as a little-endian 32-bit word. BeginFadeOut and CancelFadeOut share
 * fadeLock with Read, and FadeOutFinished turns true once the fade-out has reached silence.
 */
using System;
using NAudio.Wave;

namespace _20260607_parametricDDC_100
{
  public sealed class BiquadPcmStereoTo24StereoWaveProvider : IWaveProvider, IDisposable
  {
    /// <summary>
    /// Disposed together with this provider; the filter cascades are not.
    /// </summary>
    private readonly WaveFileReader source;
    private readonly BiquadCascade leftFilter;
    private readonly BiquadCascade rightFilter;
    private readonly byte[] readBuffer;
    private readonly int inputFrameSize;   // 例: 24bit stereo → 6 byte
    private readonly int inputBytesPerSample; // 16bit=2 byte, 24bit=3 byte
    private readonly int inputBitsPerSample;  // 16 or 24

    // Guards the fade-out state, which the UI thread changes while the audio thread is in Read.
    private readonly object fadeLock = new object();

    // フェードアウト要求フラグ
    private bool fadeOutRequested = false;

    // フェードアウト残りサンプル数
    private int fadeOutSamplesRemaining = 0;

    // フェードアウト総サンプル数（再生サンプルレートは入力と同じ）
    private int fadeOutSamplesTotal = 0;

    // フェードイン要求フラグ
    private bool fadeInRequested = false;

    // フェードイン残りサンプル数
    private int fadeInSamplesRemaining = 0;

    // フェードイン総サンプル数
    private int fadeInSamplesTotal = 0;

    // 起動直後に完全な無音を出す区間の残りサンプル数
    private int startupMuteSamplesRemaining = 0;

    // フェードアウトが完了したか（MainFormから参照）
    public bool FadeOutFinished { get; private set; } = false;

    /// <summary>
    /// Always 32-bit stereo PCM at the input sample rate, set once in the constructor.
    /// </summary>
    public WaveFormat WaveFormat { get; }

    /// <summary>
    /// Plain linear multiplier applied after peak detection, so PeakL, PeakR and IsClipping do not
    /// reflect it.
    /// </summary>
    public double OutputGain { get; set; } = 1.00;
    /// <summary>
    /// Last fade-out multiplier; reset to 1 whenever a fade starts or is cancelled.
    /// </summary>
    private double fadeGain = 1.00;

    // --- LR反転フラグ ---
    private volatile bool swapLR = false;
    public bool SwapLR
    {
      get => swapLR;
      set => swapLR = value;
    }

    /// <summary>起動時フェードイン：先頭だけ完全無音→20ms掛けて音を出す</summary>
    public void BeginFadeIn()
    {
      const int MuteMs = 70;    // 完全無音時間（ms）
      const int FadeMs = 20;    // 出現時間（ms）

      // Counts are in frames, since Read decrements them once per frame: at 48000 Hz this gives
      // 3360 mute frames and 960 fade-in frames.
      int sampleRate = WaveFormat.SampleRate;

      // ミュートサンプル数
      startupMuteSamplesRemaining = sampleRate * MuteMs / 1000;

      // フェードインサンプル数
      fadeInSamplesTotal = sampleRate * FadeMs / 1000;
      fadeInSamplesRemaining = fadeInSamplesTotal;
      fadeInRequested = true;

      // フェードアウト状態をリセット
      fadeOutRequested = false;
      // Clearing fade-out state here lets playback start again after a finished fade-out instead
      // of staying silent.
      fadeOutSamplesRemaining = 0;
      fadeOutSamplesTotal = 0;
      fadeGain = 1.00;
      FadeOutFinished = false;
    }

    /// <summary>20ms フェードアウトを開始する</summary>
    public void BeginFadeOut()
    {
      const int FadeOutMs = 20;

      int sampleRate = this.WaveFormat.SampleRate;
      lock (this.fadeLock)
      {
        // Integer division truncates: at 44100 Hz this is 882 frames.
        fadeOutSamplesTotal = sampleRate * FadeOutMs / 1000;
        fadeOutSamplesRemaining = fadeOutSamplesTotal;
        fadeGain = 1.00;

        // 最後に requested を立てる（競合対策）
        this.fadeOutRequested = true;

        // 終了フラグをクリア
        this.FadeOutFinished = false;
      }
    }

    /// <summary>フェードアウトをキャンセルして再生を継続する</summary>
    public void CancelFadeOut()
    {
      lock (this.fadeLock)
      {
        // Zeroing the total is harmless because Read divides by it only while fadeOutRequested is
        // true.
        this.fadeOutRequested = false;
        this.fadeOutSamplesRemaining = 0;
        this.fadeOutSamplesTotal = 0;
        this.fadeGain = 1.00;
        this.FadeOutFinished = false;
      }
    }

    // --- ピーク検出 ---
    private double peakL = 0.0;
    private double peakR = 0.0;
    /// <summary>
    /// Peaks are only raised in Read and only lowered by ResetPeak, so they hold the maximum since
    /// the last reset.
    /// </summary>
    private readonly object peakLock = new object();

    /// <summary>左チャンネルのピーク値（0.0〜1.0）</summary>
    public double PeakL
    {
      get { lock (this.peakLock) { return this.peakL; } }
    }

    /// <summary>右チャンネルのピーク値（0.0〜1.0）</summary>
    public double PeakR
    {
      get { lock (this.peakLock) { return this.peakR; } }
    }

    /// <summary>クリッピング（0dBFS超え）が発生しているか</summary>
    public bool IsClipping
    {
      get
      {
        // A peak of exactly 1.0 counts as clipping; filtered values can also exceed 1.0.
        lock (this.peakLock) { return this.peakL >= 1.0 || this.peakR >= 1.0; }
      }
    }

    /// <summary>ピーク値をリセットする</summary>
    public void ResetPeak()
    {
      lock (this.peakLock)
      {
        this.peakL = 0.0;
        this.peakR = 0.0;
      }
    }

    public BiquadPcmStereoTo24StereoWaveProvider(
      WaveFileReader source,
      BiquadCascade leftFilter,
      BiquadCascade rightFilter)
    {
      this.source = source;
      this.leftFilter = leftFilter;
      this.rightFilter = rightFilter;

      // BlockAlign is bytes per whole frame, so dividing by the channel count gives bytes per
      // sample, e.g. 6 / 2 = 3 for 24-bit.
      this.inputFrameSize = source.WaveFormat.BlockAlign;
      this.inputBitsPerSample = source.WaveFormat.BitsPerSample;
      this.inputBytesPerSample = this.inputFrameSize / source.WaveFormat.Channels;

      if (source.WaveFormat.Channels != 2)
      {
        throw new InvalidOperationException("入力は stereo 専用です。");
      }

      if (this.inputBitsPerSample != 16 && this.inputBitsPerSample != 24)
      {
        throw new InvalidOperationException("入力は 16bit または 24bit 専用です。");
      }

      // Rejects formats whose BlockAlign does not match the bit depth, such as 24-bit samples in
      // 8-byte frames, which give 4 bytes per sample.
      if (this.inputBytesPerSample != 2 && this.inputBytesPerSample != 3)
      {
        throw new InvalidOperationException(
          $"このサンプルでは {inputBytesPerSample} bytes/sample の入力には未対応です。");
      }

      // 出力は stereo 32bit 限定なので、フォーマットを 32bit stereo に設定
      this.WaveFormat = WaveFormat.CreateCustomFormat(
        WaveFormatEncoding.Pcm,
        source.WaveFormat.SampleRate,
        2,                                   // 出力チャンネル数 = 2 (ステレオ)
        source.WaveFormat.SampleRate * 2 * 4,// バイト/秒: sampleRate * 2ch * 4byte
        8,                                   // ブロックサイズ = 2ch * 4byte = 8
        32);                                 // 出力ビット深度 = 32bit

      // 入力 1 フレームずつ処理しやすいように buffer を持つ
      this.readBuffer = new byte[16384];
    }

    /// <summary>
    /// count is in output bytes; the return value is a whole number of 8-byte frames, and 0 when
    /// the source yields no complete frame.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count)
    {
      // 出力: 32bit stereo = 8 byte / frame
      int outputFrameSize = 8;

      // count は出力バイト数。入力側の必要バイト数に換算して読む
      int requestedFrames = count / outputFrameSize;
      // Example: count 3840 asks for 480 frames, which is 2880 input bytes with 24-bit input.
      int inputBytesToRead = requestedFrames * this.inputFrameSize;

      // Large requests are capped at the buffer size and rounded down to whole frames, so one call
      // may return fewer bytes than asked: 16384 with 6-byte frames becomes 16380, i.e. 2730
      // frames.
      if (inputBytesToRead > this.readBuffer.Length)
      {
        inputBytesToRead = this.readBuffer.Length;
        inputBytesToRead -= inputBytesToRead % this.inputFrameSize;
      }

      int bytesRead = this.source.Read(this.readBuffer, 0, inputBytesToRead);
      // A trailing partial frame returned by the source is dropped.
      int framesRead = bytesRead / this.inputFrameSize;

      // 入力 frameSize と 出力 8byte が同値とは限らないので、
      // 実際に書いたバイト数を最後に返す
      int bytesWritten = framesRead * outputFrameSize;

      int outputIndex = offset;

      for (int i = 0; i < framesRead; i++)
      {
        int srcIndex = i * this.inputFrameSize;

        // ------------------------------------------------------------
        // 入力 1 サンプル目: L
        // ------------------------------------------------------------
        double inL = ReadInputSampleAsDouble(this.readBuffer, srcIndex);

        // ------------------------------------------------------------
        // 入力 2 サンプル目: R
        // ------------------------------------------------------------
        double inR =
          ReadInputSampleAsDouble(this.readBuffer, srcIndex + this.inputBytesPerSample);

        // ------------------------------------------------------------
        // L/R そのまま処理
        // ------------------------------------------------------------
        double outL = this.leftFilter.Process(inL);
        // Each cascade is called once per frame, in order, so it sees its channel as one
        // continuous stream across calls.
        double outR = this.rightFilter.Process(inR);

        // ------------------------------------------------------------
        // ピーク検出（フィルタ後・ゲイン前の値を計測）
        // ------------------------------------------------------------
        double absL = Math.Abs(outL);
        double absR = Math.Abs(outR);

        // Taken once per frame so that ResetPeak and the getters on other threads never see a
        // half-updated pair.
        lock (this.peakLock)
        {
          if (absL > this.peakL)
          {
            this.peakL = absL;
          }

          if (absR > this.peakR)
          {
            this.peakR = absR;
          }
        }

        // ------------------------------------------------------------
        // オーディオ処理
        // ------------------------------------------------------------
        outL *= this.OutputGain;
        outR *= this.OutputGain;

        // 起動直後は Fade の影響を受けず、必ず無音にする
        if (this.startupMuteSamplesRemaining > 0)
        {
          outL = 0.0;
          outR = 0.0;
          // Mute takes precedence, and the fade-in only starts once this count reaches zero.
          this.startupMuteSamplesRemaining--;
        }
        else if (this.fadeInRequested)
        {
          // フェードインゲインを計算する
          if (this.fadeInSamplesRemaining > 0)
          {
            // Gain rises from 0: with 960 total, the first faded frame gets 0/960 and the last
            // 959/960. The next frame clears the flag and plays at full gain.
            double fadeInGain =
              (double)(this.fadeInSamplesTotal - this.fadeInSamplesRemaining) / this.fadeInSamplesTotal;
            outL *= fadeInGain;
            outR *= fadeInGain;
            this.fadeInSamplesRemaining--;
          }
          else
          {
            // フェードイン完了
            this.fadeInRequested = false;
          }
        }

        // フェードアウト処理
        lock (this.fadeLock)
        {
          // Applied on top of any fade-in, under the same lock that BeginFadeOut and CancelFadeOut
          // take.
          if (this.fadeOutRequested)
          {
            if (this.fadeOutSamplesRemaining > 0)
            {
              // サンプル単位でリニアにゲインを下げる
              this.fadeGain = (double)this.fadeOutSamplesRemaining / this.fadeOutSamplesTotal;
              outL *= this.fadeGain;
              outR *= this.fadeGain;
              this.fadeOutSamplesRemaining--;
            }
            else
            {
              // フェードアウト完了 → 無音を出力して終了フラグを立てる
              outL = 0.0;
              outR = 0.0;
              // Silence then continues for every frame until BeginFadeOut, CancelFadeOut or
              // BeginFadeIn resets the state.
              this.FadeOutFinished = true;
            }
          }
        }

        // 32bit 整数に変換する
        int dstL = DoubleToInt32(outL);
        int dstR = DoubleToInt32(outR);

        // Read once per frame, so a change takes effect mid-buffer.
        if (this.SwapLR)
        {
          // swapLR: 右→L出力、左→R出力（入れ替え）
          WriteInt32LittleEndian(buffer, outputIndex, dstR); // L出力スロットに右チャンネルを書き込む
          outputIndex += 4;
          WriteInt32LittleEndian(buffer, outputIndex, dstL); // R出力スロットに左チャンネルを書き込む
          outputIndex += 4;
        }
        else
        {
          // 通常: 左→L出力、右→R出力
          WriteInt32LittleEndian(buffer, outputIndex, dstL);
          outputIndex += 4;
          WriteInt32LittleEndian(buffer, outputIndex, dstR);
          outputIndex += 4;
        }
      }

      // Always framesRead * 8, independent of the input frame size.
      return bytesWritten;
    }

    private double ReadInputSampleAsDouble(byte[] buffer, int offset)
    {
      if (this.inputBitsPerSample == 16)
      {
        short value = BitConverter.ToInt16(buffer, offset);
        // Dividing by 2^15 maps -32768 to exactly -1.0 and 32767 to just under 1.0.
        return value / 32768.0;
      }

      if (this.inputBitsPerSample == 24)
      {
        int value = ReadInt24LittleEndian(buffer, offset);
        return value / 8388608.0; // 2^23
      }

      // Reached only for bit depths other than 16 and 24, which the constructor already refuses.
      throw new InvalidOperationException("未対応のbit深度です。");
    }

    /// <summary>
    /// Clamps to -1..1 and scales by int.MaxValue, so -1.0 becomes -2147483647 and the cast cannot
    /// overflow.
    /// </summary>
    private static int DoubleToInt32(double x)
    {
      if (x > 1.0)
      {
        x = 1.0;
      }

      if (x < -1.0)
      {
        x = -1.0;
      }

      return (int)Math.Round(x * 2147483647.0);
    }

    /// <summary>
    /// Lowest byte first, the byte order of WAV PCM; masking each shifted value keeps negative
    /// numbers correct.
    /// </summary>
    private static void WriteInt32LittleEndian(byte[] buffer, int offset, int value)
    {
      buffer[offset + 0] = (byte)(value & 0xFF);
      buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
      buffer[offset + 2] = (byte)((value >> 16) & 0xFF);
      buffer[offset + 3] = (byte)((value >> 24) & 0xFF);
    }

    private static int ReadInt24LittleEndian(byte[] buffer, int offset)
    {
      int value =
        buffer[offset + 0] |
        (buffer[offset + 1] << 8) |
        (buffer[offset + 2] << 16);

      // Sign-extends from bit 23: bytes 00 00 80 assemble to 0x800000, which becomes -8388608.
      if ((value & 0x00800000) != 0)
      {
        value |= unchecked((int)0xFF000000);
      }

      return value;
    }

    /// <summary>
    /// Asymmetric clamp: -1.0 and below give -8388608, while in-range values scale by 2^23 - 1.
    /// </summary>
    private static int DoubleToInt24(double x)
    {
      if (x >= 1.0)
      {
        return 8388607; // 2^23 - 1
      }

      if (x <= -1.0)
      {
        return -8388608; // -2^23
      }

      return (int)Math.Round(x * 8388607.0); // 2^23 - 1
    }

    /// <summary>
    /// Writes only the low three bytes, lowest first.
    /// </summary>
    private static void WriteInt24LittleEndian(byte[] buffer, int offset, int value)
    {
      buffer[offset + 0] = (byte)(value & 0xFF);
      buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
      buffer[offset + 2] = (byte)((value >> 16) & 0xFF);
    }

    public void Dispose()
    {
      // Closes the source reader; the filters are left untouched.
      this.source.Dispose();
    }
  }
}
