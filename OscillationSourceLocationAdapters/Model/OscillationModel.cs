/*
 * Declares three enumerations with fixed integer values; the PMU cleaning code returns DataStatus,
 * setting only Success or BadData.
 */
namespace OscillationSourceLocationAdapters.Model
{
    public enum DEMethod
    {
        CDEF = 0,
        CPSD = 1,
        Both = 2
    }

    public enum SourceType
    {
        MWControl = 0,
        VControl = 1,
        LikelyVControl = 2,
        Unknown = -1
    }
    public enum DataStatus
    {
        Success = 0,
        SuspectData = 1,
        BadData = 2,
        Unknown = -1
    }
}
