/*
 * Buffers the bytes written to it and emits them as BGZF blocks. Write fills a buffer of
 * MaxBlockInput bytes and compresses the buffer each time it becomes full. Flush emits a partial
 * block early. Dispose emits what remains, then the end-of-file block, then closes the output.
 * WriteBlock frames each block as raw deflate data behind a gzip header carrying the block size,
 * followed by a trailer with the CRC-32 and the uncompressed length.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Belvador.SequencingFiles
{
    /// <summary>
    /// A write-only stream that stores its bytes as BGZF: gzip blocks of at most 64 KiB, each with
    /// the "BC" extra field holding the block size, followed by the empty end-of-file block.
    /// </summary>
    internal class BgzfStream : Stream
    {
        // bgzip's own limit of uncompressed bytes per block, so every compressed block stays
        // under 64 KiB.
        private const int MaxBlockInput = 0xff00;

        /// <summary>
        /// A fixed empty block that marks the end of the file; only Dispose writes it, once.
        /// </summary>
        private static readonly byte[] EofBlock =
        {
            0x1f, 0x8b, 0x08, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00, 0xff, 0x06, 0x00, 0x42, 0x43, 0x02, 0x00,
            0x1b, 0x00, 0x03, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
        };

        private static readonly uint[] CrcTable = CreateCrcTable();

        private readonly Stream _output;
        /// <summary>
        /// Holds uncompressed bytes until a block's worth has gathered; _count says how many are
        /// filled.
        /// </summary>
        private readonly byte[] _buffer = new byte[MaxBlockInput];
        private int _count;
        private bool _disposed;

        public BgzfStream(Stream output)
        {
            _output = output;
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                // Example: with 65,000 bytes buffered (MaxBlockInput is 65,280) and a write of
                // 1,000, n is 280. The buffer fills and is written, and the other 720 bytes start
                // the next block.
                var n = Math.Min(count, MaxBlockInput - _count);
                Buffer.BlockCopy(buffer, offset, _buffer, _count, n);
                _count += n;
                offset += n;
                count -= n;
                if (_count == MaxBlockInput)
                    WriteBlock();
            }
        }

        /// <summary>
        /// Writes the bytes gathered so far as one block.
        /// </summary>
        public override void Flush()
        {
            // When nothing is pending, no block is written, but the output is flushed either way.
            if (_count > 0)
                WriteBlock();
            _output.Flush();
        }

        private void WriteBlock()
        {
            var compressed = new MemoryStream();
            // leaveOpen is true so that disposing the DeflateStream completes the deflate data
            // without closing the MemoryStream, whose Length is read next.
            using (var deflate = new DeflateStream(compressed, CompressionLevel.Optimal, true))
                deflate.Write(_buffer, 0, _count);
            // The block size is 18 header bytes, plus the deflate data, plus 8 trailer bytes; for
            // example, 30,000 compressed bytes give 30,026.
            var blockSize = 18 + (int)compressed.Length + 8;

            // The last two header bytes hold the block size minus one, little-endian, as the BGZF
            // BC field requires.
            var header = new byte[]
            {
                0x1f, 0x8b, 0x08, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00, 0xff, 0x06, 0x00, 0x42, 0x43, 0x02, 0x00,
                (byte)((blockSize - 1) & 0xff), (byte)((blockSize - 1) >> 8)
            };
            _output.Write(header, 0, header.Length);
            compressed.WriteTo(_output);
            // The trailer is the CRC-32 of the uncompressed bytes, then their count.
            WriteUInt32(Crc32(_buffer, _count));
            WriteUInt32((uint)_count);
            _count = 0;
        }

        private void WriteUInt32(uint value)
        {
            // Writes little-endian bytes whatever the machine's byte order is.
            _output.Write(BitConverter.IsLittleEndian ? BitConverter.GetBytes(value) : new[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24) }, 0, 4);
        }

        /// <summary>
        /// A table-driven CRC-32 that inverts the value at the start and the end and consumes one
        /// byte per step.
        /// </summary>
        private static uint Crc32(byte[] data, int count)
        {
            var crc = 0xffffffffu;
            for (var i = 0; i < count; i++)
                crc = CrcTable[(crc ^ data[i]) & 0xff] ^ (crc >> 8);
            return crc ^ 0xffffffffu;
        }

        /// <summary>
        /// Each entry is the CRC of one byte value, computed by eight shift-and-xor steps.
        /// </summary>
        private static uint[] CreateCrcTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                var c = n;
                for (var k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xedb88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        /// <summary>
        /// Writes the last block and the end-of-file block, then closes the underlying stream.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The _disposed flag makes a second Dispose write neither a second last block nor a
            // second end-of-file block.
            if (disposing && !_disposed)
            {
                _disposed = true;
                if (_count > 0)
                    WriteBlock();
                _output.Write(EofBlock, 0, EofBlock.Length);
                // Disposal closes the output stream as well, so the stream passed in can't be used
                // afterwards.
                _output.Dispose();
            }
            base.Dispose(disposing);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
    }
}
