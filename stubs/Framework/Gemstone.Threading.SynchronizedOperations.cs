// Stand-in for the Gemstone synchronized operations (namespace Gemstone.Threading.SynchronizedOperations).
// Not the library's own code.
namespace Gemstone.Threading.SynchronizedOperations;

/// <summary>
/// Runs an action off the caller's thread, one run at a time; a request during a run makes one more run.
/// </summary>
public class LongSynchronizedOperation(Action action, Action<Exception>? exceptionAction = null)
{
    private static int s_running;
    private int m_state; // 0 idle, 1 running, 2 running and asked to run again

    /// <summary>
    /// Gets whether any operation is running or about to run.
    /// </summary>
    public static bool AnyRunning => Volatile.Read(ref s_running) > 0;

    /// <summary>
    /// Starts a run on the thread pool, or asks the current run for one more pass.
    /// </summary>
    public void TryRunAsync()
    {
        if (Interlocked.Exchange(ref m_state, 2) != 0)
            return;

        Interlocked.Increment(ref s_running);
        Task.Run(Run);
    }

    private void Run()
    {
        do
        {
            Interlocked.Exchange(ref m_state, 1);

            try
            {
                action();
            }
            catch (Exception ex)
            {
                exceptionAction?.Invoke(ex);
            }
        }
        while (Interlocked.CompareExchange(ref m_state, 0, 1) != 1);

        Interlocked.Decrement(ref s_running);
    }
}
