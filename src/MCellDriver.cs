/*
 * Runs a background reader over a caller-supplied stream and turns its byte stream into four-value
 * samples. A start call stores the stream, creates a stop event and launches a worker thread. The
 * worker sends a command string, skips a length-prefixed header, then reads 8-byte frames: it
 * drops control frames, decodes data frames and raises DataChanged with the values, and slides
 * byte by byte to realign after any other frame. A stop call signals the shared event, which the
 * worker polls after each loop pass, and waits for the thread to end.
 */
using System;
using System.IO;
using System.Threading;
using System.Text;


namespace Rensalia.Drivers {
    public class MCellDriver {
        private string m_strDriverVersion = "0.2.0.0";
        public string DriverVersion {
            set { m_strDriverVersion = value; }
            get { return m_strDriverVersion; }
        }

        private string m_strBluetoothName;
        private Thread m_Thread1;
        private ManualResetEvent m_EventStop1;
        private Stream m_Stream;

        /// <summary>
        /// Carries the array as given; the worker allocates a new array for each frame, so a
        /// handler may keep the one it receives.
        /// </summary>
        public class DataChangedEventArgs : EventArgs {
            private int[] iData = new int[4];
            public int[] Data {
                set { iData = value; }
                get { return iData; }
            }
            public DataChangedEventArgs(int[] iData) {
                this.iData = iData;
            }
        }

        public delegate void DataChangedEventHandler(object sender, DataChangedEventArgs e);
        /// <summary>
        /// Raised on the worker thread, not on the thread that called ThreadStart.
        /// </summary>
        public event DataChangedEventHandler DataChanged;

        /// <summary>
        /// Reuses whatever stream is already in m_Stream; a second call while the worker is alive
        /// does nothing.
        /// </summary>
        public void ThreadStart() {
            try {
                if (m_Thread1 == null || !m_Thread1.IsAlive) {
                    m_EventStop1 = new ManualResetEvent(false);
                    m_Thread1 = new Thread(new ThreadStart(Thread1));
                    m_Thread1.Priority = ThreadPriority.Normal;
                    m_Thread1.Start();
                }
            } catch {
            }
        }

        /// <summary>
        /// The stream is replaced even if the worker is running; a running worker reads m_Stream on
        /// every byte, so it moves to the new stream at once.
        /// </summary>
        public void ThreadStart(Stream stream) {
            try {
                if (m_Stream != null) {
                    m_Stream = null;
                }
                m_Stream = stream;
                if (m_Thread1 == null || !m_Thread1.IsAlive) {
                    m_EventStop1 = new ManualResetEvent(false);
                    m_Thread1 = new Thread(new ThreadStart(Thread1));
                    m_Thread1.Priority = ThreadPriority.Normal;
                    m_Thread1.Start();
                }
            } catch {
            }
        }

        public bool ThreadAlive() {
            return m_Thread1 != null && m_Thread1.IsAlive;
        }

        /// <summary>
        /// The worker notices the event only between loop passes, so Join lasts until its current
        /// blocking read returns. Join is skipped when called from the worker itself, which could
        /// otherwise never finish. Before any start the event is null and the exception is
        /// swallowed.
        /// </summary>
        public void ThreadStop() {
            try {
                m_EventStop1.Set();
                if (Thread.CurrentThread != m_Thread1) {
                    m_Thread1.Join();
                }
            } catch {
            }
        }

        /// <summary>
        /// The stream must be set before the thread starts; a failed initial write ends the thread
        /// at once. End of stream throws EndOfStreamException, an IOException, which sets bExit.
        /// </summary>
        private void Thread1() {
            bool bExit = false;
            bool bSyncEnough = false;
            byte[] sendData = null;
            byte[] recvData = new byte[1024];
            int iRecvCount = 0;
            int iHeaderlen = 0;
            bool bReadHeaderlen = false;
            int i, j;
            int iSyncLen = 8;
            int[] iData = new int[4];

            try {
                sendData = ConvertStringToBytes("om4\r");
                this.m_Stream.Write(sendData, 0, sendData.Length);
                Thread.Sleep(200);
            } catch {
                bExit = true;
            }

            while (!bExit) {
                try {
                    // The first pass treats the data as a header. Its first four bytes give its
                    // total length, those four bytes included.
                    if (!bReadHeaderlen) {
                        try {
                            iRecvCount = 0;
                            do {
                                iRecvCount = iRecvCount + ReadStream(recvData, iRecvCount);
                            } while (iRecvCount < 4);
                            iHeaderlen = ConvertBytesToInt(recvData, 4);
                            do {
                                iRecvCount = iRecvCount + ReadStream(recvData, iRecvCount);
                            } while (iRecvCount < iHeaderlen);
                        } catch (IOException) {
                            bExit = true;
                        } catch {
                        }
                        // Set even when a non-IO error cut the header short, so the header is
                        // never read twice.
                        bReadHeaderlen = true;
                    } else {
                        try {
                            iRecvCount = 0;
                            do {
                                iRecvCount = iRecvCount + ReadStream(recvData, iRecvCount);
                            } while (iRecvCount < 4);
                            // Frames that start 127, then 241 or 242, then two zero bytes are read
                            // to their full 8 bytes and dropped.
                            if (recvData[0] == 127) {
                                if ((recvData[1] == 241) || (recvData[1] == 242)) {
                                    if ((recvData[2] == 0) && (recvData[3] == 0)) {
                                        do {
                                            iRecvCount = iRecvCount + ReadStream(recvData, iRecvCount);
                                        } while (iRecvCount < 8);
                                        continue;
                                    }
                                }
                            }
                            if (recvData[0] == 127) {
                                if ((recvData[1] == 250) || (recvData[1] == 251) || (recvData[1] == 252)) {
                                    if ((recvData[2] == 0) && (recvData[3] == 0)) {
                                        do {
                                            iRecvCount = iRecvCount + ReadStream(recvData, iRecvCount);
                                        } while (iRecvCount < 8);
                                        continue;
                                    }
                                }
                            }

                            // A data frame has bits 0x50 set and bits 0xa0 clear in byte 1, and a
                            // zero high nibble in byte 3.
                            if ((recvData[1] & 0x50) == 0x50 && (recvData[1] & 0xa0) == 0x00 && (recvData[3] & 0xf0) == 0x00) {
                                do {
                                    iRecvCount = iRecvCount + ReadStream(recvData, iRecvCount);
                                } while (iRecvCount < 8);
                                // Clears the 0x50 marker bits. For example, 0x52 becomes 0x02.
                                recvData[1] = (byte)(recvData[1] & 0xaf); 
                                iData = new int[4];
                                i = j = 0;
                                for (; i < 8; i += 2) {
                                    // Each value is little-endian. Bytes 0x34, 0x02 give 0x0234,
                                    // which is 564.
                                    iData[j++] = ((recvData[i + 1] << 8) + recvData[i]);
                                }

                                if (DataChanged != null) {
                                    DataChanged(this, new DataChangedEventArgs(iData));
                                }
                            } else {
                                // Realigns on a frame that does not match. It fills 8 bytes, then
                                // shifts the window left one byte and reads one new byte into the
                                // last slot until bytes 1 and 3 pass the data-frame test. That
                                // matched frame is not raised; the next pass starts reading at the
                                // frame after it.
                                bSyncEnough = false;
                                do {
                                    iRecvCount = iRecvCount + ReadStream(recvData, iRecvCount);
                                } while (iRecvCount < 8);
                                while (!bSyncEnough) {
                                    for (i = 0; i < iSyncLen - 1; i++) {
                                        recvData[i] = recvData[i + 1];
                                    }
                                    iRecvCount = ReadStream(recvData, iSyncLen - 1);
                                    if ((recvData[1] & 0x50) == 0x50 && (recvData[1] & 0xa0) == 0x00 && (recvData[3] & 0xf0) == 0x00) {
                                        bSyncEnough = true;
                                    }
                                }
                            }
                        } catch (IOException) {
                            bExit = true;
                        } catch {
                        }
                    }
                } catch {
                }

                #region Thread Exit Control

                // 스레드 종료 신호 확인.
                if (m_EventStop1.WaitOne(10, false)) {
                    // Cleared so the same event object does not signal again.
                    m_EventStop1.Reset();
                    bExit = true;
                }

                #endregion
            }


        }

        private byte[] ConvertStringToBytes(string strText) {
            UTF8Encoding encoding = new UTF8Encoding();
            return encoding.GetBytes(strText);
        }

        private string ConvertBytesToString(byte[] bytes, int iCount) {
            return Encoding.UTF8.GetString(bytes, 0, iCount);
        }

        /// <summary>
        /// Reads exactly one byte per call. This lets the frame loops stop on an exact count, and a
        /// zero-byte read ends the worker.
        /// </summary>
        private int ReadStream(byte[] bytes, int iOffset) {
            int iCount = m_Stream.Read(bytes, iOffset, 1);
            if (iCount == 0) {
                throw new EndOfStreamException();
            }
            return iCount;
        }

        /// <summary>
        /// Big-endian: bytes 00 00 01 10 give 0x110, which is 272.
        /// </summary>
        private int ConvertBytesToInt(byte[] bytes, int iLength) {
            int iValue = 0;
            int iShift = 0;
            for (int i = 0; i < iLength; i++) {
                iShift = (iLength - i - 1) * 8;
                iValue += (bytes[i] << iShift);
            }
            return iValue;
        }

    }
}
