/*
 * Presents one multiplexed channel of a PeerShareMux as a Stream. The mux's reader thread pushes
 * received chunks through EnqueueRx and signals the remote close through MarkRemoteClosed. Read
 * blocks on the shared lock with Monitor.Wait until data or a close arrives. Write and Dispose
 * call back into the mux, which sends DATA and FIN frames for this channel id. Seeking and length
 * are not supported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SyraRex.Ops
{
    /// <summary>
    /// The stream of one PeerShareMux channel. What the mux's reader hands to EnqueueRx is read in
    /// order; Read blocks for data and gives 0 once the remote side closed and all is read.
    /// Writes go out as DATA frames; closing sends FIN.
    /// </summary>
    internal sealed class MuxChannel : Stream
    {
        private readonly PeerShareMux _mux;
        private readonly object _lock = new object();
        /// <summary>
        /// Received chunks wait here in arrival order. Read drains them one at a time through
        /// _current.
        /// </summary>
        private readonly Queue<byte[]> _rx = new Queue<byte[]>();
        /// <summary>
        /// The chunk being read, with _currentPos bytes of it already handed out. It is null when
        /// no chunk is in progress.
        /// </summary>
        private byte[] _current;
        private int _currentPos;
        private bool _remoteClosed;
        private bool _closed;

        public MuxChannel(PeerShareMux mux, uint id)
        {
            _mux = mux;
            Id = id;
        }

        public uint Id { get; }

        public void EnqueueRx(byte[] data)
        {
            // Empty chunks are dropped. Dequeued, one would make Read return 0, which callers take
            // to mean end of stream.
            if (data == null || data.Length == 0) return;
            // PulseAll wakes every reader blocked in Monitor.Wait so that one of them can take the
            // new chunk.
            lock (_lock) { _rx.Enqueue(data); Monitor.PulseAll(_lock); }
        }

        public void MarkRemoteClosed()
        {
            lock (_lock) { _remoteClosed = true; Monitor.PulseAll(_lock); }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (_lock)
            {
                while (_current == null)
                {
                    // Queued data is checked before the close flags, so bytes that arrived before
                    // FIN are still delivered before Read returns 0.
                    if (_rx.Count > 0) { _current = _rx.Dequeue(); _currentPos = 0; }
                    else if (_remoteClosed || _closed) return 0;
                    else Monitor.Wait(_lock);
                }
                // For example, a 10-byte chunk read with count 4 gives 4, then 4, then 2 bytes.
                // Only the last of these clears _current.
                int n = Math.Min(count, _current.Length - _currentPos);
                Buffer.BlockCopy(_current, _currentPos, buffer, offset, n);
                _currentPos += n;
                if (_currentPos == _current.Length) _current = null;
                return n;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // The flag is read without the lock, so a Write racing with Dispose can still reach
            // the mux.
            if (_closed) throw new ObjectDisposedException("mux channel");
            _mux.WriteData(Id, buffer, offset, count);
        }

        protected override void Dispose(bool disposing)
        {
            lock (_lock)
            {
                // Repeated Dispose calls return here, so FIN goes out at most once per channel.
                if (_closed) return;
                _closed = true;
                Monitor.PulseAll(_lock);
            }
            // FIN is sent outside the lock, so a reader woken by the PulseAll above is not held up
            // by the mux write.
            _mux.WriteFin(Id);
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanWrite => true;
        public override bool CanSeek => false;
        public override void Flush() { }
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
