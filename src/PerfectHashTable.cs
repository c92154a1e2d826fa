/*
 * Builds a minimal perfect hash over count keys: keys are grouped into count primary buckets by
 * hashing with the FNV offset basis, then each bucket of two or more keys, largest first, gets the
 * first basis under which all its keys land in distinct unused slots, and single-key buckets go
 * straight into leftover slots. slots is indexed by primary bucket and outValues by final slot.
 * The hash helpers fit the seeded hashKey signature Build expects.
 */
using System;
using System.Collections.Generic;

namespace IxdeTor;

/// <summary>
/// Minimal perfect hash table builder with the FNV-style key hashes it is used with.
/// Build() produces the slot table and the values in their final slot order.
/// </summary>
internal static class PerfectHashTable
    {
        private const uint FnvOffsetBasis = 2166136261u;
        private const uint FnvPrime = 16777619u;

        #region Hash primitives

        // FNV-1 style hash over signed bytes, reduced modulo the FNV prime.
        public static uint HashBytes(byte[] bytes, uint seed = FnvOffsetBasis)
        {
            // Multiply comes before XOR, as in FNV-1, and each byte is sign-extended, so 0x80
            // mixes in as 0xFFFFFF80; uint arithmetic wraps and the final modulo keeps the result
            // below 16777619.
            uint h = seed;
            for (int i = 0; i < bytes.Length; i++)
                h = h * FnvPrime ^ (uint)(sbyte)bytes[i];
            return h % FnvPrime;
        }

        public static uint HashGuid(Guid g, uint seed = FnvOffsetBasis)
            => HashBytes(g.ToByteArray(), seed);

        // ASCII case-insensitive; any char above 127 hashes as '?' (63).
        public static uint HashAsciiIgnoreCase(string value, uint seed = FnvOffsetBasis)
        {
            uint h = seed;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                uint cv;
                // Upper-case letters shift to lower case, so "AB" and "ab" hash alike, as do all
                // non-ASCII characters with each other.
                if (c <= 'Z' && c >= 'A') cv = (uint)(c + 32);
                else if (c >= 128) cv = 63u;
                else cv = c;
                h = h * FnvPrime ^ cv;
            }
            return h % FnvPrime;
        }
        #endregion

        #region Build
        /// Builds slots[] and outValues[] for a set of key/value pairs. hashKey
        /// is called as hashKey(key, basis). A slot holds -1 for an empty bucket,
        /// the positive basis for a multi-element bucket, or -(index + 1) for a
        /// single-element bucket placed directly at index.
        public static void Build<TKey, TValue>(
            IList<(TKey Key, TValue Value)> input,
            Func<TKey, uint, uint> hashKey,
            out int[] slots, out TValue[] outValues)
        {
            int count = input.Count;
            // Empty input yields empty arrays and no further work.
            if (count == 0)
            {
                slots = Array.Empty<int>();
                outValues = Array.Empty<TValue>();
                return;
            }

            TKey[] keys = new TKey[count];
            TValue[] values = new TValue[count];
            for (int i = 0; i < count; i++) { keys[i] = input[i].Key; values[i] = input[i].Value; }

            slots = new int[count];
            for (int i = 0; i < count; i++) slots[i] = -1;
            outValues = new TValue[count];

            #region Bucket the keys with a counting sort by primary bucket
            int[] buckets = new int[count];
            int[] bucketCounts = new int[count];
            int maxBucketSize = 0;
            for (int i = 0; i < count; i++)
            {
                // The primary bucket uses the offset basis and there are exactly count buckets,
                // one per slots entry.
                int bucket = (int)(hashKey(keys[i], FnvOffsetBasis) % (uint)count);
                buckets[i] = bucket;
                int size = ++bucketCounts[bucket];
                if (size > maxBucketSize) maxBucketSize = size;
            }

            // Prefix sums give each bucket's start: counts 2, 0, 1 give starts 0, 2, 2, 3, and
            // sortedIndices then lists key indices grouped by bucket in input order.
            int[] bucketStarts = new int[count + 1];
            for (int i = 0; i < count; i++) bucketStarts[i + 1] = bucketStarts[i] + bucketCounts[i];

            int[] sortedIndices = new int[count];
            int[] bucketWriteCursor = new int[count];
            Array.Copy(bucketStarts, bucketWriteCursor, count);
            for (int i = 0; i < count; i++) sortedIndices[bucketWriteCursor[buckets[i]]++] = i;

            // A second counting sort orders bucket numbers by size ascending, so walking
            // recordsBySize from the end visits the largest buckets first.
            int[] sizeStarts = new int[maxBucketSize + 2];
            for (int i = 0; i < count; i++) sizeStarts[bucketCounts[i] + 1]++;
            for (int size = 0; size <= maxBucketSize; size++) sizeStarts[size + 1] += sizeStarts[size];

            int[] recordsBySize = new int[count];
            int[] sizeWriteCursor = new int[maxBucketSize + 2];
            Array.Copy(sizeStarts, sizeWriteCursor, maxBucketSize + 2);
            for (int i = 0; i < count; i++)
                recordsBySize[sizeWriteCursor[bucketCounts[i]]++] = i;
            #endregion

            #region Place multi-element buckets, largest first
            bool[] slotFilled = new bool[count];
            int[] slotOwnerStamp = new int[count]; // == buildStamp iff slot is locked by the bucket currently being placed.
            // Bumping buildStamp invalidates every tentative mark at once, so no array is cleared
            // between attempts.
            int buildStamp = 0;
            List<int> tentativeSlots = new List<int>(maxBucketSize);

            int t = count - 1;
            for (; t >= 0; t--)
            {
                int buildIndex = recordsBySize[t];
                int bucketStart = bucketStarts[buildIndex];
                int bucketSize = bucketCounts[buildIndex];
                // All remaining buckets are no larger, so the phase ends here and t carries over
                // to the single-key phase.
                if (bucketSize <= 1) break;

                tentativeSlots.Clear();
                uint hashBasis = 1u;
                buildStamp++;

                int j = 0;
                while (j < bucketSize)
                {
                    int keyIndex = sortedIndices[bucketStart + j];
                    int slot = (int)(hashKey(keys[keyIndex], hashBasis) % (uint)count);
                    // A slot fails if an earlier bucket owns it or another key of this bucket
                    // claimed it under the current basis.
                    if (slotFilled[slot] || slotOwnerStamp[slot] == buildStamp)
                    {
                        // Collided: retry the whole placement under a fresh basis.
                        hashBasis++;
                        if (hashBasis == 0 ||
                            hashBasis == FnvOffsetBasis)
                            hashBasis++;
                        buildStamp++;
                        j = 0;
                        tentativeSlots.Clear();
                        continue;
                    }

                    slotOwnerStamp[slot] = buildStamp;
                    tentativeSlots.Add(slot);
                    j++;
                }

                // All keys of the bucket share one primary bucket, so the first key's bucket
                // number indexes slots.
                slots[buckets[sortedIndices[bucketStart]]] = (int)hashBasis;

                // tentativeSlots follows the bucket's key order, so key i's value lands in the
                // slot it claimed.
                for (int i = 0; i < bucketSize; i++)
                {
                    int slot = tentativeSlots[i];
                    outValues[slot] = values[sortedIndices[bucketStart + i]];
                    slotFilled[slot] = true;
                }
            }
            #endregion

            #region Place single-element buckets into leftover slots
            // count keys fill count slots, so a free slot exists for every single-key bucket and
            // one forward scan suffices.
            int freeSlot = 0;
            for (; t >= 0; t--)
            {
                int buildIndex = recordsBySize[t];
                int bucketStart = bucketStarts[buildIndex];
                // Empty buckets sort first, so reaching one means every single is placed; their
                // slots entries stay -1.
                if (bucketCounts[buildIndex] == 0) break;

                while (freeSlot < count && slotFilled[freeSlot]) freeSlot++;

                int keyIndex = sortedIndices[bucketStart];
                // freeSlot 3, for example, is stored as -4.
                slots[buckets[keyIndex]] = -freeSlot - 1;
                outValues[freeSlot] = values[keyIndex];
                slotFilled[freeSlot] = true;
                freeSlot++;
            }
            #endregion
        }
        #endregion
    }
