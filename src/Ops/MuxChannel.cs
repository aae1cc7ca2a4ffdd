using System;

namespace SyraRex.Ops
{
    internal sealed class MuxChannel
    {
        public MuxChannel(PeerShareMux mux, uint id) => throw new NotImplementedException();
        public void EnqueueRx(byte[] data) => throw new NotImplementedException();
        public void MarkRemoteClosed() => throw new NotImplementedException();
    }
}
