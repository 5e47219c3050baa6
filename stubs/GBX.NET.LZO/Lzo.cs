// Stand-in for the GBX.NET.LZO package (not served): the LZO1X reader that SafeLegacyLzo calls,
// handing on to IronCompress's native LZO1X.
using IronCompress;

namespace GBX.NET.LZO;

public class Lzo
{
    public void Decompress(ref Span<byte> input, byte[] output)
    {
        using (IronCompressResult result = new Iron().Decompress(Codec.LZO, input, output.Length))
            result.AsSpan().CopyTo(output);
    }
}
