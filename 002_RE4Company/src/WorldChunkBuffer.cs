/*
 * Reassembles one text message sent as ordered chunks of up to 24000 characters. Chunk 0 with an
 * id above the last one starts a revision. Later chunks must keep that id and count, arrive in
 * order, and come within 30 of the previous chunk's now. The last chunk returns the joined text.
 */
using System.Text;

namespace RE4Company;

public sealed class WorldChunkBuffer
{
    public const int ChunkSize = 24000, MaximumChunks = 1024;
    private ulong revision;
    private int expected, total;
    private double expires;
    private StringBuilder text;

    /// <summary>
    /// Clear also resets revision, so lower ids become acceptable again; DiscardPending keeps it.
    /// </summary>
    public void Clear() { revision = 0; expected = total = 0; expires = 0; text = null; }
    public void DiscardPending() { expected = total = 0; expires = 0; text = null; }
    public string Accept(ulong id, int index, int count, string part, double now)
    {
        if (count < 1 || count > MaximumChunks || index < 0 || index >= count || part == null || part.Length == 0 || part.Length > ChunkSize || !double.IsFinite(now)) return null;
        if (index == 0)
        {
            if (id <= revision) return null;
            revision = id;
            expected = 0; total = count; expires = now + 30; text = new StringBuilder();
        }
        if (id != revision || index != expected || count != total || now > expires || text == null)
        {
            // An out-of-order or stale chunk of the current revision drops that revision for good;
            // chunks with other ids leave it untouched.
            if (id == revision) text = null;
            return null;
        }
        expires = now + 30; text.Append(part); expected++;
        if (expected != total) return null;
        string complete = text.ToString(); text = null; return complete;
    }
}
