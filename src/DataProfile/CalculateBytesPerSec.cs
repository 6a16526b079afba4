using System;

namespace Torritix.DataVault.DataProfile {

	// Bytes per second from the change of a running byte total (kept modulo 2^32, as the callers store it).
	public static class CalculateBytesPerSec
	{
		private static uint _lastTotal;
		private static long? _lastUpdateMs;

		public static uint GetData(ulong total)
		{
			// There is no baseline before the first UpdateBytesTotal, so the rate is 0.
			if (_lastUpdateMs is not long last)
			{
				return 0;
			}
			var elapsedMs = Environment.TickCount64 - last;
			// The unchecked subtraction survives counter wrap: a last total of 0xFFFFFFF0 and a
			// new total of 0x10 give a delta of 0x20, which is 32.
			var delta = unchecked((uint)total - _lastTotal);
			// Example: 5,000,000 bytes over 2,000 ms gives 2,500,000. A non-positive elapsed time
			// gives 0.
			return elapsedMs > 0 ? (uint)Math.Min(delta * 1000UL / (ulong)elapsedMs, uint.MaxValue) : 0;
		}

		public static void UpdateBytesTotal(uint total)
		{
			_lastTotal = total;
			_lastUpdateMs = Environment.TickCount64;
		}
	}
}
