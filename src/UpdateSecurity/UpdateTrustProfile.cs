/*
 * Two update trust profiles; Production and Staging select separate state files.
 */
namespace WelvaTia.UpdateSecurity
{
    public enum UpdateTrustProfile
    {
        Staging,
        Production
    }
}
