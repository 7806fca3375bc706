using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Muxer.AvcCorrector.Tests {
	public class AvcCorrectorTests : IDisposable {
		readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

		public AvcCorrectorTests() {
			Directory.CreateDirectory(dir);
		}

		public void Dispose() {
			Directory.Delete(dir, true);
		}

		// The corrector locks its input while open, so each test works on its own copy.
		string Copy(string name) {
			string path = Path.Combine(dir, name);
			File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name), path, true);
			return path;
		}

		string Out(string name) {
			return Path.Combine(dir, name);
		}

		// The NAL units of an Annex B stream, each from its header byte on, without start codes.
		static List<byte[]> Nals(string path) {
			byte[] data = File.ReadAllBytes(path);
			List<int> starts = new List<int>();
			for(int i = 0; i + 2 < data.Length; i++)
				if(data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
					starts.Add(i + 3);
			List<byte[]> nals = new List<byte[]>();
			for(int n = 0; n < starts.Count; n++) {
				int end = n + 1 < starts.Count ? starts[n + 1] - 3 : data.Length;
				while(end > starts[n] && data[end - 1] == 0)
					end--;
				nals.Add(data.Skip(starts[n]).Take(end - starts[n]).ToArray());
			}
			return nals;
		}

		static void Write(string path, IEnumerable<byte[]> nals) {
			File.WriteAllBytes(path, nals.SelectMany(n => new byte[] { 0, 0, 0, 1 }.Concat(n)).ToArray());
		}

		static int Type(byte[] nal) {
			return nal[0] & 31;
		}

		static bool IsSlice(byte[] nal) {
			return Type(nal) == 1 || Type(nal) == 5 || Type(nal) == 20;
		}

		// Access units start at a delimiter, type 9, or 24 for an MVC dependent view.
		static List<List<byte[]>> AccessUnits(string path) {
			List<List<byte[]>> units = new List<List<byte[]>>();
			foreach(byte[] nal in Nals(path)) {
				if(Type(nal) == 9 || Type(nal) == 24)
					units.Add(new List<byte[]>());
				units[units.Count - 1].Add(nal);
			}
			return units;
		}

		// An SEI unit whose first message has the given payloadType.
		static bool IsSei(byte[] nal, int payloadType) {
			return Type(nal) == 6 && nal[1] == payloadType;
		}

		// An SEI unit whose first message is MVC scalable nesting (37) around a message of the given type.
		static bool Nested(byte[] nal, int payloadType) {
			return IsSei(nal, 37) && nal[5] == payloadType;
		}

		static List<string> Slices(string path) {
			return Nals(path).Where(IsSlice).Select(Convert.ToBase64String).ToList();
		}

		static List<byte[]> Seis(string path, int payloadType) {
			return Nals(path).Where(n => IsSei(n, payloadType)).ToList();
		}

		[Fact]
		public void MaxProgressIsTheSizeInWholeMiB() {
			string path = Out("big.264");
			File.WriteAllBytes(path, new byte[5 << 19]);
			Assert.Equal(2, new AvcCorrector(path).MaxProgress());
		}

		[Fact]
		public void NeedCorrectWithoutSpiAsksForNalHrd() {
			Assert.True(new AvcCorrector(Copy("plain.264")).NeedCorrect(false));
			Assert.False(new AvcCorrector(Copy("hrd.264")).NeedCorrect(false));
		}

		[Fact]
		public void NeedCorrectForSpiAsksToRemoveNalHrd() {
			Assert.True(new AvcCorrector(Copy("hrd.264")).NeedCorrect(true));
			Assert.False(new AvcCorrector(Copy("plain.264")).NeedCorrect(true));
		}

		[Fact]
		public void CorrectAddsHrdAndKeepsTheSlices() {
			string input = Copy("plain.264"), output = Out("out.264");
			new AvcCorrector(input).Correct(output, false);
			Assert.False(new AvcCorrector(output).NeedCorrect(false));
			Assert.Equal(Slices(input), Slices(output));
			// x264's user data SEI stays beside the new timing SEIs.
			Assert.Equal(Seis(input, 5), Seis(output, 5));
		}

		[Fact]
		public void CorrectKeepsClockTimestampsOfAStreamWithoutHrd() {
			string input = Out("clock.264"), output = Out("out.264");
			// pic_struct 0 and one clock timestamp with a 24-bit time_offset 0x123456, then the padding.
			byte[] timing = { 0x0B, 0x0C, 0x05, 0x29, 0x41, 0x89, 0x1A, 0x2B, 0x40 };
			Write(input, Nals(Copy("picstruct.264")).Select(n => IsSei(n, 1) ? new byte[] { 6, 1, 9 }.Concat(timing).Concat(new byte[] { 0x80 }).ToArray() : n));
			new AvcCorrector(input).Correct(output, false);
			// The new picture timing puts six bytes of delays in front of the same bits.
			List<byte[]> timings = Seis(output, 1);
			Assert.Equal(24, timings.Count);
			Assert.All(timings, n => Assert.Equal(timing.Concat(new byte[] { 0x80 }), n.Skip(n.Length - 10)));
		}

		[Fact]
		public void CorrectForSpiRemovesHrd() {
			string output = Out("out.264");
			new AvcCorrector(Copy("hrd.264")).Correct(output, true);
			Assert.False(new AvcCorrector(output).NeedCorrect(true));
			// A stream without NAL HRD gets the same initial delays as when the HRD is added.
			new AvcCorrector(Copy("plain.264")).Correct(Out("spi.264"), true);
			new AvcCorrector(Copy("plain.264")).Correct(Out("added.264"), false);
			Assert.Equal(Seis(Out("added.264"), 0), Seis(Out("spi.264"), 0));
		}

		[Fact]
		public void CorrectKeepsALastAccessUnitThatOpensAGop() {
			string input = Copy("intra.264"), output = Out("out.264");
			new AvcCorrector(input).Correct(output, false);
			Assert.Equal(AccessUnits(input).Count, AccessUnits(output).Count);
			Assert.Equal(Slices(input).Last(), Slices(output).Last());
		}

		[Fact]
		public void EveryBufferingPeriodCarriesItsInitialDelays() {
			string output = Out("out.264");
			new AvcCorrector(Copy("plain.264")).Correct(output, false);
			// The byte after payloadType 0 is payloadSize.
			List<byte[]> bufferingPeriods = Seis(output, 0);
			Assert.Equal(3, bufferingPeriods.Count);
			Assert.All(bufferingPeriods, n => Assert.Equal(9, n[2]));
		}

		[Fact]
		public void ProgressComesOncePerGopAndCanAbort() {
			string input = Copy("plain.264");
			int calls = 0;
			AvcCorrector corrector = new AvcCorrector(input);
			corrector.progress = delegate(int value, out bool abort) {
				calls++;
				abort = false;
			};
			corrector.Correct(Out("all.264"), false);
			Assert.Equal(3, calls);
			corrector.progress = delegate(int value, out bool abort) {
				abort = true;
			};
			corrector.Correct(Out("first.264"), false);
			Assert.Equal(8, AccessUnits(Out("first.264")).Count);
		}

		[Fact]
		public void DecodingTimesThatFallBackNeedCorrecting() {
			string input = Out("twice.264"), output = Out("out.264");
			byte[] hrd = File.ReadAllBytes(Copy("hrd.264"));
			File.WriteAllBytes(input, hrd.Concat(hrd).ToArray());
			Assert.True(new AvcCorrector(input).NeedCorrect(false));
			new AvcCorrector(input).Correct(output, false);
			Assert.False(new AvcCorrector(output).NeedCorrect(false));
			// The same with each access unit's SEI messages in one unit: the next message follows a
			// payload's padding.
			List<byte[]> joined = new List<byte[]>();
			foreach(byte[] nal in Nals(input))
				if(Type(nal) == 6 && Type(joined.Last()) == 6)
					joined[joined.Count - 1] = joined.Last().Take(joined.Last().Length - 1).Concat(nal.Skip(1)).ToArray();
				else
					joined.Add(nal);
			Write(input, joined);
			Assert.True(new AvcCorrector(input).NeedCorrect(false));
		}

		[Fact]
		public void MvcDependentViewsGetTheirSeisInScalableNesting() {
			string input = Copy("mvc.264"), output = Out("out.264");
			new AvcCorrector(input).Correct(output, false);
			List<List<byte[]>> units = AccessUnits(output);
			Assert.Equal(24, units.Count);
			foreach(List<byte[]> unit in units) {
				List<byte[]> beforeSlice = unit.TakeWhile(n => !IsSlice(n)).ToList();
				Assert.Contains(beforeSlice, n => Nested(n, 1));
				Assert.Contains(beforeSlice, n => Encoding.ASCII.GetString(n).Contains("OFMD"));
				Assert.Equal(unit.Any(n => Type(n) == 15), beforeSlice.Any(n => Nested(n, 0)));
			}
			Assert.Equal(3, units.Count(u => u.Any(n => Type(n) == 15)));
			Assert.Equal(Slices(input), Slices(output));
			Assert.False(new AvcCorrector(output).NeedCorrect(false));
			// Dependent views after base views keep their delimiters and get nested SEIs.
			string mixed = Out("mixed.264");
			File.WriteAllBytes(mixed, File.ReadAllBytes(Copy("plain.264")).Concat(File.ReadAllBytes(input)).ToArray());
			new AvcCorrector(mixed).Correct(output, false);
			Assert.Equal(24, Nals(output).Count(n => Type(n) == 24));
			Assert.Equal(24, Nals(output).Count(n => Nested(n, 1)));
			// A subset SPS ending in additional_extension2_flag 1 and one data flag: 0 0 1 becomes 0 1 1 1.
			Write(mixed, Nals(input).Select(n => Type(n) == 15 ? n.Take(n.Length - 1).Concat(new byte[] { 0x70 }).ToArray() : n));
			new AvcCorrector(mixed).Correct(output, false);
			Assert.Equal(24, AccessUnits(output).Count);
		}

		[Fact]
		public void ACountBeyondItsUnitIsRejected() {
			string input = Out("corrupt.264");
			byte[] plain = File.ReadAllBytes(Copy("plain.264"));
			// A PPS with slice group map type 6 and pic_size_in_map_units_minus1 100000, after the first delimiter.
			byte[] pps = { 0, 0, 0, 1, 0x68, 0xC4, 0x70, 0x00, 0x0C, 0x35, 0x0F, 0xFF, 0xFC };
			File.WriteAllBytes(input, plain.Take(6).Concat(pps).Concat(plain.Skip(6)).ToArray());
			InvalidDataException e = Assert.Throws<InvalidDataException>(() => new AvcCorrector(input).NeedCorrect(false));
			Assert.Equal("Element count exceeds the size of the NAL unit.", e.Message);
		}

		[Fact]
		public void ATruncatedLastGopIsDroppedWhole() {
			string input = Out("truncated.264"), output = Out("out.264");
			byte[] plain = File.ReadAllBytes(Copy("plain.264"));
			int last = plain.Length - 4;
			while(!(plain[last] == 0 && plain[last + 1] == 0 && plain[last + 2] == 1 && IsSlice(new[] { plain[last + 3] })))
				last--;
			File.WriteAllBytes(input, plain.Take(last + 4).ToArray());
			new AvcCorrector(input).Correct(output, false);
			Assert.Equal(16, AccessUnits(output).Count);
		}
	}
}
