/*
 * Checks a remote JSON manifest for a newer release and, if the user accepts or the release is
 * mandatory, downloads and runs its installer. CheckAsync lets only one check run at a time
 * through a single-slot gate. It fetches the manifest over HTTPS with a size limit, has the
 * UpdateSecurity types verify it and apply key-epoch and rollback rules, then compares versions.
 * DownloadAndLaunchAsync streams the package to a uniquely named temporary file and compares its
 * SHA-256 with the manifest value. It then commits the accepted manifest to the per-profile state
 * files, renames the file, starts it and shuts the application down. Failures are reported through
 * the status callback and, for interactive checks, a message box.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace WelvaTia.Tecnico
{
    /// <summary>Verificação por manifesto JSON assinado e instalador com SHA-256 obrigatório.</summary>
    public sealed class UpdateService
    {
        /// <summary>
        /// The manifest cap is 256 KiB (262,144 bytes). It is checked against the declared length
        /// and again while the body is read.
        /// </summary>
        private const long MaxManifestBytes = 256L * 1024L;
        /// <summary>
        /// The installer cap uses decimal units: 600,000,000 bytes. It is enforced in the same two
        /// ways as the manifest cap.
        /// </summary>
        private const long MaxPackageBytes = 600L * 1000L * 1000L;
        private readonly HttpClient _http;
        private readonly Uri? _manifestUri;
        private readonly Action<string> _status;
        /// <summary>
        /// The gate is taken with a zero timeout, so a check started while another is running,
        /// including its download, returns at once instead of waiting in a queue.
        /// </summary>
        private readonly SemaphoreSlim _checkGate = new(1, 1);

        public UpdateService(Uri? manifestUri, Action<string> status)
        {
            // Redirects are not followed, so a 3xx reply to either request is not chased and fails
            // EnsureSuccessStatusCode.
            _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            {
                Timeout = TimeSpan.FromMinutes(10)
            };
            _manifestUri = manifestUri;
            _status = status;
        }

        /// <summary>
        /// Runs one full check. The interactive flag only controls the informational and failure
        /// dialogs; the update prompt is shown in either case once a newer release with a published
        /// package is found.
        /// </summary>
        public async Task CheckAsync(Window owner, bool interactive)
        {
            // The gate is acquired outside the try, so this early return does not reach the
            // finally and never releases a slot it did not take.
            if (!await _checkGate.WaitAsync(0))
            {
                _status("Já existe uma verificação de atualização em andamento.");
                if (interactive)
                {
                    MessageBox.Show(owner, "Já existe uma verificação ou download de atualização em andamento. Aguarde a conclusão antes de tentar novamente.", "WelvaTia", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                return;
            }

            try
            {
                // A missing manifest URI is not treated as an error: background checks end
                // silently.
                if (_manifestUri == null)
                {
                    if (interactive)
                    {
                        MessageBox.Show(owner, "A URL de atualização não está configurada.", "WelvaTia", MessageBoxButton.OK, MessageBoxImage.Information);
                    }

                    return;
                }

                try
                {
                    ValidateHttpsUri(_manifestUri, "manifesto");
                    _status("Verificando atualizações...");
                    using var response = await _http.GetAsync(_manifestUri, HttpCompletionOption.ResponseHeadersRead);
                    response.EnsureSuccessStatusCode();
                    // The body is capped, decoded as UTF-8 and then handed to VerifyAndRead. Any
                    // exception from this point on is handled by the catch below.
                    var manifest = UpdateSecurity.UpdateManifestSecurity.VerifyAndRead(await ReadLimitedTextAsync(response, MaxManifestBytes));
                    if (!Version.TryParse(manifest.Version, out var latest)) throw new InvalidDataException("Manifesto de atualização inválido.");
                    // Falls back to 1.0.0 when the entry assembly or its version is missing.
                    var current = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0);
                    var currentSequence = UpdateSecurity.UpdateManifestSecurity.ComputeReleaseSequence(current.ToString());
                    var trustStatePath = GetTrustStatePath();
                    var keyEpochStatePath = GetKeyEpochStatePath();
                    var binaryMinimumKeyEpoch = GetBinaryMinimumKeyEpoch(current);
                    // Both protection checks run before either state file is written, so a
                    // manifest rejected by the rollback check also leaves the key-epoch state
                    // unchanged.
                    UpdateSecurity.UpdateKeyEpochProtection.EnsureAllowed(manifest, keyEpochStatePath, binaryMinimumKeyEpoch);
                    UpdateSecurity.UpdateRollbackProtection.EnsureAllowed(manifest, current, trustStatePath);
                    // A verificação da versão igual ou anterior continua sendo a decisão final
                    // do checador. Registra o manifesto como aceito antes de ela encerrar o
                    // fluxo: assim uma assinatura durável nunca fica sem rastro persistente.
                    if (manifest.ReleaseSequence == currentSequence)
                    {
                        UpdateSecurity.UpdateKeyEpochProtection.CommitAccepted(manifest, keyEpochStatePath);
                        UpdateSecurity.UpdateRollbackProtection.CommitAccepted(manifest, trustStatePath);
                    }

                    // Equal or older releases stop here, so nothing below runs unless the manifest
                    // version is strictly newer than the installed one.
                    if (latest <= current)
                    {
                        _status($"Versão {current.ToString(3)} atualizada.");
                        if (interactive)
                        {
                            MessageBox.Show(owner, $"Você já está usando a versão mais recente ({current.ToString(3)}).", "WelvaTia", MessageBoxButton.OK, MessageBoxImage.Information);
                        }

                        return;
                    }

                    // A manifest without an absolute download URL announces the release but
                    // downloads nothing. Mandatory releases show this dialog even during
                    // background checks.
                    if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var downloadUri))
                    {
                        _status($"Nova versão {latest} disponível; pacote ainda não publicado.");
                        if (interactive || manifest.Mandatory)
                        {
                            MessageBox.Show(owner, $"A versão {latest} está disponível, mas o pacote de instalação ainda não foi publicado.", "WelvaTia", MessageBoxButton.OK, MessageBoxImage.Information);
                        }

                        return;
                    }
                    // The URI and hash are validated before the user is asked, so a malformed
                    // manifest fails without ever offering the update.
                    ValidateDownloadUri(_manifestUri, downloadUri);
                    var expectedSha256 = NormalizeSha256(manifest.Sha256);
                    // NormalizeSha256 returns an empty string for anything that is not 64 hex
                    // digits, so this length test rejects every malformed value.
                    if (expectedSha256.Length != 64) throw new InvalidDataException("O manifesto não contém um SHA-256 válido para o instalador.");

                    var notes = string.IsNullOrWhiteSpace(manifest.ReleaseNotes) ? string.Empty : "\n\n" + manifest.ReleaseNotes!.Trim();
                    var message = $"Nova versão disponível: {latest}\nVersão instalada: {current.ToString(3)}{notes}\n\nDeseja atualizar agora?";
                    // Mandatory releases get an OK-only box whose answer is ignored, so closing it
                    // still proceeds to the download.
                    var answer = MessageBox.Show(owner, message, "Atualização do WelvaTia", manifest.Mandatory ? MessageBoxButton.OK : MessageBoxButton.YesNo, MessageBoxImage.Information);
                    if (!manifest.Mandatory && answer != MessageBoxResult.Yes)
                    {
                        _status($"Atualização {latest} adiada.");
                        return;
                    }

                    // Exceptions from the download, the hash check or the launch are reported
                    // through the same catch as manifest failures.
                    await DownloadAndLaunchAsync(downloadUri, expectedSha256, latest, manifest, trustStatePath, keyEpochStatePath);
                }
                catch (Exception ex)
                {
                    _status("Não foi possível verificar atualizações.");
                    if (interactive)
                    {
                        MessageBox.Show(owner, "Falha ao verificar atualizações:\n" + ex.Message, "WelvaTia", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            finally
            {
                // Runs on every path that acquired the gate, including failures and successful
                // launches.
                _checkGate.Release();
            }
        }

        /// <summary>
        /// Downloads, verifies, commits state and then launches. Within this method, the state
        /// files are advanced only after the bytes on disk match the manifest hash.
        /// </summary>
        private async Task DownloadAndLaunchAsync(Uri downloadUri, string expectedSha256, Version latest, UpdateSecurity.VerifiedUpdateManifest manifest, string trustStatePath, string keyEpochStatePath)
        {
            // Sempre verifica o SHA-256 antes do Process.Start.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelvaTia Tecnico", "Updates");
            Directory.CreateDirectory(dir);
            var target = Path.Combine(dir, $"WelvaTia-Tecnico-{latest}-Setup.exe");
            // The name combines the process id with a fresh GUID so separate downloads get
            // distinct names. CreateNew below throws if the file already exists.
            var temporary = Path.Combine(dir, $"WelvaTia-Tecnico-{latest}-Setup.{Environment.ProcessId}.{Guid.NewGuid():N}.download");
            try
            {
                _status($"Baixando atualização {latest}...");
                using var response = await _http.GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();
                // The declared length allows an early rejection. A missing or understated header
                // is still caught by the byte count in CopyWithLimitAsync.
                if (response.Content.Headers.ContentLength is long declared && declared > MaxPackageBytes) throw new InvalidDataException("O pacote de atualização excede o limite permitido.");
                await using (var input = await response.Content.ReadAsStreamAsync())
                await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous))
                    await CopyWithLimitAsync(input, output, MaxPackageBytes);

                _status("Validando integridade da atualização...");
                // The write stream is closed first by its using block. The file is then reopened
                // read-only with FileShare.Read, so no other writer can open it while it is
                // hashed.
                await using (var verified = new FileStream(temporary, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var actual = await SHA256.HashDataAsync(verified);
                    var expected = Convert.FromHexString(expectedSha256);
                    // Both sides are 32 bytes, the expected value coming from 64 decoded hex
                    // digits. FixedTimeEquals compares them without stopping early at the first
                    // difference.
                    if (!CryptographicOperations.FixedTimeEquals(actual, expected)) throw new InvalidDataException("O SHA-256 do instalador não confere.");
                }

                // A download that fails before this point leaves both state files as CheckAsync
                // left them.
                UpdateSecurity.UpdateKeyEpochProtection.CommitAccepted(manifest, keyEpochStatePath);
                UpdateSecurity.UpdateRollbackProtection.CommitAccepted(manifest, trustStatePath);
                // Overwrites any earlier installer for the same version. After the move the
                // temporary path no longer exists, so the finally block has nothing to delete.
                File.Move(temporary, target, true);
                _status("Instalando atualização...");
                // The installer is started directly rather than through the shell, with the
                // updates folder as its working directory.
                var process = Process.Start(new ProcessStartInfo
                {
                    FileName = target,
                    Arguments = "/SILENT /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = dir
                });
                if (process == null) throw new InvalidOperationException("O Windows não iniciou o instalador da atualização.");
                // The application exits as soon as the installer process exists; the installer is
                // not awaited.
                Application.Current.Shutdown();
            }
            finally
            {
                // Removes a partial or unverified download on any failure. Deletion errors are
                // swallowed so they do not replace the original exception.
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
            }
        }

        private static int GetBinaryMinimumKeyEpoch(Version currentVersion)
        {
            if (UpdateSecurity.UpdateManifestSecurity.ConfiguredProfile != UpdateSecurity.UpdateTrustProfile.Staging)
            {
                return 1;
            }

            var firstKeyEpoch = new Version(1, 0, 17);
            return currentVersion >= firstKeyEpoch
                ? 2
                : 1;
        }

        /// <summary>
        /// Production maps to its own file and every other profile maps to the staging file, so
        /// switching profile does not reuse the other profile's rollback state.
        /// </summary>
        private static string GetTrustStatePath()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelvaTia Tecnico");
            var profile = UpdateSecurity.UpdateManifestSecurity.ConfiguredProfile == UpdateSecurity.UpdateTrustProfile.Production
                ? "production"
                : "staging";
            return Path.Combine(folder, "update-trust-state-" + profile + ".json");
        }

        /// <summary>
        /// Uses the same folder and profile rule as the trust state, but a separate file for key
        /// epochs.
        /// </summary>
        private static string GetKeyEpochStatePath()
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelvaTia Tecnico");
            var profile = UpdateSecurity.UpdateManifestSecurity.ConfiguredProfile == UpdateSecurity.UpdateTrustProfile.Production
                ? "production"
                : "staging";
            return Path.Combine(folder, "update-key-epoch-state-" + profile + ".json");
        }

        private static void ValidateHttpsUri(Uri uri, string label)
        {
            // Rejects relative URIs, any scheme other than HTTPS, and any user-info part. The
            // label only names the URI in the error text.
            if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo))
                throw new InvalidDataException("A URL do " + label + " deve usar HTTPS e não pode conter credenciais.");
        }

        private static void ValidateDownloadUri(Uri manifestUri, Uri downloadUri)
        {
            ValidateHttpsUri(downloadUri, "instalador");
            // Whether the two hosts form an accepted pair is decided by OfficialUpdateHosts; the
            // download URI must pass that check on top of being HTTPS.
            if (!OfficialUpdateHosts.SameOrOfficialPair(manifestUri, downloadUri))
                throw new InvalidDataException("O instalador deve ser publicado no mesmo host HTTPS do manifesto.");
            // The path test is case-sensitive, so a path starting with /Downloads/ is rejected.
            if (!downloadUri.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal))
                throw new InvalidDataException("O instalador deve ser publicado na área oficial /downloads/ do RALNONO.");
            // The file name is taken after percent-decoding, so an encoded name is judged by its
            // decoded form.
            var fileName = Path.GetFileName(Uri.UnescapeDataString(downloadUri.AbsolutePath));
            // The prefixes must match exactly, including case, while the -Setup.exe suffix ignores
            // case. A name with an accepted prefix ending in -SETUP.EXE passes, but the same name
            // with a lowercased prefix fails.
            if ((!fileName.StartsWith("WelvaTia-Tecnico-", StringComparison.Ordinal) && !fileName.StartsWith("RALNONO-Remote-Support-Technician-", StringComparison.Ordinal)) || !fileName.EndsWith("-Setup.exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("O manifesto do Technician aponta para um pacote de outro produto.");
        }

        private static string NormalizeSha256(string? value)
        {
            // Trims the ends, removes inner spaces and lowercases. Other inner whitespace, such as
            // tabs, stays and makes the value fail the hex test.
            var normalized = (value ?? string.Empty).Trim().Replace(" ", string.Empty).ToLowerInvariant();
            // Example: "AB 12…" with 64 hex digits once spaces are removed comes back lowercased.
            // 63 or 65 digits, or any non-hex character, yields an empty string.
            return normalized.Length == 64 && normalized.All(Uri.IsHexDigit) ? normalized : string.Empty;
        }

        private static async Task<string> ReadLimitedTextAsync(HttpResponseMessage response, long maxBytes)
        {
            // Checks the declared length first, then enforces the same limit on the bytes actually
            // read.
            if (response.Content.Headers.ContentLength is long declared && declared > maxBytes) throw new InvalidDataException("O manifesto de atualização excede o limite permitido.");
            await using var input = await response.Content.ReadAsStreamAsync();
            await using var output = new MemoryStream();
            await CopyWithLimitAsync(input, output, maxBytes);
            // The body is decoded only after all of it has been read within the limit.
            return System.Text.Encoding.UTF8.GetString(output.ToArray());
        }

        /// <summary>
        /// Copies until the source reports zero bytes. The count is updated before each write, so
        /// the output never receives more than maxBytes, and any partial output is left for the
        /// caller to discard.
        /// </summary>
        private static async Task CopyWithLimitAsync(Stream input, Stream output, long maxBytes)
        {
            var buffer = new byte[64 * 1024];
            long total = 0;
            while (true)
            {
                var read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length));
                if (read <= 0) break;
                total += read;
                // Exactly maxBytes is allowed. With the 262,144-byte manifest cap, four full 64
                // KiB reads total 262,144 and pass, while one more byte throws.
                if (total > maxBytes) throw new InvalidDataException("O conteúdo de atualização excede o limite permitido.");
                await output.WriteAsync(buffer.AsMemory(0, read));
            }
        }
    }
}
