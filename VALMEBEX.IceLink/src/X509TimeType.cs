/*
 * Two encodings an X.509 time can take, UTC time and generalized time.
 */
namespace VALMEBEX.IceLink
{
	internal enum X509TimeType
	{
		Utc = 1,
		Generalized = 2
	}
}
