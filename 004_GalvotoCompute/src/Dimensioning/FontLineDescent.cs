using System.IO;

namespace Galvoto.Compute.Dimensioning;

/// <summary>
/// Reads a font's descent from its <c>OS/2</c> table: how far its lines extend below their baseline, as a
/// share of its em.
/// </summary>
public static class FontLineDescent
{
    private const uint CollectionTag = 0x74746366; // "ttcf"
    private const uint HeadTag = 0x68656164;       // "head"
    private const uint Os2Tag = 0x4F532F32;        // "OS/2"

    /// <summary>
    /// Byte offset of usWinDescent, an unsigned 16-bit field of the OS/2 table.
    /// </summary>
    private const int DescentUpm = 76;

    /// <summary>The font's descent as a share of its em.</summary>
    /// <param name="font">Font file or font collection.</param>
    /// <param name="faceIndex">Face to read when the file is a collection.</param>
    /// <returns>The descent, or <c>null</c> when the needed tables cannot be read.</returns>
    public static double? ReadEm(Stream font, int faceIndex)
    {
        ArgumentNullException.ThrowIfNull(font);
        var length = font.Length;
        // Reads a big-endian unsigned value. Any read past the stream's end gives null instead of
        // data, so a truncated file yields a null result.
        uint? Number(long offset, int bytes)
        {
            if (offset < 0 || offset + bytes > length)
            {
                return null;
            }

            font.Position = offset;
            var value = 0u;
            for (var index = 0; index < bytes; ++index)
            {
                value = value << 8 | (byte)font.ReadByte();
            }

            return value;
        }

        // A font collection lists where each face's table directory starts; a single font's directory
        // starts the file. Table offsets below are counted from the start of the file.
        var origin = 0L;
        if (Number(0, 4) == CollectionTag)
        {
            // The collection header holds the face count at offset 8, followed by one 4-byte
            // directory offset per face from offset 12.
            if (Number(8, 4) is not { } count || faceIndex < 0 || faceIndex >= count
                || Number(12 + 4L * faceIndex, 4) is not { } face)
            {
                return null;
            }

            origin = face;
        }

        if (Number(origin + 4, 2) is not { } tables)
        {
            return null;
        }

        long? headAt = null;
        long? os2At = null;
        for (var index = 0; index < tables; ++index)
        {
            // Each directory entry is 16 bytes after a 12-byte header, with the table offset at
            // +8; a repeated tag keeps the last entry.
            var entry = origin + 12 + 16 * index;
            var tag = Number(entry, 4);
            if (tag == HeadTag)
            {
                headAt = Number(entry + 8, 4);
            }
            else if (tag == Os2Tag)
            {
                os2At = Number(entry + 8, 4);
            }
        }

        // unitsPerEm sits at offset 18 of head; zero is rejected so the division below cannot
        // fail.
        if (headAt is not { } head || os2At is not { } os2 || Number(head + 18, 2) is not { } unitsPerEm
            || unitsPerEm == 0 || Number(os2 + DescentUpm, 2) is not { } descent)
        {
            return null;
        }

        // Example: a descent of 512 with 2048 units per em gives 0.25.
        return (double)descent / unitsPerEm;
    }
}
