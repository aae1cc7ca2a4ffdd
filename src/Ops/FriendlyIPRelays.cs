using System;
using System.Collections.Generic;

namespace SyraRex.Ops
{
    internal static class FriendlyIPRelays
    {
        public static void Start() => throw new NotImplementedException();
        public static void SetCandidates(List<string> candidates) => throw new NotImplementedException();
        public static string PickAnchor() => throw new NotImplementedException();
        public static void InvalidateAnchor() => throw new NotImplementedException();
    }
}
