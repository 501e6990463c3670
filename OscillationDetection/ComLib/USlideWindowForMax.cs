using System;

namespace OscillationDetection.ComLib;

public delegate bool IsAPriorToB<in T>(T a, T b);

/// <summary>
/// Monotonic window: the tail is always the maximum under compareHandler; getValueHandler is not
/// passed to the base class, so TotalValue and AverageValue stay 0.
/// </summary>
public class USlideWindowForMax<T>(
    double valuePerSec,
    double windowLenInSecond,
    IsAPriorToB<double> compareHandler,
    GetValue<T> getValueHandler) : UTimeSeriesBuffer<T>(valuePerSec, windowLenInSecond)
    where T : TimeStamped
{
    public T Max => Tail;

    public double MaxValue => Max == null ? 0 : getValueHandler(Max);
    
    public override bool Push(T item)
    {
        // Drops head items that the new value beats, so values decrease from tail to head and the
        // tail stays the maximum. An item earlier than the head drops none, and the base rejects it.
        while (Count > 0 && item.TimeStamp >= Head.TimeStamp && compareHandler(getValueHandler(item), getValueHandler(Head)))
        {
            PopHead();
        }

        return base.Push(item);
    }

    public override int IsInside(DateTime time)
    {
        // 处理队尾队头都是空的情况
        if (Count <= 0)
        {
            return -1;
        }

        var epsilon = 0.5 / ValuePerSecond;

        // 这里以两个异常时间的中点作为异常点
        var diffSecondsToHead = time.Subtract(Head?.TimeStamp ?? DateTime.MinValue).TotalSeconds;
        if (diffSecondsToHead <= 0 && diffSecondsToHead > -1 * epsilon)
        {
            return 0;
        }

        var expiredTime = Head?.TimeStamp ?? DateTime.MinValue;
        // 这里以两个异常时间的中点作为异常点
        var diffSecondsToExpired = time.Subtract(expiredTime.AddSeconds(-1 * BuffLenInSecond)).TotalSeconds;
        if (diffSecondsToExpired >= 0 && diffSecondsToExpired < epsilon)
        {
            return 0;
        }

        return -1 * time.CompareTo(Head?.TimeStamp ?? DateTime.MinValue) *
               time.CompareTo((Head?.TimeStamp ?? DateTime.MinValue).AddSeconds(-1 * BuffLenInSecond));
    }
}
