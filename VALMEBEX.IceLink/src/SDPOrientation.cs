/*
 * Supplies the three orientation strings portrait, landscape and seascape as read-only static
 * properties.
 */
using System;

namespace VALMEBEX.IceLink {
	public static class SDPOrientation {
		public static String Portrait {
			get {
				return "portrait";
			}
		}

		public static String Landscape {
			get {
				return "landscape";
			}
		}

		public static String Seascape {
			get {
				return "seascape";
			}
		}
	}
}
