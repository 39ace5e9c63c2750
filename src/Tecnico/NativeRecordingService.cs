/*
 * Records remote-screen frames per session into Motion JPEG AVI files and reports each result as
 * an anonymous object. Configure enables recording and sets the folder. StartSession creates the
 * file and makes that session active. AppendFrame writes a decoded JPEG only for the active
 * session, and StopSession finalizes and closes the file. Every public method runs its state
 * access under one lock. RecordingSession writes headers of fixed length first, appends '00dc'
 * chunks, and on Finish adds an idx1 index and rewrites the headers in place with the final counts
 * and timing.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace WelvaTia.Tecnico;

/// <summary>Grava a tela remota de cada sessão em um arquivo AVI/MJPEG: um quadro JPEG por chunk '00dc'.</summary>
public sealed class NativeRecordingService
{
    /// <summary>
    /// 200,000 µs per frame is 5 frames per second. It is used whenever the capture times cannot
    /// give an interval.
    /// </summary>
    private const int DefaultMicroSecondsPerFrame = 200_000;
    private readonly object _gate = new();
    private readonly Dictionary<string, RecordingSession> _sessions = new(StringComparer.Ordinal);
    private bool _enabled;
    private string _savePath = string.Empty;
    private string _source = "remote-screen";
    private string? _activeSessionId;

    public object Configure(bool enabled, string savePath, string source)
    {
        // When recording is disabled, the folder is neither validated nor created. It is stored
        // trimmed and may be empty.
        var folder = (savePath ?? string.Empty).Trim();
        if (enabled)
        {
            if (!Path.IsPathFullyQualified(folder))
                throw new ArgumentException("Informe o caminho completo da pasta das gravações.");
            // GetFullPath normalizes segments, so C:\rec\..\x becomes C:\x.
            folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(folder);
        }

        lock (_gate)
        {
            _enabled = enabled;
            _savePath = folder;
            _source = string.IsNullOrWhiteSpace(source) ? "remote-screen" : source.Trim();
            return new { enabled = _enabled, savePath = _savePath, source = _source };
        }
    }

    public object StartSession(string sessionId, string technicianName, string customerName, string company, string startedAt)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) throw new ArgumentException("Informe a sessão a gravar.");
        lock (_gate)
        {
            // A repeated start is idempotent and returns the existing path. This is checked before
            // _enabled, so a running session is still reported after recording is disabled.
            if (_sessions.TryGetValue(sessionId, out var existing))
                return new { sessionId, recording = true, path = existing.Path };
            if (!_enabled) return new { sessionId, recording = false };

            // ParseTime treats an offset-less string as UTC. The local time then names the file as
            // timestamp_customer_session, and empty parts are dropped. A blank customer gives
            // timestamp_session.avi.
            var started = (ParseTime(startedAt) ?? DateTimeOffset.Now).ToLocalTime();
            var name = string.Join("_", new[]
            {
                started.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture),
                SafeFileNamePart(customerName),
                SafeFileNamePart(sessionId)
            }.Where(part => part.Length > 0));
            var path = Path.Combine(_savePath, name + ".avi");
            // InfoList omits blank values, so absent names produce no INFO sub-chunk.
            var info = InfoList(
                ("ITCH", technicianName),
                ("ISBJ", customerName),
                ("ICMS", company),
                ("ICRD", started.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)),
                ("ISFT", "WelvaTia Técnico"));
            // The constructor opens the file with FileMode.CreateNew, so a name clash throws
            // before the session is registered.
            _sessions.Add(sessionId, new RecordingSession(path, info));
            // The newest session becomes active. Frames for other sessions are refused until
            // ActivateSession switches back.
            _activeSessionId = sessionId;
            return new { sessionId, recording = true, path };
        }
    }

    public object ActivateSession(string sessionId)
    {
        lock (_gate)
        {
            // The lookup is called only so an unknown id throws.
            GetSession(sessionId);
            _activeSessionId = sessionId;
            return new { sessionId, active = true };
        }
    }

    public object AppendFrame(string sessionId, int width, int height, string capturedAt, string data)
    {
        // Validation runs outside the lock. The payload must decode as Base64 and start with the
        // JPEG start-of-image marker FF D8.
        if (width <= 0 || height <= 0) throw new ArgumentException("Tamanho de quadro inválido.");
        byte[] jpeg;
        try { jpeg = Convert.FromBase64String(data ?? string.Empty); }
        catch (FormatException) { throw new ArgumentException("Quadro de gravação inválido."); }
        if (jpeg.Length < 2 || jpeg[0] != 0xFF || jpeg[1] != 0xD8)
            throw new ArgumentException("O quadro de gravação não é um JPEG.");

        lock (_gate)
        {
            var session = GetSession(sessionId);
            // A known but inactive session is not an error: the frame is dropped and
            // accepted=false is returned.
            if (sessionId != _activeSessionId) return new { sessionId, accepted = false };
            session.AppendFrame(width, height, ParseTime(capturedAt), jpeg);
            return new { sessionId, frames = session.Frames };
        }
    }

    public object StopSession(string sessionId)
    {
        lock (_gate)
        {
            var session = GetSession(sessionId);
            // The session is removed before Finish, so even if finalizing throws, the entry is
            // gone and the file is disposed in Finish's finally.
            _sessions.Remove(sessionId);
            if (_activeSessionId == sessionId) _activeSessionId = null;
            session.Finish();
            return new { sessionId, path = session.Path, frames = session.Frames };
        }
    }

    public object Status()
    {
        lock (_gate)
        {
            return new
            {
                enabled = _enabled,
                savePath = _savePath,
                source = _source,
                activeSessionId = _activeSessionId,
                sessions = _sessions
                    .Select(pair => new { sessionId = pair.Key, path = pair.Value.Path, frames = pair.Value.Frames })
                    .ToArray()
            };
        }
    }

    private RecordingSession GetSession(string sessionId)
    {
        // A null id becomes an empty key, which is never stored because StartSession rejects blank
        // ids. The result is the not-found exception, not a null-key error.
        return _sessions.TryGetValue(sessionId ?? string.Empty, out var session)
            ? session
            : throw new InvalidOperationException("Sessão de gravação não encontrada: " + sessionId);
    }

    private static DateTimeOffset? ParseTime(string? value)
    {
        // A null or unparseable value gives null. Frame timing then falls back to the default
        // rate.
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : null;
    }

    private static string SafeFileNamePart(string? value)
    {
        // Control characters and characters reserved in Windows file names become '_', so "A/B: C"
        // becomes "A_B_ C". The result is cut to 80 characters.
        var safe = new string((value ?? string.Empty).Trim()
            .Select(c => char.IsControl(c) || "<>:\"/\\|?*".Contains(c) ? '_' : c)
            .ToArray());
        return safe.Length > 80 ? safe[..80] : safe;
    }

    private static byte[] InfoList(params (string Id, string? Value)[] items)
    {
        // The LIST body is the "INFO" type followed by one sub-chunk per tag. Each value is stored
        // as trimmed UTF-8 with a terminating NUL.
        return Chunk("LIST", w =>
        {
            w.Write("INFO"u8);
            foreach (var (id, value) in items.Where(item => !string.IsNullOrWhiteSpace(item.Value)))
            {
                WriteChunk(w.BaseStream, id, Encoding.UTF8.GetBytes(value!.Trim() + "\0"));
            }
        });
    }

    private static void WriteChunk(Stream output, string id, ReadOnlySpan<byte> data)
    {
        // A RIFF chunk header is a 4-byte ASCII id plus the little-endian data length. An
        // odd-length body gets one zero pad byte that is not counted, so 5 data bytes record size
        // 5 and occupy 6.
        Span<byte> header = stackalloc byte[8];
        Encoding.ASCII.GetBytes(id, header);
        BinaryPrimitives.WriteInt32LittleEndian(header[4..], data.Length);
        output.Write(header);
        output.Write(data);
        if (data.Length % 2 == 1) output.WriteByte(0);
    }

    private static byte[] Chunk(string id, Action<BinaryWriter> write)
    {
        using var body = new MemoryStream();
        // leaveOpen keeps the MemoryStream readable after the writer is disposed, and disposing
        // the writer flushes it before ToArray.
        using (var writer = new BinaryWriter(body, Encoding.ASCII, leaveOpen: true)) write(writer);
        using var chunk = new MemoryStream();
        WriteChunk(chunk, id, body.ToArray());
        return chunk.ToArray();
    }

    private sealed class RecordingSession
    {
        private const int AviHasIndex = 0x10;
        private const int AviIndexKeyFrame = 0x10;
        private readonly FileStream _file;
        private readonly byte[] _info;
        private readonly List<(int Offset, int Size)> _index = new();
        /// <summary>
        /// The start points at the 'movi' fourcc, because idx1 offsets are measured from there.
        /// </summary>
        private readonly long _moviStart;
        private int _width;
        private int _height;
        private int _maxFrameBytes;
        private DateTimeOffset? _firstCapturedAt;
        private DateTimeOffset? _lastCapturedAt;

        public RecordingSession(string path, byte[] info)
        {
            Path = path;
            _info = info;
            _file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.Read);
            // The placeholder movi LIST size of 4 covers just the 'movi' fourcc. Finish later
            // rewrites headers of the same length, so frame offsets stay valid.
            WriteHeaders(4);
            _moviStart = _file.Position - 4;
        }

        public string Path { get; }

        public int Frames => _index.Count;

        public void AppendFrame(int width, int height, DateTimeOffset? capturedAt, byte[] jpeg)
        {
            // Only the first frame sets the dimensions and start time. Later frames of another
            // size do not change the headers.
            if (_index.Count == 0)
            {
                _width = width;
                _height = height;
                _firstCapturedAt = capturedAt;
            }

            _lastCapturedAt = capturedAt;
            _maxFrameBytes = Math.Max(_maxFrameBytes, jpeg.Length);
            _file.Seek(0, SeekOrigin.End);
            // The offset is relative to the 'movi' fourcc, so the first frame's chunk starts at
            // offset 4.
            _index.Add(((int)(_file.Position - _moviStart), jpeg.Length));
            WriteChunk(_file, "00dc", jpeg);
        }

        public void Finish()
        {
            try
            {
                _file.Seek(0, SeekOrigin.End);
                // The size is taken before idx1 is appended, because the movi LIST ends at the
                // last frame.
                var moviSize = _file.Position - _moviStart;
                // Each idx1 entry is 16 bytes: the chunk id, the keyframe flag, the offset and the
                // data size. Every MJPEG frame is marked as a keyframe.
                _file.Write(Chunk("idx1", writer =>
                {
                    foreach (var (offset, size) in _index)
                    {
                        writer.Write("00dc"u8);
                        writer.Write(AviIndexKeyFrame);
                        writer.Write(offset);
                        writer.Write(size);
                    }
                }));
                // The headers are rewritten with the final frame count, the largest frame size and
                // the measured rate.
                WriteHeaders(moviSize);
                _file.Flush(true);
            }
            finally
            {
                _file.Dispose();
            }
        }

        /// <summary>Cabeçalhos até o fourcc 'movi', sempre do mesmo tamanho, reescritos no início do arquivo.</summary>
        private void WriteHeaders(long moviSize)
        {
            // The rate is computed once and shared by avih and strh, so both headers agree.
            var microSecondsPerFrame = MicroSecondsPerFrame();
            var avih = Chunk("avih", w =>
            {
                w.Write(microSecondsPerFrame);
                w.Write(0); // bytes por segundo
                w.Write(0); // granularidade
                w.Write(AviHasIndex);
                w.Write(Frames);
                w.Write(0); // quadros iniciais
                w.Write(1); // fluxos
                w.Write(_maxFrameBytes);
                w.Write(_width);
                w.Write(_height);
                w.Write(new byte[16]);
            });
            var strh = Chunk("strh", w =>
            {
                w.Write("vids"u8);
                w.Write("MJPG"u8);
                w.Write(0); // flags
                w.Write(0); // prioridade e idioma
                w.Write(0); // quadros iniciais
                w.Write(microSecondsPerFrame); // escala
                // The frame rate is the rate divided by the scale: 1,000,000 / 200,000 gives 5
                // frames per second.
                w.Write(1_000_000); // taxa
                w.Write(0); // início
                w.Write(Frames);
                w.Write(_maxFrameBytes);
                w.Write(-1); // qualidade
                w.Write(0); // tamanho de amostra
                w.Write((short)0);
                w.Write((short)0);
                w.Write((short)_width);
                w.Write((short)_height);
            });
            var strf = Chunk("strf", w =>
            {
                // strf holds a 40-byte BITMAPINFOHEADER with one plane, 24 bits per pixel, MJPG
                // compression and an uncompressed image size of width × height × 3.
                w.Write(40);
                w.Write(_width);
                w.Write(_height);
                w.Write((short)1);
                w.Write((short)24);
                w.Write("MJPG"u8);
                w.Write(_width * _height * 3);
                w.Write(new byte[16]);
            });
            var strl = Chunk("LIST", w =>
            {
                w.Write("strl"u8);
                w.Write(strh);
                w.Write(strf);
            });
            var hdrl = Chunk("LIST", w =>
            {
                w.Write("hdrl"u8);
                w.Write(avih);
                w.Write(strl);
            });
            var header = Chunk("RIFF", w =>
            {
                w.Write("AVI "u8);
                w.Write(hdrl);
                w.Write(_info);
                // The movi LIST header is written by hand and left open, because the frame chunks
                // follow it directly in the file.
                w.Write("LIST"u8);
                w.Write((int)moviSize);
                w.Write("movi"u8);
            });
            // Chunk sized RIFF from the header bytes only, but RIFF must span the whole file minus
            // 8. On the first write the file is empty, so Max falls back to the header length.
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), (int)(Math.Max(_file.Length, header.Length) - 8));
            _file.Seek(0, SeekOrigin.Begin);
            _file.Write(header);
        }

        private int MicroSecondsPerFrame()
        {
            if (_index.Count < 2 || _firstCapturedAt is not { } first || _lastCapturedAt is not { } last || last <= first)
                return DefaultMicroSecondsPerFrame;
            // The interval is the span between the first and last capture in µs (ticks / 10)
            // divided by the gaps. Eleven frames over 2 s gives 2,000,000 / 10 = 200,000 µs. Ten
            // frames over 0 s were already sent to the default above.
            return (int)Math.Clamp((last - first).Ticks / 10 / (_index.Count - 1), 1, int.MaxValue);
        }
    }
}
