/*
 * The license can be valid, not yet activated, or expired.
 */
namespace CadQuantityTakeoffToolbox.Licensing
{
    public enum LicenseState
    {
        Valid,
        NotActivated,
        Expired
    }
}
