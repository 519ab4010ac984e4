#if NETFRAMEWORK
// The members of newer .NET that the shared and client code calls and that neither .NET Framework 4.8
// nor the Polyfill package supplies. Compiled for net48 only.
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace System
{
    internal static class Net48Compat
    {
        extension(Environment)
        {
            /// <summary>Milliseconds on a monotonic clock, as a 64-bit count that does not wrap.</summary>
            public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
        }

        extension(IO.Path)
        {
            /// <summary>A path fixed to a drive or a UNC share on Windows, or starting at the root elsewhere.</summary>
            public static bool IsPathFullyQualified(string path) =>
                IO.Path.DirectorySeparatorChar == '/'
                    ? path.StartsWith("/", StringComparison.Ordinal)
                    : path.Length >= 2 && IsSeparator(path[0]) && IsSeparator(path[1])
                      || path.Length >= 3 && path[1] == ':' && IsSeparator(path[2]);
        }

        extension(Array)
        {
            public static void Fill<T>(T[] array, T value)
            {
                for (int i = 0; i < array.Length; i++) array[i] = value;
            }
        }

        public static bool TryWriteBytes(this Guid guid, Span<byte> destination)
        {
            if (destination.Length < 16) return false;
            guid.ToByteArray().CopyTo(destination);
            return true;
        }

        /// <summary>The string's Unicode scalar values; an unpaired surrogate gives U+FFFD.</summary>
        public static IEnumerable<Rune> EnumerateRunes(this string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                    yield return new Rune(char.ConvertToUtf32(text[i], text[++i]));
                else
                    yield return new Rune(char.IsSurrogate(text[i]) ? '\uFFFD' : text[i]);
            }
        }

        private static bool IsSeparator(char c) => c is '\\' or '/';
    }
}

namespace System.Text
{
    /// <summary>A Unicode scalar value.</summary>
    internal readonly struct Rune(int value)
    {
        public int Value { get; } = value;

        public static UnicodeCategory GetUnicodeCategory(Rune rune) => CharUnicodeInfo.GetUnicodeCategory(rune.ToString(), 0);

        public override string ToString() => char.ConvertFromUtf32(Value);
    }
}

namespace System.Runtime.InteropServices
{
    internal static unsafe class NativeMemory
    {
        public static void* AllocZeroed(nuint byteCount)
        {
            byte* block = (byte*)Marshal.AllocHGlobal((IntPtr)(long)byteCount);
            for (ulong done = 0; done < byteCount; done += int.MaxValue)
                new Span<byte>(block + done, (int)Math.Min(byteCount - done, int.MaxValue)).Clear();
            return block;
        }

        public static void Free(void* pointer) => Marshal.FreeHGlobal((IntPtr)pointer);
    }
}

namespace System.Collections.Generic
{
    /// <summary>A dictionary that keeps its keys in insertion order.</summary>
    internal sealed class OrderedDictionary<TKey, TValue>(IEqualityComparer<TKey> comparer) where TKey : notnull
    {
        private readonly Dictionary<TKey, TValue> _values = new(comparer);
        private readonly List<TKey> _order = [];

        public int Count => _order.Count;

        public TValue this[TKey key]
        {
            set
            {
                if (!_values.ContainsKey(key)) _order.Add(key);
                _values[key] = value;
            }
        }

        public bool TryGetValue(TKey key, out TValue value) => _values.TryGetValue(key, out value!);

        public bool Remove(TKey key)
        {
            if (!_values.Remove(key)) return false;
            _order.RemoveAt(_order.FindIndex(k => comparer.Equals(k, key)));
            return true;
        }

        public void RemoveAt(int index)
        {
            _values.Remove(_order[index]);
            _order.RemoveAt(index);
        }
    }
}
#endif
