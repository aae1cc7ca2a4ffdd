using System;

namespace SyraRex.Wfp
{
    internal static class NetAdapter
    {
        public static ulong LuidByAlias(string alias) => throw new NotImplementedException();
    }
}
