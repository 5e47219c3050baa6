/*
 * Implements ILzo by sending decompression to one Lzo instance and compression to one MiniLZO
 * instance, both kept for the object's lifetime.
 */
using GBX.NET.Extensions;
using GBX.NET.LZO;

namespace TMForever.ScoreCodec;

internal sealed class SafeLegacyLzo : ILzo
{
    private readonly Lzo reader = new();
    private readonly MiniLZO writer = new();

    public void Decompress(in Span<byte> input, byte[] output)
    {
        // An in parameter is read-only and cannot be passed by ref, so the span is copied to a
        // local first.
        var source = input;
        reader.Decompress(ref source, output);
    }

    public byte[] Compress(byte[] data)
    {
        return writer.Compress(data);
    }
}
