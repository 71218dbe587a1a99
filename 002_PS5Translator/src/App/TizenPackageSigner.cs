/*
 * Builds and checks ZIP packages signed twice over with RSA XML signatures. BuildSignedArchive
 * normalizes and sorts the payload paths. It signs them with the author key, then signs that
 * signature document plus the payload with the distributor key. It writes both signature entries
 * ahead of the sorted payload. VerifyArchive reads an archive back, requires that same entry
 * order, and runs VerifySignatureXml on each signature document. SignForDevice picks the hash for
 * a device and feeds a generated bundle into BuildSignedArchive. The signing and checking paths
 * share the looked-up XML fragments, so changing a fragment on one side breaks the other.
 */
namespace App {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Xml.Linq;
    using PS5Translator.Core.TvPackaging;
    using Support;
    
    /// <summary>
    /// Stateless; every method works only on its arguments, so calls need no particular order and
    /// share no data.
    /// </summary>
    public static class TizenPackageSigner {
        
        /// <summary>
        /// Returns the bytes of a complete ZIP. The two signature documents are chained: the
        /// distributor signature digests the exact author signature bytes. Any change to the
        /// payload therefore invalidates both signatures.
        /// </summary>
        public static byte[] BuildSignedArchive(IReadOnlyDictionary<string, byte[]> outputFiles, X509Certificate2 authorKeyPair, IReadOnlyList<X509Certificate2> authorCertificates, X509Certificate2 distributorKeyPair, IReadOnlyList<X509Certificate2> distributorCertificates, TizenSignatureAlgorithm signatureAlgorithm = TizenSignatureAlgorithm.Sha256) {
            KeyValuePair<string, byte[]> kvp;
            string canon;
            List<KeyValuePair<string, byte[]>> files = new List<KeyValuePair<string, byte[]>>();
            // Ordinal ordering fixes the reference order in both signatures and the entry order in
            // the archive. For example, "B.txt" sorts before "a.txt" because uppercase letters
            // have lower code points.
            SortedDictionary<string, byte[]> sorted = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            using (IEnumerator<KeyValuePair<string, byte[]>> enumerator = outputFiles.GetEnumerator()) {
                while (enumerator.MoveNext()) {
                    kvp = enumerator.Current;
                    // Backslashes become slashes and leading slashes are dropped, so
                    // "\\res\\a.png" becomes "res/a.png". If two input keys normalize to the same
                    // path, the value enumerated later replaces the earlier one.
                    canon = kvp.Key.Replace('\\', '/').TrimStart('/');
                    // Caller entries that use either reserved signature name (compared
                    // case-insensitively) are dropped, so they cannot collide with the signature
                    // entries this method generates.
                    if (canon.Equals(HashHelper.LookupString(884, 28634, 20, -1961236421), StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }
                    if (canon.Equals(HashHelper.LookupString(885, 28654, 14, -278129893), StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }
                    // Blank keys and keys ending in '/' are treated as directories and are not
                    // stored or signed.
                    if (!string.IsNullOrWhiteSpace(canon) && !canon.EndsWith('/')) {
                        sorted[canon] = kvp.Value;
                    }
                }
            }
            foreach (KeyValuePair<string, byte[]> entry in sorted) {
                files.Add(entry);
            }
            // The author signature covers only the payload files, using the first signature id and
            // role pair.
            byte[] signatureXml = Encoding.UTF8.GetBytes(ComputeSignatureXmlContent(files, authorKeyPair, authorCertificates, HashHelper.LookupString(886, 28668, 15, -2027721435), HashHelper.LookupString(887, 28683, 47, -1505842597), signatureAlgorithm));
            // The author signature is put first, under the first reserved name, in the list the
            // distributor signs. This makes the second signature depend on the first.
            List<KeyValuePair<string, byte[]>> signatureFileSet = new List<KeyValuePair<string, byte[]>>(files.Count + 1) { new KeyValuePair<string, byte[]>(HashHelper.LookupString(884, 28634, 20, -1961236421), signatureXml) };
            signatureFileSet.AddRange(files);
            // The distributor signature uses its own key, certificate chain, id and role, but the
            // same hash algorithm as the author signature.
            byte[] signatureXmlBytes = Encoding.UTF8.GetBytes(ComputeSignatureXmlContent(signatureFileSet, distributorKeyPair, distributorCertificates, HashHelper.LookupString(888, 28730, 20, -22117567), HashHelper.LookupString(889, 28750, 52, -915486461), signatureAlgorithm));
            MemoryStream ms;
            using (ms = new MemoryStream()) {
                // leaveOpen is true so the MemoryStream survives disposal of the archive.
                // Disposing the archive writes the ZIP central directory, which is why ToArray
                // runs only after this block closes.
                using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Create, true)) {
                    AddEntry(archive, HashHelper.LookupString(884, 28634, 20, -1961236421), signatureXml);
                    AddEntry(archive, HashHelper.LookupString(885, 28654, 14, -278129893), signatureXmlBytes);
                    foreach (KeyValuePair<string, byte[]> file in files) {
                        AddEntry(archive, file.Key, file.Value);
                    }
                }
                // Entry order in the output is the author signature, then the distributor
                // signature, then the payload in ordinal order. VerifyArchive depends on the first
                // two positions.
                return ms.ToArray();
            }
        }
        
        /// <summary>
        /// Returns true only if the entry order is right and both signature documents verify.
        /// Otherwise error holds the looked-up message for the first check that failed. A malformed
        /// ZIP throws instead of returning false.
        /// </summary>
        public static bool VerifyArchive(byte[] packageBytes, out string error) {
            byte[] authorSigBytes;
            byte[] distributorSigBytes;
            error = null;
            // Every entry is read into memory and keyed by its exact FullName. A duplicate name
            // overwrites the stored bytes, but names keeps every occurrence, so positions still
            // reflect the raw archive order.
            Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            List<string> names = new List<string>();
            using (MemoryStream ms = new MemoryStream(packageBytes)) {
                using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Read)) {
                    foreach (ZipArchiveEntry entry in archive.Entries) {
                        using (Stream es = entry.Open()) {
                            using (MemoryStream entryMs = new MemoryStream()) {
                                es.CopyTo(entryMs);
                                entries[entry.FullName] = entryMs.ToArray();
                                names.Add(entry.FullName);
                            }
                        }
                    }
                }
            }
            // An archive with fewer than two entries, or whose first entry is not the author
            // signature, fails with the same message used for a wrong second entry.
            if (names.Count < 2 || (names[0] != HashHelper.LookupString(884, 28634, 20, -1961236421))) {
                error = HashHelper.LookupString(890, 28802, 95, -430318789);
                return false;
            }
            if ((names[1] != HashHelper.LookupString(885, 28654, 14, -278129893))) {
                error = HashHelper.LookupString(890, 28802, 95, -430318789);
                return false;
            }
            // This lookup is a separate guard. The position checks compare names, while this step
            // fetches the bytes the two verifications need.
            if (!entries.TryGetValue(HashHelper.LookupString(884, 28634, 20, -1961236421), out authorSigBytes) || !entries.TryGetValue(HashHelper.LookupString(885, 28654, 14, -278129893), out distributorSigBytes)) {
                error = HashHelper.LookupString(891, 28897, 34, -345812403);
                return false;
            }
            // The author signature is checked first. Its own entry name is passed so it cannot
            // count itself as a payload reference.
            if (!VerifySignatureXml(authorSigBytes, entries, HashHelper.LookupString(884, 28634, 20, -1961236421), HashHelper.LookupString(886, 28668, 15, -2027721435), HashHelper.LookupString(887, 28683, 47, -1505842597), out error)) {
                return false;
            }
            // The distributor signature's references include the author signature entry, so
            // tampering with that file fails here as a digest mismatch.
            return VerifySignatureXml(distributorSigBytes, entries, HashHelper.LookupString(885, 28654, 14, -278129893), HashHelper.LookupString(888, 28730, 20, -22117567), HashHelper.LookupString(889, 28750, 52, -915486461), out error);
        }
        
        public static byte[] SignForDevice(TizenDeviceCapabilities device, int built, TizenCertificateBundle certificates, IEnumerable<string> extraSeedHosts = null) {
            // Legacy device versions get SHA-512 for both the bundle and the signatures; every
            // other version gets SHA-256.
            bool useSha512 = PackagingHelpers.IsLegacyVersion(device.ParsedVersion);
            TizenSignatureAlgorithm sigAlg = useSha512 ? TizenSignatureAlgorithm.Sha512 : TizenSignatureAlgorithm.Sha256;
            return BuildSignedArchive(SeedBundleBuilder.BuildBundle(built, extraSeedHosts, useSha512), certificates.AuthorCert, certificates.AuthorChain, certificates.DistributorCert, certificates.DistributorChain, sigAlg);
        }
        
        /// <summary>
        /// Each entry is compressed at CompressionLevel.Optimal. The stream is disposed before the
        /// next CreateEntry, which Create mode requires.
        /// </summary>
        private static void AddEntry(ZipArchive archive, string path, byte[] data) {
            using (Stream s = archive.CreateEntry(path, CompressionLevel.Optimal).Open()) {
                s.Write(data, 0, data.Length);
            }
        }
        
        /// <summary>
        /// Checks one signature document against the archive contents. The method is chosen from
        /// the document's signature method attribute. Every reference digest is compared, and the
        /// properties reference must be present with the expected transform. Finally the RSA
        /// signature over the rebuilt signed-info text is checked with the embedded certificate's
        /// public key. Invalid XML or base64 throws instead of returning false.
        /// </summary>
        private static bool VerifySignatureXml(byte[] sigBytes, IReadOnlyDictionary<string, byte[]> entries, string sigUri, string signatureId, string roleUri, out string error) {
            XElement ri;
            string uri;
            string dst;
            string transform;
            string digestValue;
            byte[] sd;
            error = null;
            XDocument doc = XDocument.Parse(Encoding.UTF8.GetString(sigBytes), LoadOptions.PreserveWhitespace);
            XNamespace ns = HashHelper.LookupString(892, 28931, 34, -348702953);
            XElement sigEl = doc.Root;
            if (sigEl == null) {
                error = HashHelper.LookupString(893, 28965, 19, -1553654137);
                return false;
            }
            XElement si = sigEl.Element(ns + HashHelper.LookupString(894, 28984, 10, -333967581));
            XElement sv = sigEl.Element(ns + HashHelper.LookupString(895, 28994, 14, -103344423));
            // kv is the first matching descendant anywhere under the root. That certificate
            // becomes the signer key, and any other certificates in the document are not used.
            XElement kv = sigEl.Descendants(ns + HashHelper.LookupString(896, 29008, 15, -488537745)).FirstOrDefault();
            if (((si == null) || ((sv == null) || (kv == null)))) {
                error = HashHelper.LookupString(897, 29023, 28, -1663227901);
                return false;
            }
            string sm = si.Element(ns + HashHelper.LookupString(898, 29051, 15, -812375259))?.Attribute(HashHelper.LookupString(899, 29066, 9, -404314965))?.Value;
            // SHA-512 is selected only when the attribute equals the SHA-512 method string that
            // ComputeSignatureXmlContent writes. Any other value, including a missing attribute,
            // falls back to SHA-256.
            TizenSignatureAlgorithm signatureAlgorithm = string.Equals(sm, HashHelper.LookupString(900, 29075, 49, -627648523), StringComparison.Ordinal) ? TizenSignatureAlgorithm.Sha512 : TizenSignatureAlgorithm.Sha256;
            // The expected properties digest is rebuilt from signatureId and roleUri. It is not
            // taken from the document, so edits to the embedded properties text are not what gets
            // compared.
            string propertiesDigest = ComputePropertiesDigest(signatureId, roleUri, signatureAlgorithm);
            bool foundSigRef = false;
            using (IEnumerator<XElement> enumerator = si.Elements(ns + HashHelper.LookupString(901, 29124, 9, -1512520449)).GetEnumerator()) {
                while (enumerator.MoveNext()) {
                    ri = enumerator.Current;
                    uri = ri.Attribute(HashHelper.LookupString(914, 29312, 3, -1795198109))?.Value ?? string.Empty;
                    transform = ri.Element(ns + HashHelper.LookupString(909, 29256, 10, -1089787623))?.Element(ns + HashHelper.LookupString(910, 29266, 9, -963241171))?.Attribute(HashHelper.LookupString(899, 29066, 9, -404314965))?.Value;
                    // TrimContent strips all whitespace, so a digest that has been split across
                    // lines still compares equal.
                    digestValue = TrimContent(ri.Element(ns + HashHelper.LookupString(912, 29280, 11, -181281531))?.Value);
                    // The special properties reference must carry exactly the expected transform
                    // algorithm and the recomputed digest. It is then skipped, so it is never
                    // looked up as a file.
                    if (uri == HashHelper.LookupString(911, 29275, 5, -669485689)) {
                        foundSigRef = true;
                        if (!string.Equals(transform, HashHelper.LookupString(904, 29161, 36, -926199155), StringComparison.Ordinal)) {
                            error = HashHelper.LookupString(902, 29133, 19, -1820360875) + sigUri + HashHelper.LookupString(903, 29152, 9, -1211369819) + HashHelper.LookupString(904, 29161, 36, -926199155) + HashHelper.LookupString(905, 29197, 7, -735124197) + transform + HashHelper.LookupString(906, 29204, 1, -1627099735);
                            return false;
                        }
                        if (!string.Equals(digestValue, propertiesDigest, StringComparison.Ordinal)) {
                            error = HashHelper.LookupString(907, 29205, 32, -2140239481) + sigUri;
                            return false;
                        }
                        continue;
                    }
                    // Reverses the per-segment escaping of EscapeUri. For example, "my%20file.png"
                    // maps back to the entry key "my file.png".
                    dst = Uri.UnescapeDataString(uri);
                    // A reference fails if it names a missing entry or the signature document
                    // itself. A self-reference could never hold a stable digest.
                    if (!entries.TryGetValue(dst, out sd) || dst == sigUri) {
                        error = HashHelper.LookupString(913, 29291, 21, -772594543) + dst;
                        return false;
                    }
                    // File digests are compared as ordinal base64 strings, so they must match the
                    // encoder's exact output.
                    if (!string.Equals(Convert.ToBase64String(HashBytes(sd, signatureAlgorithm)), digestValue, StringComparison.Ordinal)) {
                        error = HashHelper.LookupString(908, 29237, 19, -2022881695) + dst;
                        return false;
                    }
                }
            }
            // Without the properties reference the id and role are never bound, so the document is
            // rejected even if every file digest matched.
            if (!foundSigRef) {
                error = HashHelper.LookupString(915, 29315, 27, -1130760689) + sigUri;
                return false;
            }
            // The signer certificate comes from the document itself. Whitespace inside the wrapped
            // base64 is removed before decoding.
            X509Certificate2 signer = new X509Certificate2(Convert.FromBase64String(TrimContent(kv.Value)));
            try {
                using (RSA rsa = signer.GetRSAPublicKey()) {
                    if (rsa == null) {
                        error = HashHelper.LookupString(916, 29342, 33, -950497791);
                        return false;
                    }
                    // The signed text is rebuilt from parsed element values rather than taken from
                    // raw bytes. This means only the values CanonicalizeSignedInfo emits affect
                    // the result.
                    string canonicalData = CanonicalizeSignedInfo(si);
                    byte[] sig = Convert.FromBase64String(TrimContent(sv.Value));
                    // The verification hash follows the same method attribute that chose the
                    // digest algorithm, so the file digests and the RSA check never use different
                    // hashes.
                    HashAlgorithmName hashAlgorithmName = signatureAlgorithm == TizenSignatureAlgorithm.Sha512 ? HashAlgorithmName.SHA512 : HashAlgorithmName.SHA256;
                    bool vRes = rsa.VerifyData(Encoding.UTF8.GetBytes(canonicalData), sig, hashAlgorithmName, RSASignaturePadding.Pkcs1);
                    if (!vRes) {
                        error = HashHelper.LookupString(917, 29375, 4, -436429987) + hashAlgorithmName.Name + HashHelper.LookupString(918, 29379, 34, -2032068121) + sigUri;
                    }
                    return vRes;
                }
            }
            finally {
                // The certificate is disposed on every path, including the early return when it
                // has no RSA key.
                signer.Dispose();
            }
        }
        
        /// <summary>
        /// Builds a fixed properties text in which signatureId appears three times and roleUri
        /// once. Because the output is deterministic, signing and verifying can each rebuild it and
        /// get the same digest.
        /// </summary>
        private static string BuildSignatureProperties(string signatureId, string roleUri) {
            return string.Concat(new string[] {
                HashHelper.LookupString(919, 29413, 15, -268507803),
                HashHelper.LookupString(892, 28931, 34, -348702953),
                HashHelper.LookupString(931, 29810, 6, -1739688071),
                HashHelper.LookupString(933, 29847, 4, -833785759),
                HashHelper.LookupString(920, 29428, 2, -764878281),
                HashHelper.LookupString(925, 29581, 32, -608867279),
                HashHelper.LookupString(926, 29613, 41, -1387275871),
                HashHelper.LookupString(920, 29428, 2, -764878281),
                HashHelper.LookupString(921, 29430, 41, -1519726331),
                signatureId,
                HashHelper.LookupString(934, 29851, 20, -1562126613),
                HashHelper.LookupString(927, 29654, 43, -892641163),
                HashHelper.LookupString(928, 29697, 36, -1952068459),
                HashHelper.LookupString(923, 29488, 38, -2103379001),
                signatureId,
                HashHelper.LookupString(922, 29471, 17, -1449491481),
                roleUri,
                HashHelper.LookupString(929, 29733, 33, -585252635),
                HashHelper.LookupString(930, 29766, 44, -100700617),
                signatureId,
                HashHelper.LookupString(924, 29526, 55, -1959052199),
                HashHelper.LookupString(932, 29816, 31, -1187840525)
            });
        }
        
        /// <summary>
        /// Must stay byte-for-byte equal to the digest computed inside ComputeSignatureXmlContent.
        /// Verification compares against this value.
        /// </summary>
        private static string ComputePropertiesDigest(string signatureId, string roleUri, TizenSignatureAlgorithm alg) {
            return Convert.ToBase64String(HashBytes(Encoding.UTF8.GetBytes(BuildSignatureProperties(signatureId, roleUri)), alg));
        }
        
        /// <summary>
        /// Any value other than Sha512 hashes with SHA-256.
        /// </summary>
        private static byte[] HashBytes(byte[] data, TizenSignatureAlgorithm alg) {
            if (alg != TizenSignatureAlgorithm.Sha512) {
                return SHA256.HashData(data);
            }
            return SHA512.HashData(data);
        }
        
        /// <summary>
        /// Returns one signature document as a string. Per-file references are emitted in the given
        /// order, followed by the properties reference. The signed-info text is signed with the
        /// signer's RSA private key using PKCS#1 padding, and the certificates and properties are
        /// appended.
        /// </summary>
        private static string ComputeSignatureXmlContent(IReadOnlyList<KeyValuePair<string, byte[]>> files, X509Certificate2 signerCert, IReadOnlyList<X509Certificate2> extraCerts, string signatureId, string roleUri, TizenSignatureAlgorithm alg) {
            // The digest and signature method strings both switch on alg. VerifySignatureXml reads
            // the signature method back to choose its hash.
            string digestMethod = alg == TizenSignatureAlgorithm.Sha512 ? HashHelper.LookupString(936, 29910, 39, -2084239973) : HashHelper.LookupString(935, 29871, 39, -2035122707);
            string signatureMethod = alg == TizenSignatureAlgorithm.Sha512 ? HashHelper.LookupString(900, 29075, 49, -627648523) : HashHelper.LookupString(937, 29949, 49, -2097552141);
            HashAlgorithmName hashName = alg == TizenSignatureAlgorithm.Sha512 ? HashAlgorithmName.SHA512 : HashAlgorithmName.SHA256;
            string properties = BuildSignatureProperties(signatureId, roleUri);
            string propertiesDigest = Convert.ToBase64String(HashBytes(Encoding.UTF8.GetBytes(properties), alg));
            StringBuilder refs = new StringBuilder();
            foreach (KeyValuePair<string, byte[]> file in files) {
                string escaped = EscapeUri(file.Key);
                string digest = Convert.ToBase64String(HashBytes(file.Value, alg));
                // Each reference URI is the path escaped segment by segment, which keeps '/'
                // separators intact. The reference fragments match those CanonicalizeSignedInfo
                // re-emits when verifying.
                refs.Append(HashHelper.LookupString(938, 29998, 16, -495590855)).Append(escaped).Append(HashHelper.LookupString(920, 29428, 2, -764878281));
                refs.Append(HashHelper.LookupString(939, 30014, 25, -627259593)).Append(digestMethod).Append(HashHelper.LookupString(940, 30039, 17, -917916217));
                refs.Append(HashHelper.LookupString(941, 30056, 13, -1121734411)).Append(digest).Append(HashHelper.LookupString(942, 30069, 14, -309442263)).Append(HashHelper.LookupString(943, 30083, 12, -2017191463));
            }
            // The properties reference goes last and carries the digest of the unmodified
            // properties text.
            refs.Append(HashHelper.LookupString(947, 30147, 23, -393118481)).Append(HashHelper.LookupString(948, 30170, 97, -295707959));
            refs.Append(HashHelper.LookupString(939, 30014, 25, -627259593)).Append(digestMethod).Append(HashHelper.LookupString(940, 30039, 17, -917916217));
            refs.Append(HashHelper.LookupString(941, 30056, 13, -1121734411)).Append(propertiesDigest).Append(HashHelper.LookupString(942, 30069, 14, -309442263)).Append(HashHelper.LookupString(943, 30083, 12, -2017191463));
            string signedInfo = HashHelper.LookupString(944, 30095, 19, -1826642333)
                                + HashHelper.LookupString(892, 28931, 34, -348702953)
                                + HashHelper.LookupString(920, 29428, 2, -764878281)
                                + HashHelper.LookupString(949, 30267, 35, -210088949)
                                + HashHelper.LookupString(950, 30302, 39, -544048633)
                                + HashHelper.LookupString(951, 30341, 27, -1580279575)
                                + HashHelper.LookupString(952, 30368, 28, -415121037)
                                + signatureMethod
                                + HashHelper.LookupString(946, 30127, 20, -1668670989)
                                + refs.ToString()
                                + HashHelper.LookupString(945, 30114, 13, -448674381);
            // A certificate without an RSA private key throws InvalidOperationException here,
            // before any output is produced.
            using (RSA signerRsa = signerCert.GetRSAPrivateKey() ?? throw new InvalidOperationException(HashHelper.LookupString(953, 30396, 58, -346394849))) {
                string b64Final = Convert.ToBase64String(signerRsa.SignData(Encoding.UTF8.GetBytes(signedInfo), hashName, RSASignaturePadding.Pkcs1));
                StringBuilder report = new StringBuilder();
                // The thumbprint set is shared across the signer and the extra certificates, so a
                // certificate listed twice is emitted once.
                HashSet<string> thumbprints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                AppendCert(signerCert, true, report, thumbprints);
                foreach (X509Certificate2 cert in extraCerts) {
                    AppendCert(cert, false, report, thumbprints);
                }
                // Only the copy placed in the document has its opening fragment replaced. The
                // signature was computed over the unmodified signedInfo.
                string signatureMethodLine = signedInfo.Replace(HashHelper.LookupString(954, 30454, 55, -1218063691), HashHelper.LookupString(955, 30509, 12, -1530340327));
                string propertiesLine = properties.Replace(HashHelper.LookupString(956, 30521, 61, -32518023), HashHelper.LookupString(957, 30582, 18, -1791901235));
                // The pieces are concatenated in fixed order: opening tag with id, signed-info,
                // signature value, certificate block, then properties.
                string[] strArray = new string[] {
                    HashHelper.LookupString(958, 30600, 15, -1547809939) + signatureId + HashHelper.LookupString(959, 30615, 9, -779369165) + HashHelper.LookupString(892, 28931, 34, -348702953) + HashHelper.LookupString(920, 29428, 2, -764878281),
                    signatureMethodLine,
                    HashHelper.LookupString(960, 30624, 16, -1480664599),
                    b64Final,
                    HashHelper.LookupString(961, 30640, 17, -758374357),
                    HashHelper.LookupString(962, 30657, 19, -578144321) + report + HashHelper.LookupString(963, 30676, 21, -1859054749),
                    propertiesLine,
                    HashHelper.LookupString(964, 30697, 12, -624715093)
                };
                return string.Concat(strArray);
            }
        }
        
        /// <summary>
        /// Rebuilds the signed-info text from parsed elements. It uses the same looked-up
        /// fragments, in the same sequence, as ComputeSignatureXmlContent, so a document produced
        /// there reproduces the signed bytes. Child elements with unrecognized local names are
        /// skipped.
        /// </summary>
        private static string CanonicalizeSignedInfo(XElement signedInfo) {
            StringBuilder sb = new StringBuilder();
            sb.Append(HashHelper.LookupString(954, 30454, 55, -1218063691));
            // Children are emitted in document order, so reordered references yield different text
            // and the RSA check fails.
            foreach (XElement child in signedInfo.Elements()) {
                if (child.Name.LocalName == HashHelper.LookupString(965, 30709, 22, -1329995861)) {
                    sb.Append(HashHelper.LookupString(949, 30267, 35, -210088949)).Append(child.Attribute(HashHelper.LookupString(899, 29066, 9, -404314965))?.Value).Append(HashHelper.LookupString(951, 30341, 27, -1580279575));
                }
                else if (child.Name.LocalName == HashHelper.LookupString(898, 29051, 15, -812375259)) {
                    sb.Append(HashHelper.LookupString(952, 30368, 28, -415121037)).Append(child.Attribute(HashHelper.LookupString(899, 29066, 9, -404314965))?.Value).Append(HashHelper.LookupString(946, 30127, 20, -1668670989));
                }
                else if (child.Name.LocalName == HashHelper.LookupString(901, 29124, 9, -1512520449)) {
                    sb.Append(HashHelper.LookupString(938, 29998, 16, -495590855)).Append(child.Attribute(HashHelper.LookupString(914, 29312, 3, -1795198109))?.Value).Append(HashHelper.LookupString(920, 29428, 2, -764878281));
                    // Transforms are written only when present. This covers the properties
                    // reference, which carries a transform, while file references do not.
                    XElement transforms = child.Element(signedInfo.Name.Namespace + HashHelper.LookupString(909, 29256, 10, -1089787623));
                    if (transforms != null) {
                        sb.Append(HashHelper.LookupString(966, 30731, 12, -42804877));
                        foreach (XElement transform in transforms.Elements()) {
                            sb.Append(HashHelper.LookupString(967, 30743, 22, -1194839559)).Append(transform.Attribute(HashHelper.LookupString(899, 29066, 9, -404314965))?.Value).Append(HashHelper.LookupString(968, 30765, 14, -1077475297));
                        }
                        sb.Append(HashHelper.LookupString(969, 30779, 13, -1339341285));
                    }
                    XElement digestMethod = child.Element(signedInfo.Name.Namespace + HashHelper.LookupString(970, 30792, 12, -1239183327));
                    XElement digestValue = child.Element(signedInfo.Name.Namespace + HashHelper.LookupString(912, 29280, 11, -181281531));
                    sb.Append(HashHelper.LookupString(939, 30014, 25, -627259593)).Append(digestMethod?.Attribute(HashHelper.LookupString(899, 29066, 9, -404314965))?.Value).Append(HashHelper.LookupString(940, 30039, 17, -917916217));
                    sb.Append(HashHelper.LookupString(941, 30056, 13, -1121734411)).Append(digestValue?.Value).Append(HashHelper.LookupString(942, 30069, 14, -309442263));
                    sb.Append(HashHelper.LookupString(943, 30083, 12, -2017191463));
                }
            }
            sb.Append(HashHelper.LookupString(945, 30114, 13, -448674381));
            return sb.ToString();
        }
        
        /// <summary>
        /// Splits text into lines of at most 76 characters joined by '\n', and returns short or
        /// empty input unchanged. For example, a 200-character string becomes 76 + 76 + 48
        /// characters with two newlines.
        /// </summary>
        private static string WrapLines(string value) {
            if ((string.IsNullOrEmpty(value) || (value.Length <= 76))) {
                return value;
            }
            StringBuilder sb = new StringBuilder(value.Length + (value.Length / 76) + 4);
            // The capacity reserved above allows one newline per 76 characters plus a small
            // margin, so the builder does not need to grow.
            for (int i = 0; (i < value.Length); i += 76) {
                if ((i > 0)) {
                    sb.Append('\n');
                }
                int take = Math.Min(76, (value.Length - i));
                sb.Append(value, i, take);
            }
            return sb.ToString();
        }
        
        /// <summary>
        /// Removes every whitespace character, not just leading and trailing ones. This undoes
        /// WrapLines before base64 decoding. Null or empty input yields an empty string.
        /// </summary>
        private static string TrimContent(string raw) {
            if (string.IsNullOrEmpty(raw)) {
                return string.Empty;
            }
            StringBuilder trimmed = new StringBuilder(raw.Length);
            string source = raw;
            for (int i = 0; (i < source.Length); i++) {
                char c = source[i];
                if (!char.IsWhiteSpace(c)) {
                    trimmed.Append(c);
                }
            }
            return trimmed.ToString();
        }
        
        /// <summary>
        /// Escapes each segment separately, so "res/my file.png" becomes "res/my%20file.png".
        /// Uri.UnescapeDataString in VerifySignatureXml reverses this.
        /// </summary>
        private static string EscapeUri(string uri) => string.Join('/', uri.Split('/').Select(Uri.EscapeDataString));
        
        private static void AppendCert(X509Certificate2 cert, bool isSigner, StringBuilder report, HashSet<string> thumbprints) {
            // Extra certificates whose subject equals their issuer (self-signed roots) are left
            // out. The signer certificate is always considered.
            if ((!isSigner && string.Equals(cert.Subject, cert.Issuer, StringComparison.OrdinalIgnoreCase))) {
                return;
            }
            // Duplicate thumbprints are skipped. The signer is added first into an empty set, so
            // it is always emitted.
            if (!thumbprints.Add(cert.Thumbprint)) {
                return;
            }
            // The DER bytes are base64-encoded and wrapped at 76 characters per line, then
            // enclosed in the looked-up certificate fragments.
            string der = WrapLines(Convert.ToBase64String(cert.RawData));
            report.Append(HashHelper.LookupString(971, 30804, 18, -1480558487)).Append(der).Append(HashHelper.LookupString(972, 30822, 19, -1515379289));
        }
    }
}
