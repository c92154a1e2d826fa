/*
 * Writes each payload at most once per Sha1 and returns where it landed. A FileOffset of -1 means
 * the bytes come from generatedPayloads; any other offset reads them through ReadModPayload. The
 * writer's position before the write becomes the last field of the returned tuple. The tuple is
 * stored in writtenLocations, so a later call with the same Sha1 returns it without writing again.
 */
using System;

namespace IxdeTor
{
    internal sealed partial class ModExecutor
    {
        private sealed partial class nx
        {
            internal System.ValueTuple<uint, byte, bool, uint> WritePayload(CommonAssetIndex common)
            {
                // A null Sha1 could not be used as the cache key, so it fails before anything is
                // read or written.
                if (common.Sha1 == null)
                    throw new InvalidOperationException($"WritePayload called with null Sha1 (FileOffset={common.FileOffset})");
                System.ValueTuple<uint, byte, bool, uint> location;
                if (writtenLocations.TryGetValue(common.Sha1, out location))
                    return location;

                byte[] payload;
                if (common.FileOffset == -1L)
                {
                    if (!generatedPayloads.TryGetValue(common.Sha1, out payload))
                        throw new InvalidOperationException(
                            $"Generated payload not found for Sha1={BitConverter.ToString(common.Sha1)}");
                }
                else
                {
                    payload = ReadModPayload(sourceStreams, common);
                }

                BigEndianWriter bw = this.cjm(payload.Length);
                // Position is taken before WriteBytes, so it marks the payload's first byte, not
                // its end.
                uint num = (uint)bw.Position;
                bw.WriteBytes(payload);
                System.ValueTuple<uint, byte, bool, uint> result = new System.ValueTuple<uint, byte, bool, uint>(catalogIdx, currentCasNum, true, num);
                writtenLocations[common.Sha1] = result;
                return result;
            }
        }
    }
}
