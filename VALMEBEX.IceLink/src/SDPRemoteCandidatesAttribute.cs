/*
 * Holds a list of remote candidates and packs them into one space-separated value with three
 * fields per candidate. It reads them back in groups of three.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.IceLink {
	public class SDPRemoteCandidatesAttribute : SDPAttribute {
        private SDPRemoteCandidatesAttribute() {
        }

        public SDPRemoteCandidatesAttribute(SDPRemoteCandidate[] candidates) {
            if (candidates == null) {
                throw new Exception("candidates cannot be null.");
            }

            Candidates = candidates;
        }

        public SDPRemoteCandidate[] Candidates {
            get;
            private set;
        }

        /// <summary>
        /// Walks the split fields three at a time and rejoins each group for
        /// SDPRemoteCandidate.Parse, so "1 a 5000 2 a 5001" yields two candidates. The private
        /// constructor lets Candidates be set without the null check.
        /// </summary>
        public new static SDPRemoteCandidatesAttribute FromValue(String value) {
            String[] split = value.Split(new [] { ' ' });
            List<SDPRemoteCandidate> candidates = new List<SDPRemoteCandidate>();
            for (Int32 i = 0; i < split.Length; i += 3) {
                candidates.Add(SDPRemoteCandidate.Parse(String.Join(" ", StringAssistant.SubArray(split, i, 3))));
            }
            
            return new SDPRemoteCandidatesAttribute {
                Candidates = candidates.ToArray()
            };
        }

        /// <summary>
        /// Inverse of FromValue: each candidate's ToString output is joined with single spaces.
        /// </summary>
        internal override String GetValue() {
            String[] strings = new String[Candidates.Length];
            for (Int32 i = 0; i < Candidates.Length; i++) {
                strings[i] = Candidates[i].ToString();
            }

            return String.Join(" ", strings);
		}
	}
}
