using System;
using System.ComponentModel;
using GSFProxyTypes;

namespace GemstoneProxyAdapters;

/// <summary>
/// Represents a proxy-based STTP data publisher made up of one or more proxy adapters.
/// </summary>
[EditorBrowsable(EditorBrowsableState.Never)]
public class STTPPublisherProxy : STTPPublisherProxyBase
{
    /// <inheritdoc />
    protected override bool HandleRPCRequest(Guid clientID, RPCPackage package) => true;
}
