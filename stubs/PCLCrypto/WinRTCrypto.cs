// Stand-in for PCLCrypto (not served here): WinRTCrypto.HashAlgorithmProvider hashes with
// System.Security.Cryptography.
using System;

namespace PCLCrypto
{
    /// <summary>
    /// Only three algorithms exist in this stub; PCLCrypto's enum also has Sha384 and Sha512.
    /// </summary>
    public enum HashAlgorithm { Md5, Sha1, Sha256 }

    public interface IHashAlgorithmProviderFactory
    {
        IHashAlgorithmProvider OpenAlgorithm(HashAlgorithm algorithm);
    }

    /// <summary>
    /// Only HashData is offered here; PCLCrypto's provider also has CreateHash, Algorithm and
    /// HashLength.
    /// </summary>
    public interface IHashAlgorithmProvider
    {
        byte[] HashData(byte[] data);
    }

    public static class WinRTCrypto
    {
        public static IHashAlgorithmProviderFactory HashAlgorithmProvider { get; } = new Factory();

        sealed class Factory : IHashAlgorithmProviderFactory
        {
            public IHashAlgorithmProvider OpenAlgorithm(HashAlgorithm algorithm) => new Provider(algorithm);
        }

        sealed class Provider : IHashAlgorithmProvider
        {
            readonly HashAlgorithm algorithm;
            public Provider(HashAlgorithm algorithm) { this.algorithm = algorithm; }

            public byte[] HashData(byte[] data)
            {
                if (data == null) throw new ArgumentNullException(nameof(data));
                using (var h = Create())
                    return h.ComputeHash(data);
            }

            System.Security.Cryptography.HashAlgorithm Create()
            {
                switch (algorithm)
                {
                    case HashAlgorithm.Md5: return System.Security.Cryptography.MD5.Create();
                    case HashAlgorithm.Sha1: return System.Security.Cryptography.SHA1.Create();
                    case HashAlgorithm.Sha256: return System.Security.Cryptography.SHA256.Create();
                    default: throw new NotSupportedException(algorithm.ToString());
                }
            }
        }
    }
}
