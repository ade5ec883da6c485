/*
 * Shared helpers: log4net logging wrappers under the logger name "xtract", help output that ends
 * the process, date and path formatting, tolerance-based comparison of doubles, a binary search
 * that also yields insertion points for peak lookups, and cosine similarity.
 */
using System;
using System.Globalization;
using System.Collections.Generic;

using Mono.Options;
using System.Diagnostics;

namespace XtractCSharp
{
    public class Utils
    {
        public static log4net.ILog logger = log4net.LogManager.GetLogger("xtract");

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
        public static void MyShowHelp(OptionSet options)
        {
            // Prints the options with their descriptions and ends the process with exit code 0.
            options.WriteOptionDescriptions(Console.Out);
            Environment.Exit(0);
        }


        public static string AscTime(DateTime dt)
        {
            // The en-US culture keeps day and month names in English whatever the machine's
            // culture.
            return dt.ToString("ddd MMM dd HH:mm:ss yyyy", new CultureInfo("en-US"));
        }

        public static bool NearlyEquals(double d1, double d2)
        {
            // The band is open, so a difference of exactly 1e-10 does not count as equal.
            return d1 - d2 < 1e-10 && d1 - d2 > -1e-10;
        }

        public static bool NearlyEquals(double d1, double d2, double eps)
        {
            return d1 - d2 < eps && d1 - d2 > -eps;
        }

        public static string UnifiedPath(string path)
        {
            // A leading drive such as "C:" gets a backslash so it stays a root, and the empty
            // first part of a path that starts with a slash becomes the directory separator.
            string[] a = path.Split(("\\/").ToCharArray());
            if (a[0].EndsWith(":"))
                a[0] += "\\";
            else if (a[0].Length == 0 && a.Length > 1)
                a[0] = System.IO.Path.DirectorySeparatorChar.ToString();
            return System.IO.Path.Combine(a);
        }
        /// <summary>
        /// Returns the index of an element equal to key or, if none, the number of elements below
        /// key: [1, 3, 5] with key 4 gives 2, and an empty list gives 0. The list must be sorted
        /// ascending.
        /// </summary>
        public static int BinarySearchIterative<T>(List<T> inputArray, T key) where T : IComparable
        {
            int mid;
            int lowerBound = 0;
            int upperBound = inputArray.Count;
            while (lowerBound < upperBound)
            {
                mid = (lowerBound + upperBound) / 2;
                int chres = key.CompareTo(inputArray[mid]);
                if (chres == 0) return mid;
                else if (chres < 0)
                    upperBound = mid;
                else
                    lowerBound = mid + 1;
            }
            return lowerBound;
        }

        /// <summary>
        /// cosine score.
        /// </summary>
        public static double CalcVecSim(List<double> v1, List<double> v2)
        {
            // Loops over v1's length, so v2 must be at least as long. Opposite vectors score 1,
            // and a zero vector scores 0.
            double sum = 0, s1 = 0, s2 = 0;
            for (int i = 0; i < v1.Count; i++)
            {
                sum += v1[i] * v2[i];
                s1 += v1[i] * v1[i];
                s2 += v2[i] * v2[i];
            }
            if (s1 == 0 || s2 == 0) return 0;
            return Math.Abs(sum) / Math.Sqrt(s1) / Math.Sqrt(s2);
        }
    }
}
