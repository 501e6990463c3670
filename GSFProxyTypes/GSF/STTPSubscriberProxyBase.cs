using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GSF.Data;
using GSF.TimeSeries.Adapters;
using GSFProxyAdapters;

namespace GSFProxyTypes
{
    /// <summary>
    /// Represents the proxy base class for an STTP subscriber (i.e., client) capable of executing RPC requests on remote STTP publishers.
    /// </summary>
    public abstract class STTPSubscriberProxyBase : sttp.DataSubscriber
    {
        /// <summary>
        /// In seconds. Used when the setting is missing or is not an integer.
        /// </summary>
        private const int DefaultRPCTimeout = 30;

        // Fields
        private readonly KeyedSignal<uint, RPCPackage> m_signaler;
        /// <summary>
        /// Stays zero until Initialize runs, so Initialize must run before any RPC function call.
        /// </summary>
        private TimeSpan m_rpcTimeout;
        /// <summary>
        /// Kept as int for Interlocked.Increment and cast to uint for each call. See GetNextCallID.
        /// </summary>
        private int m_callID;
        private bool m_disposed;
        private static STTPSubscriberProxyBase s_instance;

        /// <summary>
        /// Creates a new instance of the <see cref="STTPSubscriberProxyBase"/> class.
        /// </summary>
        protected STTPSubscriberProxyBase()
        {
            // Track just the first instance
            if (s_instance == null)
                s_instance = this;

            m_signaler = new KeyedSignal<uint, RPCPackage>();
        }

        // Property is defined to document the defined real-time output STTP connection string parameter, the base class will define any static parameters
        [ConnectionStringParameter]
        [Description("Defines the RPC timeout, in seconds, used when waiting for a response from the remote STTP subscriber.")]
        [DefaultValue(DefaultRPCTimeout)]
        public int RPCTimeout { get; set; }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="STTPSubscriberProxyBase"/> object and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (m_disposed)
                return;

            try
            {
                Interlocked.CompareExchange(ref s_instance, null, this);

                // On the finalizer path only the static reference is cleared, and the managed
                // signaler is left alone.
                if (!disposing)
                    return;

                m_signaler.Dispose();
            }
            finally
            {
                m_disposed = true;          // Prevent duplicate dispose.
                base.Dispose(disposing);    // Call base class Dispose().
            }
        }

        /// <summary>
        /// Initializes <see cref="STTPSubscriberProxyBase"/>.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            if (Settings.TryGetValue("RPCTimeout", out string setting) && int.TryParse(setting, out int timeout))
                RPCTimeout = timeout;
            else
                RPCTimeout = DefaultRPCTimeout;

            // A setting of "45" gives a 45-second wait for each function call.
            m_rpcTimeout = TimeSpan.FromSeconds(RPCTimeout);

            // Delay thread briefly to allow receipt of sufficient command channel until metadata
            Thread.Sleep(2000);
        }

        /// <summary>
        /// Gets or sets data source available to the <see cref="AdapterBase"/>.
        /// </summary>
        /// <remarks>
        /// This will typically, but not always, be an <see cref="DataSet"/>.
        /// </remarks>
        public override DataSet DataSource
        {
            get => base.DataSource;
            set
            {
                // Assigning an equal data set again does not resend the refresh command.
                if (DataSetEqualityComparer.Default.Equals(DataSource, value))
                    return;

                base.DataSource = value;

                // The publisher answers UserCommand00 by refreshing metadata. If the command
                // channel is down, the change is not announced.
                if (CommandChannelConnected)
                    SendServerCommand(sttp.ServerCommand.UserCommand00);
            }
        }

        /// <summary>
        /// Executes an function on the remote STTP subscriber connection and returns its response.
        /// </summary>
        /// <param name="value">Value of function argument.</param>
        /// <typeparam name="T"><see cref="DataType"/> the first argument, <paramref name="value"/>, represents.</typeparam>
        /// <typeparam name="TResult"><see cref="DataType"/> the result will represent.</typeparam>
        /// <returns>
        /// Response of remote function call.
        /// </returns>
        public async Task<TResult> ExecuteRPCFunctionAsync<T, TResult>(T value)
            where T : ISerializableDataType
            where TResult : ISerializableDataType, new()
        {
            uint callID = GetNextCallID<T, TResult>();
            RPCPackage package = DataTypeSerializer.Serialize(value, callID);

            // The token ends the wait for the reply once m_rpcTimeout has passed.
            using (CancellationTokenSource tokenSource = new CancellationTokenSource(m_rpcTimeout))
            {
                // The waiter is registered before the request is sent, so a reply that arrives
                // before the await is still matched. Otherwise TrySignal would find no waiter for
                // it.
                Task<RPCPackage> waitTask = m_signaler.WaitAsync(callID, tokenSource.Token);

                if (!SendRPCRequest(package))
                {
                    // Cancelled here, since disposing the token source would leave the waiter
                    // registered.
                    tokenSource.Cancel();
                    throw new IOException("Failed to send RPC request to remote STTP subscriber.");
                }

                return DataTypeSerializer.Deserialize<TResult>(await waitTask);
            }
        }

        /// <summary>
        /// Executes an action on the remote STTP subscriber connection.
        /// </summary>
        /// <param name="value">Value of action argument.</param>
        /// <typeparam name="T"><see cref="DataType"/> the first argument, <paramref name="value"/>, represents.</typeparam>
        public void ExecuteRPCAction<T>(T value)
            where T : ISerializableDataType
        {
            // Call ID zero marks an action. The publisher sends no error reply for it, and
            // responses with ID zero are ignored here.
            if (!SendRPCRequest(DataTypeSerializer.Serialize(value, 0u)))
                throw new IOException("Failed to send RPC request to remote STTP subscriber.");
        }

        /// <summary>
        /// Sends an RPC request to a remote STTP publisher.
        /// </summary>
        /// <param name="package"><see cref="RPCPackage"/> with functionality designator and payload.</param>
        protected bool SendRPCRequest(RPCPackage package)
        {
            // Returns false without sending when the command channel is not connected.
            return CommandChannelConnected && SendServerCommand(sttp.ServerCommand.UserCommand01, package.BinaryImage());
        }

        /// <summary>
        /// Raises the <see cref="sttp.DataSubscriber.ReceivedUserCommandResponse"/> event.
        /// </summary>
        /// <param name="command"><see cref="sttp.ServerCommand"/> to send to the <see cref="sttp.DataPublisher"/>.</param>
        /// <param name="response"><see cref="sttp.ServerResponse"/> that was requested.</param>
        /// <param name="buffer">Project Gemstone Data Exchange Protocol command buffer.</param>
        /// <param name="startIndex">Start index of data to be parsed within the specified <paramref name="buffer"/>.</param>
        /// <param name="length">Length of valid data within the specified <paramref name="buffer"/>.</param>
        /// <remarks>
        /// Handle publisher <see cref="sttp.ServerCommand.UserCommand01"/>.
        /// </remarks>
        protected override void OnReceivedUserCommandResponse(sttp.ServerCommand command, sttp.ServerResponse response, byte[] buffer, int startIndex, int length)
        {
            // Only the pair the publisher proxy uses for RPC replies is parsed. Every other pair
            // is logged.
            if (response == sttp.ServerResponse.UserResponse01 && command == sttp.ServerCommand.UserCommand01)
            {
                // Handle received RPC responses
                try
                {
                    RPCPackage package = new RPCPackage();
                    package.ParseBinaryImage(buffer, startIndex, length);
                    
                    // TrySignal returns false when no waiter holds this ID, for example after the
                    // caller's token has cancelled the wait.
                    if (package.CallID > 0 && !m_signaler.TrySignal(package.CallID, package))
                        OnStatusMessage(GSF.Diagnostics.MessageLevel.Warning, $"RPC response for call ID \"{package.CallID:N0}\", {package.Payload.Length:N0}-byte \"{(DataType)package.DataType}\" data type, had no waiters. Callers may have timed out.", "STTPSubscriberProxyBase.OnReceivedUserCommandResponse");
                }
                catch (Exception ex)
                {
                    OnProcessException(GSF.Diagnostics.MessageLevel.Warning, new InvalidOperationException($"Error parsing RPC package request: {ex.Message}", ex), "STTPSubscriberProxyBase.OnReceivedUserCommandResponse");
                }
            }
            else
            {
                OnStatusMessage(GSF.Diagnostics.MessageLevel.Warning, $"User response \"{response}\" for \"{command}\" not supported by {nameof(STTPSubscriberProxyBase)}", "STTPSubscriberProxyBase.OnReceivedUserCommandResponse");
            }

            // The base event is raised for every user response, RPC replies included.
            base.OnReceivedUserCommandResponse(command, response, buffer, startIndex, length);
        }

        private uint GetNextCallID<TIn, TOut>()
            where TIn : ISerializableDataType
            where TOut : ISerializableDataType, new()
        {
            // Interlocked keeps IDs unique across concurrent calls. The int wraps: 2147483647 is
            // followed by -2147483648, which casts to 2147483648, and -1 (4294967295) is followed
            // by 0.
            uint callID = (uint)Interlocked.Increment(ref m_callID);

            // Zero is reserved for actions, so it is skipped and the next ID, 1, is used.
            if (callID == 0)
                callID = GetNextCallID<TIn, TOut>();

            return callID;
        }

        /// <summary>
        /// Gets static reference to first public STTP subscriber proxy instance that receives RPC responses.
        /// </summary>
        internal static STTPSubscriberProxyBase Instance => s_instance;

    }
}
