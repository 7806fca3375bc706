using System;
using System.Collections.Generic;

namespace Muxer.AvcCorrector {
	internal class BitWriter {
		List<byte> buffer = new List<byte>();
		// Bits already used in the last byte of buffer; 0 means the next bit opens a new byte.
		byte bufferPosAdditional;
		// Position and length of each reserved size field, by name.
		Dictionary<string, int[]> reserved = new Dictionary<string, int[]>();
		/// <summary>
		/// Appends the low count bits of value, most significant first. A count of 0 writes nothing.
		/// </summary>
		public void SetBits(long value, int count) {
			for(int i = count - 1; i >= 0; i--) {
				if(bufferPosAdditional == 0)
					buffer.Add(0);
				if(((value >> i) & 1) != 0)
					buffer[buffer.Count - 1] |= (byte)(0x80 >> bufferPosAdditional);
				bufferPosAdditional = (byte)((bufferPosAdditional + 1) & 7);
			}
		}
		/// <summary>
		/// Exp-Golomb-coded syntax element with the ue(v) descriptor
		/// </summary>
		public void WriteUe(UInt64 value) {
			// value + 1 is written with as many leading zeros as it has bits after its top one,
			// e.g. 4 gives 5 = 101 and so 00101.
			UInt64 x = value + 1;
			int b = 0;
			while((x >> (b + 1)) != 0)
				b++;
			SetBits(0, b);
			SetBits((long)x, b + 1);
		}
		/// <summary>
		/// Signed Exp-Golomb-coded syntax element with the se(v) descriptor
		/// </summary>
		public void WriteSe(long value) {
			// Positive values map to odd codes and the others to even ones, e.g. 1 gives 1, -1
			// gives 2, 2 gives 3.
			WriteUe((UInt64)(value > 0 ? 2 * value - 1 : -2 * value));
		}
		public void FillByByte(byte value, int count) {
			for(int i = 0; i < count; i++)
				SetBits(value, 8);
		}
		/// <summary>
		/// Reserves bytes bytes at the current, byte-aligned position for a size that WriteSize fills.
		/// </summary>
		public void ReserveSize(string name, int bytes) {
			reserved[name] = new int[] { buffer.Count, bytes };
			FillByByte(0, bytes);
		}
		/// <summary>
		/// Fills the reservation with the number of bytes written after it so far.
		/// </summary>
		public void WriteSize(string name) {
			int[] reservation = reserved[name];
			int size = buffer.Count - reservation[0] - reservation[1];
			for(int i = 0; i < reservation[1]; i++)
				buffer[reservation[0] + i] = (byte)(size >> ((reservation[1] - 1 - i) * 8));
			reserved.Remove(name);
		}
		/// <summary>
		/// One stop bit, then zero bits up to the next byte boundary.
		/// </summary>
		public void RbspTrailingBits() {
			SetBits(1, 1);
			Compensate();
		}
		/// <summary>
		/// Zero bits up to the next byte boundary, nothing when already aligned.
		/// </summary>
		public void Compensate() {
			if(bufferPosAdditional != 0)
				SetBits(0, 8 - bufferPosAdditional);
		}
		public byte[] GetBuffer() {
			return buffer.ToArray();
		}
	}
}
