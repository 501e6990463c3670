using System;
using System.Threading;

namespace GSFProxyTypes
{
    /// <summary>
    /// Represents the proxy base class for an STTP publisher (i.e., server) capable of handling RPC requests from remote subscribers.
    /// </summary>
    public abstract class STTPPublisherProxyBase : sttp.DataPublisher
    {
        private bool m_disposed;
        /// <summary>
        /// Only the first constructed instance is kept here. Later instances never replace it, even
        /// after the first is disposed, so Instance can be null while other publishers are alive.
        /// </summary>
        private static STTPPublisherProxyBase s_instance;

        /// <summary>
        /// Initializes a new instance of the <see cref="STTPPublisherProxyBase"/> class.
        /// </summary>
        protected STTPPublisherProxyBase()
        {
            // Track just the first instance
            if (s_instance == null)
                s_instance = this;
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="STTPPublisherProxyBase"/> object and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (m_disposed)
                return;

            // The finally block sets the flag and runs the base dispose even if clearing the
            // static reference throws.
            try
            {
                // Clears the static reference only while it still points to this instance, so
                // disposing any other publisher leaves it untouched.
                Interlocked.CompareExchange(ref s_instance, null, this);
            }
            finally
            {
                m_disposed = true;          // Prevent duplicate dispose.
                base.Dispose(disposing);    // Call base class Dispose().
            }
        }

        /// <summary>
        /// When overridden, this method handles an RPC requests from a remote subscriber.
        /// </summary>
        /// <param name="clientID">Client ID of the remote subscriber.</param>
        /// <param name="package"><see cref="RPCPackage"/> with functionality designator and payload.</param>
        protected abstract bool HandleRPCRequest(Guid clientID, RPCPackage package);

        /// <summary>
        /// Sends an RPC response back a remote suscriber.
        /// </summary>
        /// <param name="clientID">Client ID of the remote subscriber.</param>
        /// <param name="package"><see cref="RPCPackage"/> with functionality designator and payload.</param>
        protected bool SendRPCResponse(Guid clientID, RPCPackage package)
        {
            // Replies go out as UserResponse01 for UserCommand01. The subscriber proxy parses only
            // that pair as an RPC reply.
            return SendClientResponse(clientID, sttp.ServerResponse.UserResponse01, sttp.ServerCommand.UserCommand01, package.BinaryImage());
        }

        /// <summary>
        /// Handle exception feedback as an RPC call response if the <paramref name="callID"/>
        /// is greater than zero. Otherwise, the exception is simply processed. Call ID will
        /// be zero for "execute action" calls, so no response type exists for those scenarios.
        /// </summary>
        /// <typeparam name="T">Type of exception that was thrown.</typeparam>
        /// <param name="error">Exception that was thrown.</param>
        /// <param name="clientID">Identifier for remote client requesting subscription.</param>
        /// <param name="callID">RPC sequence number for the response, if any.</param>
        /// <returns><c>true</c> if exception response was sent; otherwise <c>false</c>.</returns>
        protected bool HandleExceptionResponse<T>(T error, Guid clientID, uint callID) where T : Exception
        {
            OnProcessException(GSF.Diagnostics.MessageLevel.Warning, error, "STTPPublisherProxyBase.HandleExceptionResponse");

            // Call ID zero marks an action with no waiting caller, so after logging nothing is
            // sent and true is returned.
            if (callID == 0)
                return true;

            try
            {
                // If FullName is null, the type name falls back to the generic argument and then
                // to Exception.
                ExceptionDataType exception = new ExceptionDataType
                { 
                    TypeName = error.GetType().FullName ?? typeof(T).FullName ?? typeof(Exception).FullName,
                    ErrorMessage = error.Message
                };
                
                RPCPackage package = new RPCPackage
                { 
                    CallID = callID, 
                    DataType = (ushort)DataType.Exception,
                    Payload = exception.BinaryImage()
                };

                return SendRPCResponse(clientID, package);
            }
            catch (Exception ex)
            {
                // A failed send is logged rather than thrown, so reporting one error does not
                // raise a second exception.
                OnProcessException(GSF.Diagnostics.MessageLevel.Warning, new InvalidOperationException($"Error sending exception response in {nameof(STTPPublisherProxyBase)}: {ex.Message}", ex), "STTPPublisherProxyBase.HandleExceptionResponse");
                return false;
            }
        }

        /// <summary>
        /// Handle subscriber <see cref="sttp.ServerCommand.UserCommand00"/>.
        /// </summary>
        /// <param name="connection"><see cref="sttp.SubscriberConnection" /> information for user command.</param>
        /// <param name="command">User <see cref="sttp.ServerCommand" />.</param>
        /// <param name="buffer">Project Gemstone Data Exchange Protocol command buffer.</param>
        /// <param name="startIndex">Start index of data to be parsed within the specified <paramref name="buffer"/>.</param>
        /// <param name="length">Length of valid data within the specified <paramref name="buffer"/>.</param>
        protected override void HandleUserCommand(sttp.SubscriberConnection connection, sttp.ServerCommand command, byte[] buffer, int startIndex, int length)
        {
            switch (command)
            {
                // UserCommand00 arrives when a subscriber's data source changes. The refresh goes
                // to the subscriber proxy in this process and does nothing if there is none.
                case sttp.ServerCommand.UserCommand00:
                    STTPSubscriberProxyBase.Instance?.RefreshMetadata();
                    break;
                case sttp.ServerCommand.UserCommand01:
                    // Handle received RPC requests
                    try
                    {
                        // Parse and handler errors are caught here, so a bad request is logged
                        // instead of reaching the base command handling.
                        RPCPackage package = new RPCPackage();
                        package.ParseBinaryImage(buffer, startIndex, length);

                        // An unhandled request is only logged. No reply is sent, so a waiting
                        // caller finishes only through its timeout.
                        if (!HandleRPCRequest(connection.ClientID, package))
                            OnStatusMessage(GSF.Diagnostics.MessageLevel.Warning, $"RPC request for call ID \"{package.CallID:N0}\", {package.Payload.Length:N0}-byte \"{(DataType)package.DataType}\" data type, was not handled by {GetType().Name}", "STTPPublisherProxyBase.HandleUserCommand");
                    }
                    catch (Exception ex)
                    {
                        OnProcessException(GSF.Diagnostics.MessageLevel.Warning, new InvalidOperationException($"Error parsing RPC package request in {nameof(STTPPublisherProxyBase)}: {ex.Message}", ex), "STTPPublisherProxyBase.HandleUserCommand");
                    }
                    break;
                default:
                    OnStatusMessage(GSF.Diagnostics.MessageLevel.Warning, $"User command \"{command}\" not supported by {nameof(STTPPublisherProxyBase)}", "STTPPublisherProxyBase.HandleUserCommand");
                    break;
            }
        }

        /// <summary>
        /// Gets static reference to first public STTP publisher proxy instance that is an RPC target.
        /// </summary>
        internal static STTPPublisherProxyBase Instance => s_instance;

    }
}
