using System.Runtime.CompilerServices;

// The WebRTC media library fills link event arguments (BaseLinkArgs.Link, .Conference) for the
// events it raises, through their internal setters.
[assembly: InternalsVisibleTo("VALMEBEX.IceLink.WebRTC")]
