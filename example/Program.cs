/*
 * Prints the input stream's progress range and whether it needs correcting, then, when an output
 * path is given, writes a corrected copy while printing each progress value.
 */
using System;

namespace Muxer.AvcCorrector.Example {
	class Program {
		static int Main(string[] args) {
			if(args.Length == 0) {
				Console.WriteLine("Usage: Example <input.264> [<output.264>] [spi]");
				return 1;
			}
			// Index 0 is the input path, so "spi" counts only as the second or third argument.
			bool forSPI = Array.IndexOf(args, "spi") > 0;
			AvcCorrector corrector = new AvcCorrector(args[0]);
			Console.WriteLine("MaxProgress: " + corrector.MaxProgress());
			Console.WriteLine("NeedCorrect: " + corrector.NeedCorrect(forSPI));
			if(args.Length > 1 && args[1] != "spi") {
				corrector.progress = delegate(int value, out bool abort) {
					Console.WriteLine("Progress: " + value);
					abort = false;
				};
				corrector.Correct(args[1], forSPI);
			}
			return 0;
		}
	}
}
