using Rug.Loading;
using Rug.Osc.Connection;
using Rug.Osc.Namespaces;
using Rug.Osc.Reflection;
using System;

namespace OscNode
{
    /// <summary>
    /// IOsc is the core connection to a OscNetworkInterface
    /// </summary>
    public interface IOsc : IObject, IDisposable
    {
        /// <summary>
        /// Connection exposed by this object; the interface also requires disposal.
        /// </summary>
        IOscConnection Connection { get; }
    }
}
