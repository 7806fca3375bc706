using System;

namespace Muxer.AvcCorrector {
	class BitArrayReader {
		public byte []buffer;
		public int bufferPos;
		public byte bufferPosAdditional;
		public void Reset() {
			bufferPos = 0;
			bufferPosAdditional = 0;
		}
		public BitArrayReader(byte[] buffer) {
			this.buffer = buffer;
		}
		ulong GetBufferBits(byte count) {
			// Bits are counted from the buffer start as bufferPos*8 plus bufferPosAdditional; a
			// read that would go past the last bit of the buffer counts as end of data.
			if(((bufferPos << 3) + bufferPosAdditional + count) > (buffer.Length << 3))
				throw new UeofException();
			UInt64 ret;
			if(count <= (8 - bufferPosAdditional)) {
				// The cast to byte drops the bits already consumed before shifting right, e.g.
				// offset 3, count 2 keeps bits 3 and 4 of the byte.
				ret = (UInt64)(((byte)(buffer[bufferPos] << bufferPosAdditional)) >> (byte)(8 - count));
				bufferPosAdditional += count;
				if(bufferPosAdditional == 8) {
					bufferPos++;
					bufferPosAdditional = 0;
				}
			} else {
				// Remaining count after taking the rest of the current byte; the alignment shift
				// below places those bits above the remaining ones.
				count -= (byte)(8 - bufferPosAdditional);
				ret = (byte)(buffer[bufferPos] << bufferPosAdditional);
				UInt64 shift;
				if(count >= bufferPosAdditional) {
					shift = (UInt64)(count - bufferPosAdditional);
					ret <<= (int)shift;
				} else {
					shift = (UInt64)(bufferPosAdditional - count);
					ret >>= (int)shift;
				}
				bufferPos ++;
				while(count >= 8) {
					if(bufferPos >= buffer.Length)
						throw new UeofException();
					count -= 8;
					ret |= (UInt64)(buffer[bufferPos]) << count;
					bufferPos++;
				}
				if(count > 0)
					ret |= (UInt64)(buffer[bufferPos]) >> (byte)(8 - count);
				bufferPosAdditional = count;
			}
			return ret;
		}
		public UInt64 NextBits(byte count) {
			int savedBufferPos = bufferPos;
			byte savedBufferPosAdditional = bufferPosAdditional;
			UInt64 ret = GetBufferBits(count);
			bufferPos = savedBufferPos;
			bufferPosAdditional = savedBufferPosAdditional;
			return ret;
		}
		public UInt64 GetBits(byte count) {
			return GetBufferBits(count);
		}
		/// <summary>
		/// Exp-Golomb-coded syntax element with the ue(v) descriptor
		/// </summary>
		/// <returns>Syntax element</returns>
		public UInt64 GetUe() {
			int b = 0;
			while(GetBits(1) != 1)
				b++;
			if(b == 0)
				return 0;
			// Leading zero count b gives a value of 2^b - 1 plus b more bits, e.g. bits 00101 give
			// 3 + 1 = 4.
			return (UInt64)(1 << b) - 1 + GetBits((byte)b);
		}
		/// <summary>
		/// Signed Exp-Golomb-coded syntax element with the se(v) descriptor
		/// </summary>
		/// <returns>Syntax element</returns>
		public long GetSe() {
			UInt64 x = GetUe();
			// Odd codes map to positive values and even codes to negative ones, e.g. 1 gives 1, 2
			// gives -1, 3 gives 2.
			return (((x & 1) == 0) ? -1 : 1) * (((long)x + 1) >> 1);
		}
		public bool MoreRbspData {
			get {
				byte cnt = (byte)(8 - bufferPosAdditional);
				// Data ends when the rest of the current byte is just the stop bit followed by
				// zeros.
				return (NextBits(cnt) << bufferPosAdditional) != 128; // 128 = 1 << 7, RBSP stop one bit
			}
		}
		public void SkipBits(int bitsCount) {
			int bytesCount = bitsCount / 8;
			int bits = bitsCount % 8 + bufferPosAdditional;
			if(bits >= 8) {
				bytesCount ++;
				bits -= 8;
			}
			if(bufferPos + bytesCount + (bits == 0 ? 0 : 1) > buffer.Length)
				throw new UeofException();
			bufferPos += bytesCount;
			bufferPosAdditional = (byte)bits;
		}
	}
}
