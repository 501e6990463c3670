// Stand-in for the STTP library (namespace sttp): a subscriber and a publisher joined by a small command
// channel over TCP. Each frame carries its code (a response frame also the command it answers), the
// payload length and the payload. Not the library's own code.
using System.Buffers.Binary;
using System.Data;
using System.Net;
using System.Net.Sockets;
using Gemstone.Diagnostics;
using Gemstone.Timeseries.Adapters;

namespace sttp;

/// <summary>
/// Commands a subscriber sends to a publisher.
/// </summary>
public enum ServerCommand : byte
{
    MetadataRefresh = 0x01,
    UserCommand00 = 0xD0,
    UserCommand01 = 0xD1
}

/// <summary>
/// Responses a publisher sends to a subscriber.
/// </summary>
public enum ServerResponse : byte
{
    Succeeded = 0x80,
    Failed = 0x81,
    UserResponse01 = 0xE1
}

/// <summary>
/// Frames of the command channel.
/// </summary>
internal static class CommandChannel
{
    public static void Write(NetworkStream stream, byte[] header, byte[] data)
    {
        byte[] frame = new byte[header.Length + 4 + data.Length];
        header.CopyTo(frame, 0);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(header.Length), data.Length);
        data.CopyTo(frame, header.Length + 4);

        lock (stream)
            stream.Write(frame);
    }

    public static (byte[] header, byte[] data) Read(NetworkStream stream, int headerLength)
    {
        byte[] header = new byte[headerLength + 4];
        stream.ReadExactly(header);
        byte[] data = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(headerLength))];
        stream.ReadExactly(data);
        return (header[..headerLength], data);
    }
}

/// <summary>
/// A subscriber connected to a <see cref="DataPublisher"/>.
/// </summary>
public class SubscriberConnection(TcpClient client)
{
    public Guid ClientID { get; } = Guid.NewGuid();

    internal NetworkStream Stream { get; } = client.GetStream();
}

/// <summary>
/// An input adapter that connects to the publisher at server=host:port and sends it commands.
/// </summary>
public class DataSubscriber : InputAdapterBase
{
    private TcpClient? m_client;
    private CancellationTokenSource? m_cancel;

    /// <summary>
    /// Gets whether the command channel is connected.
    /// </summary>
    public bool CommandChannelConnected => m_client?.Connected ?? false;

    /// <summary>
    /// Sends a command with no data.
    /// </summary>
    public bool SendServerCommand(ServerCommand command) => SendServerCommand(command, []);

    /// <summary>
    /// Sends a command with its data; false when the channel is down.
    /// </summary>
    public bool SendServerCommand(ServerCommand command, byte[] data)
    {
        try
        {
            CommandChannel.Write(m_client!.GetStream(), [(byte)command], data);
            return true;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or NullReferenceException or ObjectDisposedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Asks the publisher for its metadata.
    /// </summary>
    public void RefreshMetadata() => SendServerCommand(ServerCommand.MetadataRefresh);

    /// <summary>
    /// Handles a response to a user command.
    /// </summary>
    protected virtual void OnReceivedUserCommandResponse(ServerCommand command, ServerResponse response, byte[] buffer, int startIndex, int length)
    {
    }

    /// <summary>
    /// Connects to the publisher, retrying until it listens, and reads its responses.
    /// </summary>
    protected override void AttemptConnection()
    {
        string[] server = Settings["server"].Split(':');
        m_cancel = new CancellationTokenSource();
        CancellationToken token = m_cancel.Token;

        Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient client = new();

                try
                {
                    await client.ConnectAsync(server[0], int.Parse(server[1]), token);
                    m_client = client;
                    OnStatusMessage(MessageLevel.Info, $"Connected to {Settings["server"]}");
                    break;
                }
                catch (SocketException)
                {
                    client.Dispose();
                    await Task.Delay(200, token);
                }
            }

            NetworkStream stream = m_client!.GetStream();

            while (!token.IsCancellationRequested)
            {
                (byte[] header, byte[] data) = CommandChannel.Read(stream, 2);
                ServerResponse response = (ServerResponse)header[0];
                ServerCommand command = (ServerCommand)header[1];

                if (command == ServerCommand.MetadataRefresh && response == ServerResponse.Succeeded)
                {
                    DataSet metadata = new();
                    metadata.ReadXml(new MemoryStream(data));
                    OnStatusMessage(MessageLevel.Info, $"Received metadata with {metadata.Tables.Count} tables");
                }
                else
                {
                    OnReceivedUserCommandResponse(command, response, data, 0, data.Length);
                }
            }
        }, token).ContinueWith(task => OnStatusMessage(MessageLevel.Info, $"Command channel to {Settings["server"]} closed"), TaskContinuationOptions.NotOnRanToCompletion);
    }

    protected override void AttemptDisconnection()
    {
        m_cancel?.Cancel();
        m_client?.Dispose();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            AttemptDisconnection();

        base.Dispose(disposing);
    }
}

/// <summary>
/// An action adapter that listens for subscribers on port=N of the loopback address and answers their commands.
/// </summary>
public class DataPublisher : FacileActionAdapterBase
{
    private readonly Dictionary<Guid, SubscriberConnection> m_connections = [];
    private TcpListener? m_listener;

    public override void Start()
    {
        m_listener = new TcpListener(IPAddress.Loopback, int.Parse(Settings["port"]));
        m_listener.Start();

        Task.Run(async () =>
        {
            while (true)
            {
                SubscriberConnection connection = new(await m_listener.AcceptTcpClientAsync());

                lock (m_connections)
                    m_connections[connection.ClientID] = connection;

                _ = Task.Run(() => Receive(connection));
            }
        });
    }

    public override void Stop() => m_listener?.Stop();

    /// <summary>
    /// Handles a user command of a subscriber.
    /// </summary>
    protected virtual void HandleUserCommand(SubscriberConnection connection, ServerCommand command, byte[] buffer, int startIndex, int length)
    {
    }

    /// <summary>
    /// Sends a response to the subscriber <paramref name="clientID"/>; false when it is gone.
    /// </summary>
    protected bool SendClientResponse(Guid clientID, ServerResponse response, ServerCommand command, byte[] data)
    {
        SubscriberConnection? connection;

        lock (m_connections)
            m_connections.TryGetValue(clientID, out connection);

        try
        {
            CommandChannel.Write(connection!.Stream, [(byte)response, (byte)command], data);
            return true;
        }
        catch (Exception ex) when (ex is IOException or NullReferenceException or ObjectDisposedException)
        {
            return false;
        }
    }

    private void Receive(SubscriberConnection connection)
    {
        try
        {
            while (true)
            {
                (byte[] header, byte[] data) = CommandChannel.Read(connection.Stream, 1);
                ServerCommand command = (ServerCommand)header[0];

                if (command == ServerCommand.MetadataRefresh)
                {
                    MemoryStream metadata = new();
                    (DataSource ?? new DataSet()).WriteXml(metadata, XmlWriteMode.WriteSchema);
                    SendClientResponse(connection.ClientID, ServerResponse.Succeeded, command, metadata.ToArray());
                }
                else
                {
                    HandleUserCommand(connection, command, data, 0, data.Length);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or EndOfStreamException or ObjectDisposedException)
        {
            lock (m_connections)
                m_connections.Remove(connection.ClientID);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            m_listener?.Stop();

        base.Dispose(disposing);
    }
}
