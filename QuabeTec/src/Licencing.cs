/*
 * Activates and checks a machine-bound software licence against a remote SOAP licence service,
 * reached through a generated client, and keeps the result in a local licence file. A machine is
 * identified by a hash built from a network interface's Id and MAC address. When no interface can
 * be used, it falls back to a partition UUID, an SMBIOS UUID or a fixed string. PerformActivation
 * sends the preferred hash and key, saves the returned bytes to LicenceFile and then re-reads that
 * file. Reading checks the RSA signature with the constructor's public key blob, then tries each
 * candidate hash as the decryption key until the JSON payload decrypts into Info. Requery asks the
 * server to reconfirm Info.ActivationID and deletes the file if it is refused.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace QuabeTec
{
    //Licencing - Client API for providing function calls to the authentication server

    //To load a Public Key Token: CSP is an array of bytes stored as a base-64 (i.e Convert.FromBase64String(key))

    //Usage:
    // - Call Licencing() with Public Key passed [Constructor]
    // - Update LicenceFile if needed (can point to a writeable path)
    // - Call PerformActivation with the Licence Key - once complete, will return an activation status
    // - Call GetLicenceInfo with the licence key (or GetLicenceInfos with a list of licence keys) to get licence summary information

    public class Licencing
    {
        /// <summary>
        /// Read once when the type is initialised, so changing the environment variable later has
        /// no effect on this process.
        /// </summary>
        private static readonly string serverURI = Environment.GetEnvironmentVariable("QUABETEC_LICENCE_SERVER") ?? "https://auth.licensing.example/Service.svc";
        /// <summary>
        /// Public key blob given to the constructor; TryGetLicenceData imports it with
        /// ImportCspBlob to verify the licence file's signature.
        /// </summary>
        private readonly byte[] CSP;
        private readonly LicencingClient.ServiceClient LSClient;

        /// <summary>
        /// A relative default, so it resolves against the process's current working directory
        /// unless callers assign a full writeable path before activating or checking.
        /// </summary>
        public string LicenceFile { get; set; } = "licence.dat";

        public Licencing(byte[] PubKey, IPAddress outgoingIPBinding = null)
        {
            Info = new LicenceData();
            CSP = PubKey;
            BasicHttpBinding Binding = new BasicHttpBinding();
            // Transport security means the endpoint must be HTTPS; send and receive both time out
            // after 30 seconds.
            Binding.Security.Mode = BasicHttpSecurityMode.Transport;
            Binding.SendTimeout = new TimeSpan(0, 0, 30);
            Binding.ReceiveTimeout = Binding.SendTimeout;
            Binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.None;
            LSClient = new LicencingClient.ServiceClient(Binding, new EndpointAddress(serverURI));

            // Attempt to set the OutgoingIPAddress
            if (outgoingIPBinding != null && outgoingIPBinding != IPAddress.Any && outgoingIPBinding != IPAddress.IPv6Any)
            {
                try
                {
                    // The binding delegate is attached to the ServicePoint for the server address,
                    // so it applies only to connections to that host; any failure here is
                    // swallowed and the default routing is kept.
                    var cachedSP = System.Net.ServicePointManager.FindServicePoint(serverURI, null);
                    if (cachedSP != null)
                        cachedSP.BindIPEndPointDelegate = (sp, remote, retryCount) =>
                        {
                            // if IPAddress self/IPv4/IPv6, use that to bind
                            if (outgoingIPBinding.AddressFamily == remote.AddressFamily)
                            {
                                // Port 0 lets the operating system pick the local port while still
                                // forcing the chosen local address.
                                return new IPEndPoint(outgoingIPBinding, 0);
                            }

                            // otherwise, if its IPv6, use IPv6 "ANY"
                            if (remote.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                            {
                                return new IPEndPoint(IPAddress.IPv6Any, 0);
                            }

                            // finally, use IPv4.Any
                            return new IPEndPoint(IPAddress.Any, 0);
                        };
                }
                catch
                { 
                    // we simply ignore the binding requests and application will just use the default
                }
            }
        }

        /// <summary>
        /// Runs lshal and takes the text between quotes after "smbios.system.uuid = "; the lazy
        /// capture stops at the first closing quote, and an empty string is returned with false if
        /// the tool is missing or prints no match.
        /// </summary>
        private bool TryGetMacOSFallbackUUID(out string UUID)
        {
            try
            {
                var p = Process.Start(new ProcessStartInfo() { FileName = "lshal", Arguments = "-u computer -l", RedirectStandardOutput = true, UseShellExecute = false });
                p.WaitForExit();
                var results = Regex.Match(p.StandardOutput.ReadToEnd(), "smbios\\.system\\.uuid = '(.+?)'");

                if (results.Success)
                {
                    UUID = results.Groups[1].Value;
                    return true;
                }

                UUID = "";
                return false;
            }
            catch
            {
                UUID = "";
                return false;
            }
        }

        /// <summary>
        /// Runs blkid and, because of Multiline with "$", matches the first output line that ends
        /// in a quoted PARTUUID value; spaces in the captured value are removed before it is
        /// returned.
        /// </summary>
        private bool TryGetLinuxFallbackUUID(out string UUID)
        {
            try
            {
                var p = Process.Start(new ProcessStartInfo() { FileName = "/sbin/blkid", Arguments = "", RedirectStandardOutput = true, UseShellExecute = false });
                p.WaitForExit();
                var results = Regex.Match(p.StandardOutput.ReadToEnd(), "PARTUUID=\\\"([\\w -]+)\\\"$", RegexOptions.Multiline);

                if (results.Success)
                {
                    UUID = results.Groups[1].Value.Replace(" ", "");
                    return true;
                }

                UUID = "";
                return false;
            }
            catch
            {
                UUID = "";
                return false;
            }
        }

        /// <summary>
        /// Tried in order Linux, then macOS, then a constant; every machine that reaches the
        /// constant shares the same identity.
        /// </summary>
        private string GetFallbackUUID()
        {
            if (TryGetLinuxFallbackUUID(out string UUID))
                return UUID;

            if (TryGetMacOSFallbackUUID(out UUID))
                return UUID;

            return "AMPFALLBACKUUID";
        }

        /// <summary>
        /// Lazily yields one hash per non-loopback interface regardless of operational status, so a
        /// licence still matches after a different adapter becomes the active one.
        /// </summary>
        private IEnumerable<string> GetAllMachineHashes()
        {
            // find all NICs that aren't loopback
            var validNets = NetworkInterface.GetAllNetworkInterfaces()
                .Where(iface => iface.NetworkInterfaceType != NetworkInterfaceType.Loopback);

            foreach(var net in validNets)
                yield return GetInterfaceHash(net);
        }

        /// <summary>
        /// Picks the first non-loopback interface whose status is Up or Unknown, in the order
        /// GetAllNetworkInterfaces returns them; this is the hash sent to the server on activation
        /// and requery.
        /// </summary>
        private string GetMachineHash()
        {
            try
            {
                // Find the best NIC available
                var activeNet = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(iface => iface.NetworkInterfaceType != NetworkInterfaceType.Loopback && (iface.OperationalStatus == OperationalStatus.Up || iface.OperationalStatus == OperationalStatus.Unknown))
                    .FirstOrDefault();

                if(activeNet == null)
                {
                    // We couldnt get a valid NIC, so attempt to make one up... (affects Docker instances etc)
                    var UUID = GetFallbackUUID();
                    return Convert.ToBase64String(Encoding.UTF8.GetBytes(UUID));
                }

                return GetInterfaceHash(activeNet);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Example: Id "eth0" with MAC 00-11-22-33-44-55 gives "eth0001122334455", and the result
        /// is the base64 of that string's UTF-8 bytes.
        /// </summary>
        private static string GetInterfaceHash(NetworkInterface Net)
        {
            var Address = Net.GetPhysicalAddress().GetAddressBytes();
            var InterfaceId = Net.Id + BitConverter.ToString(Address).Replace("-", "");
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(InterfaceId));
        }

        /// <summary>
        /// Filled by deserialising the decrypted licence JSON; ActivationID stays Guid.Empty unless
        /// the payload supplies one.
        /// </summary>
        [Serializable]
        public class LicenceData
        {
            public string Owner { get; set; }
            public DateTime? Expires { get; set; }
            public DateTime? RequeryBy { get; set; }
            public Guid Grade { get; set; }
            public string GradeName { get; set; }
            public Guid ActivationID { get; set; } = Guid.Empty;
            public LicenceData()
            {
            }
        }

        [Serializable]
        public class LicenceInfo
        {
            public Guid LicenceKey { get; set; }
            public Guid Grade { get; set; }
            public string GradeName { get; set; }
            public Guid Product { get; set; }
            public string ProductName { get; set; }
            public DateTime? Expires { get; set; }
            public int Usage { get; set; }

            /// <summary>
            /// Copies the service's summary field by field; a null summary becomes null rather than
            /// an empty LicenceInfo.
            /// </summary>
            internal static LicenceInfo FromResponse(LicencingClient.LicenceSummary Original)
            {
                if (Original == null)
                    return null;

                return new LicenceInfo()
                {
                    Expires = Original.Expires,
                    Grade = Original.Grade,
                    GradeName = Original.GradeName,
                    LicenceKey = Original.LicenceKey,
                    Product = Original.Product,
                    ProductName = Original.ProductName,
                    Usage = Original.Usage
                };
            }
        }

        public LicenceData Info { get; private set; }

        /// <summary>
        /// Rejects non-GUID input before any network call; the synchronous service call runs on the
        /// thread pool.
        /// </summary>
        public async Task<LicenceInfo> GetLicenceInfo(string LicenceKey)
        {
            if (!Guid.TryParse(LicenceKey, out Guid LK))
                throw new ArgumentException("Not a valid licence key");

            var Result = await Task.Run(() => LSClient.GetLicenceSummary(LK));

            return LicenceInfo.FromResponse(Result);
        }

        public async Task<IEnumerable<LicenceInfo>> GetLicenceInfos(IEnumerable<string> LicenceKeys)
        {
            // Unparseable keys become Guid.Empty and are dropped, so any count mismatch means at
            // least one bad key; a literal all-zero GUID is rejected the same way. LicenceKeys is
            // enumerated twice.
            var ValidKeys = LicenceKeys.Select((l) => Guid.TryParse(l, out Guid g) ? g : Guid.Empty).Where((g) => !g.Equals(Guid.Empty)).ToArray();
            if (ValidKeys.Length != LicenceKeys.Count())
                throw new ArgumentException("One or more invalid licence keys");

            var Result = await LSClient.GetLicenceSummariesAsync(ValidKeys);

            // The projection is deferred, and null summaries in the response map to null entries.
            return Result.Select((l) => LicenceInfo.FromResponse(l));
        }

        /// <summary>
        /// Resets Info first, so a missing file leaves an empty LicenceData and returns false.
        /// Candidates are tried in interface order with the raw fallback UUID last, and the first
        /// hash that verifies and decrypts wins.
        /// </summary>
        private bool CheckActivationData(out string MachineHash)
        {
            Info = new LicenceData();
            MachineHash = "";

            if (!File.Exists(LicenceFile))
                return false;

            try
            {
                bool Success = false;
                var hashes = GetAllMachineHashes().ToList();
                
                // Add in the fallback just in case we get no results
                // (ie; running within Docker w/ a user who doesnt have proper permissions)
                hashes.Add(GetFallbackUUID());

                foreach (var possibleHash in hashes)
                {
                    Success = TryGetLicenceData(possibleHash);
                    if (Success)
                    {
                        MachineHash = possibleHash;
                        break;
                    }
                }
                return Success;
            }
            catch
            {
                // Something went wrong... licence file is either invalid on disk
                // or the keys are incorrect
                Info = null;
                return false;
            }
        }

        /// <summary>
        /// File layout is three Int32 lengths (data, signature, IV) followed by those byte runs in
        /// that order. The key is the MD5 of the hash's UTF-16 bytes, which is 16 bytes. A wrong
        /// hash usually fails PKCS7 unpadding with a CryptographicException and yields false, while
        /// other exceptions reach CheckActivationData.
        /// </summary>
        private bool TryGetLicenceData(string MachineHash)
        {
            try
            {
                using (var RSA = new RSACryptoServiceProvider())
                using (var AES = new TripleDESCryptoServiceProvider())
                {
                    RSA.ImportCspBlob(CSP);
                    using (var MD5 = new MD5CryptoServiceProvider())
                        AES.Key = MD5.ComputeHash(Encoding.Unicode.GetBytes(MachineHash));

                    AES.Padding = PaddingMode.PKCS7;

                    using (var File = new MemoryStream(System.IO.File.ReadAllBytes(LicenceFile)))
                    using (var Reader = new BinaryReader(File))
                    {
                        var DataLength = Reader.ReadInt32();
                        var SignLength = Reader.ReadInt32();
                        var IVLength = Reader.ReadInt32();
                        var Data = Reader.ReadBytes(DataLength);
                        var Sign = Reader.ReadBytes(SignLength);
                        var IV = Reader.ReadBytes(IVLength);

                        AES.IV = IV;

                        // The signature covers the encrypted bytes, so tampering is detected
                        // before decryption and independently of which hash is tried.
                        if (!RSA.VerifyData(Data, new SHA1CryptoServiceProvider(), Sign))
                            throw new CryptographicException("Sign");

                        // If we get here, the signature was legitimate
                        var Transform = AES.CreateDecryptor().TransformFinalBlock(Data, 0, Data.Length);
                        var Result = Encoding.Unicode.GetString(Transform);
                        // Info is replaced only after decryption and parsing succeed for this
                        // candidate hash.
                        Info = JsonConvert.DeserializeObject<LicenceData>(Result);
                    }
                }
                return true;
            }
            catch (CryptographicException)
            {
                // Usually means "wrong machine"
                return false;
            }
            catch
            {
                throw;
            }
        }

        public bool CheckActivationState(out string MachineHash)
        {
            return CheckActivationData(out MachineHash);
        }

        /// <summary>
        /// Values 0 to 4 match the server's ActivationState, so the cast in PerformActivation maps
        /// server codes directly; 100 and above have no server counterpart in the shown code.
        /// </summary>
        public enum ActivationResult
        {
            Success = 0,
            NoSuchKey = 1,
            ExpiredKey = 2,
            DisabledKey = 3,
            LimitReached = 4,
            ServerUnavailable = 100,
            InvalidKey = 110,
            VerificationFailed = 500,
            KeyIsGift = 1000
        }

        public async Task<ActivationResult> PerformActivation(string LicenceKey, int Port)
        {
            try
            {
                if (!Guid.TryParse(LicenceKey, out Guid LK))
                    return ActivationResult.InvalidKey;

                var R = await Task.Run(() => LSClient.PerformActivation(GetMachineHash(), LK, Port));

                // The file is written only on success; on failure any earlier file stays, and the
                // local check below may still pass against it.
                if (R.ActivationSuccessful)
                    File.WriteAllBytes(LicenceFile, R.Data);

                ActivationResult TempResult = (ActivationResult)R.State;

                // The server's state is returned only if the file now verifies for this machine;
                // otherwise the result is VerificationFailed, even when the server reported
                // something like NoSuchKey.
                return CheckActivationState(out _) ? TempResult : ActivationResult.VerificationFailed;
            }
            catch
            {
                throw;
            }
        }

        public async Task<bool> Requery(int Port)
        {
            try
            {
                // Uses Info from the last check, so CheckActivationState should have succeeded
                // first; any exception, including a null Info or an unreachable server, falls into
                // the catch below.
                bool R = await LSClient.UpdateActivationAsync(Info.ActivationID, GetMachineHash(), Port);

                if (!R)
                {
                    Info = null;

                    // Get rid of the licence file because it's no longer valid
                    File.SetAttributes(LicenceFile, FileAttributes.Normal);
                    File.Delete(LicenceFile);
                }
                return R;
            }
            catch
            {
                // Return true here because we don't really wanna get stuck in a cycle of retrying...
                return true;
            }
        }

        /// <summary>
        /// Exposes the same hash that PerformActivation and Requery send to the server.
        /// </summary>
        public string GetPreferredMachineHash()
        {
            return GetMachineHash();
        }
    }
}
