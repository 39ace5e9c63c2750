using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace WelvaTia.UpdateSecurity
{
    /// <summary>Pequeno arquivo JSON com o maior valor já aceito; arquivo ausente é zero.</summary>
    internal static class UpdateProtectionState
    {
        public static long Read(string statePath, string name)
        {
            if (!File.Exists(statePath)) return 0;
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(statePath));
                return document.RootElement.GetProperty(name).GetInt64();
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
            {
                throw new InvalidDataException("O estado de proteção de atualização está corrompido: " + statePath);
            }
        }

        /// <summary>Guarda o maior entre o valor gravado e o novo, por arquivo temporário e troca: uma queda mantém o estado anterior.</summary>
        public static void RaiseTo(string statePath, string name, long value)
        {
            var stored = Read(statePath, name);
            var folder = Path.GetDirectoryName(Path.GetFullPath(statePath))!;
            Directory.CreateDirectory(folder);
            var temporary = Path.Combine(folder, Path.GetFileName(statePath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(output, new Dictionary<string, long> { [name] = Math.Max(stored, value) });
                output.Flush(true);
            }

            File.Move(temporary, statePath, true);
        }
    }
}
