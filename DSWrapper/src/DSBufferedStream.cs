using System;
using System.IO;

namespace DSWrapper
{
    /// <summary>
    /// Write buffer over another stream. Bytes past the inner stream's end are held in m_buffer
    /// until the buffer fills, a flush happens or a seek moves away. Position and Length include
    /// bytes that are still buffered.
    /// </summary>
    public class DSBufferedStream : Stream
    {
        Stream m_innerStream;
        Byte[] m_buffer;
        /// <summary>
        /// Invariant: 0 &lt;= m_bufferPos &lt;= m_bufferLength &lt;= m_buffer.Length.
        /// </summary>
        Int32 m_bufferPos;
        Int32 m_bufferLength;
        /// <summary>
        /// Inner-stream offset that matches the start of m_buffer.
        /// </summary>
        Int64 m_streamPosBuffer;
        /// <summary>
        /// Tracked length of the inner stream, excluding bytes still buffered.
        /// </summary>
        Int64 m_streamLength;

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="innerStream">Stream to be buffered</param>
        /// <param name="length">Size of buffer</param>
        public DSBufferedStream(Stream innerStream, Int32 length)
        {
            // we buffer these
            m_innerStream = innerStream;

            // used empty part of buffer
            m_bufferPos = 0;

            // maximum filled part of buffer
            m_bufferLength = 0;

            // Set only on success, so the finally block disposes the base object if allocation
            // fails.
            Boolean constructed = false;

            // buffer allocation
            try
            {
                m_buffer = new Byte[length];
                try {
                    // Streams that cannot report a position start at 0.
                    m_streamPosBuffer = innerStream.Position;
                } catch (Exception) {
                    m_streamPosBuffer = 0;
                }
                try {
                    // Streams that cannot report a length are treated as empty.
                    m_streamLength = innerStream.Length;
                    constructed = true;
                    return;
                } catch (Exception) {
                    m_streamLength = 0;
                    constructed = true;
                    return;
                }
            } finally {
                // If we threw an exception, we never return the object,
                // so we should clean it up manually
                if (!constructed)
                    base.Dispose(true);
            }
        }

        #region Stream properties

        public override Boolean CanRead { get { return m_innerStream.CanRead; } }

        public override Boolean CanSeek { get { return m_innerStream.CanSeek; } }

        public override Boolean CanWrite { get { return m_innerStream.CanWrite; } }

        public override Int64 Position
        {
            // Example: if the buffer starts at 100 and 5 bytes have been written into it, Position
            // is 105.
            get { return m_bufferPos + m_streamPosBuffer; }
            set { Seek(value, SeekOrigin.Begin); }
        }

        /// <summary>
        /// Counts buffered bytes that have not yet reached the inner stream.
        /// </summary>
        public override Int64 Length { get { return m_bufferLength + m_streamLength; } }

        #endregion

        #region Stream methods

        /// <summary>
        /// seeks a position in the simulated buffered stream
        /// </summary>
        /// <param name="offset">new position</param>
        /// <param name="origin">Seek origin</param>
        /// <returns>new position</returns>
        public override Int64 Seek(Int64 offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Begin:
                    /* check if we seek in buffer, because we cannot seek behind eof */
                    if (offset <= m_streamLength)
                    {
                        if (m_bufferLength > 0)
                        {
                            SendBuffer();
                        }
                        m_streamPosBuffer = offset;
                    }
                    /* the seek is out of the inner stream, do buffer tricks */
                    else
                    {
                        Int64 bufBegin = m_streamPosBuffer;
                        // A target still inside the current buffer window only moves the write
                        // cursor; nothing is flushed.
                        if (offset >= bufBegin && offset < m_buffer.Length + bufBegin)
                        {
                            // The cast is safe because the offset is less than m_buffer.Length
                            // from the start of the buffer.
                            m_bufferPos = (Int32)(offset - bufBegin);
                            break;
                        }
                        else
                        {
                            if (m_bufferLength > 0)
                            {
                                SendBuffer();
                            }
                            /* set the length of the inner stream, all bytes before offset will set to '\0' */
                            SetLength(offset);
                            break;
                        }
                    }
                    break;
                case SeekOrigin.Current:
                    // Relative seeks are turned into absolute ones so only the Begin case holds
                    // the logic.
                    return Seek(Position + offset, SeekOrigin.Begin);
                case SeekOrigin.End:
                    return Seek(Length + offset, SeekOrigin.Begin);
            }

            return Position;
        }

        /// <summary>
        /// Extend the length of the stream
        /// </summary>
        /// <param name="value">new length of the stream</param>
        public override void SetLength(Int64 value)
        {
            if (m_bufferLength > 0)
            {
                SendBuffer();
            }

            // The buffer is flushed first so that m_streamLength includes every written byte
            // before it is compared.
            Int64 streamLength = m_streamLength;
            if (value < streamLength)
            {
                /* shrink */
                m_innerStream.SetLength(value);
                // After shrinking, the inner stream is repositioned to the new end so the next
                // write appends there.
                m_innerStream.Seek(value, SeekOrigin.Begin);
                m_streamLength = value;
            }
            else if (streamLength < value)
            {
                /* grow */
                do
                {
                    m_innerStream.WriteByte(0);
                    ++m_streamLength;
                }
                while (m_streamLength < value);
            }
            // Either way, the next buffered write begins at the new length.
            m_streamPosBuffer = value;
        }

        /// <summary>
        /// reads a block of bytes into buffer, returns count of bytes read
        /// </summary>
        /// <param name="buffer">target buffer</param>
        /// <param name="offset">start offset of read bytes in buffer</param>
        /// <param name="count">count of bytes to read</param>
        /// <returns>
        ///     number of bytes read. If end of stream, return zero
        /// </returns>
        public override Int32 Read(Byte[] buffer, Int32 offset, Int32 count)
        {
            // Returns only bytes already in the write buffer; the inner stream is never read.
            Int32 byteCount = Math.Min(count, m_bufferLength - m_bufferPos);
            if (0 < byteCount)
            {
                Int32 i = byteCount;
                do
                {
                    buffer[offset++] = m_buffer[m_bufferPos++];
                }
                while (--i > 0);
                return byteCount;
            }

            return 0;
        }

        /// <summary>
        /// writes a block of bytes to the stream
        /// </summary>
        /// <param name="buffer">containing data</param>
        /// <param name="offset">start offset of bytes to be written</param>
        /// <param name="count">count of bytes to be written</param>
        public override void Write(Byte[] buffer, Int32 offset, Int32 count)
        {
            Int32 byteCount;

            // A write positioned inside data already sent only advances the position.
            if (m_streamPosBuffer < m_streamLength)
            {
                m_streamPosBuffer += count;
                return;
            }

            /* write parts of new data in the data buffer */
            if (0 < (byteCount = Math.Min(count, m_buffer.Length - m_bufferPos)))
            {
                Int32 i = byteCount;
                do
                {
                    m_buffer[m_bufferPos++] = buffer[offset++];
                }
                while (--i > 0);
            }

            count -= byteCount;

            // Increase buffer length if needed
            if (m_bufferPos > m_bufferLength)
            {
                m_bufferLength = m_bufferPos;
            }

            // If the buffer is full, empty it into the inner stream
            if (m_bufferLength >= m_buffer.Length)
            {
                SendBuffer();
            }

            // write complete new blocks directly into the inner stream
            if (0 < (byteCount = count / m_buffer.Length * m_buffer.Length))
            {
                m_innerStream.Write(buffer, offset, byteCount);
                m_streamPosBuffer += byteCount;
                offset += byteCount;
                count -= byteCount;
                if (m_streamPosBuffer > m_streamLength)
                {
                    m_streamLength = m_streamPosBuffer;
                }
            }

            // write remaining bytes in the buffer for future operations
            if (0 < count)
            {
                Int32 i = count;
                do
                {
                    m_buffer[m_bufferPos++] = buffer[offset++];
                }
                while (--i > 0);
            }

            // Increase buffer length if needed
            if (m_bufferPos > m_bufferLength)
            {
                m_bufferLength = m_bufferPos;
            }
        }

        /// <summary>
        /// Flushes the buffered data to the underlying stream
        /// </summary>
        public override void Flush()
        {
            if (m_bufferLength > 0)
            {
                SendBuffer();
            }
            // Flushes the inner stream as well, so the data reaches its backing store.
            m_innerStream.Flush();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Appends the buffered bytes at the inner stream's current position and moves the base
        /// offset past them. The buffer is zeroed so stale bytes never reappear through Read.
        /// </summary>
        void SendBuffer()
        {
            // write the buffer to the inner stream
            m_innerStream.Write(m_buffer, 0, m_bufferLength);
            // clear and reset the buffer
            Array.Clear(m_buffer, 0, m_bufferLength);

            m_streamPosBuffer += m_bufferLength;
            m_bufferPos = 0;
            m_bufferLength = 0;

            // do we have to adjust the length? we don't have to call Length because
            // we already know positions and no seeks in the inner stream are necessary
            if (m_streamPosBuffer > m_streamLength)
            {
                m_streamLength = m_streamPosBuffer;
            }
        }

        #endregion
    }
}
