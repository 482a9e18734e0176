/*
 * A process-wide switch for memory writes: callers pass the byte length to Allow before writing
 * and get false while writes are disabled. Suppressed calls and bytes are counted atomically and
 * never reset here, and only the first suppression after each toggle logs a warning.
 */
using BaseTemplate.Core;

namespace BaseTemplate.Game.Memory;

public static class WriteGuard
{
    private static volatile bool _enabled = true;

    public static bool Enabled
    {
        get => _enabled;
        set
        {
            if (_enabled == value) return;
            _enabled = value;
            // Clearing the logged flag lets the next suppressed write log its warning again.
            System.Threading.Volatile.Write(ref _suppressionLogged, 0);
            if (value) Log.Info("writes: разрешены");
            else Log.Warn("writes: ЗАПРЕЩЕНЫ (read-only)");
        }
    }

    public static bool Allow(int length)
    {
        if (_enabled) return true;
        System.Threading.Interlocked.Increment(ref _suppressedWrites);
        if (length > 0) System.Threading.Interlocked.Add(ref _suppressedBytes, length);
        if (System.Threading.Interlocked.Exchange(ref _suppressionLogged, 1) == 0)
            Log.Warn("writes: read-only — записи подавлены (счётчик растёт)");
        return false;
    }

    public static long SuppressedWrites { get => System.Threading.Interlocked.Read(in _suppressedWrites); }
    public static long SuppressedBytes { get => System.Threading.Interlocked.Read(in _suppressedBytes); }

    private static long _suppressedWrites;
    private static long _suppressedBytes;
    private static int _suppressionLogged;
}
