using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace WelvaTia.UpdateSecurity
{
    /// <summary>Lê manifestos { keyId, payload, signature } assinados com ECDSA P-256 por uma chave confiável do perfil configurado.</summary>
    public static class UpdateManifestSecurity
    {
#if UPDATE_TRUST_STAGING
        public static UpdateTrustProfile ConfiguredProfile => UpdateTrustProfile.Staging;
#else
        public static UpdateTrustProfile ConfiguredProfile => UpdateTrustProfile.Production;
#endif

        // Chaves públicas (SubjectPublicKeyInfo). A privada de homologação assina o substituto do serviço de atualização;
        // a privada de produção não está guardada em lugar nenhum deste repositório.
        private static readonly FrozenDictionary<string, TrustedUpdateKey> TrustedKeys = new Dictionary<string, TrustedUpdateKey>
        {
            ["welvatia-staging-2"] = new(UpdateTrustProfile.Staging, 2,
                "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEDeW7r8hWnKfESrSg2rhwmNp+te303k6D99XFy/xL7k7m0Pd4UAc9XWs7Cy79s33cFXUyj6hD2XeNs4Dr9rVf2w=="),
            ["welvatia-production-1"] = new(UpdateTrustProfile.Production, 1,
                "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEryxQxMGiGFU9Aq7qr+ty+dS3GgehMewe3ZrqNmGKtOgJ47nK/PidIT04FpHgzPu6txNnvYTg1spQ1DJzW+ZJ6A==")
        }.ToFrozenDictionary(StringComparer.Ordinal);

        public static VerifiedUpdateManifest VerifyAndRead(string json)
        {
            string keyId;
            byte[] payload;
            byte[] signature;
            try
            {
                using var envelope = JsonDocument.Parse(json);
                var root = envelope.RootElement;
                keyId = root.GetProperty("keyId").GetString() ?? string.Empty;
                payload = Convert.FromBase64String(root.GetProperty("payload").GetString() ?? string.Empty);
                signature = Convert.FromBase64String(root.GetProperty("signature").GetString() ?? string.Empty);
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or ArgumentException)
            {
                throw new InvalidDataException("Manifesto de atualização malformado.");
            }

            if (!TrustedKeys.TryGetValue(keyId, out var key))
                throw new InvalidDataException("O manifesto de atualização foi assinado por uma chave desconhecida.");
            if (key.Profile != ConfiguredProfile)
                throw new InvalidDataException("O manifesto de atualização foi assinado por uma chave de outro ambiente.");

            using (var ecdsa = ECDsa.Create())
            {
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.PublicKey), out _);
                if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256))
                    throw new InvalidDataException("A assinatura do manifesto de atualização não confere.");
            }

            try
            {
                using var document = JsonDocument.Parse(payload);
                var root = document.RootElement;
                var version = root.GetProperty("version").GetString() ?? string.Empty;
                return new VerifiedUpdateManifest(
                    version,
                    OptionalString(root, "downloadUrl"),
                    OptionalString(root, "sha256"),
                    OptionalString(root, "releaseNotes"),
                    root.TryGetProperty("mandatory", out var mandatory) && mandatory.ValueKind == JsonValueKind.True,
                    ComputeReleaseSequence(version),
                    keyId,
                    key.Epoch);
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                throw new InvalidDataException("O manifesto de atualização não informa uma versão válida.");
            }
        }

        /// <summary>Ordena as versões como System.Version; "1.0.5" e "1.0.5.0" dão o mesmo número.</summary>
        public static long ComputeReleaseSequence(string version)
        {
            if (!Version.TryParse(version, out var parsed) ||
                parsed.Major > short.MaxValue || parsed.Minor > ushort.MaxValue ||
                parsed.Build > ushort.MaxValue || parsed.Revision > ushort.MaxValue)
                throw new InvalidDataException("Versão de atualização inválida: " + version);

            return ((long)parsed.Major << 48) | ((long)parsed.Minor << 32) |
                   ((long)Math.Max(parsed.Build, 0) << 16) | (long)Math.Max(parsed.Revision, 0);
        }

        private static string? OptionalString(JsonElement root, string name)
        {
            return root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }

        private sealed record TrustedUpdateKey(UpdateTrustProfile Profile, int Epoch, string PublicKey);
    }
}
