using System;
using System.Collections.Generic;

namespace _20260607_parametricDDC_100
{
  /// <summary>
  /// The parametric EQ of one channel: peaking-EQ biquad sections run one after another. Each
  /// section keeps its own state, so each channel needs its own cascade.
  /// </summary>
  public sealed class BiquadCascade
  {
    private readonly List<Section> sections = new List<Section>();

    /// <summary>
    /// Appends a peaking section with the Audio EQ Cookbook's coefficients.
    /// </summary>
    public void AddPeaking(int sampleRate, double centerFrequency, double gainDb, double q)
    {
      double a = Math.Pow(10.0, gainDb / 40.0);
      double w0 = 2.0 * Math.PI * centerFrequency / sampleRate;
      double alpha = Math.Sin(w0) / (2.0 * q);
      double cosW0 = Math.Cos(w0);
      double a0 = 1.0 + alpha / a;

      this.sections.Add(new Section(
        (1.0 + alpha * a) / a0,
        -2.0 * cosW0 / a0,
        (1.0 - alpha * a) / a0,
        -2.0 * cosW0 / a0,
        (1.0 - alpha / a) / a0));
    }

    /// <summary>
    /// Runs one sample through the sections in order; with no sections it comes back unchanged.
    /// </summary>
    public double Process(double x)
    {
      foreach (Section section in this.sections)
      {
        x = section.Process(x);
      }

      return x;
    }

    /// <summary>
    /// One biquad in transposed direct form II, coefficients already divided by a0.
    /// </summary>
    private sealed class Section
    {
      private readonly double b0;
      private readonly double b1;
      private readonly double b2;
      private readonly double a1;
      private readonly double a2;
      private double z1;
      private double z2;

      public Section(double b0, double b1, double b2, double a1, double a2)
      {
        this.b0 = b0;
        this.b1 = b1;
        this.b2 = b2;
        this.a1 = a1;
        this.a2 = a2;
      }

      public double Process(double x)
      {
        double y = this.b0 * x + this.z1;
        this.z1 = this.b1 * x - this.a1 * y + this.z2;
        this.z2 = this.b2 * x - this.a2 * y;
        return y;
      }
    }
  }
}
