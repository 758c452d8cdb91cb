using System.Runtime;

namespace SimpleStart.Services;

/// <summary>Gives memory back while the app sits idle in the tray.</summary>
public static class MemoryTrimmer
{
    /// <summary>A collection; the deep pass also compacts the large-object heap and trims the working set.</summary>
    public static void Trim(bool deep)
    {
        if (!deep)
        {
            GC.Collect(2, GCCollectionMode.Optimized, blocking: false);
            return;
        }
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
        GC.WaitForPendingFinalizers();
        try { Native.SetProcessWorkingSetSize(Native.GetCurrentProcess(), -1, -1); }
        catch { /* not on Windows */ }
    }
}
