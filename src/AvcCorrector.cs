/*
 * Wraps an Avc reader over one file, opening and disposing a new Avc for every call, so no state
 * carries over between calls. NeedCorrect and Correct route progress through OnProgress, while
 * MaxProgress reports no progress.
 */
using System.Windows.Forms;

namespace Muxer.AvcCorrector {
	public class AvcCorrector {
		public delegate void OnProgressDelegate(int value, out bool abort);
		public OnProgressDelegate progress;
		string FileName;
		void OnProgress (int value, out bool abort) {
			// Abort stays false when no callback is attached, so the work continues.
			abort = false;
			if(progress != null)
				progress(value, out abort);
		}
		public AvcCorrector(string fileName) {
			FileName = fileName;
		}
		public int MaxProgress() {
			using(Avc avc = new Avc(FileName))
				return avc.MaxProgress();
		}
		public bool NeedCorrect(bool forSPI) {
			using(Avc avc = new Avc(FileName)) {
				avc.progress = new Avc.OnProgressDelegate(OnProgress);
				return avc.NeedCorrect(forSPI);
			}
		}
		public void Correct(string outFileName, bool forSPI) {
			using(Avc avc = new Avc(FileName)) {
				avc.progress = new Avc.OnProgressDelegate(OnProgress);
				avc.Correct(outFileName, forSPI);
			}
		}
	}
}
