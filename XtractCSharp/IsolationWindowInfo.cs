/*
 * Holds one isolation window as a center and a width plus a default charge, and turns it into
 * plain key=value text and back. DumpToString writes the three values one per line, and
 * LoadFromLines reads such lines again; values dumped with F2 come back rounded to two decimals.
 */
using System;
using System.Text;

namespace XtractCSharp
{
    public class IsolationWindowInfo
    {
        public double center;
        public double width = -1.0;
        public int defaultCharge = 2;
        /// <summary>
        /// Subtracts the full width from the center, so width works as a half-width: center 500 and
        /// width 12.5 give the range 487.5 to 512.5.
        /// </summary>
        public double LeftRange
        {
            get
            {
                return center - width;
            }
        }
        public double RightRange
        {
            get
            {
                return center + width;
            }
        }

        public void DumpToString(StringBuilder stringBuilder, string prefix = "")
        {
            stringBuilder.AppendLine(prefix + string.Format("center={0:F2}", center));
            stringBuilder.AppendLine(prefix + string.Format("width={0:F2}", width));
            stringBuilder.AppendLine(prefix + string.Format("defaultCharge={0}", defaultCharge));
        }

        public static IsolationWindowInfo LoadFromLines(string[] lines)
        {
            IsolationWindowInfo isolationWindowInfo = new IsolationWindowInfo();
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("center="))
                {
                    isolationWindowInfo.center = Convert.ToDouble(line.Substring("center=".Length));
                }
                else if (line.StartsWith("width="))
                {
                    isolationWindowInfo.width = Convert.ToDouble(line.Substring("width=".Length));
                }
                else if (line.StartsWith("defaultCharge="))
                {
                    isolationWindowInfo.defaultCharge = Convert.ToInt32(line.Substring("defaultCharge=".Length));
                }
            }
            return isolationWindowInfo;
        }
    }
}
