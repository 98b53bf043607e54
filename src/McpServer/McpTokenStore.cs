/*
 * Supplies one bearer token per process for the local HTTP server and checks Authorization headers
 * against it. EnsureToken resolves the token once under a lock. It prefers an environment
 * variable, then a token file under local application data, then a newly generated random value
 * that it tries to save to that file. IsAuthorized calls EnsureToken on every check. The chosen
 * source and any read or write failures are recorded as small text files in the IPC directory, and
 * those writes never throw.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CadQuantityTakeoffToolbox.McpServer
{
    internal static class McpTokenStore
    {
        /// <summary>
        /// 32 random bytes become 64 lowercase hex characters.
        /// </summary>
        private const int TokenBytes = 32;
        /// <summary>
        /// A stored token shorter than this after trimming is discarded and regenerated.
        /// </summary>
        private const int MinAcceptableLength = 16;
        private const string BearerPrefix = "Bearer ";

        /// <summary>
        /// Set once resolved and never cleared, so later changes to the variable or the file are
        /// not seen by this process.
        /// </summary>
        private static string _cached;

        public static string EnsureToken()
        {
            // The lock makes concurrent first calls agree on one token instead of each generating
            // and writing its own.
            lock (Gate)
            {
                if (_cached != null) return _cached;
                var fromEnv = Environment.GetEnvironmentVariable("CADQTO_MCP_TOKEN");
                if (!string.IsNullOrWhiteSpace(fromEnv))
                {
                    // The environment value wins over any file and is never written to disk.
                    _cached = fromEnv.Trim();
                    WriteIpc("token_source.txt", "env:CADQTO_MCP_TOKEN");
                    return _cached;
                }
                try
                {
                    if (File.Exists(TokenPath))
                    {
                        var existing = File.ReadAllText(TokenPath).Trim();
                        if (existing.Length >= MinAcceptableLength)
                        {
                            _cached = existing;
                            WriteIpc("token_source.txt", "file:" + TokenPath);
                            return _cached;
                        }
                        WriteErr("existing token too short (" + existing.Length + "), regenerating");
                    }
                }
                catch (Exception ex) { WriteErr("read: " + ex.Message); }
                // Reached when no variable is set and the file is absent, too short or unreadable.
                var token = NewToken();
                try
                {
                    Directory.CreateDirectory(TokenDir);
                    File.WriteAllText(TokenPath, token, new UTF8Encoding(false));
                    WriteIpc("token_source.txt", "generated:" + TokenPath);
                }
                catch (Exception ex) { WriteErr("write: " + ex.Message); }
                _cached = token;
                return _cached;
            }
        }

        public static bool IsAuthorized(string authorizationHeader)
        {
            if (string.IsNullOrEmpty(authorizationHeader)) return false;
            // A header of exactly "Bearer " or shorter has no token part.
            if (authorizationHeader.Length <= BearerPrefix.Length) return false;
            if (!authorizationHeader.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase)) return false;
            // The prefix is matched ignoring case and the remainder is trimmed, so "bearer  abc "
            // compares "abc" against the token.
            return FixedTimeEquals(authorizationHeader.Substring(BearerPrefix.Length).Trim(), EnsureToken());
        }

        private static string NewToken()
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(TokenBytes)).ToLowerInvariant();
        }

        private static bool FixedTimeEquals(string left, string right)
        {
            var a = Encoding.UTF8.GetBytes(left ?? "");
            var b = Encoding.UTF8.GetBytes(right ?? "");
            // Differing lengths return at once; only equal-length values reach the constant-time
            // comparison.
            if (a.Length != b.Length) return false;
            return CryptographicOperations.FixedTimeEquals(a, b);
        }

        private static void WriteIpc(string name, string text)
        {
            // All errors are swallowed, including a missing IPC directory, which this method does
            // not create.
            try { File.WriteAllText(Path.Combine(McpExtensionApplication.IpcDir(), name), text); } catch { }
        }

        private static void WriteErr(string message)
        {
            try
            {
                Directory.CreateDirectory(McpExtensionApplication.IpcDir());
                File.AppendAllText(Path.Combine(McpExtensionApplication.IpcDir(), "token_err.txt"), DateTime.Now.ToString("s") + " " + message + "\n");
            }
            catch { }
        }

        private static readonly object Gate = new object();

        /// <summary>
        /// Static initializers run in textual order, so TokenDir must stay declared before
        /// TokenPath, which is built from it.
        /// </summary>
        public static string TokenDir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CadQto");

        public static string TokenPath { get; } = Path.Combine(TokenDir, "mcp-token");
    }
}
