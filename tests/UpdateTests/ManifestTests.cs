/*
 * Checks that Manifest text written by ToTxt reads back through FromTxt, and that FromTxt and
 * Validate refuse each broken rule with InvalidDataException.
 */
using UpdateSystem.Core;

namespace UpdateTests;

public class ManifestTests
{
    /// <summary>
    /// Sixty-four hex characters, the length of a SHA-256 hex digest.
    /// </summary>
    private static readonly string H = new('a', 64);

    [Fact]
    public void ToTxtReadsBackWithFromTxt()
    {
        var manifest = new Manifest { Version = "1.2.3", DeleteFiles = { "old.dll" } };
        manifest.Files.Add(new FileEntry { Path = "lib/a.dll", Hash = new string('B', 64), Size = 42 });

        var read = Manifest.FromTxt(manifest.ToTxt());

        Assert.Equal("1.2.3", read.Version);
        var file = Assert.Single(read.Files);
        // The uppercase hash comes back lowercase, so hashes are normalised on read.
        Assert.Equal(("lib/a.dll", new string('b', 64), 42L), (file.Path, file.Hash, file.Size));
        Assert.Equal(new[] { "old.dll" }, read.DeleteFiles);
    }

    [Fact]
    public void ValidateRefusesEachBrokenRule()
    {
        // Each # becomes H. Broken cases include a blank text, a short version, paths equal apart
        // from case, bad hash or size, missing fields, a misplaced or unknown section, a path both
        // written and deleted, and directory, rooted, pipe-containing or parent-escaping paths.
        string[] broken =
        {
            " ", "1\n[FILES]\na.dll|#|1", "1.0.0\na.dll|#|1\nA.DLL|#|1", "1.0.0\na.dll|xyz|1", "1.0.0\na.dll|#|-1",
            "1.0.0\na.dll|#|x", "1.0.0\na.dll|#", "1.0.0\n[DELETE]\na.dll\n[FILES]", "1.0.0\n[OTHER]",
            "1.0.0\n[DELETE]\na.dll\nA.dll", "1.0.0\na.dll|#|1\n[DELETE]\na.dll", "1.0.0\nlib/|#|1", "1.0.0\n/a.dll|#|1",
            "1.0.0\na|b.dll|#|1", "1.0.0\n[DELETE]\n../a.dll", "1.0.0\n. ./a.dll|#|3", "1.0.0\na/.. /b.dll|#|3",
        };
        foreach (string text in broken)
            Assert.True(Record.Exception(() => Manifest.FromTxt(text.Replace("#", H))) is InvalidDataException, text);

        // A leading ./ segment and a dot inside a folder name are accepted.
        var ok = Manifest.FromTxt($"1.0.0\n./a.dll|{H}|1\na.b/c.dll|{H}|1");
        Assert.Equal(2, ok.Files.Count);
        // Validate passes only when the manifest's version equals the expected one.
        ok.Validate("1.0.0");
        Assert.Throws<InvalidDataException>(() => ok.Validate("1.0.1"));
        Assert.Throws<InvalidDataException>(() => ok.Validate("x"));
    }
}
