// Stand-in for the M-Cell sensor device on its Bluetooth serial link; it is not the device.
// The example or a test plays the device with Send(); the driver reads those bytes, and what
// the driver writes is kept in Received. It answers nothing by itself. A read with nothing
// queued waits a short while and throws TimeoutException, as a serial port's ReadTimeout does.
// Close() drops the link: once the queue is empty, a read returns 0, as a stream at its end does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Rensalia.Drivers {
    public class MCellDevice : Stream {
        private int m_iReadTimeout = 200;
        private Queue<byte> m_Queue = new Queue<byte>();
        private StringBuilder m_strReceived = new StringBuilder();
        private bool m_bClosed = false;

        public string Received {
            get { lock (m_Queue) { return m_strReceived.ToString(); } }
        }

        public void Send(byte[] bytes) {
            lock (m_Queue) {
                for (int i = 0; i < bytes.Length; i++) {
                    m_Queue.Enqueue(bytes[i]);
                }
                Monitor.PulseAll(m_Queue);
            }
        }

        public override int Read(byte[] buffer, int offset, int count) {
            lock (m_Queue) {
                if (m_Queue.Count == 0 && m_bClosed) {
                    return 0;
                }
                if (m_Queue.Count == 0) {
                    Monitor.Wait(m_Queue, m_iReadTimeout);
                }
                if (m_Queue.Count == 0) {
                    throw new TimeoutException();
                }
                int i = 0;
                while (i < count && m_Queue.Count > 0) {
                    buffer[offset + i] = m_Queue.Dequeue();
                    i++;
                }
                return i;
            }
        }

        public override void Write(byte[] buffer, int offset, int count) {
            lock (m_Queue) {
                m_strReceived.Append(Encoding.ASCII.GetString(buffer, offset, count));
            }
        }

        protected override void Dispose(bool disposing) {
            lock (m_Queue) {
                m_bClosed = true;
            }
            base.Dispose(disposing);
        }

        public override bool CanRead { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }
        public override void Flush() {
        }
        public override long Seek(long offset, SeekOrigin origin) {
            throw new NotSupportedException();
        }
        public override void SetLength(long value) {
            throw new NotSupportedException();
        }
    }
}
