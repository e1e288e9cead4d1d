/*
 * Maps progress k to eased progress through named curves. Interpolate splits the enum value into a
 * family and a variant. Every variant comes from the family's ease-in curve in EaseIn, used as it
 * stands, mirrored, or halved and joined.
 */
using System;

namespace HmmoConverter {
    /// <summary>
    /// Easing curves for keyframe interpolation, mapping k in 0...1 to 0...1.
    /// </summary>
    internal static class Easings {
        /// <summary>
        /// After Linear, each curve family holds three members in the order EaseIn, EaseOut,
        /// EaseInOut. Interpolate relies on that order.
        /// </summary>
        public enum Functions {
            Linear,
            QuadraticEaseIn, QuadraticEaseOut, QuadraticEaseInOut,
            CubicEaseIn, CubicEaseOut, CubicEaseInOut,
            QuarticEaseIn, QuarticEaseOut, QuarticEaseInOut,
            QuinticEaseIn, QuinticEaseOut, QuinticEaseInOut,
            SineEaseIn, SineEaseOut, SineEaseInOut,
            CircularEaseIn, CircularEaseOut, CircularEaseInOut,
            ExponentialEaseIn, ExponentialEaseOut, ExponentialEaseInOut,
            ElasticEaseIn, ElasticEaseOut, ElasticEaseInOut,
            BackEaseIn, BackEaseOut, BackEaseInOut,
            BounceEaseIn, BounceEaseOut, BounceEaseInOut
        }

        public static double Interpolate(double k, Functions f) {
            if (f == Functions.Linear) return k;
            // CubicEaseOut is 5: family (5 - 1) / 3 = 1, the cubic case of EaseIn, and variant (5
            // - 1) % 3 = 1, ease-out.
            int family = ((int)f - 1) / 3;
            switch (((int)f - 1) % 3) {
                case 0:
                    return EaseIn(family, k);
                case 1:
                    return 1 - EaseIn(family, 1 - k);
                default:
                    // Ease-in is squeezed into the first half and ease-out into the second. Both
                    // halves give 0.5 at k = 0.5 where the ease-in reaches 1 at 1.
                    return k < 0.5 ? EaseIn(family, 2 * k) / 2 : 1 - EaseIn(family, 2 - 2 * k) / 2;
            }
        }

        private static double EaseIn(int family, double k) {
            switch (family) {
                case 0: return k * k;
                case 1: return k * k * k;
                case 2: return k * k * k * k;
                case 3: return k * k * k * k * k;
                case 4: return 1 - Math.Cos(k * Math.PI / 2);
                case 5: return 1 - Math.Sqrt(1 - k * k);
                case 6: return k == 0 ? 0 : Math.Pow(2, 10 * (k - 1));
                case 7: return k == 0 || k == 1 ? k : -Math.Pow(2, 10 * (k - 1)) * Math.Sin((k - 1.075) * 2 * Math.PI / 0.3);
                // The bracket is 1 at k = 1, so the curve ends at 1. It is negative below about
                // 0.63, where the curve dips under 0.
                case 8: return k * k * (2.70158 * k - 1.70158);
                default: return 1 - BounceOut(1 - k);
            }
        }

        /// <summary>
        /// Four parabolas that meet at the breakpoints. BounceOut(0) is 0, and the last piece gives
        /// 0.984375 + 0.015625 = 1 at k = 1.
        /// </summary>
        private static double BounceOut(double k) {
            if (k < 1 / 2.75) return 7.5625 * k * k;
            if (k < 2 / 2.75) return 7.5625 * (k -= 1.5 / 2.75) * k + 0.75;
            if (k < 2.5 / 2.75) return 7.5625 * (k -= 2.25 / 2.75) * k + 0.9375;
            return 7.5625 * (k -= 2.625 / 2.75) * k + 0.984375;
        }
    }
}
