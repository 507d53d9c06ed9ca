/*
 * Keeps a running integer average over the most recent lookback values, using a ring buffer and a
 * running sum so that each Add takes constant time whatever the window size.
 */
using System;

namespace VALMEBEX.IceLink.Rtp {
    internal class MovingAverage {

        #region Fields

        int _ValuesLookback;
        int[] _Values;
        long _ValuesSum;
        int _ValuesIndex;
        /// <summary>
        /// Number of slots filled so far, capped at the lookback, so early averages divide only by
        /// the values actually added.
        /// </summary>
        int _ValuesDivisor;

        #endregion

        #region Properties

        public int Average {
            get;
            private set;
        }

        #endregion

        #region Constructors

        public MovingAverage(int lookback) {
            if (lookback < 1) {
                throw new Exception("Lookback must be a positive integer.");
            }
            // -1 shows that no value has been added yet.
            this.Average = -1;
            _ValuesLookback = lookback;
            _Values = new int[lookback];
            for (int i = 0; i < _Values.Length; i++) {
                _Values[i] = 0;
            }
        }

        #endregion

        #region Methods

        public void Add(int value) {
            // Removes the value about to be overwritten; unfilled slots hold 0, so this changes
            // nothing before the ring wraps.
            _ValuesSum -= _Values[_ValuesIndex];
            _Values[_ValuesIndex] = value;
            _ValuesSum += value;
            _ValuesIndex = (_ValuesIndex + 1) % _ValuesLookback;
            if (_ValuesDivisor < _ValuesLookback) {
                _ValuesDivisor++;
            }
            // With lookback 3, adding 4 and 8 gives 6; adding 6 and then 10 drops the 4, giving
            // (8+6+10)/3 = 8. Division truncates.
            this.Average = (int)(_ValuesSum / _ValuesDivisor);
        }

        #endregion

    }

}
