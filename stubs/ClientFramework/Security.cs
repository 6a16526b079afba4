// Stand-in for the Torritix Client Framework security part: file lock and the Authenticode check (which always refuses here).
using System;
using System.IO;

namespace Torritix.Client.Framework.Security.Interfaces
{
    public interface IPeAuthenticodeVerifier { int Verify(FileLock file, bool checkRevocation); }
}

namespace Torritix.Client.Framework.Security
{
    public enum PathCheckOption { }

    public sealed record FileLockOptions(FileAccess Access, FileShare Share);

    public sealed class FileLock : IDisposable
    {
        private readonly FileStream _stream;
        public FileLock(string path, PathCheckOption option, bool lockNow, FileLockOptions options) => _stream = new FileStream(path, FileMode.Open, options.Access, options.Share);
        public void Dispose() => _stream.Dispose();
    }

    public sealed class PeAuthenticodeVerifier : Interfaces.IPeAuthenticodeVerifier
    {
        private const int TrustENoSignature = unchecked((int)0x800B0100);
        public int Verify(FileLock file, bool checkRevocation) => TrustENoSignature;
    }
}
