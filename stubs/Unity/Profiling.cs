// Part of a stand-in for Unity's engine, written for IxraTia from what its code calls. It is not Unity.
// The profiler (UnityEngine.Profiling): the memory figure a room reports.
namespace UnityEngine.Profiling
{
    /// <summary>Memory figures: the managed heap's, as the stand-in has no native engine heap.</summary>
    public static class Profiler
    {
        public static long GetTotalReservedMemoryLong() => System.GC.GetGCMemoryInfo().HeapSizeBytes;
    }
}
