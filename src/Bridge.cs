/*
 * Runs a local HTTP service on port 7890 that lists certificates held on PKCS#11 tokens and
 * produces detached CMS signatures over a hash the caller supplies. RunAsync accepts requests and
 * hands each one to Handle on its own task. Handle sets CORS headers and routes /ping, /tokens and
 * /sign. GetPkcs11Tokens walks every module path that exists and reads the certificates in each
 * slot. HandleSign picks one of those entries, has the token sign the hash of freshly built signed
 * attributes, and wraps the result with BuildPkcs7Cms. All PKCS#11 work goes through one
 * process-wide lock, and all logging goes through Log, which guards a shared file with a second
 * lock.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;

static class Bridge
{
    // PKCS#11 ONLY — no CSP ever loaded
    private static readonly string[] PKCS11_DLLS = new[]
    {
        @"C:\Windows\System32\CryptoIDA_pkcs11.dll",  // eMudhra
        @"C:\Windows\System32\eps2003csp11v2.dll",
        @"C:\Windows\System32\eps2003csp11.dll",
        @"C:\Windows\System32\WDCryptoki.dll",
        @"C:\Windows\System32\ngp11v211.dll",
        @"C:\Windows\System32\SignatureP11.dll",      // Capricorn
        Environment.GetEnvironmentVariable("PKCS11_DLL") ?? "",  // this machine's module, e.g. SoftHSM2
    };

    // Serialize all PKCS#11 calls — never parallel
    private static readonly object Pkcs11Lock = new();
    /// <summary>
    /// Guards the size check, rotation and append in Log so that concurrent handlers cannot
    /// interleave writes or rotate the file in the middle of an append.
    /// </summary>
    private static readonly object LogLock = new();

    // ── Serialise all PKCS#11 calls (only one active op at a time) ───────────
    // Prevents token conflicts when multiple requests arrive simultaneously
    private static T WithPkcs11<T>(Func<T> action)
    {
        // Waits up to 30 seconds for the token lock. A request still queued after that fails with
        // TimeoutException, which the callers' catch blocks turn into a 500 or SIGN_FAILED
        // response. The lock is held for the whole enumeration or signing, including loading and
        // unloading the library.
        if (!Monitor.TryEnter(Pkcs11Lock, TimeSpan.FromSeconds(30)))
            throw new TimeoutException("Token is busy, please try again.");
        // The finally block releases the lock even when the action throws, so a failing token call
        // cannot leave later requests waiting out the timeout.
        try { return action(); }
        finally { Monitor.Exit(Pkcs11Lock); }
    }

    // ── Entry point ───────────────────────────────────────────────────────────
    public static async Task RunAsync(CancellationToken token)
    {
        // Refuse to start if port already in use
        var busy = IPGlobalProperties.GetIPGlobalProperties()
                     .GetActiveTcpListeners().Any(p => p.Port == 7890);
        // The check runs before HttpListener.Start, so a port still held by another process shows
        // up as this message rather than as a listener exception; the supervision test looks for
        // this message in the log.
        if (busy)
            throw new InvalidOperationException("Port 7890 is already in use (old bridge process still running?)");

        Log("NEEDLYsign Bridge starting (PKCS#11 mode)...");
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://localhost:7890/");
        listener.Start();
        Log("Listening on http://localhost:7890");

        // Cancelling the token closes the listener, which makes a pending GetContextAsync throw.
        // The filtered catch below turns that into a clean exit from the loop. Errors from Close
        // are ignored because shutdown is already under way.
        using var reg = token.Register(() => { try { listener.Close(); } catch { } });

        // Counts consecutive accept failures; a successful accept resets the count to zero.
        int failures = 0;
        while (!token.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await listener.GetContextAsync();
                failures = 0;
            }
            catch when (token.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                Log($"Listener: {ex.Message}");
                // Retries only while the listener is still open. Failures 1 through 9 in a row
                // each wait 500 ms and loop again. The tenth consecutive failure, or any failure
                // after the listener has stopped listening, throws out of RunAsync.
                if (listener.IsListening && ++failures < 10)
                {
                    await Task.Delay(500);
                    continue;
                }
                throw new InvalidOperationException("HttpListener failed", ex);
            }
            // Each request runs on the thread pool without being awaited, so a slow signing call
            // does not stop the loop from accepting the next request. Exceptions are caught here
            // because nothing observes the discarded task.
            _ = Task.Run(async () =>
            {
                try { await Handle(ctx); }
                catch (Exception ex) { Log("Unhandled in Handle: " + ex.Message); }
            });
        }
        Log("Service stopped");
    }

    // ── Request handler ───────────────────────────────────────────────────────
    static async Task Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        try
        {
            var origin = req.Headers["Origin"] ?? "";
            // A missing or unparsable Origin leaves originUri null and originHost empty, which
            // matches neither branch below, so no CORS headers are sent.
            Uri.TryCreate(origin, UriKind.Absolute, out var originUri);
            var originHost = originUri?.Host ?? "";
            // CORS headers are added only for the two fixed HTTPS host names, or for localhost
            // over http or https on any port, and the request's own Origin is echoed back. Other
            // origins still get a normal response, just without these headers.
            if ((originUri?.Scheme == "https" && (originHost == "app.example" || originHost == "web.app.example")) ||
                (originHost == "localhost" && (originUri?.Scheme == "http" || originUri?.Scheme == "https")))
            {
                res.Headers["Access-Control-Allow-Origin"] = origin;
                res.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
                res.Headers["Access-Control-Allow-Headers"] = "Content-Type";
            }

            // Preflight requests end with 204 before routing, whatever the path. They carry the
            // CORS headers set above when the origin qualified.
            if (req.HttpMethod == "OPTIONS") { res.StatusCode = 204; res.Close(); return; }
            // The path is lowercased, so /PING and /Tokens route the same as their lowercase
            // forms; a missing Url falls back to /.
            var path = req.Url?.AbsolutePath.ToLower() ?? "/";
            // /ping requests are not logged, so repeated pings add nothing to the log file.
            if (path != "/ping") Log(req.HttpMethod + " " + path);

            switch (path)
            {
                case "/ping":
                    await WriteJson(res, new { status = "ok", version = "3.0-pkcs11" });
                    break;

                case "/tokens":
                    // Always PKCS#11 — never CSP
                    var p11tokens = GetPkcs11Tokens();
                    // slotIndex is the entry's position in the returned list, not a PKCS#11 value.
                    // Stub entries for tokens whose certificates need a login appear here with an
                    // empty certSerial and the token label as certName.
                    await WriteJson(res, p11tokens.Select((t, i) => new
                    {
                        slotIndex = i,
                        slotId = t.SlotId,
                        label = t.Label,
                        certName = t.CertName,
                        certSerial = t.CertSerial,
                        hasPrivateKey = true
                    }));
                    break;

                case "/sign":
                    await HandleSign(req, res);
                    break;

                default:
                    await WriteJson(res, new { error = "not found" }, 404);
                    break;
            }
        }
        catch (Exception ex)
        {
            Log("Handle error: " + ex.Message);
            // Any exception that escapes the routing becomes a 500 carrying the exception message,
            // for example the lock timeout from /tokens or from the token listing in /sign.
            try { await WriteJson(res, new { error = ex.Message }, 500); } catch { }
        }
    }

    // ── HandleSign ────────────────────────────────────────────────────────────
    static async Task HandleSign(HttpListenerRequest req, HttpListenerResponse res)
    {
        var body = await ReadBody(req);
        // An empty body reads as {} and so fails the hash check. A literal null body also gets
        // 400. A body that is not a flat JSON object of string values makes Deserialize throw, and
        // Handle reports that as 500.
        var doc = JsonSerializer.Deserialize<Dictionary<string, string>>(body);
        if (doc == null || !doc.ContainsKey("hash"))
        { await WriteJson(res, new { error = "hash required" }, 400); return; }

        // An absent or empty pin stops here with PIN_REQUIRED before any token is touched.
        var pin = doc.GetValueOrDefault("pin") ?? "";
        if (string.IsNullOrEmpty(pin))
        { await WriteJson(res, new { error = "PIN_REQUIRED", message = "PIN is required" }, 400); return; }

        // Certificates visible without login come first. The PIN goes to slots that show none
        // only when the wanted certificate is not among them, so it is not tried on unrelated
        // tokens.
        var tokens = GetPkcs11Tokens().Where(t => t.CertSerial != "").ToList();

        var serial = doc.GetValueOrDefault("certSerial") ?? "";
        // Example: with certSerial "0A" and only another certificate visible without login, no
        // listed serial matches, so the list is rebuilt with the PIN, which logs in only to slots
        // that showed no certificates. An empty serial matches any entry, so the login-free list
        // is kept whenever it holds at least one certificate.
        if (!tokens.Any(t => string.IsNullOrEmpty(serial) || t.CertSerial.Equals(serial, StringComparison.OrdinalIgnoreCase)))
            tokens = GetPkcs11Tokens(pin);
        // With a serial, the first entry whose serial matches, ignoring case, is chosen, and
        // otherwise the first entry in the list; with no serial, the first entry is chosen.
        var selected = string.IsNullOrEmpty(serial)
            ? tokens.FirstOrDefault()
            : tokens.FirstOrDefault(t => t.CertSerial.Equals(serial, StringComparison.OrdinalIgnoreCase))
              ?? tokens.FirstOrDefault();

        // This is null only when the final list is empty, for example when no module file exists
        // or no end-entity certificate was found even after login.
        if (selected == null)
        { await WriteJson(res, new { error = "CERT_NOT_FOUND" }, 404); return; }

        // Inside this try, a hash that is not valid hex (odd length or non-hex characters), or any
        // token or encoding failure, becomes a 400 SIGN_FAILED response with the exception
        // message.
        try
        {
            // hash = hex-encoded SHA-256 of the content
            byte[] hashBytes = Convert.FromHexString(doc["hash"]);

            // Build the signed attributes. Their DER encoding (a SET, tag 0x31)
            // is hashed and signed, and the same set goes into the SignerInfo.
            var signingTime = new DerUtcTime(DateTime.UtcNow);
            // The vector holds contentType, signingTime and messageDigest. messageDigest carries
            // the caller's hash bytes as given, so the signature binds the content only through
            // that hash. The signing time is taken per request, so two signatures over the same
            // hash differ.
            var attrs = new Asn1EncodableVector
            {
                new DerSequence(
                    new DerObjectIdentifier("1.2.840.113549.1.9.3"),        // contentType
                    new DerSet(new DerObjectIdentifier("1.2.840.113549.1.7.1"))
                ),
                new DerSequence(
                    new DerObjectIdentifier("1.2.840.113549.1.9.5"),        // signingTime
                    new DerSet(signingTime)
                ),
                new DerSequence(
                    new DerObjectIdentifier("1.2.840.113549.1.9.4"),        // messageDigest
                    new DerSet(new DerOctetString(hashBytes))
                )
            };
            // The same DerSet object is later passed to BuildPkcs7Cms, so the bytes hashed here
            // are exactly the signed attributes a verifier reads back from the SignerInfo.
            var signedAttrs = new DerSet(attrs);   // DER SET — tag 0x31
            byte[] signedAttrsDer = signedAttrs.GetEncoded("DER");

            // The token signs the SHA-256 of the DER-encoded signed attributes
            byte[] attrsHash;
            // This digest, not the client's hash, is what SignRawWithPkcs11 wraps in a DigestInfo
            // and the token signs.
            using (var sha = SHA256.Create())
                attrsHash = sha.ComputeHash(signedAttrsDer);

            // Uses the slot, key ID and module path recorded when the certificate was listed. This
            // call takes the PKCS#11 lock separately from the token listing above, so other
            // requests may use the token in between.
            byte[] rawSig = SignRawWithPkcs11(
                selected.SlotId, selected.KeyId, attrsHash, pin, selected.Dll);

            byte[] p7 = BuildPkcs7Cms(rawSig, signedAttrs, selected.CertBytes);

            // The certificate bytes read from the token are embedded in the CMS and are also
            // returned on their own as certChainB64.
            await WriteJson(res, new
            {
                signature = Convert.ToBase64String(p7),
                certName = selected.CertName,
                certSerial = selected.CertSerial,
                certChainB64 = Convert.ToBase64String(selected.CertBytes)
            });
        }
        catch (Exception ex)
        {
            Log("Sign error: " + ex.Message);
            await WriteJson(res, new { error = "SIGN_FAILED", message = ex.Message }, 400);
        }
    }

    // ── Build PKCS#7 CMS detached signature ──────────────────────────────────
    static byte[] BuildPkcs7Cms(byte[] rawRsaSig, DerSet signedAttrs, byte[] certDer)
    {
        // The DER bytes are parsed only to obtain the issuer name and serial number that identify
        // the signer in the SignerInfo.
        using var cert = new X509Certificate2(certDer);
        var bcCert = DotNetUtilities.FromX509Certificate(cert);

        var sha256 = new AlgorithmIdentifier(new DerObjectIdentifier("2.16.840.1.101.3.4.2.1"), DerNull.Instance);
        var rsaEnc = new AlgorithmIdentifier(new DerObjectIdentifier("1.2.840.113549.1.1.1"), DerNull.Instance);

        // The arguments follow the SignerInfo constructor's order: signer identifier, digest
        // algorithm, signed attributes, signature algorithm, then the token's raw signature. The
        // final null means there are no unsigned attributes.
        var signer = new SignerInfo(
            new SignerIdentifier(new IssuerAndSerialNumber(bcCert.IssuerDN, bcCert.SerialNumber)),
            sha256,
            signedAttrs,        // same SET whose hash the token signed
            rsaEnc,
            new DerOctetString(rawRsaSig),
            null);

        // Only the signer's own certificate is embedded; FromByteArray parses the token bytes into
        // an ASN.1 object so they can sit in the certificates set.
        var certSet = new Asn1EncodableVector
        {
            Asn1Object.FromByteArray(certDer)
        };

        // A ContentInfo with null content makes the signature detached: the output never carries
        // the document, only its hash inside messageDigest. Its OID equals the contentType
        // attribute value, as a verifier expects. The fourth argument, null, leaves out CRLs.
        var sd = new SignedData(
            new DerSet(new Asn1EncodableVector { sha256 }),
            new ContentInfo(new DerObjectIdentifier("1.2.840.113549.1.7.1"), null),  // detached
            new BerSet(certSet),
            null,
            new DerSet(new Asn1EncodableVector { signer.ToAsn1Object() }));

        // The SignedData is wrapped in an outer ContentInfo and DER-encoded; HandleSign returns
        // these bytes as base64.
        return new ContentInfo(new DerObjectIdentifier("1.2.840.113549.1.7.2"), sd)
               .GetEncoded("DER");
    }

    // ── Raw RSA sign via PKCS#11 ──────────────────────────────────────────────
    static byte[] SignRawWithPkcs11(ulong slotId, byte[] keyId, byte[] hashBytes, string pin, string dll)
    {
        // Serialize — prevents thread conflicts on same token
        return WithPkcs11(() => SignRawWithPkcs11Core(slotId, keyId, hashBytes, pin, dll));
    }

    /// <summary>
    /// Loads the module afresh for every signature and unloads it when lib is disposed, so no
    /// session or login state survives between requests.
    /// </summary>
    static byte[] SignRawWithPkcs11Core(ulong slotId, byte[] keyId, byte[] hashBytes, string pin, string dll)
    {
        var factories = new Pkcs11InteropFactories();
        using var lib = factories.Pkcs11LibraryFactory.LoadPkcs11Library(
            factories, dll, AppType.MultiThreaded);

        // The slot is looked up by ID among slots that have a token present; if the token was
        // removed after listing, signing fails with this message.
        var slot = lib.GetSlotList(SlotsType.WithTokenPresent)
                      .FirstOrDefault(s => s.SlotId == slotId)
                      ?? throw new Exception("Token slot not found.");

        using var session = slot.OpenSession(SessionType.ReadWrite);
        // Login sits before the try, so a wrong PIN throws straight out without a Logout call; the
        // session is still closed by its using declaration.
        session.Login(CKU.CKU_USER, pin);
        try
        {
            var searchAttrs = new List<IObjectAttribute>
            {
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS,        CKO.CKO_PRIVATE_KEY),
                session.Factories.ObjectAttributeFactory.Create(CKA.CKA_ID,          keyId),
            };
            // The private key is found by the CKA_ID copied from the certificate object, so it
            // depends on the key and the certificate sharing the same ID on the token. Only the
            // first match is fetched.
            session.FindObjectsInit(searchAttrs);
            var objs = session.FindObjects(1);
            session.FindObjectsFinal();
            if (objs.Count == 0) throw new Exception("Private key not found on token.");

            // DigestInfo wrapper for SHA-256: DER-encoded SEQUENCE { AlgorithmIdentifier(SHA-256), OCTET STRING(hash) }
            byte[] digestInfo = new byte[] {
                0x30, 0x31,
                0x30, 0x0d, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00,
                0x04, 0x20
            };
            // The fixed DigestInfo prefix is put before the 32-byte SHA-256 digest because
            // CKM_RSA_PKCS only applies PKCS#1 v1.5 padding. It neither hashes the input nor adds
            // the algorithm identifier itself.
            byte[] fullDigest = digestInfo.Concat(hashBytes).ToArray();

            // Raw RSA PKCS#1 v1.5 signature over the DigestInfo
            using (var mechanism = session.Factories.MechanismFactory.Create(CKM.CKM_RSA_PKCS))
                return session.Sign(mechanism, objs[0], fullDigest);
        }
        finally
        {
            // Logout errors are ignored so that they cannot hide the signature or the original
            // exception.
            try { session.Logout(); } catch { }
        }
    }

    // ── Get tokens ────────────────────────────────────────────────────────────
    static List<TokenInfo> GetPkcs11Tokens(string? pin = null)
    {
        // Public wrapper — serialises all PKCS#11 calls through the lock
        return WithPkcs11(() => GetPkcs11TokensCore(pin));
    }

    /// <summary>
    /// Builds one entry per usable end-entity certificate across every module path that exists,
    /// plus one stub per token whose certificates stay hidden when no PIN is given. Errors are
    /// caught per module and per slot, so a failing module or token only drops its own entries. An
    /// empty PKCS11_DLL variable gives an empty path, which File.Exists rejects.
    /// </summary>
    static List<TokenInfo> GetPkcs11TokensCore(string? pin)
    {
        var results = new List<TokenInfo>();
        foreach (var dll in PKCS11_DLLS)
        {
            if (!File.Exists(dll)) continue;
            try
            {
                var factories = new Pkcs11InteropFactories();
                using var lib = factories.Pkcs11LibraryFactory.LoadPkcs11Library(
                    factories, dll, AppType.MultiThreaded);
                // Each module is loaded and unloaded within this iteration, and only slots that
                // have a token present are visited.
                foreach (var slot in lib.GetSlotList(SlotsType.WithTokenPresent))
                {
                    try
                    {
                        var tokenInfo = slot.GetTokenInfo();
                        Log($"[{Path.GetFileName(dll)}] Slot: Label={tokenInfo.Label.Trim()}");

                        // Enumerate cert objects — read-only session, no login
                        using var session = slot.OpenSession(SessionType.ReadOnly);
                        var certAttrs = new List<IObjectAttribute>
                        {
                            session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)
                        };
                        session.FindObjectsInit(certAttrs);
                        // At most 10 certificate objects are read per slot, in a single search.
                        var certObjs = session.FindObjects(10);
                        session.FindObjectsFinal();
                        Log($"Found {certObjs.Count} cert objects (no login) on slot {slot.SlotId}");

                        // If not found without login, try with PIN login
                        if (certObjs.Count == 0 && !string.IsNullOrEmpty(pin))
                        {
                            Log($"Trying with PIN login for slot {slot.SlotId}...");
                            // This path runs only when nothing was visible without login and a PIN
                            // exists. On success it processes the logged-in results and skips the
                            // rest of the slot. A failed login, such as a wrong PIN, is only
                            // logged and falls through.
                            try
                            {
                                using var sessionRW = slot.OpenSession(SessionType.ReadWrite);
                                sessionRW.Login(CKU.CKU_USER, pin);
                                try
                                {
                                    var certAttrsRW = new List<IObjectAttribute>
                                    {
                                        sessionRW.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)
                                    };
                                    sessionRW.FindObjectsInit(certAttrsRW);
                                    var certObjsRW = sessionRW.FindObjects(10);
                                    sessionRW.FindObjectsFinal();
                                    Log($"Found {certObjsRW.Count} cert objects (with PIN login)");
                                    ProcessCertObjects(certObjsRW, sessionRW, slot, tokenInfo, dll, results);
                                }
                                finally { try { sessionRW.Logout(); } catch { } }
                                continue; // done — skip the default processing below
                            }
                            catch (Exception ex)
                            {
                                // After a failed login, certObjs is still empty and the PIN is
                                // non-empty, so the stub branch is skipped and ProcessCertObjects
                                // gets an empty list: the slot contributes nothing.
                                Log($"PIN login attempt failed: {ex.Message}");
                            }
                        }

                        // No certs and no PIN supplied — return a token stub.
                        if (certObjs.Count == 0 && string.IsNullOrEmpty(pin))
                        {
                            // Without a PIN, such a slot yields a stub whose certificate name is
                            // the token label and whose serial, certificate and key ID are empty;
                            // HandleSign filters these out by their empty serial.
                            Log($"No certs visible without PIN — returning token stub for {tokenInfo.Label.Trim()}");
                            results.Add(new TokenInfo(slot.SlotId, tokenInfo.Label.Trim(), tokenInfo.Label.Trim(), "", Array.Empty<byte>(), Array.Empty<byte>(), dll));
                            continue;
                        }

                        // Reached when certificates were seen without login; the read-only session
                        // is enough to read their attributes.
                        ProcessCertObjects(certObjs, session, slot, tokenInfo, dll, results);
                    }
                    catch (Exception ex) { Log("Slot error: " + ex.Message); }
                }
            }
            catch (Exception ex) { Log("PKCS11 init [" + Path.GetFileName(dll) + "]: " + ex.Message); }
        }
        return results;
    }

    // Helper to extract cert details from found cert objects
    static void ProcessCertObjects(
        IReadOnlyList<IObjectHandle> certObjs,
        ISession session,
        ISlot slot,
        ITokenInfo tokenInfo,
        string dll,
        List<TokenInfo> results)
    {
        foreach (var certObj in certObjs)
        {
            try
            {
                // The two attributes come back in the order requested, so attrs[0] is the
                // certificate DER and attrs[1] is its CKA_ID.
                var attrs = session.GetAttributeValue(certObj,
                    new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID });
                var certBytes = attrs[0].GetValueAsByteArray();
                Log($"Cert bytes length: {certBytes?.Length ?? 0}");
                // Objects with no value are skipped without adding an entry.
                if (certBytes == null || certBytes.Length == 0) continue;

                // Parse cert: get name, serial, and skip CA certs
                using var x509 = new X509Certificate2(certBytes);
                var certName = x509.GetNameInfo(X509NameType.SimpleName, false);
                var certSerial = x509.SerialNumber;
                // This CKA_ID is later used to find the matching private key for signing.
                var keyId = attrs[1].GetValueAsByteArray();
                Log($"Raw cert found: Name={certName} | Serial={certSerial}");

                // ── Skip CA certificates (Sub CA / Root CA) ───────────────────
                // A CA cert has Basic Constraints with cA=TRUE.
                // We can't sign with a CA cert — only end-entity certs work.
                bool isCaCert = false;
                // A Basic Constraints extension with cA set marks a CA certificate.
                foreach (var ext in x509.Extensions)
                {
                    if (ext is X509BasicConstraintsExtension bc && bc.CertificateAuthority)
                    { isCaCert = true; break; }
                }
                // Also check by common CA keywords as fallback
                if (!isCaCert && (
                    certName.Contains("Sub CA", StringComparison.OrdinalIgnoreCase) ||
                    certName.Contains(" CA for ", StringComparison.OrdinalIgnoreCase) ||
                    certName.EndsWith(" CA", StringComparison.OrdinalIgnoreCase) ||
                    certName.StartsWith("Capricorn", StringComparison.OrdinalIgnoreCase)))
                    isCaCert = true;

                // The name checks above also mark a certificate as CA; for example, a simple name
                // ending in " CA" or containing "Sub CA" is skipped even without Basic
                // Constraints. Skipped certificates produce no entry.
                if (isCaCert)
                { Log($"Skipping CA cert: {certName}"); continue; }

                Log($"Cert OK: {certName} | Serial={certSerial} | DLL={Path.GetFileName(dll)}");
                // One entry is added per certificate, so a token holding several end-entity
                // certificates is listed several times with the same slot ID.
                results.Add(new TokenInfo(
                    slot.SlotId,
                    tokenInfo.Label.Trim(),
                    certName,
                    certSerial,
                    certBytes,
                    keyId,
                    dll));
            }
            catch (Exception ex)
            {
                // A certificate that fails to parse or read is logged and skipped; the slot's
                // remaining objects are still processed.
                Log("Cert read ERROR: " + ex.Message);
            }
        }
    }

    // ── Logging ───────────────────────────────────────────────────────────────
    static void Log(string msg)
    {
        // Any file failure is swallowed so that a logging problem never breaks a request; the
        // console write below still runs.
        try
        {
            // The folder is created on every call, so logging keeps working even if the folder is
            // removed while the service runs.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GaltelioBridge");
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "bridge.log");

            lock (LogLock)
            {
                // Rotate if over 5 MB
                var fi = new FileInfo(path);
                // A file larger than 5,000,000 bytes is moved to bridge.old.log, replacing any
                // earlier one, so at most two log files exist. For example, a 5,000,001-byte log
                // rotates before the next line is written, while one of exactly 5,000,000 bytes
                // does not.
                if (fi.Exists && fi.Length > 5_000_000)
                    File.Move(path, Path.Combine(dir, "bridge.old.log"), overwrite: true);

                // Timestamps use local time, not UTC.
                File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}{Environment.NewLine}");
            }
        }
        catch { }
        // Also write to console for terminal mode
        try { Console.WriteLine(msg); } catch { }
    }

    // ── HTTP utils ────────────────────────────────────────────────────────────
    static async Task<string> ReadBody(HttpListenerRequest r)
    {
        // A zero Content-Length yields an empty JSON object. A length of -1 (unknown, as with
        // chunked bodies) still reads the stream.
        if (r.ContentLength64 == 0) return "{}";
        // The body is decoded with the encoding the request declares.
        using var reader = new StreamReader(r.InputStream, r.ContentEncoding);
        return await reader.ReadToEndAsync();
    }

    static async Task WriteJson(HttpListenerResponse r, object data, int status = 200)
    {
        // Failures while writing are logged and not rethrown, so a caller's own catch block never
        // sees them.
        try
        {
            r.StatusCode = status;
            r.ContentType = "application/json; charset=utf-8";
            // Camel-case naming only changes property names that start with a capital letter; the
            // anonymous objects passed here are already lowercase.
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions
            { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
            var buf = Encoding.UTF8.GetBytes(json);
            // Setting ContentLength64 before writing sends a fixed-length body, and closing the
            // output stream completes the response.
            r.ContentLength64 = buf.Length;
            await r.OutputStream.WriteAsync(buf);
            r.OutputStream.Close();
        }
        catch (Exception ex) { Log("WriteJson: " + ex.Message); }
    }
}
