/*
 * Call EnsureAllowed before accepting a verified manifest, then CommitAccepted, which stores its
 * release sequence as the new floor. A replayed older manifest is then refused even if the
 * installed version is older.
 */
using System;
using System.IO;

namespace WelvaTia.UpdateSecurity
{
    /// <summary>Recusa manifestos de versão anterior à instalada ou à maior já aceita (manifesto antigo reproduzido).</summary>
    public static class UpdateRollbackProtection
    {
        private const string StateName = "highestReleaseSequence";

        public static void EnsureAllowed(VerifiedUpdateManifest manifest, Version currentVersion, string statePath)
        {
            // The floor is the larger of the installed version's sequence and the highest sequence
            // already accepted. A manifest below it throws, while an equal one passes.
            var minimum = Math.Max(
                UpdateManifestSecurity.ComputeReleaseSequence(currentVersion.ToString()),
                UpdateProtectionState.Read(statePath, StateName));
            if (manifest.ReleaseSequence < minimum)
                throw new InvalidDataException($"O manifesto anuncia a versão {manifest.Version}, anterior a uma versão já instalada ou aceita.");
        }

        public static void CommitAccepted(VerifiedUpdateManifest manifest, string statePath)
        {
            UpdateProtectionState.RaiseTo(statePath, StateName, manifest.ReleaseSequence);
        }
    }
}
