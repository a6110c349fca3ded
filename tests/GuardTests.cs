/*
 * xUnit tests that build a folder of small files plus a manifest listing each file's SHA-256 and
 * relative path, then check that Guard.VerifyRuntime and Guard.Authorize return false for it. Each
 * test instance gets its own random temp root, which is created in the constructor and deleted
 * recursively in Dispose, so tests never share files.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace NKAuto
{
    public class GuardTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public GuardTests()
        {
            StringBuilder manifest = new StringBuilder("NKAutoIntegrity1\nkto\n");

            foreach (string name in new[] { "integration/runtime.luac", "security/nkguard.dll", "security/NKAutoBridge.dll", "release.json" })
            {
                string path = Path.Combine(root, name);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, name);
                // Each manifest line is the lowercase hex SHA-256, one space, then the path with
                // forward slashes, ending in a newline.
                manifest.Append(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)))).Append(' ').Append(name).Append('\n');
            }

            File.WriteAllText(Path.Combine(root, "security/integrity.txt"), manifest.ToString());
            File.WriteAllText(Path.Combine(root, "security/integrity.sig"), Convert.ToBase64String(new byte[64]));
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void VerifyRuntimeRefusesUnpinnedGuardAndMissingFolder()
        {
            Assert.False(Guard.VerifyRuntime(root));
            // A folder that was never created must also give false, and must not throw.
            Assert.False(Guard.VerifyRuntime(Path.Combine(root, "missing")));
        }

        [Fact]
        public void AuthorizeRefusesUnpinnedGuard()
        {
            Assert.False(Guard.Authorize(root, "operator"));
        }
    }
}
