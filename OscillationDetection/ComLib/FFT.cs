using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using MathNet.Numerics.IntegralTransforms;

namespace OscillationDetection.ComLib;

/// <summary>
/// Spectra of sampled series.
/// </summary>
public static class FFT
{
    /// <summary>
    /// Subtracts from each value the average of the <paramref name="avgWindow"/> values centred on it
    /// (the whole series when the window is 0 or less), removing DC and slow drift.
    /// </summary>
    public static List<double> RemoveAvg(List<double> data, int avgWindow)
    {
        if (avgWindow <= 0 || avgWindow >= data.Count)
        {
            double average = data.Count > 0 ? data.Average() : 0.0D;
            return data.Select(value => value - average).ToList();
        }

        double[] sums = new double[data.Count + 1];

        for (int i = 0; i < data.Count; i++)
            sums[i + 1] = sums[i] + data[i];

        return data.Select((value, i) =>
        {
            int start = Math.Clamp(i - avgWindow / 2, 0, data.Count - avgWindow);
            return value - (sums[start + avgWindow] - sums[start]) / avgWindow;
        }).ToList();
    }

    /// <summary>
    /// Returns the one-sided spectrum (frequency in Hz, complex amplitude scaled by 2/N, DC by 1/N) of
    /// <paramref name="data"/> after <see cref="RemoveAvg"/>; up to <paramref name="maxFrequency"/> when
    /// it is above 0, with a Hann window when <paramref name="hannWindow"/> is set. Null for no data.
    /// </summary>
    public static IEnumerable<(double, Complex)>? FFTAnalyzeComplex(IEnumerable<double> data, double samplesPerSecond, int avgWindowToRemoveDc, double maxFrequency, bool hannWindow)
    {
        List<double> values = RemoveAvg(data.ToList(), avgWindowToRemoveDc);
        int count = values.Count;

        if (count == 0)
            return null;

        Complex[] samples = values.Select((value, i) => new Complex(hannWindow ? value * 2.0D * (0.5D - 0.5D * Math.Cos(2.0D * Math.PI * i / count)) : value, 0.0D)).ToArray();
        Fourier.Forward(samples, FourierOptions.Matlab);

        return Enumerable.Range(0, count / 2 + 1)
            .Select(k => (k * samplesPerSecond / count, samples[k] * ((k == 0 ? 1.0D : 2.0D) / count)))
            .Where(bin => maxFrequency <= 0.0D || bin.Item1 <= maxFrequency)
            .ToList();
    }
}
