/*
 * Pins an int, float or double into the inclusive range [min, max] and throws ArgumentException
 * when min exceeds max. A value equal to a bound is returned as is, so Clamp(5, 0, 10) gives 5 and
 * Clamp(-3, 0, 10) gives 0.
 */
using System;

namespace ExcelSplitter.App
{
    /// <summary>
    /// 数值夹取，补 .NET Framework 4.8 缺失的 <c>Math.Clamp</c>。
    /// 写成普通类而非扩展方法：本文件同时服务 <c>net48</c> 与 <c>net10.0-windows</c> 两个目标，
    /// 而扩展方法的编译产物要到 .NET 7 才原生支持。
    /// </summary>
    internal static class Num
    {
        public static int Clamp(int value, int min, int max)
        {
            if (min > max) throw new ArgumentException("min 不能大于 max。", nameof(min));
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        public static float Clamp(float value, float min, float max)
        {
            if (min > max) throw new ArgumentException("min 不能大于 max。", nameof(min));
            // A NaN value fails both comparisons and comes back as NaN, and a NaN bound never
            // trips the min > max check.
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        public static double Clamp(double value, double min, double max)
        {
            if (min > max) throw new ArgumentException("min 不能大于 max。", nameof(min));
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
