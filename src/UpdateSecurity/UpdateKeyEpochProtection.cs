/*
 * Call EnsureAllowed before accepting a verified manifest and CommitAccepted after, which raises
 * the stored epoch so older keys stay refused. The floor is the larger of the built-in minimum and
 * the stored value.
 */
using System;
using System.IO;

namespace WelvaTia.UpdateSecurity
{
    /// <summary>Recusa manifestos assinados por chaves de época anterior à mínima do binário ou à já aceita.</summary>
    public static class UpdateKeyEpochProtection
    {
        private const string StateName = "minimumKeyEpoch";

        public static void EnsureAllowed(VerifiedUpdateManifest manifest, string statePath, int binaryMinimumKeyEpoch)
        {
            // With a built-in minimum of 2 and a stored value of 3, an epoch-2 manifest is
            // rejected.
            var minimum = Math.Max(binaryMinimumKeyEpoch, UpdateProtectionState.Read(statePath, StateName));
            if (manifest.KeyEpoch < minimum)
                throw new InvalidDataException($"O manifesto foi assinado por uma chave revogada (época {manifest.KeyEpoch}, mínima {minimum}).");
        }

        public static void CommitAccepted(VerifiedUpdateManifest manifest, string statePath)
        {
            UpdateProtectionState.RaiseTo(statePath, StateName, manifest.KeyEpoch);
        }
    }
}
