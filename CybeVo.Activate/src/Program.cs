using CybeVo.Core.Licensing;

// Tiny helper the first-run wizard shells out to.
//   check  <keyfile>                -> exit 0 if the key shape is accepted
//   accept <keyfile> <datadir>      -> records the key, stamps trial start once
return Run(args);

static int Run(string[] args)
{
    if (args.Length == 2 && args[0] == "check")
        return ProductKey.IsAccepted(Read(args[1])) ? 0 : 1;
    if (args.Length == 3 && args[0] == "accept")
    {
        var k = Read(args[1]);
        if (!ProductKey.IsAccepted(k)) return 1;
        Directory.CreateDirectory(args[2]);
        File.WriteAllText(Path.Combine(args[2], "license.key"), k.Trim());
        var started = Path.Combine(args[2], "installed-utc.txt");
        // Written only when absent, so accepting a key again never moves the trial start.
        if (!File.Exists(started)) File.WriteAllText(started, DateTime.UtcNow.ToString("o"));
        return 0;
    }
    Console.Error.WriteLine("usage: CybeVo.Activate check <keyfile> | accept <keyfile> <datadir>");
    // Exit 2 means bad arguments, kept apart from 1, a rejected key.
    return 2;
}

// Also drops a leading byte-order mark, which Trim keeps.
static string Read(string path) => File.ReadAllText(path).Trim().TrimStart('\uFEFF');
