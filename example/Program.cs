/*
 * Command-line example that chooses its work from the input file. A file that probes as an STFS
 * package is listed, validated and extracted into OUTDIR. A file ending in the CCI extension is
 * listed, deep-validated and written out as an ISO. Any other file is compressed into a CCI file.
 * Returns 2 on a wrong argument count and 0 otherwise.
 */
using CCISharp;
using StfsSharp;

// Usage: dotnet run --project example -- FILE OUTDIR
if (args.Length != 2)
{
    Console.Error.WriteLine("usage: example FILE OUTDIR");
    return 2;
}

string file = args[0], outDir = args[1];
// The content probe runs before the extension check, so a package is handled as STFS whatever its
// name.
if (StfsPackage.IsStfsPackage(file))
{
    using var package = StfsPackage.Open(file);
    Console.WriteLine(package.Info);
    foreach (var entry in package.Entries)
        Console.WriteLine(entry);
    var report = package.Validate();
    Console.WriteLine(report);
    foreach (var issue in report.Issues)
        Console.WriteLine(issue);
    Console.WriteLine($"extracted {package.ExtractTo(outDir)} files to {outDir}");
}
else if (file.EndsWith(CciFormat.Extension, StringComparison.OrdinalIgnoreCase))
{
    using var cci = CciFile.OpenOrThrow(file);
    foreach (var part in cci.Parts)
        Console.WriteLine(part);
    // The returned error is not checked, and the report is printed whatever the outcome.
    cci.Validate(deep: true, out var report);
    Console.WriteLine(report);
    foreach (var issue in report!.Issues)
        Console.WriteLine(issue);
    Directory.CreateDirectory(outDir);
    // The slice drops as many trailing characters as the extension has, so a first part named
    // disc.1.cci gives disc.1.iso.
    var iso = Path.Combine(outDir, Path.GetFileName(cci.FirstPath)![..^CciFormat.Extension.Length] + ".iso");
    Console.WriteLine($"extract to {iso}: {cci.ExtractToIso(iso).ToMessage()}");
}
else
{
    Directory.CreateDirectory(outDir);
    // Only the last extension is replaced: disc.iso becomes disc plus the CCI extension.
    var output = Path.Combine(outDir, Path.GetFileNameWithoutExtension(file) + CciFormat.Extension);
    Console.WriteLine($"compress to {output}: {CciWriter.Compress(file, output).ToMessage()}");
}
return 0;
