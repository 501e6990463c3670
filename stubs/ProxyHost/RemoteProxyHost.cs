// Stand-in for the remote adapter host that the RPC bridge talks to (built on the older library, not
// part of this program). Configured as a custom action adapter listening on port=N, it answers the
// subscriber proxy's RPC requests: RegisterAdapter creates the named adapter type of this assembly,
// GetProperty reads a property, ExecuteFunction and ExecuteAction invoke a method with the arguments
// given as text. A failure goes back as an Exception package, except for call ID 0.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using Gemstone.Timeseries.Adapters;
using GSFProxyTypes;

namespace ProxyHost;

/// <summary>
/// Answers RPC requests for the adapters it hosts.
/// </summary>
public class RemoteProxyHost : STTPPublisherProxyBase
{
    private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    private readonly ConcurrentDictionary<string, AdapterBase> m_adapters = new(StringComparer.OrdinalIgnoreCase);

    protected override bool HandleRPCRequest(Guid clientID, RPCPackage package)
    {
        try
        {
            TSFActionDataType request = package.Deserialize<TSFActionDataType>();
            string[] parameters = request.Parameters;

            ISerializableDataType? result = request.Action switch
            {
                "RegisterAdapter" => Register(parameters[1], parameters[3], parameters[4]),
                "GetProperty" => Result(parameters[2], Adapter(parameters[0]).GetType().GetProperty(parameters[1], Members)?.GetValue(Adapter(parameters[0])) ?? throw new MissingMemberException(parameters[0], parameters[1])),
                "ExecuteFunction" => Result(parameters[2], Invoke(parameters[0], parameters[1], parameters[3..])),
                "ExecuteAction" => Invoke(parameters[0], parameters[1], parameters[2..]) as ISerializableDataType,
                _ => throw new NotSupportedException($"Action \"{request.Action}\" is not supported")
            };

            if (package.CallID != 0 && result is not null)
                SendRPCResponse(clientID, result.Serialize(package.CallID));
        }
        catch (Exception ex)
        {
            HandleExceptionResponse(ex is TargetInvocationException { InnerException: { } inner } ? inner : ex, clientID, package.CallID);
        }

        return true;
    }

    private BooleanDataType Register(string adapterName, string typeName, string connectionString)
    {
        AdapterBase adapter = (AdapterBase)Activator.CreateInstance(GetType().Assembly.GetType(typeName, true)!)!;
        adapter.Name = adapterName;
        adapter.ConnectionString = connectionString;
        adapter.Initialize();
        adapter.Initialized = true;
        m_adapters[adapterName] = adapter;

        return new BooleanDataType { Value = true };
    }

    private AdapterBase Adapter(string adapterName) =>
        m_adapters.TryGetValue(adapterName, out AdapterBase? adapter) ? adapter : throw new KeyNotFoundException($"No adapter \"{adapterName}\" is registered");

    private object? Invoke(string adapterName, string methodName, string[] arguments)
    {
        AdapterBase adapter = Adapter(adapterName);
        MethodInfo method = adapter.GetType().GetMethods(Members).FirstOrDefault(method => method.Name == methodName && method.GetParameters().Length == arguments.Length) ??
            throw new MissingMethodException(adapter.GetType().FullName, methodName);

        return method.Invoke(adapter, method.GetParameters().Select((parameter, i) => Convert.ChangeType(arguments[i], parameter.ParameterType, CultureInfo.CurrentCulture)).ToArray());
    }

    private static ISerializableDataType Result(string typeName, object? value)
    {
        ISerializableDataType result = (ISerializableDataType)Activator.CreateInstance(typeof(RPCPackage).Assembly.GetType(typeName, true)!)!;
        result.DataValue = value;
        return result;
    }

    protected override void Dispose(bool disposing)
    {
        foreach (AdapterBase adapter in m_adapters.Values)
            adapter.Dispose();

        base.Dispose(disposing);
    }
}
