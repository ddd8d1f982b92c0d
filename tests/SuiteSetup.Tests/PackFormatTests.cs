using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SuiteSetup.Core.Install;
using SuiteSetup.Core.Packaging;
using Xunit;

namespace SuiteSetup.Tests;

public sealed class PackFormatTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "pack-" + Guid.NewGuid());

    public PackFormatTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void WriteOpenExtract_RoundTripsComponentsSharingBlocks()
    {
        var a = RandomBytes(1, 600_000);
        var b = new byte[] { 9, 8, 7 }.Concat(a).ToArray();
        var pack = Path.Combine(_dir, "p.pack");

        var stats = Pack(pack, a, b);

        Assert.True(stats.UniqueChunks < stats.Chunks);
        using var reader = PackReader.Open(pack);
        Assert.Equal(new[] { a, b }, reader.Components.Select(c => Extract(reader, c)));
    }

    [Fact]
    public void Open_PackageInsideLargerStream_Extracts()
    {
        var a = RandomBytes(2, 300_000);
        using var stream = new MemoryStream();
        stream.Write(RandomBytes(3, 777), 0, 777);
        var stats = PackWriter.Write(stream, "1.0", Sources(a));
        stream.Write(RandomBytes(4, 100), 0, 100);

        using var reader = PackReader.Open(stream, 777, stats.PackBytes, ownsStream: false);

        Assert.Equal(a, Extract(reader, reader.Components[0]));
    }

    [Fact]
    public void FlippedBlockByte_FailsExtractAndVerifyAll()
    {
        var pack = Path.Combine(_dir, "p.pack");
        Pack(pack, RandomBytes(5, 300_000));
        Flip(pack, new FileInfo(pack).Length - 1);

        using var reader = PackReader.Open(pack);

        Assert.Throws<PackCorruptException>(() => Extract(reader, reader.Components[0]));
        Assert.Throws<PackCorruptException>(() => reader.VerifyAll());
    }

    [Fact]
    public void ChangedManifestByte_FailsOpen()
    {
        var pack = Path.Combine(_dir, "p.pack");
        Pack(pack, RandomBytes(6, 1000));
        Flip(pack, 14);

        Assert.Throws<PackCorruptException>(() => PackReader.Open(pack).Dispose());
    }

    [Fact]
    public void Append_ReplacesPackage_AndLocateFindsItAfterSigning()
    {
        // Minimal PE32+: e_lfanew 0x80, optional header at 0x98, 16 data directories.
        var setup = new byte[517];
        setup[0] = (byte)'M'; setup[1] = (byte)'Z';
        Put(setup, 0x3C, 0x80);
        Put(setup, 0x80, 0x00004550);
        const int optional = 0x80 + 4 + 20;
        setup[optional] = 0x0B; setup[optional + 1] = 0x02;
        Put(setup, optional + 108, 16);
        const int certEntry = optional + 108 + 4 + 4 * 8;
        var setupExe = WriteFile("setup.exe", setup);
        var pack1 = RandomBytes(7, 1001);
        var pack2 = RandomBytes(8, 333);
        var out1 = Path.Combine(_dir, "out1.exe");
        var out2 = Path.Combine(_dir, "out2.exe");

        Assert.Null(PayloadLocator.Locate(setupExe));
        AssertPayload(out1, PayloadLocator.Append(setupExe, WriteFile("1.pack", pack1), out1), setup, pack1);
        var second = PayloadLocator.Append(out1, WriteFile("2.pack", pack2), out2);
        AssertPayload(out2, second, setup, pack2);

        var unsigned = File.ReadAllBytes(out2);
        var signed = unsigned.Concat(Enumerable.Repeat((byte)0xCC, 24)).ToArray();
        Put(signed, certEntry, unsigned.Length);
        Put(signed, certEntry + 4, 24);
        File.WriteAllBytes(out2, signed);

        Assert.Equal(second, PayloadLocator.Locate(out2));
    }

    [Fact]
    public void Split_SameContentAfterDifferentPrefix_EndsInSameBlocks()
    {
        var content = RandomBytes(9, 1 << 20);
        List<string> Blocks(int seed, int prefix)
        {
            var input = RandomBytes(seed, prefix).Concat(content).ToArray();
            var blocks = ContentChunker.Split(new MemoryStream(input)).ToList();
            Assert.Equal(input, blocks.SelectMany(b => b).ToArray());
            return blocks.Select(b => PackFormat.ToHex(PackFormat.Hash(b, 0, b.Length))).ToList();
        }

        var x = Blocks(10, 100);
        var y = Blocks(11, 3000);

        Assert.Equal(x.Skip(x.Count - 4), y.Skip(y.Count - 4));
    }

    private const string Envelope = "{\"m\":\"{M}\",\"s\":\"AQID\"}";
    private const string GoodManifest = "{\"v\":1,\"file\":[{\"p\":\"App.exe\",\"h\":\"aGFzaA==\",\"n\":5},{\"p\":\"x.dll\",\"h\":\"eA==\",\"n\":0}]}";

    [Fact]
    public void IntegrityRead_ReturnsEntries()
    {
        var entries = IntegrityManifest.Read(ManifestFile(Envelope, GoodManifest));

        Assert.Equal(new IntegrityManifest.Entry[] { new("App.exe", "aGFzaA==", 5), new("x.dll", "eA==", 0) }, entries);
    }

    [Theory]
    [InlineData("", "")]
    [InlineData("not json", "")]
    [InlineData("{\"m\":\"***\",\"s\":\"AQID\"}", "")]
    [InlineData("{\"m\":\"{M}\"}", GoodManifest)]
    [InlineData(Envelope, "[1,2")]
    [InlineData(Envelope, "{\"v\":2,\"file\":[]}")]
    [InlineData(Envelope, "{\"v\":1}")]
    [InlineData(Envelope, "{\"v\":1,\"file\":[{\"p\":\"\",\"h\":\"eA==\",\"n\":1}]}")]
    public void IntegrityRead_Malformed_Throws(string envelope, string manifest)
    {
        Assert.Throws<InvalidDataException>(() => IntegrityManifest.Read(ManifestFile(envelope, manifest)));
    }

    // "path=hashByte/length;..."
    [Theory]
    [InlineData("a=1/3;b=2/2", "a=1/3;b=2/2", true)]
    [InlineData("a=1/3;b=2/2", "a=1/3;b=9/2", false)]
    [InlineData("a=1/3;b=2/2", "a=1/3;b=2/5", false)]
    [InlineData("a=1/3", "a=1/3;b=2/2", false)]
    [InlineData("a=1/3;b=2/2", "a=1/3", false)]
    [InlineData("a=1/3;a=1/3", "a=1/3", false)]
    [InlineData("a=1/3", "A=1/3", false)]
    public void IntegrityMismatch(string listed, string present, bool same)
    {
        var entries = Parse(listed).Select(f => new IntegrityManifest.Entry(f.Path, Convert.ToBase64String(f.Sha256), f.Length)).ToList();

        Assert.Equal(same, IntegrityManifest.Mismatch(entries, Parse(present)) == null);
    }

    [Theory]
    [InlineData(false, "Suite.exe,Suite.Core.dll,Settings.json,native.dll", "app.pdb,libbar.so.1,libfoo.so,readme.txt")]
    [InlineData(true, "Suite.exe,Suite.Core.dll,Settings.json,libbar.so.1,libfoo.so", "app.pdb,native.dll,readme.txt")]
    public void SelectFromPublishFolder_RequiredFirstThenNativeLibraries(bool linux, string included, string excluded)
    {
        foreach (var name in (included + "," + excluded).Split(','))
            WriteFile(name, new byte[1]);

        var selection = ProgramFiles.SelectFromPublishFolder(_dir, "Suite.exe", new[] { "Suite.Core.dll", "Settings.json" }, linux);

        Assert.Equal(included.Split(','), selection.Included);
        Assert.Equal(excluded.Split(','), selection.Excluded);
    }

    [Fact]
    public void SelectFromPublishFolder_MissingRequiredFile_Throws()
    {
        WriteFile("Suite.exe", new byte[1]);

        Assert.Throws<FileNotFoundException>(() => ProgramFiles.SelectFromPublishFolder(_dir, "Suite.exe", new[] { "Missing.dll" }, linux: false));
    }

    private static byte[] RandomBytes(int seed, int count)
    {
        var data = new byte[count];
        new Random(seed).NextBytes(data);
        return data;
    }

    private string WriteFile(string name, byte[] data)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    private List<PackSource> Sources(params byte[][] files) =>
        files.Select((data, i) => new PackSource("c" + i, "1.0", "c" + i + ".bin", WriteFile("src" + i, data))).ToList();

    private PackStats Pack(string path, params byte[][] files)
    {
        using var output = new FileStream(path, FileMode.Create);
        return PackWriter.Write(output, "1.0", Sources(files));
    }

    private static byte[] Extract(PackReader reader, PackComponent component)
    {
        var memory = new MemoryStream();
        reader.Extract(component, memory);
        return memory.ToArray();
    }

    private static void Flip(string path, long offset)
    {
        var bytes = File.ReadAllBytes(path);
        bytes[offset] ^= 0xFF;
        File.WriteAllBytes(path, bytes);
    }

    private static void Put(byte[] data, int offset, int value) => BitConverter.GetBytes(value).CopyTo(data, offset);

    private static void AssertPayload(string exe, PayloadLocation at, byte[] setup, byte[] pack)
    {
        var bytes = File.ReadAllBytes(exe);
        Assert.Equal(at, PayloadLocator.Locate(exe));
        Assert.Equal(setup.Length, at.SetupLength);
        Assert.Equal(setup, bytes.Take(setup.Length).ToArray());
        Assert.Equal(pack, bytes.Skip((int)at.PayloadOffset).Take((int)at.PayloadLength).ToArray());
    }

    private static byte[] ManifestFile(string envelope, string manifest) =>
        Encoding.UTF8.GetBytes(envelope.Replace("{M}", Convert.ToBase64String(Encoding.UTF8.GetBytes(manifest))));

    private static IEnumerable<(string Path, byte[] Sha256, long Length)> Parse(string spec) =>
        spec.Split(';').Select(f => f.Split('=', '/')).Select(p => (p[0], Enumerable.Repeat(byte.Parse(p[1]), 32).ToArray(), long.Parse(p[2])));
}
