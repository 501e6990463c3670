/*
 * Keeps timestamped items in arrival order on top of UQueue and answers questions about the value
 * at a given time. Push accepts only items no older than the newest one, clears everything on a
 * long gap, adds the item's value to a running total, and then drops items stamped more than
 * BuffLenInSecond before the newest. Lookups go from IsInside to GetItemByTime, a binary search
 * that yields one exact item or the two items around the time, and then to GetValueByTime, which
 * returns that item's value or a linear interpolation. Push, Pop and Clear serialize on m_lock,
 * and Push enters it again through Clear and Pop, which the Lock type allows on the same thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace OscillationDetection.ComLib;

/// <summary>
/// Extracts an item's numeric value, used for totals and lookups.
/// </summary>
public delegate double GetValue<in T>(T a);

/// <summary>
/// Base for buffer items; the buffer orders and expires items by TimeStamp alone.
/// </summary>
public abstract class TimeStamped
{
    public DateTime TimeStamp;
}

public class TimeStampedValue : TimeStamped
{
    public double Value;

    public TimeStampedValue(DateTime timeStamp, double value)
    {
        TimeStamp = timeStamp;
        Value = value;
    }
}

public class UTimeSeriesBuffer<T> : UQueue<T> where T : TimeStamped
{
    public int BufferID; // 缓冲区ID

    public string BufferName; // 缓冲区名

    /// <summary>
    /// When null, TotalValue and AverageValue read 0 and m_totalValue is never updated.
    /// </summary>
    private readonly GetValue<T> m_getValue; // 获得数据分量的委托

    private readonly Lock m_lock = new();

    /// <summary>
    /// Gap in seconds beyond which Push discards all held items; 0 or less turns the check off.
    /// </summary>
    private readonly double m_maxTimeInterval;
    /// <summary>
    /// Running sum of the values of the held items. Push raises it and Pop lowers it, so
    /// AverageValue needs no scan.
    /// </summary>
    private double m_totalValue;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="valuePerSec">设计的这段内存中每秒存多少数据</param>
    /// <param name="bufferLenInSecond">设计的这段内存存多少秒的数据</param>
    /// <param name="maxTimeInterval">新Push的时间比当前队列最后一个数据的时间还晚超过这么久，就抛弃整个队列</param>
    public UTimeSeriesBuffer(double valuePerSec, double bufferLenInSecond, double maxTimeInterval = 0)
    {
        // No value delegate here, so totals stay 0. Both constructors use UQueue's default
        // constructor, so storage starts at 7 slots and doubles as needed whatever valuePerSec is.
        // valuePerSec only sets ValuePerSecond, the basis of the IsInside tolerance.
        BuffLenInSecond = bufferLenInSecond;
        m_maxTimeInterval = maxTimeInterval;
        ValuePerSecond = valuePerSec;
    }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="valuePerSec">设计的这段内存中每秒存多少数据</param>
    /// <param name="bufferLenInSecond">设计的这段内存存多少秒的数据</param>
    /// <param name="getValueHandler">取得值的代理方法（如果传null，不会提供平均值、总类等功能，可以给null值）</param>
    /// <param name="maxTimeInterval">新Push的时间比当前队列最后一个数据的时间还晚超过这么久，就抛弃整个队列</param>
    public UTimeSeriesBuffer(double valuePerSec, double bufferLenInSecond, GetValue<T> getValueHandler,
        double maxTimeInterval = 0)
    {
        BuffLenInSecond = bufferLenInSecond;
        m_maxTimeInterval = maxTimeInterval;
        ValuePerSecond = valuePerSec;
        m_getValue = getValueHandler;
    }

    /// <summary>
    /// 存储的数据在一秒可以存多少
    /// </summary>
    public double ValuePerSecond { get; set; }

    /// <summary>
    /// 这段缓冲数据的秒数
    /// </summary>
    public double BuffLenInSecond { get; }

    /// <summary>
    /// 这段缓冲数据的数值之和
    /// </summary>
    public double TotalValue => m_getValue == null ? 0 : m_totalValue;

    /// <summary>
    /// 这段缓冲数据的平均值
    /// </summary>
    public double AverageValue => m_getValue == null || Count <= 0 ? 0 : m_totalValue / Count;

    public override void Clear()
    {
        // Resets the total together with the slots, so AverageValue starts again from zero.
        using (m_lock.EnterScope())
        {
            base.Clear();
            m_totalValue = 0;
        }
    }

    public override void Pop()
    {
        using (m_lock.EnterScope())
        {
            // The value is subtracted before base.Pop, because that call clears the oldest slot.
            if (m_getValue != null && Tail != null)
            {
                m_totalValue -= m_getValue(Tail);
            }

            base.Pop();
        }
    }

    public override bool Push(T item)
    {
        using (m_lock.EnterScope())
        {
            // Items equal in time to the newest are accepted and older ones refused, so timestamps
            // never decrease from Tail to Head; GetItemByTime's binary search relies on this.
            if (item == null || (Count > 0 && item.TimeStamp.CompareTo(Head?.TimeStamp) < 0))
            {
                return false;
            }

            if (m_maxTimeInterval > 0 && Count > 0)
            {
                // Example: with m_maxTimeInterval 5, the newest item at t=10 s and a new item at
                // t=16 s, the 6 s gap exceeds 5 and the buffer is emptied before the item is
                // added.
                if (item.TimeStamp.Subtract(Head?.TimeStamp ?? DateTime.MinValue).TotalSeconds > m_maxTimeInterval)
                {
                    Clear();
                }
            }

            base.Push(item);

            if (m_getValue != null)
            {
                m_totalValue += m_getValue(item);
            }


            if (Head == null)
            {
                throw new Exception("Buffer head is null!");
            }

            // Expiry runs after the push, measured back from the new newest item.
            RemoveExpired();
        }

        return true;
    }

    private void RemoveExpired()
    {
        if (Count == 0 || Head == null)
        {
            return;
        }

        DateTime expireTime;
        // A length above one day or below zero turns expiry off; items then leave only through
        // Pop, RemoveOldData or a gap clear.
        if (BuffLenInSecond > 86400 || BuffLenInSecond < 0)
        {
            return;
        }

        // 删除过期数据
        expireTime = Head.TimeStamp.AddSeconds(-1 * BuffLenInSecond);
        // Only strictly older items go: with BuffLenInSecond 10 and the newest item at t=110 s, an
        // item at t=100 s stays and one at t=99.9 s is popped, each Pop lowering the total.
        while (Count > 0 && Tail != null && Tail.TimeStamp.CompareTo(expireTime) < 0)
        {
            Pop();
        }
    }


    /// <summary>
    /// Returns 1 when the time lies between Tail and Head beyond the tolerance, 0 when it falls
    /// within half a sample period inside either end, and -1 when it lies outside or the buffer is
    /// empty. GetItemByTime calls this virtual method, so an override changes which times get
    /// searched.
    /// </summary>
    public virtual int IsInside(DateTime time)
    {
        // 处理队尾队头都是空的情况
        if (Count <= 0)
        {
            return -1;
        }

        // With ValuePerSecond 10, epsilon is 0.05 s; for Tail at 0 s and Head at 1 s, a time of
        // 0.98 s gives 0, 0.5 s gives 1 and 1.01 s gives -1.
        var epsilon = 0.5 / ValuePerSecond;

        // 这里以两个异常时间的中点作为异常点
        var interval = time.Subtract(Head?.TimeStamp ?? DateTime.MinValue).TotalSeconds;
        if (interval <= 0 && interval > -1 * epsilon)
        {
            return 0;
        }

        interval = time.Subtract(Tail?.TimeStamp ?? DateTime.MinValue).TotalSeconds;
        if (interval >= 0 && interval < epsilon)
        {
            return 0;
        }

        // Beyond the tolerance the sign product decides: before Tail it is -1·(-1)·(-1) = -1,
        // after Head it is -1·1·1 = -1, and between the two it is -1·(-1)·1 = 1.
        return -1 * time.CompareTo(Head?.TimeStamp ?? DateTime.MinValue) *
               time.CompareTo(Tail?.TimeStamp ?? DateTime.MinValue);
    }

    /// <summary>
    /// / 获取最接近传入时间的两个值（用于后续的插值）
    /// </summary>
    /// <param name="time"></param>
    /// <returns></returns>
    private List<T> GetItemByTime(DateTime time)
    {
        // 如果队列为空则返回null
        if (Count == 0 || IsInside(time) < 0)
        {
            // Times outside the range give null, while edge times (IsInside 0) are still searched.
            return null;
        }

        int i;
        if (Count == 1)
        {
            // A single item counts only on an exact match, since there is nothing to interpolate
            // against.
            if (Head?.TimeStamp == time)
            {
                return [Head];
            }

            return null;
        }

        var minIndex = 0;
        var maxIndex = Count - 1;
        // Keeps the time between this[minIndex] and this[maxIndex] until the two are adjacent,
        // returning early on an exact hit. Example: stamps 0,1,2,3,4 s and time 2.5 s: i=2 moves
        // minIndex to 2, i=3 moves maxIndex to 3, and the pair at 2 and 3 is returned.
        while (maxIndex - minIndex > 1)
        {
            i = (maxIndex + minIndex) / 2;
            var flag = time.CompareTo(this[i]?.TimeStamp);
            if (flag >= 0)
            {
                if (flag == 0)
                {
                    return [this[i]];
                }
            }
            else
            {
                maxIndex = i;
                continue;
            }

            minIndex = i;
        }

        // 如果末尾两个正好都是
        if (time.CompareTo(this[minIndex]?.TimeStamp) == 0)
        {
            return [this[minIndex]];
        }

        if (time.CompareTo(this[maxIndex]?.TimeStamp) == 0)
        {
            return [this[maxIndex]];
        }

        // 队列中间某处

        return [this[minIndex], this[maxIndex]];
    }

    /// <summary>
    /// Returns null unless the time equals an item's TimeStamp exactly.
    /// </summary>
    public T GetExactItemByTime(DateTime time)
    {
        var points = GetItemByTime(time);
        return points is { Count: 1 } ? points[0] : null;
    }

    /// <summary>
    /// Unlike RemoveExpired, this also removes items stamped exactly at the threshold.
    /// </summary>
    public void RemoveOldData(DateTime oldTimeThreshold)
    {
        while (Count > 0 && Tail?.TimeStamp.CompareTo(oldTimeThreshold) <= 0)
        {
            Pop();
        }
    }

    /// <summary>
    /// 计算指定时间的值
    /// </summary>
    /// <param name="time"></param>
    /// <param name="getValueHandler"></param>
    /// <param name="value"></param>
    /// <returns>
    /// 精确给出返回 Original 代表返回原始值；有误差给出返回 Interpolation
    /// </returns>
    public FindValueResult GetValueByTime(DateTime time, GetValue<T> getValueHandler, out double value)
    {
        // -1 is the value left for TimeOutOfRange and Error results.
        value = -1;

        var points = GetItemByTime(time);
        switch (points)
        {
            case null or { Count: 0 }:
                return FindValueResult.TimeOutOfRange;
            case { Count: 1 }:
                value = getValueHandler(points[0]);
                return FindValueResult.Original;
            case { Count: 2 }:
                {
                    value = GetInterpolationByTime(points[0], points[1], time, getValueHandler);
                    return FindValueResult.Interpolation;
                }
            default:
                return FindValueResult.Error;
        }
    }

    /// <summary>
    /// 利用两个指定的端点的值计算中间某一点的插值大小
    /// </summary>
    /// <param name="a"></param>
    /// <param name="b"></param>
    /// <param name="timeInBetween"></param>
    /// <param name="getValueHandler"></param>
    /// <returns></returns>
    public double GetInterpolationByTime(T a, T b, DateTime timeInBetween, GetValue<T> getValueHandler)
    {
        // Returns -1 when either endpoint or the delegate is null. Otherwise it follows the line
        // through both points: a at 0 s with value 10 and b at 2 s with 20, at time 0.5 s, give
        // (20-10)/2·0.5 + 10 = 12.5. Times outside a..b extrapolate along the same line.
        if (a == null || b == null || getValueHandler == null)
        {
            return -1;
        }

        // 线性插值：按时间比例在两个端点之间计算
        return (getValueHandler(b) - getValueHandler(a)) / b.TimeStamp.Subtract(a.TimeStamp).TotalSeconds *
            timeInBetween.Subtract(a.TimeStamp).TotalSeconds + getValueHandler(a);
    }
}
