// Stand-in for Torritix.RPC.Transport.Helpers, the maker's transport library that no registry serves.
using System.Diagnostics;

namespace Torritix.RPC.Transport.Helpers
{
    public static class DefaultTraceSource
    {
        /// <summary>
        /// A <see cref="TraceSource"/> of the given name.
        /// </summary>
        public static TraceSource Default(string name) => new(name);
    }
}
