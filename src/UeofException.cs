/*
 * Raised when reads run past the data; a custom message can replace the default.
 */
using System;

namespace Muxer.AvcCorrector {
	internal class UeofException : Exception
	{
		public UeofException():base("Unexpected end of file.") {
		}
		public UeofException(String message):base(message) {
		}
	}
}
