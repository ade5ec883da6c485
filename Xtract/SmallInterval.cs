/*
 * Models an open interval center ± errThreshold, with overlap, distance and ordering tests. The
 * bounds are recomputed from the public fields on every access, so changing a field moves the
 * interval.
 */
using System;
using System.Linq;

namespace Xtract
{
    public class SmallInterval : IComparable
    {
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
            if (isppm)
            {
                // The ppm form is relative to center: center 500 with 20 ppm gives errThreshold
                // 0.01.
                errThreshold = center * errThreshold / 1000000;
            }
            this.errThreshold = errThreshold;
        }

        public bool IsAcross(SmallInterval otherInterval)
        {
            // Overlap test with strict bounds: true when either interval contains the other's
            // lower bound or center. Intervals that only touch are therefore not across.
            return IsIn(otherInterval.LowerThreshold)
                || otherInterval.IsIn(this.LowerThreshold)
                || IsIn(otherInterval.center)
                || otherInterval.IsIn(this.center);
        }

        public double GetOverlap(SmallInterval otherInterval)
        {
            if (!this.IsAcross(otherInterval))
            {
                return 0;
            }
            // Length of the shared part: [99,101] and [100,102] give 101 - 100 = 1, while disjoint
            // or touching intervals give 0.
            return Math.Min(this.UpperThreshold, otherInterval.UpperThreshold) - Math.Max(this.LowerThreshold, otherInterval.LowerThreshold);
        }

        public double MinDistance(SmallInterval otherInterval)
        {
            // Gap between the nearer ends, which is 0 when the intervals overlap. For [99,101] and
            // [104,106] this is 3.
            if (this.CompareTo(otherInterval) < 0)
            {
                return Math.Max(otherInterval.LowerThreshold - this.UpperThreshold, 0);
            }
            else
            {
                return Math.Max(this.LowerThreshold - otherInterval.UpperThreshold, 0);
            }
        }

        public double MaxDistance(SmallInterval otherInterval)
        {
            // Span between the far ends; for [99,101] and [104,106] this is 7.
            if (this.CompareTo(otherInterval) < 0)
            {
                return Math.Max(otherInterval.UpperThreshold - this.LowerThreshold, 0);
            }
            else
            {
                return Math.Max(this.UpperThreshold - otherInterval.LowerThreshold, 0);
            }
        }


        public bool DistanceAlmost(SmallInterval otherInterval, double dis)
        {
            // True when dis lies strictly between the minimum and maximum distance. With the
            // intervals above, dis 5 passes and dis 3 does not.
            return dis > this.MinDistance(otherInterval)
                && dis < this.MaxDistance(otherInterval);
        }

        public bool IsIn(double value)
        {
            return value > this.LowerThreshold && value < this.UpperThreshold;
        }

        public int CompareTo(object obj)
        {
            // Intervals are equal only with identical center and width; otherwise they are ordered
            // by lower bound, then upper bound. A non-SmallInterval argument makes tempObj null,
            // and the next line then throws.
            SmallInterval tempObj = obj as SmallInterval;
            if (this.center == tempObj.center && this.errThreshold == tempObj.errThreshold)
            {
                return 0;
            }
            else if (this.LowerThreshold < tempObj.LowerThreshold
                || (this.LowerThreshold == tempObj.LowerThreshold && this.UpperThreshold < tempObj.UpperThreshold))
            {
                return -1;
            }
            else
            {
                return 1;
            }
        }

        public double center;
        public double errThreshold;
    }
}
