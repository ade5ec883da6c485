/*
 * Static helpers with no shared state except one log4net logger: the My* methods forward messages
 * to it at matching levels, and the rest are standalone calculations on doubles, paths, sorted
 * lists and vectors that callers use independently.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Mono.Options;
using log4net;
using System.Diagnostics;

namespace Xtract
{
    public class Utils
    {
        // Logger
        public static ILog logger = LogManager.GetLogger("xtract");

        public static void MyError(Object s)
        {
            logger.Error(s);
        }

        public static void MyWarning(Object s)
        {
            logger.Warn(s);
        }

        public static void MyInfo(Object s)
        {
            logger.Info(s);
        }

        public static void MyDebug(Object s)
        {
            logger.Debug(s);
        }

        public static void MySystemPause()
        {
        }

        /// <summary>
        /// Prints the option descriptions to standard output and exits with code 0, so nothing
        /// after the call runs.
        /// </summary>
        public static void MyShowHelp(OptionSet options)
        {
            options.WriteOptionDescriptions(Console.Out);
            System.Environment.Exit(0);
        }

        public static string AscTime(DateTime dt)
        {
            // format: Thu Aug 01 12:52:02 2013
            return dt.ToString("ddd MMM dd HH:mm:ss yyyy", new CultureInfo("en-US"));
        }

        /// <summary>
        /// Both bounds are strict, so a difference of exactly 1e-10 does not count as equal.
        /// </summary>
        public static bool NearlyEquals(double d1, double d2)
        {
            return (d1 - d2 < 1e-10) && (d1 - d2 > -1e-10);
        }

        /// <summary>
        /// eps must be positive; with eps 0 or below no pair compares equal.
        /// </summary>
        public static bool NearlyEquals(double d1, double d2, double eps)
        {
            return (d1 - d2 < eps) && (d1 - d2 > -eps);
        }


        /// <summary>
        /// Convert path seps according to runtime environment.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string UnifiedPath(string path)
        {
            // Splits on both separators and rejoins with Path.Combine, e.g. "/data\x.raw" gives
            // ["", "data", "x.raw"] and becomes "/data/x.raw" on Unix.
            var parts = path.Split(@"\/".ToCharArray());
            if (parts[0].EndsWith(":"))
            {
                // A drive part such as "C:" gets a backslash so the combined path stays rooted at
                // the drive.
                parts[0] += "\\";
            }
            else if (parts[0].Length == 0 && parts.Length > 1)
            {
                parts[0] = Path.DirectorySeparatorChar.ToString();
            }
            return Path.Combine(parts);
        }

        /// <summary>
        /// Half-open search over a list sorted ascending: returns the index of a match, or else the
        /// first index whose element is greater than key (Count if there is none, 0 for an empty
        /// list). E.g. [1,3,5] with key 4 gives mid 1, then l=2, then mid 2 and h=2, so it returns
        /// 2. With duplicates, any matching index may come back.
        /// </summary>
        public static int BinarySearchIterative<T>(List<T> inputArray, T key) where T : IComparable
        {
            int l = 0, h = inputArray.Count;
            while (l < h)
            {
                int mid = (l + h) / 2;
                int comp = key.CompareTo(inputArray[mid]);
                if (comp == 0)
                    return mid;
                if (comp < 0)
                    h = mid;
                else
                    l = mid + 1;
            }
            return l;
        }

        /// <summary>
        /// Absolute cosine similarity over v1's length, so v2 needs at least as many entries. A
        /// zero vector yields 0 instead of dividing by zero. E.g. [1,0] and [1,1] give 1/1/√2 ≈
        /// 0.707.
        /// </summary>
        public static double CalcVecSim(List<double> v1, List<double> v2)
        {
            double numerator = 0;
            double v1Length = 0;
            double v2Length = 0;

            for (int i = 0; i < v1.Count; i++)
            {
                numerator += v1[i] * v2[i];

                v1Length += v1[i] * v1[i];
                v2Length += v2[i] * v2[i];
            }
            if (v1Length == 0 || v2Length == 0)
            {
                return 0;
            }
            return Math.Abs(numerator) / Math.Sqrt(v1Length) / Math.Sqrt(v2Length);
        }

    }

}
