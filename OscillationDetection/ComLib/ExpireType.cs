/*
 * Lists expiry periods, from never expiring down to per-minute.
 */
namespace OscillationDetection.ComLib;

public enum ExpireType
{
    NeverExpire,
    Yearly,
    Monthly,
    Daily,
    Hourly,
    Minutely
}
