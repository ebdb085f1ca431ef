/*
 * A minimal protocol-buffers wire reader over a span, for the PBF blob headers and blobs:
 * field keys, varints, length-delimited bytes, and skipping the other wire types.
 */
using System.Buffers.Binary;

namespace SolneRel.Pro.Core.Pbf;

internal ref struct ProtoReader(ReadOnlySpan<byte> data)
{
    private readonly ReadOnlySpan<byte> _data = data;
    private int _at;

    /// <summary>A 4-byte big-endian length, as PBF frames are prefixed.</summary>
    public static int NetworkInt32(ReadOnlySpan<byte> bytes) => BinaryPrimitives.ReadInt32BigEndian(bytes);

    /// <summary>The next field's number and wire type; false at the end of the data.</summary>
    public bool Next(out int field, out int wireType)
    {
        if (_at >= _data.Length) { field = 0; wireType = 0; return false; }
        ulong key = Varint();
        field = (int)(key >> 3);
        wireType = (int)(key & 7);
        return true;
    }

    /// <summary>A length-delimited field's bytes (wire type 2).</summary>
    public ReadOnlySpan<byte> Bytes()
    {
        int length = checked((int)Varint());
        if (length < 0 || length > _data.Length - _at) throw new InvalidDataException("pbf: field runs past its message");
        var bytes = _data.Slice(_at, length);
        _at += length;
        return bytes;
    }

    /// <summary>A varint field as int32.</summary>
    public int Int32() => unchecked((int)Varint());

    /// <summary>Skips a field of <paramref name="wireType"/>.</summary>
    public void Skip(int wireType)
    {
        switch (wireType)
        {
            case 0: Varint(); break;
            case 1: Advance(8); break;
            case 2: Bytes(); break;
            case 5: Advance(4); break;
            default: throw new InvalidDataException($"pbf: unsupported wire type {wireType}");
        }
    }

    private void Advance(int n)
    {
        if (n > _data.Length - _at) throw new InvalidDataException("pbf: field runs past its message");
        _at += n;
    }

    private ulong Varint()
    {
        ulong value = 0;
        for (int shift = 0; shift < 64; shift += 7)
        {
            if (_at >= _data.Length) throw new InvalidDataException("pbf: varint runs past its message");
            byte b = _data[_at++];
            value |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0) return value;
        }
        throw new InvalidDataException("pbf: varint too long");
    }
}
