// Stand-in for the community installer (a silent setup): its FileVersion is the offered update.
// Given /DIR=<game root> among the usual silent-setup flags, it raises "version" in
// <root>/EvnoZo-files.json to its own FileVersion, keeps the rest of the file and exits 0.
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

static class Setup
{
    static int Main(string[] args)
    {
        string root = null;
        foreach (string arg in args)
            if (arg.StartsWith("/DIR=", StringComparison.OrdinalIgnoreCase)) root = arg.Substring(5).Trim('"');
        if (root == null) { Console.Error.WriteLine("usage: ForeverCommunitySetup /VERYSILENT /DIR=<game root>"); return 2; }
        string manifest = Path.Combine(root, "EvnoZo-files.json");
        string version = FileVersionInfo.GetVersionInfo(typeof(Setup).Assembly.Location).FileVersion;
        File.WriteAllText(manifest, Regex.Replace(File.ReadAllText(manifest), "\"version\"\\s*:\\s*\"[^\"]*\"", "\"version\":\"" + version + "\""));
        return 0;
    }
}
