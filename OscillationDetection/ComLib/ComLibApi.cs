/*
 * Declares the planner flags, transform directions and real-transform kinds, with numeric values
 * matching FFTW's, plus a bit-flag result for time-series value lookups.
 */
using System;

namespace OscillationDetection.ComLib;

[Flags]
internal enum FFTWFlags : uint
{
    Measure = 0U,
    DestroyInput = 1U,
    Unaligned = 2U,
    ConserveMemory = 4U,
    Exhaustive = 8U,
    PreserveInput = 16U,
    Patient = 32U,
    Estimate = 64U
}

internal enum FFTWDirection
{
    Forward = -1,
    Backward = 1
}

internal enum FFTWKind : uint
{
    R2Hc,
    Hc2R,
    Dht,
    Redft00,
    Redft01,
    Redft10,
    Redft11,
    Rodft00,
    Rodft01,
    Rodft10,
    Rodft11
}

[Flags]
public enum FindValueResult
{
    Error = 1,
    TimeOutOfRange = 2,
    Original = 4,
    Interpolation = 8
}
