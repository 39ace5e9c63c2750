using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelvaTia.UpdateSecurity;
using Xunit;

namespace WelvaTia.Tecnico.Tests;

public sealed class UpdateSecurityTests : IDisposable
{
    private const string StagingKeyId = "welvatia-staging-2";
    private readonly string _stateFolder = Path.Combine(Path.GetTempPath(), "welvatia-update-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_stateFolder)) Directory.Delete(_stateFolder, recursive: true);
    }

    // Assina como o serviço de atualização: a chave de homologação sobre os bytes do payload.
    private static string SignedManifest(string payloadJson, string keyId = StagingKeyId)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-signing-staging.pem")));
        var payload = Encoding.UTF8.GetBytes(payloadJson);
        return JsonSerializer.Serialize(new
        {
            keyId,
            payload = Convert.ToBase64String(payload),
            signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256))
        });
    }

    private static VerifiedUpdateManifest Manifest(string version)
    {
        return UpdateManifestSecurity.VerifyAndRead(SignedManifest($$"""{ "version": "{{version}}" }"""));
    }

    [Fact]
    public void SignedManifestIsReadWithItsFieldsAndKeyEpoch()
    {
        var manifest = UpdateManifestSecurity.VerifyAndRead(SignedManifest("""
            { "version": "1.2.3", "downloadUrl": "https://updates.test/downloads/WelvaTia-Tecnico-1.2.3-Setup.exe",
              "sha256": "ab12", "releaseNotes": "Correções", "mandatory": true }
            """));

        Assert.Equal(UpdateTrustProfile.Staging, UpdateManifestSecurity.ConfiguredProfile);
        Assert.Equal("1.2.3", manifest.Version);
        Assert.Equal("https://updates.test/downloads/WelvaTia-Tecnico-1.2.3-Setup.exe", manifest.DownloadUrl);
        Assert.Equal("ab12", manifest.Sha256);
        Assert.Equal("Correções", manifest.ReleaseNotes);
        Assert.True(manifest.Mandatory);
        Assert.Equal(UpdateManifestSecurity.ComputeReleaseSequence("1.2.3"), manifest.ReleaseSequence);
        Assert.Equal(StagingKeyId, manifest.KeyId);
        Assert.Equal(2, manifest.KeyEpoch);
        Assert.Null(Manifest("1.2.4").DownloadUrl);
    }

    [Fact]
    public void ChangedForeignOrMalformedManifestsAreRefused()
    {
        var signed = JsonDocument.Parse(SignedManifest("""{ "version": "1.2.3" }""")).RootElement;
        var changed = JsonSerializer.Serialize(new
        {
            keyId = StagingKeyId,
            payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("""{ "version": "9.9.9" }""")),
            signature = signed.GetProperty("signature").GetString()
        });

        Assert.Contains("assinatura", Assert.Throws<InvalidDataException>(() => UpdateManifestSecurity.VerifyAndRead(changed)).Message);
        Assert.Contains("desconhecida", Assert.Throws<InvalidDataException>(() => UpdateManifestSecurity.VerifyAndRead(SignedManifest("""{ "version": "1.2.3" }""", "welvatia-staging-9"))).Message);
        Assert.Contains("outro ambiente", Assert.Throws<InvalidDataException>(() => UpdateManifestSecurity.VerifyAndRead(SignedManifest("""{ "version": "1.2.3" }""", "welvatia-production-1"))).Message);
        Assert.Contains("malformado", Assert.Throws<InvalidDataException>(() => UpdateManifestSecurity.VerifyAndRead("""{ "keyId": "welvatia-staging-2" }""")).Message);
        Assert.Throws<InvalidDataException>(() => Manifest("versão nova"));
        Assert.Throws<InvalidDataException>(() => UpdateManifestSecurity.VerifyAndRead(SignedManifest("""{ "notes": "sem versão" }""")));
    }

    [Fact]
    public void ReleaseSequencesOrderAsVersions()
    {
        Assert.Equal(UpdateManifestSecurity.ComputeReleaseSequence("1.0.5"), UpdateManifestSecurity.ComputeReleaseSequence("1.0.5.0"));
        Assert.True(UpdateManifestSecurity.ComputeReleaseSequence("1.0.10") > UpdateManifestSecurity.ComputeReleaseSequence("1.0.9.9"));
        Assert.True(UpdateManifestSecurity.ComputeReleaseSequence("2.0") > UpdateManifestSecurity.ComputeReleaseSequence("1.65535.65535.65535"));
        Assert.Throws<InvalidDataException>(() => UpdateManifestSecurity.ComputeReleaseSequence("1.70000"));
    }

    [Fact]
    public void KeyEpochBelowTheFloorIsRefusedAndTheAcceptedEpochIsKept()
    {
        var statePath = Path.Combine(_stateFolder, "update-key-epoch-state-staging.json");
        var manifest = Manifest("1.2.3");

        Assert.Throws<InvalidDataException>(() => UpdateKeyEpochProtection.EnsureAllowed(manifest, statePath, 3));
        UpdateKeyEpochProtection.EnsureAllowed(manifest, statePath, 2);

        UpdateKeyEpochProtection.CommitAccepted(manifest with { KeyEpoch = 4 }, statePath);
        UpdateKeyEpochProtection.CommitAccepted(manifest, statePath);
        Assert.True(File.Exists(statePath));
        Assert.Throws<InvalidDataException>(() => UpdateKeyEpochProtection.EnsureAllowed(manifest, statePath, 1));
        UpdateKeyEpochProtection.EnsureAllowed(manifest with { KeyEpoch = 4 }, statePath, 1);
    }

    [Fact]
    public void OlderReleaseThanInstalledOrAcceptedIsRefused()
    {
        var statePath = Path.Combine(_stateFolder, "update-trust-state-staging.json");
        var installed = new Version(1, 0, 5, 0);

        Assert.Throws<InvalidDataException>(() => UpdateRollbackProtection.EnsureAllowed(Manifest("1.0.4"), installed, statePath));
        UpdateRollbackProtection.EnsureAllowed(Manifest("1.0.5"), installed, statePath);

        UpdateRollbackProtection.CommitAccepted(Manifest("1.2.0"), statePath);
        UpdateRollbackProtection.CommitAccepted(Manifest("1.1.0"), statePath);
        Assert.Throws<InvalidDataException>(() => UpdateRollbackProtection.EnsureAllowed(Manifest("1.1.0"), installed, statePath));
        UpdateRollbackProtection.EnsureAllowed(Manifest("1.2.0"), installed, statePath);
    }
}
