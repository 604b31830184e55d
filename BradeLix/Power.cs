/*
 * Keeps the system from sleeping while work runs. Hold sets the calling thread's execution state
 * until Release clears it.
 */
using System.Runtime.InteropServices;

namespace BradeLix;

internal static class Power
{
    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    public static void Hold() => SetThreadExecutionState(0x80000001); // continuous + system required
    public static void Release() => SetThreadExecutionState(0x80000000); // clear continuous
}
