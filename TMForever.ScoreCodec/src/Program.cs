using System.Security.Cryptography;
using System.Web.Script.Serialization;
using GBX.NET;

namespace TMForever.ScoreCodec;

/// <summary>
/// Answers one decode-system-config request read as a JSON line from stdin with one JSON line on
/// stdout.
/// </summary>
internal static class Program
{
    private static string Hash(byte[] value)
    {
        using (SHA256 engine = SHA256.Create())
            return BitConverter.ToString(engine.ComputeHash(value)).Replace("-", string.Empty).ToLowerInvariant();
    }

    private static int Main()
    {
        var json = new JavaScriptSerializer();
        try
        {
            var request = json.Deserialize<Dictionary<string, string>>(Console.In.ReadLine());
            if (request["action"] != "decode-system-config") throw new InvalidDataException("Unknown action.");
            byte[] input = File.ReadAllBytes(request["input"]);
            string source = Hash(input);
            if (source != request["expected_sha256"]) throw new InvalidDataException("The input does not match expected_sha256.");
            Gbx.LZO = new SafeLegacyLzo();
            var output = new MemoryStream();
            Gbx.Decompress(new MemoryStream(input), output);
            byte[] decoded = output.ToArray();
            File.WriteAllBytes(request["output"], decoded);
            Console.WriteLine(json.Serialize(new Dictionary<string, object> { { "ok", true }, { "source_sha256", source }, { "output_sha256", Hash(decoded) } }));
            return 0;
        }
        catch (Exception failure)
        {
            Console.WriteLine(json.Serialize(new Dictionary<string, object> { { "ok", false }, { "error", failure.Message } }));
            return 1;
        }
    }
}
