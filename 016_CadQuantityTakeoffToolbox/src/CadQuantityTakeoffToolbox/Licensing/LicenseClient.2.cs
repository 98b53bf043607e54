/*
 * Thin static facade that forwards device-id lookup and auth-state loading to AuthService and
 * exposes the license endpoint address.
 */
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Licensing
{
    public static class LicenseClient
    {
        public static string Endpoint => "https://toolbox.example/api/license.php";

        public static string GetOrCreateDeviceId() => AuthService.GetOrCreateDeviceId();

        public static CadQuantityTakeoffToolbox.PluginKit.AuthState LoadState() => AuthService.Load();
    }
}
