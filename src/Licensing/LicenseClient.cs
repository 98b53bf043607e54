/*
 * Publishes a fixed license endpoint address and forwards device-ID and saved-state requests to
 * AuthService without adding logic of its own.
 */
using CadQuantityTakeoffToolbox.PluginKit;

namespace CadQuantityTakeoffToolbox.Licensing
{
    public static class LicenseClient
    {
        public static string Endpoint => "https://toolbox-account.example/api/license.php";

        public static string GetOrCreateDeviceId() => AuthService.GetOrCreateDeviceId();

        public static AuthState LoadState() => AuthService.Load();
    }
}
