using System.Runtime.CompilerServices;

// The internal SRTP, DTLS and RTCP classes are tested directly from the test assembly.
[assembly: InternalsVisibleTo("VALMEBEX.Tests")]
