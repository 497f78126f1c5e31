/*
 * Checks the failure paths of the QuabeTec Licencing client against a licence server, started once
 * per test run, that refuses these requests. The static constructor starts that server, points the
 * client at it through QUABETEC_LICENCE_SERVER and builds a public key whose private half is never
 * created. Each test creates a Licencing over a licence file in its own temporary directory, which
 * Dispose deletes, and checks results, exceptions and whether the file is written or removed.
 */
using QuabeTec;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace Tests
{
    // Licencing against the licence server stand-in (always refuses), started once on 127.0.0.1;
    // SSL_CERT_FILE comes from Tests.runsettings, so the stand-in's certificate is trusted
    public class QuabeTecTests : IDisposable
    {
        // The caller's public key: a random modulus, so nobody holds its private half and no licence file can pass
        private static readonly byte[] CallerKey;

        private readonly string Dir = Directory.CreateTempSubdirectory("quabetec").FullName;

        static QuabeTecTests()
        {
            var App = LicenceServer.Server.Start(0, Environment.GetEnvironmentVariable("SSL_CERT_FILE"));
            // The static constructor runs before the first instance, so the variable is set before
            // any Licencing exists.
            Environment.SetEnvironmentVariable("QUABETEC_LICENCE_SERVER", LicenceServer.Server.ServiceAddress(App));

            // 256 random bytes form a 2048-bit modulus.
            var Modulus = RandomNumberGenerator.GetBytes(256);
            // Setting the top bit keeps the full 2048 bits; setting the low bit below makes the
            // modulus odd.
            Modulus[0] |= 0x80;
            Modulus[255] |= 1;
            using (var Rsa = new RSACryptoServiceProvider())
            {
                // Bytes 1, 0, 1 are the exponent 65537, big-endian.
                Rsa.ImportParameters(new RSAParameters() { Modulus = Modulus, Exponent = new byte[] { 1, 0, 1 } });
                // false exports only the public part, as the CSP blob the Licencing constructor
                // takes here.
                CallerKey = Rsa.ExportCspBlob(false);
            }
        }

        public void Dispose() => Directory.Delete(Dir, true);

        /// <summary>
        /// Each call makes a fresh client on the same file path, so a test can inspect the file
        /// after a call.
        /// </summary>
        private Licencing NewLicencing() => new Licencing(CallerKey) { LicenceFile = Path.Combine(Dir, "licence.dat") };

        [Fact]
        public async Task PerformActivation_MalformedKey_IsInvalidKey()
        {
            var L = NewLicencing();
            // A key that is not a GUID fails before anything is written.
            Assert.Equal(Licencing.ActivationResult.InvalidKey, await L.PerformActivation("not-a-key", 8080));
            Assert.False(File.Exists(L.LicenceFile));
        }

        [Fact]
        public async Task PerformActivation_Refused_WritesNoLicenceFileAndFailsVerification()
        {
            var L = NewLicencing();
            // A well-formed but unknown GUID is refused by the server, giving VerificationFailed.
            Assert.Equal(Licencing.ActivationResult.VerificationFailed, await L.PerformActivation(Guid.NewGuid().ToString(), 8080));
            Assert.False(File.Exists(L.LicenceFile));
        }

        [Fact]
        public void CheckActivationState_NoFileOrGarbage_IsFalse()
        {
            var L = NewLicencing();
            Assert.False(L.CheckActivationState(out _));

            // Random bytes that cannot parse as a licence must also be refused.
            File.WriteAllBytes(L.LicenceFile, RandomNumberGenerator.GetBytes(64));
            Assert.False(L.CheckActivationState(out _));
        }

        [Fact]
        public void CheckActivationState_FileSignedWithAnotherKey_IsRefused()
        {
            // Signed with a throwaway key, not the caller's: must not pass
            var L = NewLicencing();
            var Data = RandomNumberGenerator.GetBytes(64);
            var IV = RandomNumberGenerator.GetBytes(8);
            // Layout written: three Int32 lengths (little-endian from BinaryWriter), then data,
            // signature and IV.
            using (var Other = new RSACryptoServiceProvider(2048))
            using (var Writer = new BinaryWriter(File.Create(L.LicenceFile)))
            {
                // A SHA1 signature made with a new 2048-bit key instead of the caller's.
                var Sign = Other.SignData(Data, SHA1.Create());
                Writer.Write(Data.Length);
                Writer.Write(Sign.Length);
                Writer.Write(IV.Length);
                Writer.Write(Data);
                Writer.Write(Sign);
                Writer.Write(IV);
            }

            Assert.False(L.CheckActivationState(out string MachineHash));
            // On refusal the out value is the empty string.
            Assert.Equal("", MachineHash);
        }

        [Fact]
        public async Task GetLicenceInfo_UnknownKey_IsNull_MalformedKeyThrows()
        {
            var L = NewLicencing();
            Assert.Null(await L.GetLicenceInfo(Guid.NewGuid().ToString()));
            await Assert.ThrowsAsync<ArgumentException>(() => L.GetLicenceInfo("not-a-key"));
        }

        [Fact]
        public async Task GetLicenceInfos_UnknownKeys_AreEmpty_MalformedKeyThrows()
        {
            var L = NewLicencing();
            Assert.Empty(await L.GetLicenceInfos(new[] { Guid.NewGuid().ToString(), Guid.NewGuid().ToString() }));
            // One malformed key among valid ones makes the whole call throw.
            await Assert.ThrowsAsync<ArgumentException>(() => L.GetLicenceInfos(new[] { Guid.NewGuid().ToString(), "not-a-key" }));
        }

        [Fact]
        public async Task Requery_Refused_DropsInfoAndDeletesLicenceFile()
        {
            var L = NewLicencing();
            File.WriteAllBytes(L.LicenceFile, RandomNumberGenerator.GetBytes(64));

            // A refused requery returns false, clears Info and deletes the licence file that was
            // there.
            Assert.False(await L.Requery(8080));
            Assert.Null(L.Info);
            Assert.False(File.Exists(L.LicenceFile));
        }

        [Fact]
        public void GetPreferredMachineHash_IsStableBase64()
        {
            var Hash = NewLicencing().GetPreferredMachineHash();
            // FromBase64String throws on text that is not Base64, so this checks both format and
            // non-emptiness.
            Assert.NotEmpty(Convert.FromBase64String(Hash));
            // Two separate instances must compute the same hash.
            Assert.Equal(Hash, NewLicencing().GetPreferredMachineHash());
        }
    }
}
