/*
 * Checks that an application folder is intact and asks a native library whether a role is allowed.
 * Load hashes the native library, loads it once and binds two exports. VerifyRuntime checks a
 * signed manifest of file hashes and caches the result in valid and checkedAt. Authorize re-runs
 * that check when it is stale, then defers to the native call. All shared state is guarded by one
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace NKAuto
{
    public static class Guard
    {
        /// <summary>
        /// Expected lowercase hex SHA-256 of the native library, in the same form that Hash
        /// returns.
        /// </summary>
        private const string NativeHash = "0b85b7d1f1329528d4a1f3064b2524d2c388df691c59a9323d11ca7b54aeab91";
        private static readonly object sync = new object();
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// Starting at -60000 makes the first Authorize see an age of at least 60000 ms, so it
        /// always verifies first.
        /// </summary>
        private static long checkedAt = -60000;
        private static VerifyDelegate verify;
        private static AuthorizeDelegate authorize;
        /// <summary>
        /// Set once by Load, and every later call must pass the same root.
        /// </summary>
        private static string loadedRoot;
        private static bool valid;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int AuthorizeDelegate([MarshalAs(UnmanagedType.LPWStr)] string root, [MarshalAs(UnmanagedType.LPStr)] string role);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int VerifyDelegate(byte[] data, uint length, byte[] signature, uint signatureLength, int purpose);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LoadLibraryEx")]
        private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        /// <summary>
        /// SHA-256 gives 32 bytes, which become 64 lowercase hex characters with the dashes
        /// removed. That matches the 64-character prefix of each manifest line.
        /// </summary>
        private static string Hash(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        private static void Load(string root)
        {
            // Trimming separators makes "C:\app\" and "C:\app" compare equal in the check below.
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // The library loads once per process, and a different root throws, which the callers'
            // catch turns into false.
            if (loadedRoot != null)
            {
                if (!string.Equals(root, loadedRoot, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException();

                return;
            }

            string nativePath = Path.Combine(root, "security/nkguard.dll");

            if (Hash(nativePath) != NativeHash)
                throw new InvalidDataException("NKAuto native integrity failed");

            IntPtr module = LoadLibraryEx(nativePath, IntPtr.Zero, 0x1100);

            if (module == IntPtr.Zero)
                throw new InvalidDataException("Cannot load NKAuto native guard");

            verify = (VerifyDelegate)Marshal.GetDelegateForFunctionPointer(GetProcAddress(module, "nk_verify"), typeof(VerifyDelegate));
            authorize = (AuthorizeDelegate)Marshal.GetDelegateForFunctionPointer(GetProcAddress(module, "nk_authorize"), typeof(AuthorizeDelegate));
            loadedRoot = root;
        }

        public static bool VerifyRuntime(string root)
        {
            lock (sync)
            {
                try
                {
                    Load(root);

                    byte[] data = File.ReadAllBytes(Path.Combine(root, "security/integrity.txt"));
                    byte[] signature = Convert.FromBase64String(File.ReadAllText(Path.Combine(root, "security/integrity.sig")));

                    // The signature covers the raw bytes and is checked before any parsing.
                    // Manifests over 1048576 bytes are rejected.
                    if (data.Length > 1048576 || verify(data, (uint)data.Length, signature, (uint)signature.Length, 1) != 1)
                        return false;

                    // The strict decoder throws on invalid UTF-8, and the catch block turns that
                    // into false.
                    string[] lines = new UTF8Encoding(false, true).GetString(data).Split('\n');

                    if (lines.Length < 4 || lines[0] != "NKAutoIntegrity1" || lines[1] != "kto")
                        return false;

                    HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    for (int i = 2; i < lines.Length; i++)
                    {
                        string line = lines[i];

                        // A trailing newline leaves one empty last element, which is skipped. An
                        // empty line anywhere else fails the length check.
                        if (i == lines.Length - 1 && line == "")
                            continue;

                        // Each entry is a 64-character hash, one space, then a relative name
                        // starting at index 65.
                        if (line.Length < 66 || line[64] != ' ')
                            return false;

                        string name = line.Substring(65);

                        // Backslashes, drive colons, absolute paths, ".." and case-insensitive
                        // duplicates all fail.
                        if (name.Contains("\\") || name.Contains(":") || name.StartsWith("/") || name.Contains(".." ) || !names.Add(name))
                            return false;

                        string target = Path.GetFullPath(Path.Combine(loadedRoot, name));

                        // The resolved path must stay under the root. The hash must match exactly,
                        // so manifest hashes must be lowercase.
                        if (!target.StartsWith(loadedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || Hash(target) != line.Substring(0, 64))
                            return false;
                    }

                    // All four entries must be listed, and any extra entries are still
                    // hash-checked.
                    valid = names.Contains("integration/runtime.luac") && names.Contains("security/nkguard.dll") && names.Contains("security/NKAutoBridge.dll") && names.Contains("release.json");
                    // Set whenever the manifest parses, even when a required entry is missing.
                    checkedAt = clock.ElapsedMilliseconds;
                    return valid;
                }
                catch
                {
                    valid = false;
                    return false;
                }
            }
        }

        public static bool Authorize(string root, string role)
        {
            lock (sync)
            {
                try
                {
                    // Re-checks at most once per 60000 ms. The lock is reentrant, so calling
                    // VerifyRuntime here does not deadlock.
                    if (clock.ElapsedMilliseconds - checkedAt >= 60000 && !VerifyRuntime(root))
                        return false;

                    // Both the cached result and the native answer of 1 are required.
                    return valid && authorize(root, role) == 1;
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
