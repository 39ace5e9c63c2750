namespace WelvaTia.UpdateSecurity
{
    /// <summary>O que um manifesto de atualização com assinatura verificada anuncia, e a chave que o assinou.</summary>
    public sealed record VerifiedUpdateManifest(
        string Version,
        string? DownloadUrl,
        string? Sha256,
        string? ReleaseNotes,
        bool Mandatory,
        long ReleaseSequence,
        string KeyId,
        int KeyEpoch);
}
