/*
 * Debounces a gear reading: nonzero values pass at once, but zero after a positive gear keeps
 * returning that gear until holdMs has elapsed.
 */
using System;

namespace User.IxteNia
{
    public sealed class IFlagGearFilter
    {
        private int _shown = -1;
        private DateTime _neutralHoldUntil = DateTime.MinValue;

        public int Apply(int raw, DateTime now, int holdMs)
        {
            if (raw != 0)
            {
                _shown = raw;
                _neutralHoldUntil = DateTime.MinValue;
                return raw;
            }
            // Zero following reverse (negative) or the initial -1 shows immediately, without a
            // hold.
            if (_shown <= 0)
            {
                _shown = 0;
                return 0;
            }
            if (_neutralHoldUntil == DateTime.MinValue)
            {
                // The deadline is set by the first zero only; later zeros don't extend it.
                _neutralHoldUntil = now.AddMilliseconds(Math.Max(0, holdMs));
            }
            if (now < _neutralHoldUntil)
            {
                return _shown;
            }
            _shown = 0;
            _neutralHoldUntil = DateTime.MinValue;
            return 0;
        }
    }
}
