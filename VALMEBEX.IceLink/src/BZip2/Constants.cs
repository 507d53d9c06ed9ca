/*
 * Fixed sizes and symbol codes for bzip2 decoding, read through static getters that each return a
 * constant. MaxSelectors is the only derived value and depends on G_size.
 */
namespace VALMEBEX.IceLink.BZip2 {
    internal static class Constants {
        public static int BlockSizeMultiple {
            get { return 100000; }
        }

        public static int MaxAlphaSize {
            get { return 256 + 2; }
        }

        public static int MaxCodeLength {
            get { return 20 + 2 + 1; }
        }

        public static char Runa {
            get { return (char)0; }
        }

        public static char Runb {
            get { return (char)1; }
        }

        public static int NGroups {
            get { return 6; }
        }

        public static int G_size {
            get { return 50; }
        }

        public static int MaxSelectors {
            // Evaluates to 2 + 900000 / 50 = 18002, so changing G_size changes this bound too.
            get { return (2 + (900000 / Constants.G_size)); }
        }

    }
}
