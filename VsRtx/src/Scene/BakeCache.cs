/*
 * Callers hash their bake inputs with Hash and Mix into a key, look it up with TryGet, and after a
 * miss bake and store the result with Put. Lookups and stores may run on several threads: the
 * dictionary is concurrent, the hit and miss counts are interlocked, and a flag lets only one
 * thread sweep at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace VsRtx.Scene;

/// <summary>
/// Remembers bakes between renders - a frost array and a puddle array - keyed by a 64-bit hash
/// of what they were baked from. A hit costs the hash instead of the bake.
///
/// Entries expire a few seconds after they are stored, and once there are many of them a
/// sweep drops the expired ones. A miss is never incorrect - only a bake that is done again.
/// </summary>
internal sealed class BakeCache
{
    /// <summary>How long an entry is remembered after it is stored: four seconds.</summary>
    private static readonly long LifeTicks = Stopwatch.Frequency * 4;

    /// <summary>How many entries a sweep tolerates before it goes looking for the stale ones.</summary>
    private const int MostEntries = 24000;

    private readonly ConcurrentDictionary<ulong, Entry> entries = new();
    private long hits, misses;
    private int sweeping;

    /// <summary>The frost and puddle arrays of one bake and when they were stored.</summary>
    private sealed record Entry(byte[] Frost, uint[] Puddle, long Stamp);

    public long Hits => Interlocked.Read(ref hits);

    public long Misses => Interlocked.Read(ref misses);

    public int Count => entries.Count;

    /// <summary>One round of a splitmix-style hash over words, 64 bits at a time.</summary>
    public static ulong Hash(ulong hash, ReadOnlySpan<byte> bytes)
    {
        int index = 0;
        // Whole 8-byte words are read in the machine's byte order; the last 0 to 7 bytes are
        // packed low byte first into tail.
        for (; index + 8 <= bytes.Length; index += 8)
            hash = Mix(hash, MemoryMarshal.Read<ulong>(bytes.Slice(index, 8)));

        ulong tail = 0;
        for (int shift = 0; index < bytes.Length; index++, shift += 8)
            tail |= (ulong)bytes[index] << shift;

        // Mixing in the length keeps inputs that differ only by trailing zeros apart: three zero
        // bytes and five zero bytes both leave tail 0, but they end with lengths 3 and 5.
        return Mix(Mix(hash, tail), (ulong)bytes.Length);
    }

    public static ulong Hash<T>(ulong hash, ReadOnlySpan<T> values) where T : unmanaged
        => Hash(hash, MemoryMarshal.AsBytes(values));

    public static ulong Mix(ulong hash, ulong word)
    {
        hash ^= word;
        hash *= 0x9E3779B97F4A7C15ul;
        hash ^= hash >> 29;
        return hash;
    }

    public bool TryGet(ulong key, out byte[] frost, out uint[] puddle)
    {
        // An expired entry counts as a miss, but it stays in the dictionary until a sweep removes
        // it or a Put overwrites it.
        if (entries.TryGetValue(key, out Entry entry)
            && Stopwatch.GetTimestamp() - entry.Stamp < LifeTicks)
        {
            Interlocked.Increment(ref hits);
            frost = entry.Frost;
            puddle = entry.Puddle;
            return true;
        }

        Interlocked.Increment(ref misses);
        frost = null;
        puddle = null;
        return false;
    }

    public void Put(ulong key, byte[] frost, uint[] puddle)
    {
        // Storing a key again replaces its arrays and restarts its four seconds.
        entries[key] = new Entry(frost, puddle, Stopwatch.GetTimestamp());

        // A sweep runs only above 24000 entries and only on the thread that flips sweeping from 0
        // to 1; other threads skip it, and ConcurrentDictionary allows removing entries during the
        // enumeration.
        if (entries.Count > MostEntries && Interlocked.CompareExchange(ref sweeping, 1, 0) == 0)
        {
            try
            {
                long now = Stopwatch.GetTimestamp();
                foreach ((ulong entryKey, Entry entry) in entries)
                    if (now - entry.Stamp >= LifeTicks) entries.TryRemove(entryKey, out _);
            }
            finally { Volatile.Write(ref sweeping, 0); }
        }
    }
}
