using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace WelvaTia.Tecnico.Tests;

public sealed class NativeFileServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "welvatia-files-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly NativeFileService _files = new();

    public void Dispose()
    {
        Directory.Delete(_root, recursive: true);
    }

    // O resultado como a bridge o envia à página.
    internal static JsonElement Reply(object result)
    {
        return JsonSerializer.SerializeToElement(result);
    }

    private static string Text(JsonElement element, string property)
    {
        return element.GetProperty(property).GetString()!;
    }

    [Fact]
    public void BrowseListsFoldersFirstWithTheParentAndDescribesItems()
    {
        Directory.CreateDirectory(Path.Combine(_root, "zeta"));
        File.WriteAllText(Path.Combine(_root, "alpha.txt"), "abc");

        var listing = Reply(_files.ListDirectory(_root));
        Assert.Equal(Path.GetDirectoryName(_root), Text(listing, "parent"));
        var entries = listing.GetProperty("entries").EnumerateArray().ToArray();
        Assert.Equal(new[] { "zeta", "alpha.txt" }, entries.Select(entry => Text(entry, "name")));
        Assert.True(entries[0].GetProperty("isDirectory").GetBoolean());

        var info = Reply(_files.GetFileInfo(Path.Combine(_root, "alpha.txt")));
        Assert.Equal(3, info.GetProperty("size").GetInt64());
        Assert.False(info.GetProperty("isDirectory").GetBoolean());

        Assert.True(Reply(_files.PathExists(_root, "zeta")).GetProperty("isDirectory").GetBoolean());
        Assert.False(Reply(_files.PathExists(_root, "missing.txt")).GetProperty("exists").GetBoolean());
        Assert.Throws<DirectoryNotFoundException>(() => _files.ListDirectory(Path.Combine(_root, "missing")));
    }

    [Fact]
    public void TransferWritesAndReadsChunksWithTheirSha256()
    {
        var path = Text(Reply(_files.PrepareWriteFile(_root, "upload.bin", overwrite: false)), "path");
        var first = Encoding.UTF8.GetBytes("olá, ");
        var second = Encoding.UTF8.GetBytes("técnico");

        var written = Reply(_files.WriteFileChunk(path, 0, Convert.ToBase64String(first)));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(first)).ToLowerInvariant(), Text(written, "sha256"));
        written = Reply(_files.WriteFileChunk(path, first.Length, Convert.ToBase64String(second)));
        Assert.Equal(first.Length + second.Length, written.GetProperty("size").GetInt64());

        var read = Reply(_files.ReadFileChunk(path, first.Length, 1024));
        Assert.Equal(second, Convert.FromBase64String(Text(read, "data")));
        Assert.Equal(Convert.ToHexString(SHA256.HashData(second)).ToLowerInvariant(), Text(read, "sha256"));

        Assert.Throws<IOException>(() => _files.WriteFileChunk(path, 100, Convert.ToBase64String(second)));
        Assert.Throws<ArgumentException>(() => _files.ReadFileChunk(path, 100, 16));
        Assert.Throws<ArgumentException>(() => _files.WriteFileChunk(path, 0, "não é base64"));
        Assert.Throws<IOException>(() => _files.PrepareWriteFile(_root, "upload.bin", overwrite: false));
        Reply(_files.PrepareWriteFile(_root, "upload.bin", overwrite: true));
        Assert.Equal(0, new FileInfo(path).Length);
    }

    [Fact]
    public void ManageCreatesRenamesAndDeletesAndRefusesBadNames()
    {
        var folder = Text(Reply(_files.CreateDirectory(_root, "docs")), "path");
        var file = Text(Reply(_files.CreateFile(folder, "notes.txt")), "path");
        Assert.Throws<IOException>(() => _files.CreateFile(folder, "notes.txt"));
        Assert.Throws<IOException>(() => _files.CreateDirectory(folder, "notes.txt"));
        Assert.Throws<ArgumentException>(() => _files.CreateDirectory(_root, ".."));
        Assert.Throws<ArgumentException>(() => _files.CreateFile(_root, "  "));
        Assert.Throws<ArgumentException>(() => _files.RenameItem(file, "a/b.txt"));

        var renamed = Text(Reply(_files.RenameItem(file, "renamed.txt")), "path");
        Assert.True(File.Exists(renamed));
        Assert.False(File.Exists(file));

        Assert.Throws<IOException>(() => _files.DeleteItem(folder, recursive: false));
        Assert.Equal("directory", Text(Reply(_files.DeleteItem(folder, recursive: true)), "kind"));
        Assert.False(Directory.Exists(folder));
        Assert.Throws<FileNotFoundException>(() => _files.DeleteItem(folder, recursive: true));
    }
}
