/*
 * End-of-data error whose message names the defective last GOP, numbered from one.
 */
using System;

namespace Muxer.AvcCorrector {
	internal class LastGOPDefective : UeofException
	{
		public LastGOPDefective(long number):base(String.Format("Last GOP with number {0} (from one) is defective.", number)) {
		}
	}
}
