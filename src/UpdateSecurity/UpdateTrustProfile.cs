using System.Collections.Frozen;
using System.Security.Cryptography;

namespace WelvaTia.UpdateSecurity
{
    public enum UpdateTrustProfile
    {
        Staging,
        Production
    }
}
