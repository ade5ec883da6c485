/*
 * Models an open interval center ± errThreshold, with the width given directly or converted from
 * ppm, to test m/z matches and to compare intervals by overlap, nearest and farthest gap, and
 * order by lower bound then upper bound.
 */
using System;
using System.Linq;

namespace XtractCSharp
{
    public class SmallInterval : IComparable
    {
        public double center, errThreshold;

        public double LowerThreshold
        {
            get
            {
                return center - errThreshold;
            }
        }

        public double UpperThreshold
        {
            get
            {
                return center + errThreshold;
            }
        }

        public SmallInterval(double center, double errThreshold)
        {
            this.center = center;
            this.errThreshold = errThreshold;
        }
        public SmallInterval(double center, bool isppm, double errThreshold)
        {
            this.center = center;
            this.errThreshold = MSUtils.CalcAbsoluteErr(center, isppm, errThreshold);
        }

        /// <summary>
        /// True if either interval contains the other's lower bound or center. Bounds are
        /// exclusive, so intervals that only touch do not count.
        /// </summary>
        public bool IsAcross(SmallInterval otherInterval)
        {
            return IsIn(otherInterval.LowerThreshold) || otherInterval.IsIn(LowerThreshold) || IsIn(otherInterval.center) || otherInterval.IsIn(center);
        }

        /// <summary>
        /// Example: (10 ± 1) and (12 ± 2) overlap by min(11, 14) - max(9, 10) = 1.
        /// </summary>
        public double GetOverlap(SmallInterval otherInterval)
        {
            if (!IsAcross(otherInterval)) return 0;
            return Math.Min(UpperThreshold, otherInterval.UpperThreshold) - Math.Max(LowerThreshold, otherInterval.LowerThreshold);
        }

        /// <summary>
        /// Measures the gap between the near edges after ordering the intervals with CompareTo, or
        /// 0 when they overlap: (10 ± 1) and (15 ± 2) give 13 - 11 = 2, while MaxDistance measures
        /// the far edges, 17 - 9 = 8.
        /// </summary>
        public double MinDistance(SmallInterval otherInterval)
        {
            {
                if (CompareTo(otherInterval) < 0)
                {
                    return Math.Max(otherInterval.LowerThreshold - UpperThreshold, 0);
                }
                else return Math.Max(LowerThreshold - otherInterval.UpperThreshold, 0);
            }
        }

        public double MaxDistance(SmallInterval otherInterval)
        {
            {
                if (CompareTo(otherInterval) < 0)
                {
                    return Math.Max(otherInterval.UpperThreshold - LowerThreshold, 0);
                }
                else return Math.Max(UpperThreshold - otherInterval.LowerThreshold, 0);
            }
        }

        public bool DistanceAlmost(SmallInterval otherInterval, double dis)    //not exactly this value
        {
            return dis > MinDistance(otherInterval) && dis < MaxDistance(otherInterval);
        }

        public bool IsIn(double value)
        {
            return value > LowerThreshold && value < UpperThreshold;
        }

        #region IComparable 成员

        /// <summary>
        /// obj must be a SmallInterval; otherwise the as cast yields null and reading its fields
        /// throws. Identical intervals give 0.
        /// </summary>
        public int CompareTo(object obj)
        {
            SmallInterval interval = obj as SmallInterval;
            if (center == interval.center && errThreshold == interval.errThreshold)
                return 0;
            {
                if (LowerThreshold < interval.LowerThreshold ||
                    (LowerThreshold == interval.LowerThreshold && UpperThreshold < interval.UpperThreshold))
                    return -1;
                else return 1;
            }
        }

        #endregion
    }
}
