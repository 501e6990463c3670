/*
 * Enumerates the kinds of oscillation data series with fixed numeric codes, with -1 for none.
 */
namespace OscillationDetection;

public enum OscillationDataType
{
    IPHM = 1,
    IPHA = 2,
    VPHM = 3,
    VPHA = 4,
    FREQ = 5,
    P = 31,
    Q = 32,
    NONE = -1
}
