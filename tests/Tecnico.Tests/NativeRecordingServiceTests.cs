using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Text.Json;
using Xunit;

namespace WelvaTia.Tecnico.Tests;

public sealed class NativeRecordingServiceTests : IDisposable
{
    // JPEG cinza de 16x16.
    private const string TinyJpeg = "/9j/4AAQSkZJRgABAgAAAQABAAD//gAQTGF2YzU5LjM3LjEwMAD/2wBDAAg+Pkk+SVVVVVVVVWRdZGhoaGRkZGRoaGhwcHCDg4NwcHBoaHBwfHyDg4+Tj4eHg4eTk5ubm7q6srLZ2eD/////xABKAAEAAAAAAAAAAAAAAAAAAAAAAQEAAAAAAAAAAAAAAAAAAAAAEAEAAAAAAAAAAAAAAAAAAAAAEQEAAAAAAAAAAAAAAAAAAAAA/8AAEQgAEAAQAwEiAAIRAAMRAP/aAAwDAQACEQMRAD8AAA//2Q==";
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "welvatia-recordings-" + Guid.NewGuid().ToString("N"));
    private readonly NativeRecordingService _recordings = new();

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    private static JsonElement Reply(object result) => NativeFileServiceTests.Reply(result);

    private static int Int(byte[] file, int position) => BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(position));

    private static string Tag(byte[] file, int position) => Encoding.ASCII.GetString(file, position, 4);

    private static int Find(byte[] file, string tag) => file.AsSpan().IndexOf(Encoding.ASCII.GetBytes(tag));

    [Fact]
    public void RecordedSessionIsAnAviWithMjpegFramesAndAnIndex()
    {
        _recordings.Configure(true, _folder, "remote-screen");
        var started = Reply(_recordings.StartSession("sessão-1", "Ana Técnica", "Cliente: A/B", "Empresa X", "2026-12-11T10:00:00Z"));
        Assert.True(started.GetProperty("recording").GetBoolean());
        var path = started.GetProperty("path").GetString()!;
        Assert.Equal(_folder, Path.GetDirectoryName(path));
        Assert.Contains("Cliente_ A_B", Path.GetFileName(path));

        for (var i = 0; i < 3; i++)
            _recordings.AppendFrame("sessão-1", 16, 16, $"2026-12-11T10:00:0{i}.500Z", TinyJpeg);
        var stopped = Reply(_recordings.StopSession("sessão-1"));
        Assert.Equal(3, stopped.GetProperty("frames").GetInt32());

        var file = File.ReadAllBytes(path);
        var jpegLength = Convert.FromBase64String(TinyJpeg).Length;
        Assert.Equal("RIFF", Tag(file, 0));
        Assert.Equal(file.Length - 8, Int(file, 4));
        Assert.Equal("AVI ", Tag(file, 8));
        var avih = Find(file, "avih") + 8;
        Assert.Equal(1_000_000, Int(file, avih));
        Assert.Equal(3, Int(file, avih + 16));
        Assert.Equal(16, Int(file, avih + 32));
        Assert.Equal(16, Int(file, avih + 36));
        var strh = Find(file, "strh") + 8;
        Assert.Equal("vidsMJPG", Encoding.ASCII.GetString(file, strh, 8));
        Assert.Equal(3, Int(file, strh + 32));
        Assert.Equal("MJPG", Tag(file, Find(file, "strf") + 8 + 16));
        Assert.Equal(Find(file, "ITCH") + 8, file.AsSpan().IndexOf(Encoding.UTF8.GetBytes("Ana Técnica\0")));

        var movi = Find(file, "movi");
        var idx1 = Find(file, "idx1");
        Assert.Equal(idx1 - movi, Int(file, movi - 4));
        Assert.Equal(3 * 16, Int(file, idx1 + 4));
        for (var entry = idx1 + 8; entry < idx1 + 8 + 3 * 16; entry += 16)
        {
            var chunk = movi + Int(file, entry + 8);
            Assert.Equal("00dc", Tag(file, entry));
            Assert.Equal("00dc", Tag(file, chunk));
            Assert.Equal(jpegLength, Int(file, chunk + 4));
            Assert.Equal(jpegLength, Int(file, entry + 12));
            Assert.Equal(0xD8FF, BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(chunk + 8)));
        }
    }

    [Fact]
    public void RecordingOffStartsNoFile()
    {
        _recordings.Configure(false, string.Empty, string.Empty);
        var started = Reply(_recordings.StartSession("sessão-1", "Ana", "Cliente", "Empresa", "2026-12-11T10:00:00Z"));
        Assert.False(started.GetProperty("recording").GetBoolean());
        Assert.False(Directory.Exists(_folder));
    }

    [Fact]
    public void OnlyTheActiveSessionGetsFrames()
    {
        _recordings.Configure(true, _folder, "remote-screen");
        _recordings.StartSession("sessão-1", "Ana", "Cliente 1", "", "");
        _recordings.StartSession("sessão-2", "Ana", "Cliente 2", "", "");

        Assert.False(Reply(_recordings.AppendFrame("sessão-1", 16, 16, "", TinyJpeg)).GetProperty("accepted").GetBoolean());
        Assert.Equal(1, Reply(_recordings.AppendFrame("sessão-2", 16, 16, "", TinyJpeg)).GetProperty("frames").GetInt32());
        _recordings.ActivateSession("sessão-1");
        Assert.Equal(1, Reply(_recordings.AppendFrame("sessão-1", 16, 16, "", TinyJpeg)).GetProperty("frames").GetInt32());

        var status = Reply(_recordings.Status());
        Assert.Equal("sessão-1", status.GetProperty("activeSessionId").GetString());
        Assert.Equal(2, status.GetProperty("sessions").GetArrayLength());
        Assert.Equal(1, Reply(_recordings.StopSession("sessão-2")).GetProperty("frames").GetInt32());
    }

    [Fact]
    public void BadFramesUnknownSessionsAndRelativeFoldersAreRefused()
    {
        Assert.Throws<ArgumentException>(() => _recordings.Configure(true, "gravacoes", "remote-screen"));
        _recordings.Configure(true, _folder, "remote-screen");
        Assert.Throws<ArgumentException>(() => _recordings.StartSession(" ", "Ana", "Cliente", "", ""));
        _recordings.StartSession("sessão-1", "Ana", "Cliente", "", "");

        Assert.Throws<ArgumentException>(() => _recordings.AppendFrame("sessão-1", 16, 16, "", "não é base64"));
        Assert.Throws<ArgumentException>(() => _recordings.AppendFrame("sessão-1", 16, 16, "", Convert.ToBase64String(Encoding.ASCII.GetBytes("GIF89a"))));
        Assert.Throws<ArgumentException>(() => _recordings.AppendFrame("sessão-1", 0, 16, "", TinyJpeg));
        Assert.Throws<InvalidOperationException>(() => _recordings.AppendFrame("sessão-9", 16, 16, "", TinyJpeg));
        Assert.Throws<InvalidOperationException>(() => _recordings.ActivateSession("sessão-9"));
        Assert.Throws<InvalidOperationException>(() => _recordings.StopSession("sessão-9"));
        Assert.Equal(0, Reply(_recordings.StopSession("sessão-1")).GetProperty("frames").GetInt32());
    }
}
