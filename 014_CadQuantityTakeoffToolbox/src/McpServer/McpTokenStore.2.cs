/*
 * Resolves one shared secret for the MCP server and checks incoming Authorization headers against
 * it. EnsureToken takes the token from an environment variable, then from a file under local app
 * data, and otherwise generates a random one and saves it there. The first value found is cached
 * under a lock, and IsAuthorized compares each bearer value to it in constant time. Where the
 * token came from, and any read or write error, is recorded as text files in the IPC directory.
 */
using System.Security.Cryptography;
using System.Text;

namespace CadQuantityTakeoffToolbox.McpServer;

internal static class McpTokenStore
{
    private static readonly object Gate = new();
    private static string? _cached;

    public static string TokenDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CadQto");
    public static string TokenPath { get; } = Path.Combine(TokenDir, "mcp-token");

    private const int TokenBytes = 32;
    private const int MinAcceptableLength = 16;
    private const string BearerPrefix = "Bearer ";

    public static string EnsureToken()
    {
        lock (Gate)
        {
            // Once cached, the token is kept for the life of the process, so later changes to the
            // variable or file are not picked up.
            if (_cached != null) return _cached;

            // Precedence for token source:
            //   1. CADQTO_MCP_TOKEN env var
            //   2. File at default %LOCALAPPDATA%\CadQto\mcp-token
            //   3. Fresh CSPRNG token written to the default path
            var env = Environment.GetEnvironmentVariable("CADQTO_MCP_TOKEN");
            if (!string.IsNullOrWhiteSpace(env))
            {
                _cached = env.Trim();
                TryWriteIpc("token_source.txt", "env:CADQTO_MCP_TOKEN");
                return _cached;
            }

            try
            {
                if (File.Exists(TokenPath))
                {
                    var existing = File.ReadAllText(TokenPath).Trim();
                    // A file whose trimmed content is under 16 characters is ignored and
                    // overwritten with a new token.
                    if (existing.Length >= MinAcceptableLength)
                    {
                        _cached = existing;
                        TryWriteIpc("token_source.txt", "file:" + TokenPath);
                        return _cached;
                    }
                    TryWriteErr($"existing token too short ({existing.Length}), regenerating");
                }
            }
            catch (Exception ex)
            {
                TryWriteErr($"read: {ex.Message}");
            }

            // 32 random bytes become 64 lowercase hex characters, well above the minimum length.
            var token = NewToken();
            try
            {
                Directory.CreateDirectory(TokenDir);
                // No byte-order mark is written, so the file holds only the token text.
                File.WriteAllText(TokenPath, token, new UTF8Encoding(false));
                TryWriteIpc("token_source.txt", "generated:" + TokenPath);
            }
            catch (Exception ex)
            {
                TryWriteErr($"write: {ex.Message}");
            }

            // If the write fails, the token is still cached, so this process keeps working with
            // it.
            _cached = token;
            return _cached;
        }
    }

    public static bool IsAuthorized(string? authorizationHeader)
    {
        if (string.IsNullOrEmpty(authorizationHeader)) return false;
        // A header of just "Bearer " or shorter has no token and is rejected.
        if (authorizationHeader.Length <= BearerPrefix.Length) return false;
        if (!authorizationHeader.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase)) return false;
        // The prefix match ignores case, and surrounding spaces are trimmed, so "bearer  abc "
        // yields "abc".
        var provided = authorizationHeader[BearerPrefix.Length..].Trim();
        var expected = EnsureToken();
        return FixedTimeEquals(provided, expected);
    }

    private static string NewToken()
    {
        var bytes = RandomNumberGenerator.GetBytes(TokenBytes);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static bool FixedTimeEquals(string a, string b)
    {
        var ab = Encoding.UTF8.GetBytes(a ?? "");
        var bb = Encoding.UTF8.GetBytes(b ?? "");
        // Byte arrays of different lengths return false at once; only equal lengths reach the
        // constant-time comparison.
        if (ab.Length != bb.Length) return false;
        return CryptographicOperations.FixedTimeEquals(ab, bb);
    }

    private static void TryWriteIpc(string name, string text)
    {
        // Failures are swallowed so that diagnostics never block token resolution.
        try { File.WriteAllText(Path.Combine(McpExtensionApplication.IpcDir(), name), text); }
        catch { }
    }

    private static void TryWriteErr(string message)
    {
        try
        {
            Directory.CreateDirectory(McpExtensionApplication.IpcDir());
            File.AppendAllText(Path.Combine(McpExtensionApplication.IpcDir(), "token_err.txt"),
                $"{DateTime.Now:s} {message}\n");
        }
        catch { }
    }
}
