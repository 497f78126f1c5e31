// Stand-in for the Rebex SSH library (paid licence): licensing, SSH keys and parameters, crypto registration. Plain key material, no SSH.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Certificates;

namespace Rebex
{
    /// <summary>The library's licence key. The stand-in accepts no key: a server given any key refuses to start.</summary>
    public static class Licensing
    {
        public static string Key { get; set; }

        internal static void Check()
        {
            throw new InvalidOperationException("Licence refused: the Rebex stand-in accepts no licence key, so no SSH server is started.");
        }
    }
}

namespace Rebex.Net
{
    public enum SshHostKeyAlgorithm { Ed25519 = 1 }

    public enum SshPrivateKeyFormat { OpenSsh }

    [Flags]
    public enum SshKeyExchangeAlgorithm { Curve25519 = 1, DiffieHellman = 2, All = Curve25519 | DiffieHellman }

    [Flags]
    public enum SshEncryptionMode { AESGCM = 1, AESCTR = 2, All = AESGCM | AESCTR }

    public class SshParameters
    {
        public SshKeyExchangeAlgorithm KeyExchangeAlgorithms { get; set; } = SshKeyExchangeAlgorithm.All;
        public SshEncryptionMode EncryptionModes { get; set; } = SshEncryptionMode.All;
        public SshHostKeyAlgorithm HostKeyAlgorithms { get; set; } = SshHostKeyAlgorithm.Ed25519;
        public bool Compression { get; set; }
        internal Dictionary<string, object> Options { get; } = new Dictionary<string, object>();
    }

    /// <summary>A host key: 32 random bytes of key material, saved as one line of text.</summary>
    public class SshPrivateKey
    {
        private const string Marker = "stand-in-ssh-private-key";
        private readonly byte[] material;

        public SshHostKeyAlgorithm KeyAlgorithm { get; }
        public string Comment { get; set; } = "";
        public SshFingerprint Fingerprint => new SshFingerprint(material);

        private SshPrivateKey(SshHostKeyAlgorithm Algorithm, byte[] Material)
        {
            KeyAlgorithm = Algorithm;
            material = Material;
        }

        /// <summary>Loads a key written by Save; the password is not used.</summary>
        public SshPrivateKey(byte[] Data, string Password)
        {
            var parts = Encoding.UTF8.GetString(Data).TrimEnd('\n').Split(' ', 4);
            if (parts.Length < 3 || parts[0] != Marker || !Enum.TryParse(parts[1], out SshHostKeyAlgorithm algorithm))
                throw new FormatException("Not a key saved by this stand-in.");
            KeyAlgorithm = algorithm;
            material = Convert.FromBase64String(parts[2]);
            Comment = parts.Length > 3 ? parts[3] : "";
        }

        public static SshPrivateKey Generate(SshHostKeyAlgorithm Algorithm) => new SshPrivateKey(Algorithm, RandomNumberGenerator.GetBytes(32));

        public void Save(Stream Output, string Password, SshPrivateKeyFormat Format)
        {
            var text = Encoding.UTF8.GetBytes($"{Marker} {KeyAlgorithm} {Convert.ToBase64String(material)} {Comment}\n");
            Output.Write(text, 0, text.Length);
        }
    }

    /// <summary>A client's public key, as offered at login.</summary>
    public class SshPublicKey
    {
        private readonly byte[] key;
        public SshPublicKey(byte[] Key) { key = Key; }
        public byte[] GetPublicKey() => (byte[])key.Clone();
    }

    public class SshFingerprint
    {
        private readonly byte[] keyData;
        public SshFingerprint(byte[] KeyData) { keyData = KeyData; }

        public byte[] ToArray(SignatureHashAlgorithm Algorithm) => SHA256.HashData(keyData);
    }
}

namespace Rebex.Security.Certificates
{
    public enum SignatureHashAlgorithm { SHA256 }
}

namespace Rebex.Security.Cryptography
{
    /// <summary>Registration of extra key algorithms; the stand-in runs no SSH, so it needs none and keeps none.</summary>
    public static class AsymmetricKeyAlgorithm
    {
        public static void Register(Func<string, object> Factory) { }
    }

    public static class EllipticCurveAlgorithm
    {
        public static object Create(string AlgorithmName) => null;
    }

    public static class Curve25519
    {
        public static object Create(string AlgorithmName) => null;
    }

    public static class CryptoHelper
    {
        /// <summary>Sets a named option (such as "SoftwareVersion") on SSH parameters.</summary>
        public static void SetOption(object Target, string Name, object Value)
        {
            if (Target is Rebex.Net.SshParameters parameters)
                parameters.Options[Name] = Value;
        }
    }
}
