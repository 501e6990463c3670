/*
 * Turns proxy adapter property reads and method calls into RPCs through one shared
 * STTPSubscriberProxy, found lazily the first time it is needed. Each call names the remote
 * adapter by instance.Name, the name given to it by Call_RegisterAdapter. Proxy calls return a
 * value and an exception; a returned exception is rethrown to the caller. A null boolean or string
 * result raises NullReferenceException, except for ConnectionInfo, which may return null. Void
 * calls check only the exception.
 */
using System;
using System.Threading;
using Gemstone;
using Gemstone.Configuration;
using Gemstone.Diagnostics;
using Gemstone.Timeseries.Adapters;

namespace GemstoneProxyAdapters;

/// <summary>
/// Common functions for executing remote proxy method and property RPC calls.
/// </summary>
public static class ProxyAdapterRemoteCalls
{
    /// <summary>
    /// Cached after the first successful WaitForProxy, so later calls skip the polling.
    /// </summary>
    private static STTPSubscriberProxy s_proxy;

    /// <summary>
    /// Written by the proxy adapters' ConnectionString setters as the remote adapter's
    /// InitializationTimeout value.
    /// </summary>
    public const int ProxyInitializationTimeout = -1;

    /// <summary>
    /// The first access blocks the calling thread until the proxy instance is both initialized and
    /// connected.
    /// </summary>
    public static STTPSubscriberProxy Proxy => s_proxy ??= WaitForProxy();

    private static STTPSubscriberProxy WaitForProxy(int timeout = 10000)
    {
        long retryCount = 0;

        // The property pattern fails while Instance is null, not yet initialized, or its command
        // channel is down, so the loop keeps polling in each of those cases.
        while (STTPSubscriberProxy.Instance is not { Initialized: true, CommandChannelConnected: true })
        {
            // A warning is logged every 50 polls of 200 ms, about every 10 seconds; at retryCount
            // 50 it reports 10 seconds, at 100 it reports 20.
            if (++retryCount % 50 == 0)
                STTPSubscriberProxy.ShowStatusMessage?.Invoke(MessageLevel.Warning, $"Waiting for {nameof(STTPSubscriberProxy)} instance to be initialized and connected, total wait time so far: {TimeSpan.FromMilliseconds(200 * retryCount).TotalSeconds} seconds");
            Thread.Sleep(200);
        }

        return STTPSubscriberProxy.Instance;
    }

    public static void Call_RegisterAdapter(IProxyAdapter instance, string iaonType)
    {
        // Copies connection string values into the adapter's attribute-marked properties before
        // the same string is sent to the remote side.
        new ConnectionStringParser<ConnectionStringParameterAttribute>().ParseConnectionString(instance.ConnectionString, instance);

        (bool success, Exception ex) = Proxy.RegisterAdapter(iaonType, instance.Name, instance.RemoteAssemblyName, instance.RemoteTypeName, instance.ConnectionString);

        // A failed registration throws, with the proxy's exception, if any, as the inner
        // exception.
        if (!success)
            throw new InvalidOperationException($"Failed to register {iaonType} proxy adapter \'{instance.Name}\' [{instance.RemoteTypeName} in {instance.RemoteAssemblyName}: {ex?.Message}", ex);

        STTPSubscriberProxy.ShowStatusMessage?.Invoke(MessageLevel.Info, $"Registered {iaonType} proxy adapter \'{instance.Name}\' [{instance.RemoteTypeName} in {instance.RemoteAssemblyName}]");
    }

    public static bool Call_SupportsTemporalProcessing(IProxyAdapter instance)
    {
        ArgumentNullException.ThrowIfNull(instance);

        (GSFProxyTypes.BooleanDataType returnValue, Exception ex) = Proxy.GetProperty<GSFProxyTypes.BooleanDataType>(instance.Name, nameof(AdapterBase.SupportsTemporalProcessing));

        if (ex is not null)
            throw ex;

        // A boolean property cannot report a missing value, so a null result is an error here.
        if (returnValue is null)
            throw new NullReferenceException("BooleanDataType null in SupportsTemporalProcessing RPC processing");

        return returnValue.Value;
    }

    public static string Call_ConnectionInfo(IProxyAdapter instance)
    {
        ArgumentNullException.ThrowIfNull(instance);

        (GSFProxyTypes.NullableStringDataType returnValue, Exception ex) = Proxy.GetProperty<GSFProxyTypes.NullableStringDataType>(instance.Name, nameof(AdapterBase.ConnectionInfo));

        if (ex is not null)
            throw ex;

        // ConnectionInfo is the only property read that allows null; ProxyActionAdapterBase turns
        // that null into an empty string.
        if (returnValue is null)
            return null;

        return returnValue.Value;
    }

    public static bool Call_IsConnected(IProxyAdapter instance)
    {
        ArgumentNullException.ThrowIfNull(instance);

        (GSFProxyTypes.BooleanDataType returnValue, Exception ex) = Proxy.GetProperty<GSFProxyTypes.BooleanDataType>(instance.Name, "IsConnected");

        if (ex is not null)
            throw ex;

        if (returnValue is null)
            throw new NullReferenceException("BooleanDataType null in IsConnected RPC processing");

        return returnValue.Value;
    }

    public static bool Call_OutputIsForArchive(IProxyAdapter instance)
    {
        ArgumentNullException.ThrowIfNull(instance);

        (GSFProxyTypes.BooleanDataType returnValue, Exception ex) = Proxy.GetProperty<GSFProxyTypes.BooleanDataType>(instance.Name, "OutputIsForArchive");

        if (ex is not null)
            throw ex;

        if (returnValue is null)
            throw new NullReferenceException("BooleanDataType null in OutputIsForArchive RPC processing");

        return returnValue.Value;
    }

    public static bool Call_UseAsyncConnect(IProxyAdapter instance)
    {
        ArgumentNullException.ThrowIfNull(instance);

        (GSFProxyTypes.BooleanDataType returnValue, Exception ex) = Proxy.GetProperty<GSFProxyTypes.BooleanDataType>(instance.Name, "UseAsyncConnect");

        if (ex is not null)
            throw ex;

        if (returnValue is null)
            throw new NullReferenceException("BooleanDataType null in UseAsyncConnect RPC processing");

        return returnValue.Value;
    }

    public static string Call_Status(IProxyAdapter instance)
    {
        ArgumentNullException.ThrowIfNull(instance);

        (GSFProxyTypes.StringDataType returnValue, Exception ex) = Proxy.GetProperty<GSFProxyTypes.StringDataType>(instance.Name, nameof(AdapterBase.Status));

        if (ex is not null)
            throw ex;

        // Status requires both the wrapper and its string to be non-null.
        if (returnValue?.Value is null)
            throw new NullReferenceException("StringDataType null in Status RPC processing");

        return returnValue.Value;
    }

    public static string Call_GetShortStatus(IProxyAdapter instance, int maxLength)
    {
        ArgumentNullException.ThrowIfNull(instance);

        (GSFProxyTypes.StringDataType returnValue, Exception ex) = Proxy.ExecuteFunction<GSFProxyTypes.StringDataType>(instance.Name, nameof(AdapterBase.GetShortStatus), maxLength.ToString());

        if (ex is not null)
            throw ex;

        if (returnValue?.Value is null)
            throw new NullReferenceException("StringDataType null in GetShortStatus RPC processing");

        return returnValue.Value;
    }

    public static void Call_Start(IProxyAdapter instance)
    {
        ArgumentNullException.ThrowIfNull(instance);

        // Only the exception element is used; a void result carries no value.
        Exception ex = Proxy.ExecuteFunction<GSFProxyTypes.VoidDataType>(instance.Name, nameof(AdapterBase.Start)).Item2;

        if (ex is not null)
            throw ex;
    }

    public static void Call_Stop(IProxyAdapter instance)
    {
        ArgumentNullException.ThrowIfNull(instance);

        Exception ex = Proxy.ExecuteFunction<GSFProxyTypes.VoidDataType>(instance.Name, nameof(AdapterBase.Stop)).Item2;

        if (ex is not null)
            throw ex;
    }

    public static void Call_SetInitializedState(IProxyAdapter instance, bool initialized)
    {
        ArgumentNullException.ThrowIfNull(instance);

        // The flag is sent as "True" or "False", the text bool.ToString produces.
        Exception ex = Proxy.ExecuteFunction<GSFProxyTypes.VoidDataType>(instance.Name, nameof(AdapterBase.SetInitializedState), initialized.ToString()).Item2;

        if (ex is not null)
            throw ex;
    }

    public static void Call_SetTemporalConstraint(IProxyAdapter instance, string startTime, string stopTime, string constraintParameters)
    {
        ArgumentNullException.ThrowIfNull(instance);

        // Null arguments are sent as empty strings.
        Exception ex = Proxy.ExecuteFunction<GSFProxyTypes.VoidDataType>(instance.Name, nameof(AdapterBase.SetTemporalConstraint), startTime ?? "", stopTime ?? "", constraintParameters ?? "").Item2;

        if (ex is not null)
            throw ex;
    }

    public static string Call_ExamineQueueState(IProxyAdapter instance)
    {
        ArgumentNullException.ThrowIfNull(instance);

        (GSFProxyTypes.StringDataType returnValue, Exception ex) = Proxy.ExecuteFunction<GSFProxyTypes.StringDataType>(instance.Name, nameof(ActionAdapterBase.ExamineQueueState));

        if (ex is not null)
            throw ex;

        // As with Status, a null wrapper or a null string is treated as an error.
        if (returnValue?.Value is null)
            throw new NullReferenceException("StringDataType null in ExamineQueueState RPC processing");

        return returnValue.Value;
    }

    public static void Call_ResetStatistics(IProxyAdapter instance)
    {
        ArgumentNullException.ThrowIfNull(instance);

        Exception ex = Proxy.ExecuteFunction<GSFProxyTypes.VoidDataType>(instance.Name, nameof(AdapterBase.ResetStatistics)).Item2;

        if (ex is not null)
            throw ex;
    }

    public static void Call_RefreshMetadata(IProxyAdapter instance)
    {
        ArgumentNullException.ThrowIfNull(instance);

        // The remote method is named by a string literal, not by nameof.
        Exception ex = Proxy.ExecuteFunction<GSFProxyTypes.VoidDataType>(instance.Name, "RefreshMetadata").Item2;

        if (ex is not null)
            throw ex;
    }
}
