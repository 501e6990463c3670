using System;

namespace OscillationDetection.ComLib;

/// <summary>
/// Items that formed an envelope line, in time order.
/// </summary>
public class UEnvelopeLineBuffer<T>(double valuePerSec, double bufferLenInSecond) : UTimeSeriesBuffer<T>(valuePerSec, bufferLenInSecond)
    where T : TimeStamped;

/// <summary>
/// Follows the upper and lower envelope of a series: the maximum and minimum over the last
/// envelopeResolution seconds, and the lines they drew.
/// </summary>
public class UEnvelopeBuffer<T> where T : TimeStamped
{
    private readonly USlideWindowForMax<T> m_max;
    private readonly USlideWindowForMax<T> m_min;

    public UEnvelopeBuffer(double valuePerSec, double bufferLenInSecond, double envelopeResolution, GetValue<T> getValueHandler)
    {
        m_max = new USlideWindowForMax<T>(valuePerSec, envelopeResolution, (a, b) => a >= b, getValueHandler);
        m_min = new USlideWindowForMax<T>(valuePerSec, envelopeResolution, (a, b) => a <= b, getValueHandler);
        UpperEnvelopeLine = new UEnvelopeLineBuffer<T>(valuePerSec, bufferLenInSecond);
        LowerEnvelopeLine = new UEnvelopeLineBuffer<T>(valuePerSec, bufferLenInSecond);
    }

    public UEnvelopeLineBuffer<T> UpperEnvelopeLine { get; }

    public UEnvelopeLineBuffer<T> LowerEnvelopeLine { get; }

    public void Push(T item)
    {
        m_max.Push(item);
        m_min.Push(item);

        if (!ReferenceEquals(UpperEnvelopeLine.Head, m_max.Max))
            UpperEnvelopeLine.Push(m_max.Max);

        if (!ReferenceEquals(LowerEnvelopeLine.Head, m_min.Max))
            LowerEnvelopeLine.Push(m_min.Max);
    }

    /// <summary>
    /// Gets the distance between the upper and lower envelope, or 0 when nothing within the
    /// envelope resolution precedes <paramref name="time"/>.
    /// </summary>
    public double GetEnvelopeHeight(DateTime time) =>
        m_max.Count == 0 || time.Subtract(m_max.Head.TimeStamp).TotalSeconds > m_max.BuffLenInSecond ? 0.0D : m_max.MaxValue - m_min.MaxValue;

    public void RemoveOldData(DateTime oldTimeThreshold)
    {
        UpperEnvelopeLine.RemoveOldData(oldTimeThreshold);
        LowerEnvelopeLine.RemoveOldData(oldTimeThreshold);
    }

    public int GetMemoryObjCount() =>
        m_max.GetMemoryObjCount() + m_min.GetMemoryObjCount() + UpperEnvelopeLine.GetMemoryObjCount() + LowerEnvelopeLine.GetMemoryObjCount();
}
