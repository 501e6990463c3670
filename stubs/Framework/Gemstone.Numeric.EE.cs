// Stand-in for the Gemstone electrical engineering types (namespace Gemstone.Numeric.EE). Not the library's own code.
namespace Gemstone.Numeric.EE;

/// <summary>
/// Kinds of signal, named as the SignalType table's acronyms.
/// </summary>
public enum SignalType
{
    IPHM,
    IPHA,
    VPHM,
    VPHA,
    FREQ,
    DFDT,
    ALOG,
    DIGI,
    CALC,
    STAT,
    ALRM,
    NONE
}
