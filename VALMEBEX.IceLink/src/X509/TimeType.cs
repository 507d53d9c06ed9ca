/*
 * Encodings of an X.509 time value, UTCTime or GeneralizedTime, numbered from 1.
 */
namespace VALMEBEX.IceLink.X509
{
    internal enum TimeType
    {
        Utc = 1,
        Generalized = 2
    }
}
