/*
 * Extension members for the four newer BCL calls that net48 and Polyfill lack, so the sources keep
 * these calls as written: Environment.TickCount64, nint.Zero, float.Parse over a span and
 * Interlocked.Read(in long).
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace BaseTemplate;

internal static class Compat
{
    extension(Environment)
    {
        /// <summary>Milliseconds of a monotonic clock; only differences between readings are used.</summary>
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(float)
    {
        public static float Parse(ReadOnlySpan<char> s, NumberStyles style, IFormatProvider? provider)
            => float.Parse(s.ToString(), style, provider);
    }

    extension(Interlocked)
    {
        public static long Read(in long location) => Interlocked.Read(ref Unsafe.AsRef(in location));
    }
}
