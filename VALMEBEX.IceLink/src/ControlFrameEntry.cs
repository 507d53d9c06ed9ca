/*
 * Base for RTCP entries that each name one SSRC, grouped per listener.
 */
namespace VALMEBEX.IceLink {
	public abstract class ControlFrameEntry {

		public abstract long SynchronizationSource {
			get;
			set;
		}
	}
}
