/*
 * Relays STTP user commands from subscriber connections to a derived RPC handler. UserCommand00
 * asks the subscriber proxy instance to refresh its metadata. UserCommand01 carries an RPCPackage,
 * which is parsed and passed to HandleRPCRequest. Replies go back as UserResponse01 with
 * UserCommand01, the pair that STTPSubscriberProxyBase accepts. The first instance constructed is
 * kept in a static field, which Dispose clears only if it still points at that instance.
 */
using System;
using System.Threading;
using Gemstone.Diagnostics;
using Gemstone.IO.Parsing;
// ReSharper disable InconsistentlySynchronizedField

namespace GSFProxyTypes;
public abstract class STTPPublisherProxyBase : sttp.DataPublisher
{
    private bool m_disposed;

    private static STTPPublisherProxyBase s_instance;

    protected STTPPublisherProxyBase() 
    {
        // Only the first constructed instance is registered; later instances leave the existing
        // one in place.
        s_instance ??= this;
    }

    protected override void Dispose(bool disposing)
    {
        if (m_disposed)
            return;

        try
        {
            // Clears the static only when it still refers to this instance, so disposing a second
            // publisher leaves the registered one untouched.
            Interlocked.CompareExchange(ref s_instance, null, this);

        }
        finally
        {
            // Runs in finally so the instance is marked disposed and the base is disposed even if
            // clearing the static throws.
            m_disposed = true;
            base.Dispose(disposing);
        } 
    }
 
    protected abstract bool HandleRPCRequest(Guid clientID, RPCPackage package);

    protected bool SendRPCResponse(Guid clientID, RPCPackage package)
    {
        // This response/command pair is the only one
        // STTPSubscriberProxyBase.OnReceivedUserCommandResponse routes to its waiting callers.
        return SendClientResponse(clientID, sttp.ServerResponse.UserResponse01, sttp.ServerCommand.UserCommand01, package.BinaryImage());
    }

    protected bool HandleExceptionResponse<T>(T error, Guid clientID, uint callID) where T : Exception
    {
        OnProcessException(MessageLevel.Warning, error);

        // Call ID 0 marks an action with no waiting caller, so the error is only logged and the
        // method reports success.
        if (callID == 0)
            return true;

        try
        {
            // RPC callers will deserialize exceptions generically
            ExceptionDataType exceptionDataType = new()
            {
                TypeName = error.GetType().FullName ?? typeof(T).FullName ?? "System.Exception",
                ErrorMessage = error.Message
            };

            RPCPackage package = new()
            {
                CallID = callID,
                DataType = (ushort)DataType.Exception,
                Payload = exceptionDataType.BinaryImage()
            };

            return SendRPCResponse(clientID, package);
        }
        catch (Exception ex)
        {
            OnProcessException(MessageLevel.Warning, new InvalidOperationException($"Error sending exception response in {nameof(STTPPublisherProxyBase)}: {ex.Message}", ex));
            // A failure while building or sending the exception reply is logged and reported as
            // false rather than rethrown.
            return false;
        }
    }
 

    protected override void HandleUserCommand(sttp.SubscriberConnection connection, sttp.ServerCommand command, byte[] buffer, int startIndex, int length)
    {
        switch (command)
        {
            // Force metadata refresh      
            case sttp.ServerCommand.UserCommand00:
                STTPSubscriberProxyBase.Instance?.RefreshMetadata();
                break;
            // RPC function or action request
            case sttp.ServerCommand.UserCommand01:
                try
                {
                    RPCPackage package = new();
                    package.ParseBinaryImage(buffer, startIndex, length);

                    // A false return from the derived handler is logged as a warning with the call
                    // ID, payload size and data type.
                    if (!HandleRPCRequest(connection.ClientID, package))
                        OnStatusMessage(MessageLevel.Warning, $"RPC request for call ID \"{package.CallID:N0}\", {package.Payload.Length:N0}-byte \"{(DataType)package.DataType}\" data type, was not handled by {GetType().Name}");
                }
                catch (Exception ex)
                {
                    OnProcessException(MessageLevel.Warning, new InvalidOperationException($"Error parsing RPC package request in {nameof(STTPPublisherProxyBase)}: {ex.Message}", ex));
                }
                break;
            default:
                OnStatusMessage(MessageLevel.Warning, $"User command \"{command}\" not supported by {nameof(STTPPublisherProxyBase)}");
                break;
        }
    }

    internal static STTPPublisherProxyBase Instance => s_instance;
}
