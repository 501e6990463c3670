/*
 * Checks the RPC bridge between the subscriber proxy and the remote adapter host, once through a
 * full TestHost run and otherwise through a proxy wired straight to a publisher. LoadBridge and
 * Connect give each test a port from FreePort, so no test relies on a fixed port. The other tests
 * cover a remote exception, a call timeout, a registration refused locally and a metadata refresh.
 */
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using GemstoneProxyAdapters;
using GSFProxyTypes;
using PIAdapters;
using ProxyHost;

namespace Tests.Bridge;

public class BridgeTests
{
    /// <summary>
    /// Port 0 lets the operating system pick an unused loopback port, and stopping the listener
    /// frees that port so the caller can bind it.
    /// </summary>
    internal static int FreePort()
    {
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Loads the example with its remote host stand-in, subscriber proxy and PI buffer adapter on a
    /// free port, besides <paramref name="adapters"/>.
    /// </summary>
    internal static void LoadBridge(TestHost host, params string[] adapters)
    {
        int port = FreePort();
        host.LoadExample(["PROXYHOST", "PROXY", "PI", .. adapters]);
        host.Execute($"UPDATE CustomActionAdapter SET ConnectionString = 'port={port}' WHERE AdapterName = 'PROXYHOST'");
        // Swapping the example's 7175 for the same free port given to PROXYHOST points the proxy
        // at that host.
        host.Execute($"UPDATE CustomInputAdapter SET ConnectionString = replace(ConnectionString, '7175', '{port}') WHERE AdapterName = 'PROXY'");
        // Resets the static s_proxy to null, so nothing an earlier test left in it carries into
        // this load.
        typeof(ProxyAdapterRemoteCalls).GetField("s_proxy", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
    }

    [Fact]
    public void PIBufferIsReadThroughTheRemoteHost()
    {
        using TestHost host = new();
        host.WriteFile("pi-archive.csv", """
            UNIT1.MW,2026-01-05T11:59:59Z,9.5
            UNIT1.MW,2026-01-05T12:00:00Z,10.5
            UNIT1.MW,2026-01-05T12:00:01Z,11.25
            UNIT2.MVAR,2026-01-05T12:00:00.5Z,-3
            UNIT2.MVAR,2026-01-05T12:00:03Z,-4
            """);

        LoadBridge(host);
        // Captured first, so the wait below accepts only an adapter created by this run.
        PIBufferAdapter? previous = PIBufferAdapter.Default;
        using CancellationTokenSource stop = new();
        Task run = Task.Run(() => host.Run(stop.Token));
        Assert.True(SpinWait.SpinUntil(() => PIBufferAdapter.Default is { Initialized: true } pi && pi != previous, TimeSpan.FromSeconds(30)));

        // DateTime bounds compare by ticks, so ReadBuffer keeps UNIT1.MW at 12:00:00 and 12:00:01
        // (10.5, 11.25) and UNIT2.MVAR at 12:00:00.5 (-3), and drops the 11:59:59 and 12:00:03
        // rows. An interval of 0 keeps every sample in range.
        Dictionary<string, List<Tuple<long, double>>> buffer = PIBufferAdapter.Default.ReadBuffer(new DateTime(2026, 1, 5, 12, 0, 0), new DateTime(2026, 1, 5, 12, 0, 2), ["UNIT1.MW", "UNIT2.MVAR"], 0);
        stop.Cancel();
        // Wait rethrows anything Run raised, so a host failure also fails the test.
        run.Wait();

        Assert.Equal([10.5, 11.25], buffer["UNIT1.MW"].Select(sample => sample.Item2));
        Assert.Equal(new DateTime(2026, 1, 5, 12, 0, 0).Ticks, buffer["UNIT1.MW"][0].Item1);
        Assert.Equal([-3.0], buffer["UNIT2.MVAR"].Select(sample => sample.Item2));
    }

    private static STTPSubscriberProxy Connect(sttp.DataPublisher publisher, string settings = "")
    {
        int port = FreePort();
        publisher.ConnectionString = $"port={port}";
        publisher.Initialize();
        publisher.Start();

        STTPSubscriberProxy.GSFProxyHostInitialized = true;
        STTPSubscriberProxy proxy = new() { ConnectionString = $"server=127.0.0.1:{port}; {settings}" };
        proxy.Initialize();
        proxy.Initialized = true;
        proxy.Start();
        Assert.True(SpinWait.SpinUntil(() => proxy.CommandChannelConnected, TimeSpan.FromSeconds(5)));
        return proxy;
    }

    [Fact]
    public void RemoteExceptionArrivesAsItsType()
    {
        using RemoteProxyHost remote = new();
        using STTPSubscriberProxy proxy = Connect(remote);

        (StringDataType? result, Exception? ex) = proxy.GetProperty<StringDataType>("NOSUCH", "Status");

        // No adapter named NOSUCH is registered, so RemoteProxyHost throws KeyNotFoundException,
        // and the proxy returns that type with a null result.
        Assert.Null(result);
        Assert.IsType<KeyNotFoundException>(ex);
    }

    [Fact]
    public void UnansweredCallEndsAfterTheTimeout()
    {
        using STTPPublisherProxy silent = new();
        using STTPSubscriberProxy proxy = Connect(silent, "RPCTimeout=1");
        // silent is a plain STTPPublisherProxy rather than RemoteProxyHost, so the call is
        // expected to end through RPCTimeout=1, within 0.9 to 5 s.
        DateTime start = DateTime.UtcNow;

        (_, Exception? ex) = proxy.ExecuteFunction<VoidDataType>("PI", "Start");

        Assert.IsAssignableFrom<OperationCanceledException>(ex);
        Assert.InRange((DateTime.UtcNow - start).TotalSeconds, 0.9, 5.0);
    }

    [Fact]
    public void UnknownAdapterTypeIsRefusedBeforeSending()
    {
        using STTPSubscriberProxy proxy = new();

        (bool registered, Exception? ex) = proxy.RegisterAdapter("historian", "PI", "PIAdapters.dll", "PIAdapters.PIBufferInputAdapter", "ServerName=x");

        // This proxy has no connection string and was never started, so the refusal comes from
        // RegisterAdapter itself.
        Assert.False(registered);
        Assert.IsType<ArgumentException>(ex);
    }

    [Fact]
    public void UserCommand00RefreshesTheSubscriberMetadata()
    {
        using RemoteProxyHost remote = new();
        using STTPSubscriberProxy proxy = Connect(remote);
        using ManualResetEventSlim received = new();
        // The handler is attached before DataSource is set, so a message raised during the
        // assignment is not missed.
        proxy.StatusMessage += (_, _, message) =>
        {
            if (message.StartsWith("Received metadata"))
                received.Set();
        };

        DataSet metadata = new();
        metadata.Tables.Add("ActiveMeasurements");
        proxy.DataSource = metadata;

        Assert.True(received.Wait(TimeSpan.FromSeconds(5)));
    }
}
