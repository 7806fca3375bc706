using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

		static int Type(byte[] nal) {
			return nal[0] & 31;
		}

		static bool IsSlice(byte[] nal) {
			return Type(nal) == 1 || Type(nal) == 5 || Type(nal) == 20;
		}

		static int AccessUnits(string path) {
			return Nals(path).Count(n => Type(n) == 9 || Type(n) == 24);
		}

		static List<string> Slices(string path) {
			return Nals(path).Where(IsSlice).Select(Convert.ToBase64String).ToList();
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
		}

		[Fact]
		public void CorrectForSpiRemovesHrd() {
			string output = Out("out.264");
			new AvcCorrector(Copy("hrd.264")).Correct(output, true);
			Assert.False(new AvcCorrector(output).NeedCorrect(true));
		}

		[Fact]
		public void CorrectKeepsALastAccessUnitThatOpensAGop() {
			string input = Copy("intra.264"), output = Out("out.264");
			new AvcCorrector(input).Correct(output, false);
			Assert.Equal(AccessUnits(input), AccessUnits(output));
			Assert.Equal(Slices(input).Last(), Slices(output).Last());
		}

		[Fact]
		public void EveryBufferingPeriodCarriesItsInitialDelays() {
			string output = Out("out.264");
			new AvcCorrector(Copy("plain.264")).Correct(output, false);
			// An SEI unit whose first message has payloadType 0; the byte after it is payloadSize.
			List<byte[]> bufferingPeriods = Nals(output).Where(n => Type(n) == 6 && n[1] == 0).ToList();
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
			Assert.Equal(8, AccessUnits(Out("first.264")));
		}
	}
}
