/*
 * Gives the bridge file operations on ready fixed and removable local drives, returning anonymous
 * objects that are serialized as replies. Every incoming path passes through ResolveAllowedPath,
 * which rejects double-backslash paths and other drive types and checks existence. New names go
 * through ValidateLeafName and are resolved again after being combined with their parent. Uploads
 * take two steps: PrepareWriteFile creates or truncates an empty file, then WriteFileChunk writes
 * base64 chunks of at most 1 MiB at offsets no greater than the current length. ReadFileChunk
 * serves downloads the same way, and both report a SHA-256 of the chunk's bytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace WelvaTia.Tecnico;

public sealed class NativeFileService
{
    /// <summary>
    /// Caps how many entries ListDirectory enumerates per call.
    /// </summary>
    private const int MaxEntries = 5000;
    /// <summary>
    /// 1 MiB limit on decoded chunk bytes, for both reads and writes.
    /// </summary>
    private const int MaxNativeChunkBytes = 1024 * 1024;

    public object[] ListDrives()
    {
        // Drives that are not ready are filtered out before TotalSize is read, since DriveInfo
        // throws for such a drive.
        return DriveInfo.GetDrives()
            .Where(IsAllowedDrive)
            .OrderBy(drive => drive.Name, StringComparer.OrdinalIgnoreCase)
            .Select(drive => (object)new
            {
                name = drive.Name,
                path = drive.RootDirectory.FullName,
                isDirectory = true,
                size = drive.TotalSize,
                modifiedAt = (string?)null,
                driveType = drive.DriveType.ToString()
            })
            .ToArray();
    }

    public object ListDirectory(string path)
    {
        var resolved = ResolveAllowedPath(path, requireDirectory: true);
        var directory = new DirectoryInfo(resolved);
        var entries = new List<object>();

        // Take runs during enumeration, before sorting. A folder with more than 5000 items
        // therefore returns the first 5000 the file system yields, not the first 5000 by name.
        foreach (var item in directory.EnumerateFileSystemInfos().Take(MaxEntries))
        {
            try
            {
                if (item is DirectoryInfo dir)
                {
                    entries.Add(new
                    {
                        name = dir.Name,
                        path = dir.FullName,
                        isDirectory = true,
                        size = (long?)null,
                        modifiedAt = dir.LastWriteTimeUtc.ToString("O"),
                        driveType = (string?)null
                    });
                }
                else if (item is FileInfo file)
                {
                    entries.Add(new
                    {
                        name = file.Name,
                        path = file.FullName,
                        isDirectory = false,
                        size = (long?)file.Length,
                        modifiedAt = file.LastWriteTimeUtc.ToString("O"),
                        driveType = (string?)null
                    });
                }
            }
            catch
            {
                // Ignora itens individuais sem permissão ou protegidos.
            }
        }

        // Entries are typed as object, so the sort reads isDirectory and name by reflection:
        // folders first, then names compared case-insensitively.
        var ordered = entries
            .OrderByDescending(entry => (bool)(entry.GetType().GetProperty("isDirectory")?.GetValue(entry) ?? false))
            .ThenBy(entry => (string)entry.GetType().GetProperty("name")!.GetValue(entry)!, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var current = directory.FullName;
        // At a drive root such as "C:\" the parent is an empty string rather than the root itself.
        var parent = IsDriveRoot(directory.FullName) ? string.Empty : directory.Parent?.FullName ?? string.Empty;

        return new
        {
            path = current,
            parent,
            entries = ordered
        };
    }

    public object GetFileInfo(string path)
    {
        // The path was already checked to exist, so anything that is not a directory is read as a
        // file.
        var resolved = ResolveAllowedPath(path);
        if (Directory.Exists(resolved))
        {
            var directory = new DirectoryInfo(resolved);
            return new
            {
                name = directory.Name,
                path = directory.FullName,
                isDirectory = true,
                size = (long?)null,
                modifiedAt = directory.LastWriteTimeUtc.ToString("O")
            };
        }

        var file = new FileInfo(resolved);
        return new
        {
            name = file.Name,
            path = file.FullName,
            isDirectory = false,
            size = file.Length,
            modifiedAt = file.LastWriteTimeUtc.ToString("O")
        };
    }

    public object PathExists(string parentPath, string name)
    {
        var parent = ResolveAllowedPath(parentPath, requireDirectory: true);
        var leaf = ValidateLeafName(name);
        // The combined path is resolved again so the existence test uses the normalized full path
        // on an allowed drive; allowMissingLeaf lets a name that does not exist yet through.
        var target = ResolveAllowedPath(Path.Combine(parent, leaf), allowMissingLeaf: true);
        return new
        {
            path = target,
            exists = File.Exists(target) || Directory.Exists(target),
            isDirectory = Directory.Exists(target)
        };
    }

    public object PrepareWriteFile(string parentPath, string name, bool overwrite)
    {
        var parent = ResolveAllowedPath(parentPath, requireDirectory: true);
        var leaf = ValidateLeafName(name);
        var destination = ResolveAllowedPath(Path.Combine(parent, leaf), allowMissingLeaf: true);
        if (Directory.Exists(destination))
            throw new IOException("Já existe uma pasta com esse nome.");
        if (File.Exists(destination) && !overwrite)
            throw new IOException("Já existe um arquivo com esse nome.");

        // Create truncates an existing file to zero bytes when overwrite is set. CreateNew throws
        // if a file appeared after the existence check. The file must exist here because
        // WriteFileChunk refuses missing targets.
        using (new FileStream(destination, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.Read))
        {
        }

        return new
        {
            path = destination
        };
    }

    public object ReadFileChunk(string path, long offset, int length)
    {
        if (offset < 0) throw new ArgumentException("Offset inválido.");
        if (length <= 0 || length > MaxNativeChunkBytes)
            throw new ArgumentException($"O bloco deve ter no máximo {MaxNativeChunkBytes} bytes.");
        var resolved = ResolveAllowedPath(path);
        if (!File.Exists(resolved)) throw new FileNotFoundException("Arquivo não encontrado.", resolved);
        var file = new FileInfo(resolved);
        // An offset equal to the length is allowed and yields an empty chunk whose hash is that of
        // zero bytes.
        if (offset > file.Length) throw new ArgumentException("Offset além do fim do arquivo.");
        // Example: a 2,500,000-byte file read at offset 2,097,152 with length 1,048,576 gives a
        // count of 402,848.
        var count = (int)Math.Min(length, file.Length - offset);
        var bytes = new byte[count];
        var totalRead = 0;
        // ReadWrite and Delete sharing let other processes keep writing to or deleting the file
        // during the read.
        using (var stream = new FileStream(
                   resolved,
                   FileMode.Open,
                   FileAccess.Read,
                   FileShare.ReadWrite | FileShare.Delete))
        {
            stream.Position = offset;
            // Read may return fewer bytes than requested, so the loop repeats until count is
            // reached or the end of the file is hit.
            while (totalRead < count)
            {
                var read = stream.Read(bytes, totalRead, count - totalRead);
                if (read <= 0) break;
                totalRead += read;
            }
        }
        // If the file shrank after its length was read, the buffer is trimmed so that data, length
        // and hash cover only the bytes actually read.
        if (totalRead != bytes.Length)
            Array.Resize(ref bytes, totalRead);
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        return new
        {
            name = file.Name,
            size = file.Length,
            offset,
            length = totalRead,
            sha256 = hash,
            data = Convert.ToBase64String(bytes)
        };
    }

    public object WriteFileChunk(string path, long offset, string data)
    {
        if (offset < 0) throw new ArgumentException("Offset inválido.");
        if (string.IsNullOrWhiteSpace(data)) throw new ArgumentException("Bloco vazio.");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(data); }
        catch (FormatException) { throw new ArgumentException("Bloco inválido."); }
        // The limit applies to the decoded bytes, so the base64 text may be about a third longer
        // than 1 MiB.
        if (bytes.Length == 0 || bytes.Length > MaxNativeChunkBytes)
            throw new ArgumentException($"O bloco deve ter no máximo {MaxNativeChunkBytes} bytes.");
        var resolved = ResolveAllowedPath(path);
        EnsureNotDriveRoot(resolved);
        if (!File.Exists(resolved)) throw new FileNotFoundException("Arquivo de destino não encontrado.", resolved);
        long writtenLength;
        using (var stream = new FileStream(resolved, FileMode.Open, FileAccess.Write, FileShare.Read))
        {
            // Offsets past the end are refused so no gap can be left. An offset equal to the
            // length appends, and a smaller one overwrites in place. Example: for a 1,048,576-byte
            // file, offset 1,048,576 appends and 2,000,000 is rejected.
            if (offset > stream.Length) throw new IOException("O bloco não é contíguo ao arquivo de destino.");
            stream.Position = offset;
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
            // The reported size is the stream length after writing, which stays larger than offset
            // plus chunk when an earlier region is overwritten.
            writtenLength = stream.Length;
        }
        // The hash covers only this chunk's bytes, not the whole file.
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        return new
        {
            bytesWritten = bytes.Length,
            sha256 = hash,
            size = writtenLength
        };
    }

    public object CreateDirectory(string parentPath, string name)
    {
        var parent = ResolveAllowedPath(parentPath, requireDirectory: true);
        var leaf = ValidateLeafName(name);
        var target = ResolveAllowedPath(Path.Combine(parent, leaf), allowMissingLeaf: true);
        // This check gives a clear error for a taken name, since Directory.CreateDirectory alone
        // succeeds quietly when the folder already exists.
        if (Directory.Exists(target) || File.Exists(target))
            throw new IOException("Já existe um item com esse nome.");

        Directory.CreateDirectory(target);
        return new
        {
            path = target
        };
    }

    public object CreateFile(string parentPath, string name)
    {
        var parent = ResolveAllowedPath(parentPath, requireDirectory: true);
        var leaf = ValidateLeafName(name);
        var target = ResolveAllowedPath(Path.Combine(parent, leaf), allowMissingLeaf: true);
        if (Directory.Exists(target) || File.Exists(target))
            throw new IOException("Já existe um item com esse nome.");

        // CreateNew with no sharing fails if the name was taken between the check and the open.
        using (new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            // Apenas cria o arquivo vazio.
        }

        return new
        {
            path = target
        };
    }

    public object DeleteItem(string path, bool recursive)
    {
        var resolved = ResolveAllowedPath(path);
        EnsureNotDriveRoot(resolved);

        if (Directory.Exists(resolved))
        {
            // Without recursive, Directory.Delete throws IOException for a non-empty folder, and
            // the bridge reports its message.
            Directory.Delete(resolved, recursive: recursive);
            return new { deleted = true, kind = "directory" };
        }

        if (File.Exists(resolved))
        {
            File.Delete(resolved);
            return new { deleted = true, kind = "file" };
        }

        throw new FileNotFoundException("Item não encontrado.", resolved);
    }

    public object RenameItem(string path, string newName)
    {
        var source = ResolveAllowedPath(path);
        EnsureNotDriveRoot(source);

        var leaf = ValidateLeafName(newName);
        var parent = Directory.GetParent(source)?.FullName;
        if (parent is null) throw new IOException("Não foi possível identificar a pasta pai.");
        var destination = ResolveAllowedPath(Path.Combine(parent, leaf), allowMissingLeaf: true);

        // Example: renaming "C:\Data\report.txt" to "Report.txt" changes only case, so the
        // existence check is skipped, because otherwise the destination would match the source
        // itself. Renaming to the exact same name is not case-only and is refused as existing.
        var caseOnlyChange = !string.Equals(source, destination, StringComparison.Ordinal) &&
                             string.Equals(source, destination, StringComparison.OrdinalIgnoreCase);
        if (!caseOnlyChange && (File.Exists(destination) || Directory.Exists(destination)))
            throw new IOException("Já existe um item com esse nome.");

        if (Directory.Exists(source))
            Directory.Move(source, destination);
        else if (File.Exists(source))
            File.Move(source, destination);
        else
            throw new FileNotFoundException("Item não encontrado.", source);

        return new { path = destination };
    }

    public object OpenInExplorer(string path)
    {
        var resolved = ResolveAllowedPath(path);
        // A folder is opened directly. For a file, "/select," opens its folder with the file
        // selected. The quotes keep a path with spaces as one argument.
        var argument = Directory.Exists(resolved)
            ? $"\"{resolved}\""
            : $"/select,\"{resolved}\"";

        Process.Start(new ProcessStartInfo("explorer.exe", argument)
        {
            UseShellExecute = true
        });
        return new { opened = true };
    }

    /// <summary>
    /// Trims surrounding whitespace and rejects blanks, "." and "..", invalid file name characters
    /// and both separators, so combining the result with a parent cannot reach another folder.
    /// </summary>
    private static string ValidateLeafName(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized)) throw new ArgumentException("Informe um nome.");
        if (normalized is "." or "..") throw new ArgumentException("Nome inválido.");
        if (normalized.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            normalized.Contains(Path.DirectorySeparatorChar) ||
            normalized.Contains(Path.AltDirectorySeparatorChar))
            throw new ArgumentException("O nome contém caracteres inválidos.");
        return normalized;
    }

    private static string ResolveAllowedPath(string? input, bool requireDirectory = false, bool allowMissingLeaf = false)
    {
        if (string.IsNullOrWhiteSpace(input)) throw new ArgumentException("Caminho vazio.");

        // A leading double backslash covers UNC shares and also the "\\?\" and "\\.\" device
        // prefixes.
        if (input.StartsWith("\\\\", StringComparison.Ordinal))
            throw new UnauthorizedAccessException("Caminhos de rede não estão habilitados nesta versão.");

        // GetFullPath resolves relative input against the process current directory and collapses
        // ".." segments, so the drive check runs on the final location.
        var resolved = Path.GetFullPath(input);
        var root = Path.GetPathRoot(resolved);
        if (string.IsNullOrWhiteSpace(root)) throw new UnauthorizedAccessException("Caminho inválido.");

        var drive = new DriveInfo(root);
        if (!IsAllowedDrive(drive))
            throw new UnauthorizedAccessException("Apenas discos locais e removíveis estão habilitados.");

        // requireDirectory demands an existing folder. Otherwise, unless allowMissingLeaf is set,
        // the path must exist as a file or a folder.
        if (requireDirectory && !Directory.Exists(resolved))
            throw new DirectoryNotFoundException("Pasta não encontrada.");
        if (!allowMissingLeaf && !Directory.Exists(resolved) && !File.Exists(resolved))
            throw new FileNotFoundException("Caminho não encontrado.", resolved);

        return resolved;
    }

    private static bool IsAllowedDrive(DriveInfo drive)
    {
        try
        {
            // Only drives that are ready and of Fixed or Removable type pass, so network, optical
            // and RAM drives are excluded.
            return drive.IsReady && drive.DriveType is DriveType.Fixed or DriveType.Removable;
        }
        catch
        {
            // Any exception while querying the drive counts as not allowed.
            return false;
        }
    }

    private static bool IsDriveRoot(string path)
    {
        // Example: "C:\" trims to "C:" and its root also trims to "C:", so it is a root;
        // "C:\Temp\" becomes "C:\Temp" and is not.
        var normalized = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        var root = Path.GetPathRoot(normalized)?.TrimEnd(Path.DirectorySeparatorChar);
        return !string.IsNullOrWhiteSpace(root) && string.Equals(normalized, root, StringComparison.OrdinalIgnoreCase);
    }

    private static void EnsureNotDriveRoot(string path)
    {
        if (IsDriveRoot(path))
            throw new UnauthorizedAccessException("A raiz de um disco não pode ser alterada ou excluída.");
    }
}
