using System;

namespace EvtaTec.Transcription
{
    public static class SystemMemoryInfo
    {
        /// <summary>
        /// This machine's physical memory in MB, as the runtime sees it; 0 when it cannot be read.
        /// </summary>
        public static long TotalInstalledMegabytes => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024);
    }
}
