using Gemstone.Timeseries.Adapters;

namespace GemstoneProxyAdapters;

/// <summary>
/// Defines interface for proxy adapters.
/// </summary>
public interface IProxyAdapter : IAdapter
{
    /// <summary>
    /// Gets the remote assembly name.
    /// </summary>
    string RemoteAssemblyName { get; }

    /// <summary>
    /// Gets the remote type name.
    /// </summary>
    string RemoteTypeName { get; }
}
