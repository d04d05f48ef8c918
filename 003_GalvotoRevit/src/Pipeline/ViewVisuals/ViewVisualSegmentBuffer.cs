using System;

namespace Galvoto.Revit.Pipeline.ViewVisuals;

/// <summary>
/// A growable byte store for view segments. It holds the segments as packed binary
/// records from the outset, so each one is written exactly once and never
/// materialised as a managed object.
///
/// <para><b>Record layout (24 bytes):</b></para>
/// <list type="number">
///   <item>Bytes 0-15  - X0, Y0, X1, Y1 as <see cref="float"/> (the segment coordinates)</item>
///   <item>Byte  16    - R</item>
///   <item>Byte  17    - G</item>
///   <item>Byte  18    - B</item>
///   <item>Byte  19    - A</item>
///   <item>Bytes 20-23 - Width in mm as <see cref="float"/></item>
/// </list>
/// </summary>
internal sealed class ViewVisualSegmentBuffer
{
    /// <summary>
    /// Fixed stride: record i starts at byte i * 24, and readers such as TotalLength rely on it.
    /// </summary>
    public const int BytesPerSegment = 24; // 16 bytes coordinates, 4 bytes RGBA, 4 bytes width

    private byte[] _bytes;
    private int _byteLength;

    /// <summary>
    /// The infinite sentinels mean the first finite segment sets all four bounds at once, which is
    /// why HasBounds only needs to check _minX.
    /// </summary>
    private float _minX = float.PositiveInfinity;
    private float _minY = float.PositiveInfinity;
    private float _maxX = float.NegativeInfinity;
    private float _maxY = float.NegativeInfinity;

    public ViewVisualSegmentBuffer(int initialSegments = 64)
    {
        // At least 16 segments of capacity even for zero or negative input, e.g. 0 gives 16 * 24 =
        // 384 bytes.
        _bytes = new byte[Math.Max(16, initialSegments) * BytesPerSegment];
    }

    /// <summary>
    /// _byteLength only grows by whole records, so this division never truncates.
    /// </summary>
    public int SegmentCount => _byteLength / BytesPerSegment;

    /// <summary>
    /// Total number of bytes stored, equal to <c>SegmentCount * 24</c>.
    /// </summary>
    public int ByteLength => _byteLength;

    /// <summary>
    /// The underlying byte buffer. Only the first <see cref="ByteLength"/> bytes
    /// are meaningful; the rest is slack capacity from the current growth step.
    /// </summary>
    public byte[] RawBytes => _bytes;

    /// <summary>Minimum X coordinate of the segments.</summary>
    public float MinX => _minX;

    /// <summary>Minimum Y coordinate of the segments.</summary>
    public float MinY => _minY;

    /// <summary>Maximum X coordinate of the segments.</summary>
    public float MaxX => _maxX;

    /// <summary>Maximum Y coordinate of the segments.</summary>
    public float MaxY => _maxY;

    /// <summary>
    /// <c>false</c> when no segment has been added yet - every bound must then be
    /// read as "not set". Without this the empty sentinel (<c>+inf</c> / <c>-inf</c>)
    /// could be taken for a real bound.
    /// </summary>
    public bool HasBounds => !float.IsInfinity(_minX) && !float.IsNaN(_minX);

    public unsafe void AddSegment(float x0, float y0, float x1, float y1, byte r, byte g, byte b, byte a, float widthMm)
    {
        // Reject non-finite coordinates and leave the bounds untouched. The
        // sentinel bounds are +/- infinity, so a single non-finite value passed
        // to Math.Min / Math.Max would otherwise poison it permanently.
        if (float.IsNaN(x0) || float.IsInfinity(x0) || float.IsNaN(y0) || float.IsInfinity(y0) ||
            float.IsNaN(x1) || float.IsInfinity(x1) || float.IsNaN(y1) || float.IsInfinity(y1))
        {
            // A rejected segment is not stored at all, so SegmentCount and the bounds stay
            // unchanged.
            return;
        }

        if (x0 < _minX) _minX = x0;
        if (y0 < _minY) _minY = y0;
        if (x0 > _maxX) _maxX = x0;
        if (y0 > _maxY) _maxY = y0;
        if (x1 < _minX) _minX = x1;
        if (y1 < _minY) _minY = y1;
        if (x1 > _maxX) _maxX = x1;
        if (y1 > _maxY) _maxY = y1;

        // NOTE: `EnsureCapacity` can grow and replace `_bytes`, so a `RawBytes`
        // reference captured before this call is stale afterwards.
        EnsureCapacity(_byteLength + BytesPerSegment);

        // Pinning keeps the array from moving while it is written through a pointer. Floats are
        // stored in the machine's byte order.
        fixed (byte* bytePtr = &_bytes[_byteLength])
        {
            // Bytes 0-15: The four single-precision float coordinates (X0, Y0, X1, Y1)
            float* coords = (float*)bytePtr;
            coords[0] = x0;
            coords[1] = y0;
            coords[2] = x1;
            coords[3] = y1;

            // Byte 16: Red
            bytePtr[16] = r;

            // Byte 17: Green
            bytePtr[17] = g;

            // Byte 18: Blue
            bytePtr[18] = b;

            // Byte 19: Alpha
            bytePtr[19] = a;

            // Bytes 20-23: Width in mm as IEEE 754 binary32
            *(float*)(bytePtr + 20) = widthMm;
        }

        // The length advances only after the full record is written.
        _byteLength += BytesPerSegment;
    }

    public void AppendFrom(ViewVisualSegmentBuffer other)
    {
        if (other._byteLength == 0)
        {
            return;
        }

        // One capacity check covers the whole block, so appending grows the array at most once.
        EnsureCapacity(_byteLength + other._byteLength);
        // Only the other buffer's meaningful bytes are copied, never its slack capacity.
        Buffer.BlockCopy(other._bytes, 0, _bytes, _byteLength, other._byteLength);
        _byteLength += other._byteLength;

        // Merge the two buffers' own bounds rather than rescanning every byte
        // just appended. `AddSegment` already rejects non-finite coordinates,
        // so the other side's bounds are exactly the bounds of its segments.
        if (other.HasBounds)
        {
            if (other._minX < _minX) _minX = other._minX;
            if (other._minY < _minY) _minY = other._minY;
            if (other._maxX > _maxX) _maxX = other._maxX;
            if (other._maxY > _maxY) _maxY = other._maxY;
        }
    }

    /// <summary>
    /// Total length of all segments, computed over the raw binary floats.
    /// </summary>
    public unsafe double TotalLength()
    {
        double total = 0;
        int count = SegmentCount;
        if (count == 0)
        {
            return total;
        }

        fixed (byte* bytePtr = _bytes)
        {
            for (int i = 0; i < count; i++)
            {
                float* coords = (float*)(bytePtr + i * BytesPerSegment);
                float x0 = coords[0];
                float y0 = coords[1];
                float x1 = coords[2];
                float y1 = coords[3];

                // The difference is taken in float, then squared and summed in double. Segment
                // (0,0)-(3,4) adds 5.
                double dx = x1 - x0;
                double dy = y1 - y0;
                total += Math.Sqrt((dx * dx) + (dy * dy));
            }
        }

        return total;
    }

    public string ToBase64()
    {
        // An empty buffer gives an empty string, and only the first _byteLength bytes are encoded,
        // never the slack.
        return _byteLength == 0 ? string.Empty : Convert.ToBase64String(_bytes, 0, _byteLength);
    }

    private void EnsureCapacity(int required)
    {
        if (required <= _bytes.Length)
        {
            return;
        }

        // Doubling keeps appends amortised constant. For example, a full 384-byte array becomes
        // 768 bytes, unless a larger AppendFrom needs more.
        int next = Math.Max(_bytes.Length * 2, required);
        Array.Resize(ref _bytes, next);
    }
}
