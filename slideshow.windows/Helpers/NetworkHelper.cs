/*
 * Asks Windows through wininet's InternetGetConnectedState whether a connection exists, discarding
 * the returned description flags.
 */
using System.Runtime.InteropServices;


namespace slideshow.windows.Helpers
{
    public class NetworkHelper
    {
		[DllImport("wininet.dll")]
		private extern static bool InternetGetConnectedState(out int description, int reservedValue);
		public static bool IsOnline()
		{
			int desc;
			return InternetGetConnectedState(out desc, 0);
		}
    }
}
