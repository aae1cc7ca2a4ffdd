using System.Runtime.InteropServices;

namespace SyraRex.Wfp
{
    internal static class NetAdapter
    {
        [DllImport("iphlpapi.dll", CharSet = CharSet.Unicode)]
        private static extern uint ConvertInterfaceAliasToLuid(string alias, out ulong luid);

        /// <summary>The interface LUID of a network adapter by its alias; 0 when not found.</summary>
        public static ulong LuidByAlias(string alias) => ConvertInterfaceAliasToLuid(alias, out ulong luid) == 0 ? luid : 0;
    }
}
