// Stand-in for the GBX.NET.LZO package (not served): the LZO1X writer that SafeLegacyLzo calls,
// handing on to IronCompress's native LZO1X.
using IronCompress;

namespace GBX.NET.LZO;

public class MiniLZO
{
    public byte[] Compress(byte[] data)
    {
        using (IronCompressResult result = new Iron().Compress(Codec.LZO, data))
            return result.AsSpan().ToArray();
    }
}
