/*
 * Keeps items in a growable ring buffer: a pre-filled List<T> whose slots are addressed modulo
 * m_dataCap, starting from m_tailIndex, the oldest item. Push appends at the newest end (Head),
 * Pop drops the oldest (Tail) and PopHead drops the newest, so subclasses can trim from either
 * end. Every assignment to Count advances m_version, which the nested Enumerator checks to detect
 * changes during iteration. The public GetEnumerator walks the indexer instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace OscillationDetection.ComLib;

public class UQueue<T> : IEnumerable<T>
{
    /// <summary>
    /// 队列中数据的数量
    /// </summary>
    private int m_count;

    /// <summary>
    /// Every slot is pre-filled with default so index writes work. After a Resize its length is one
    /// more than m_dataCap, and that last slot is never addressed.
    /// </summary>
    private List<T> m_data;

    /// <summary>
    /// 队列可容纳的槽总数
    /// </summary>
    private int m_dataCap;

    /// <summary>
    /// 队列尾部的数据索引，在创建时为0
    /// </summary>
    private int m_tailIndex;

    /// <summary>
    /// Changes on every assignment to Count, including an assignment of the same value; only the
    /// nested Enumerator reads it.
    /// </summary>
    private int m_version;

    /// <summary>
    /// 构造函数，构造了一个默认长度为7的循环队列
    /// </summary>
    public UQueue()
    {
        m_tailIndex = 0;
        m_dataCap = 7;
        m_data = new List<T>(m_dataCap);
        m_count = 0;
        m_version = 0;

        // Fills every slot with default so that m_data[k] can be assigned for any k below
        // capacity; a List with only reserved capacity would throw on such writes.
        for (var i = 0; i < m_dataCap; i++)
        {
            m_data.Add(default);
        }
    }

    public UQueue(int capacity)
    {
        m_tailIndex = 0;
        m_dataCap = capacity;
        m_count = 0;
        m_version = 0;

        m_data = new List<T>(m_dataCap);

        for (var i = 0; i < m_dataCap; i++)
        {
            m_data.Add(default);
        }
    }

    /// <summary>
    /// 队列中数据的数量（队列的长度）
    /// </summary>
    public int Count
    {
        get => m_count;
        private set
        {
            m_count = value;
            m_version++;
            // Wraps to 0 before reaching int.MaxValue, so the increment above never overflows.
            if (m_version > 2147483645)
            {
                m_version = 0;
            }
        }
    }

    /// <summary>
    /// 获取队列尾部的数据
    /// </summary>
    public T Tail => Count > 0 ? m_data[m_tailIndex] : default;

    /// <summary>
    /// 获取队列头部数据
    /// </summary>
    public T Head => Count > 0 ? m_data[(m_tailIndex + Count - 1) % m_dataCap] : default;

    /// <summary>
    /// 获取指定相对位置（0到队列长度）的元素（越界情况返回空）
    /// </summary>
    /// <param name="index"></param>
    public T this[int index]
    {
        // Position 0 is the oldest item; with m_tailIndex 5, capacity 7 and index 3, the slot is
        // (5+3)%7 = 1. Out-of-range reads yield default, while the private setter throws.
        get => index < 0 || index >= Count ? default : m_data[(m_tailIndex + index) % m_dataCap];
        private set
        {
            if (index < 0 || index >= Count)
            {
                throw new IndexOutOfRangeException();
            }

            m_data[(m_tailIndex + index) % m_dataCap] = value;
        }
    }

    #region IEnumerable<T> Members

    public IEnumerator<T> GetEnumerator()
    {
        for (var i = 0; i < Count; i++)
        {
            yield return this[i];
        }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    #endregion

    /// <summary>
    /// 把数据放入到队列头部（在队列满时自动扩容）
    /// </summary>
    /// <param name="oneItem"></param>
    public virtual bool Push(T oneItem)
    {
        lock (m_data)
        {
            // Resize runs first and leaves at least two empty slots before the write, so Count
            // always stays below m_dataCap.
            Resize();
            // The next free slot follows the newest item: with tail 5, Count 3 and capacity 7, it
            // is (5+3)%7 = 1.
            m_data[(m_tailIndex + Count) % m_dataCap] = oneItem;
            Count++;
            if (Head == null)
            {
                Count = Count;
            }
        }

        return true;
    }

    /// <summary>
    /// Reports the length of the backing list, which after a Resize is one more than the capacity
    /// used for indexing.
    /// </summary>
    public virtual int GetMemoryObjCount()
    {
        return m_data.Count;
    }

    /// <summary>
    /// 删除队列尾部数据
    /// </summary>
    public virtual void Pop()
    {
        if (Count <= 0)
        {
            return;
        }

        // Clears the oldest slot before advancing the tail, so the queue keeps no reference to the
        // removed item.
        m_data[m_tailIndex] = default;
        m_tailIndex = (m_tailIndex + 1) % m_dataCap;
        Count--;
    }


    /// <summary>
    /// 删除队列头部数据
    /// </summary>
    public virtual void PopHead()
    {
        if (Count <= 0)
        {
            return;
        }

        // Only Count shrinks and m_tailIndex stays, so the newest slot falls outside the live
        // range.
        m_data[(m_tailIndex + Count - 1) % m_dataCap] = default;
        Count--;
    }


    /// <summary>
    /// 将队列中的数据全部清空
    /// </summary>
    public virtual void Clear()
    {
        for (var i = 0; i < Count; i++)
        {
            // Uses the private indexer setter, which checks against the current Count. Count is
            // reset only afterwards, so the loop covers every live item.
            this[i] = default;
        }

        m_tailIndex = 0;
        Count = 0;
    }

    /// <summary>
    /// 队列扩容一倍
    /// </summary>
    private void Resize()
    {
        // Grows only when at most one slot is free; with capacity 7 this happens on the push that
        // finds Count at 6.
        if (m_dataCap - Count > 1)
        {
            return;
        }

        var newData = new List<T>(m_dataCap * 2 + 1);
        // Copies the items oldest first through the enumerator, so the oldest lands at index 0 and
        // m_tailIndex can be reset to 0.
        newData.AddRange(this);

        // Pads with (2*cap - Count + 1) defaults: capacity 7 with 6 items gets 9 defaults, giving
        // a list of 15 while m_dataCap becomes 14.
        for (int i = m_dataCap * 2 - newData.Count; i >= 0; i--)
        {
            newData.Add(default);
        }

        m_tailIndex = 0;
        m_data.Clear();
        m_data = newData;
        m_dataCap *= 2;
    }

    /// <summary>
    /// 队列的迭代器类型
    /// </summary>
    public struct Enumerator : IEnumerator<T>
    {
        private readonly UQueue<T> m_queue;

        /// <summary>
        /// Version snapshot taken at construction, which CheckVersion compares against the queue's
        /// current version.
        /// </summary>
        private readonly int m_localVersion;

        /// <summary>
        /// 迭代器当前指向的元素的索引(从-1开始，即队列里的索引为每个元素的索引加1)
        /// </summary>
        private int m_localIndex;

        /// <summary>
        /// 迭代器当前指向的元素
        /// </summary>
        private T m_current;

        internal Enumerator(UQueue<T> q)
        {
            m_queue = q;
            m_localVersion = q.m_version;
            m_localIndex = -1;
            m_current = default;
        }

        #region IEnumerator<T> Members

        /// <summary>
        /// 将迭代器移动到下一位置
        /// </summary>
        /// <returns>如果有下一元素，返回真；否则返回假</returns>
        public bool MoveNext()
        {
            // Any Push, Pop, PopHead or Clear since this enumerator was built makes this throw.
            CheckVersion();

            m_localIndex++;
            if (m_localIndex >= m_queue.Count)
            {
                m_current = default;
                return false;
            }

            m_current = m_queue[m_localIndex];
            return true;
        }

        /// <summary>
        /// 获取迭代器的当前元素
        /// </summary>
        public T Current
        {
            get
            {
                CheckVersion();
                // Before the first MoveNext the index is -1, so this returns default; once
                // MoveNext has returned false it throws.
                if (m_localIndex >= m_queue.Count)
                {
                    throw new IndexOutOfRangeException();
                }

                return m_current;
            }
        }

        object IEnumerator.Current => Current;

        public void Dispose()
        {
        }

        #endregion

        #region Debugging Methods

        /// <summary>
        /// 检查队列的状态，以确保每次迭代使用相同的队列状态
        /// </summary>
        private void CheckVersion()
        {
            if (m_localVersion != m_queue.m_version)
            {
                throw new Exception("The queue changed during the enumeration.");
            }
        }

        #endregion

        /// <summary>
        /// Rewinds the position but keeps the version snapshot, so a queue changed since
        /// construction still fails CheckVersion.
        /// </summary>
        public void Reset()
        {
            m_localIndex = -1;
            m_current = default;
        }
    }
}
