/*
 * Mutable per-stream state for reading and decoding, held as plain properties with no logic, so
 * callers must keep the values consistent between calls.
 */
namespace VALMEBEX.IceLink.BZip2 {

    internal class Context {
        // Stream reading
        public int GroupNo { get; set; }
        public int GroupPos { get; set; }
        public int Eob { get; set; }
        public int NextSym { get; set; }
        public int BsBuffShadow { get; set; }
        public int BsLiveShadow { get; set; }
        public int LastShadow { get; set; }

        // Decoding
        public int Zt { get; set; }
        /// <summary>
        /// These arrays stay null until a caller assigns them.
        /// </summary>
        public int[] Base_zt { get; set; }
        public int[] Limit_zt { get; set; }
        public int[] Perm_zt { get; set; }
        public int MinLens_zt { get; set; }
    }
}
