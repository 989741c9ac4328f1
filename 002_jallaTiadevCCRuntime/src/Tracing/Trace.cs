/*
 * Formats and writes a message to the debug output, but only while sm_enableTracing is true.
 */
namespace jallaTia.devCC.Runtime.Tracing
{
	public class Trace
	{
		internal static bool sm_enableTracing = false;

		public static void TraceToDebug( string str, params object[] args )
		{
			if( sm_enableTracing == true )
			{
                System.Diagnostics.Debug.WriteLine( string.Format( str, args ) );
			}
		}
    }
}
