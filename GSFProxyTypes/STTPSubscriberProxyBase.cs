/*
 * Sends RPC requests to the remote side over the STTP command channel as UserCommand01 and matches
 * UserResponse01 replies back to callers by call ID. Functions get a nonzero call ID and wait,
 * bounded by the configured timeout, on a keyed signal. Actions use call ID 0 and return as soon
 * as the request is sent. A change of received metadata sends UserCommand00, which
 * STTPPublisherProxyBase handles by asking for a metadata refresh. The first constructed instance
 * is kept in a static field for other proxy code.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Gemstone.Data;
using Gemstone.Diagnostics;
using Gemstone.IO.Parsing;
using Gemstone.Threading;
using Gemstone.Timeseries.Adapters;
// ReSharper disable AccessToDisposedClosure
// ReSharper disable InconsistentlySynchronizedField

namespace GSFProxyTypes;

public abstract class STTPSubscriberProxyBase : sttp.DataSubscriber
{
    private const int DefaultRPCTimeout = 30; // seconds

    /// <summary>
    /// Holds one pending waiter per outstanding call ID; OnReceivedUserCommandResponse completes
    /// the waiter whose key matches the reply's call ID.
    /// </summary>
    private readonly KeyedSignal<uint, RPCPackage> m_signaler;
    /// <summary>
    /// Set only by Initialize from RPCTimeout, so function calls made before Initialize use a zero
    /// TimeSpan.
    /// </summary>
    private TimeSpan m_rpcTimeout;
    /// <summary>
    /// Shared call ID counter, advanced atomically by NextCallID so concurrent callers get distinct
    /// IDs.
    /// </summary>
    private uint m_callID;

    [ConnectionStringParameter]
    [Description("Defines the RPC timeout, in seconds, used when waiting for a response from the remote STTP subscriber.")]
    [DefaultValue(DefaultRPCTimeout)]
    public int RPCTimeout { get; set; }

    private bool m_disposed;

    private static STTPSubscriberProxyBase s_instance;

    protected STTPSubscriberProxyBase()
    {
        s_instance ??= this;
        m_signaler = new KeyedSignal<uint, RPCPackage>();
    }

    protected override void Dispose(bool disposing)
    {
        if (m_disposed)
            return;

        try
        {
            Interlocked.CompareExchange(ref s_instance, null, this);

            // When called from a finalizer, only the static is cleared; the signaler is disposed
            // only on an explicit Dispose.
            if (!disposing)
                return;

            m_signaler.Dispose();
        }
        finally
        {
            m_disposed = true;
            base.Dispose(disposing);
        }
    }

    public override void Initialize()
    {
        base.Initialize();

        // A missing or non-integer setting falls back to 30 seconds; for example, "RPCTimeout=45"
        // gives a 45-second wait per function call.
        if (Settings.TryGetValue(nameof(RPCTimeout), out string setting) && int.TryParse(setting, out int value))
            RPCTimeout = value;
        else
            RPCTimeout = DefaultRPCTimeout;

        m_rpcTimeout = TimeSpan.FromSeconds(RPCTimeout);
        Thread.Sleep(2000);  // Give some time for metadata to be received before allowing connections from local clients (STTPReceiver)
    }

    public override DataSet DataSource
    {
        get => base.DataSource;
        set
        {
            // If source did not change, just return
            if (DataSetEqualityComparer.Default.Equals(DataSource, value))
                return;

            base.DataSource = value;

            // The refresh command is sent only while the command channel is up; otherwise the new
            // metadata is stored without notifying the remote side.
            if (CommandChannelConnected)
                SendServerCommand(sttp.ServerCommand.UserCommand00);
        }
    }

    public async Task<TResult> ExecuteRPCFunctionAsync<T, TResult>(T value) where T : ISerializableDataType where TResult : ISerializableDataType, new()
    {
        uint callID = NextCallID<T, TResult>();
        RPCPackage package = DataTypeSerializer.Serialize(value, callID);

        using CancellationTokenSource tokenSource = new(m_rpcTimeout);

        // The waiter is registered before the request is sent, so a reply that arrives quickly
        // still finds it.
        Task<RPCPackage> wait = m_signaler.WaitAsync(callID, tokenSource.Token);

        if (!SendRPCRequest(package))
        {
            // Cancelled here, since disposing the token source would leave the waiter registered.
            tokenSource.Cancel();
            throw new IOException("Failed to send RPC request to remote STTP subscriber.");
        }

        // The token source limits the wait to m_rpcTimeout; the reply payload is then deserialized
        // into TResult.
        return DataTypeSerializer.Deserialize<TResult>(await wait);
    }

    public void ExecuteRPCAction<T>(T value) where T : ISerializableDataType
    {
        // Call ID 0 tells the publisher that no reply is wanted, so no waiter is registered and
        // even errors are not sent back.
        RPCPackage package = DataTypeSerializer.Serialize(value, 0u);

        if (!SendRPCRequest(package))
            throw new IOException("Failed to send RPC request to remote STTP subscriber.");
    }

    protected bool SendRPCRequest(RPCPackage package)
    {
        // Returns false without sending when the command channel is not connected.
        return CommandChannelConnected && SendServerCommand(sttp.ServerCommand.UserCommand01, package.BinaryImage());
    }

    protected override void OnReceivedUserCommandResponse(sttp.ServerCommand command, sttp.ServerResponse response, byte[] buffer, int startIndex, int length)
    {
        if (response == sttp.ServerResponse.UserResponse01 && command == sttp.ServerCommand.UserCommand01)
        {
            try
            {
                RPCPackage package = new();
                package.ParseBinaryImage(buffer, startIndex, length);

                // Try signal for RPC response caller waiting for response via STTP transport
                // Due to timing out via lack of response from STTP transport, no caller may be waiting for this response
                if (package.CallID > 0 && !m_signaler.TrySignal(package.CallID, package))
                    OnStatusMessage(MessageLevel.Warning, $"RPC response for call ID \"{package.CallID:N0}\", {package.Payload.Length:N0}-byte \"{(DataType)package.DataType}\" data type, had no waiters. Callers may have timed out.");
            }
            catch (Exception ex)
            {
                OnProcessException(MessageLevel.Warning, new InvalidOperationException($"Error parsing RPC package request: {ex.Message}", ex));
            }
        }
        else
        {
            OnStatusMessage(MessageLevel.Warning, $"User response \"{response}\" for \"{command}\" not supported by {nameof(STTPSubscriberProxyBase)}");
        }

        // The base handler runs for every response, whether or not it was an RPC reply.
        base.OnReceivedUserCommandResponse(command, response, buffer, startIndex, length);
    }

    internal static STTPSubscriberProxyBase Instance => s_instance;

    private uint NextCallID<T, TResult>() where T : ISerializableDataType where TResult : ISerializableDataType, new()
    {
        // After 4294967295 increments the uint counter wraps to 0; since 0 means "no reply", the
        // method calls itself once more to take 1.
        uint callID = Interlocked.Increment(ref m_callID);

        // Zero means no CallID waiter -- no RPC response for this STTP request call
        if (callID == 0)
            callID = NextCallID<T, TResult>();

        return callID;
    }
}
