/*
 * Integration tests drive the bridge service over HTTP through the static Http client and Url,
 * listing tokens and posting sign requests, then checking results against certificates held by the
 * fixture. SignAsync posts each request body and returns the status with the parsed JSON. Verifies
 * rebuilds the returned CMS over chosen content and checks it against the returned certificate.
 * The error-path test switches the fixture to another config and restores softhsm2.conf in a
 * finally block, even if the request throws.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509;
using static TaldaBex.Tests.BridgeFixture;

namespace TaldaBex.Tests;

public class TokenTests(BridgeFixture fixture) : BridgeTest
{
    private static readonly byte[] Content = Encoding.UTF8.GetBytes("contract text");
    /// <summary>
    /// Requests carry only this uppercase hex SHA-256 digest, yet signatures are verified against
    /// Content itself.
    /// </summary>
    private static readonly string Hash = Convert.ToHexString(SHA256.HashData(Content));

    private static async Task<(HttpStatusCode, JsonElement)> SignAsync(object body)
    {
        var res = await Http.PostAsJsonAsync(Url + "sign", body);
        // The body is parsed whatever the status, so error responses must be JSON too.
        return (res.StatusCode, await res.Content.ReadFromJsonAsync<JsonElement>());
    }

    private static bool Verifies(JsonElement signed, byte[] content)
    {
        // The content is passed separately because the signature is detached and does not embed
        // it.
        var cms = new CmsSignedData(new CmsProcessableByteArray(content), Convert.FromBase64String(signed.GetProperty("signature").GetString()!));
        var cert = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(signed.GetProperty("certChainB64").GetString()!));
        // Single() throws unless there is exactly one signer; a digest mismatch can raise
        // CmsException, which becomes false so the wrong-content check can assert it.
        try { return cms.GetSignerInfos().GetSigners().Single().Verify(cert); }
        catch (CmsException) { return false; }
    }

    [Fact]
    public async Task Tokens_ListsEndEntityCert_LeavesCaOut_AndStubsPrivateToken()
    {
        var tokens = await Http.GetFromJsonAsync<JsonElement[]>(Url + "tokens");

        var signer = Assert.Single(tokens!, t => t.GetProperty("label").GetString() == "signer");
        Assert.Equal("Test Signer", signer.GetProperty("certName").GetString());
        Assert.Equal(fixture.Signer.SerialNumber, signer.GetProperty("certSerial").GetString());
        Assert.True(signer.GetProperty("slotId").GetUInt64() > 0);
        // slotIndex must equal the entry's position in the returned array.
        Assert.Equal(Array.IndexOf(tokens!, signer), signer.GetProperty("slotIndex").GetInt32());

        var stub = Assert.Single(tokens!, t => t.GetProperty("label").GetString() == "private");
        Assert.Equal("private", stub.GetProperty("certName").GetString());
        // A token without a readable certificate still appears, named by its label and with an
        // empty serial.
        Assert.Equal("", stub.GetProperty("certSerial").GetString());
        // Exactly two entries means the CA certificate adds no entry of its own.
        Assert.Equal(2, tokens!.Length);
    }

    [Fact]
    public async Task Sign_GivesDetachedCmsOverTheHashedContent()
    {
        var (status, signed) = await SignAsync(new { hash = Hash, pin = Pin, certSerial = fixture.Signer.SerialNumber });

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.True(Verifies(signed, Content));
        Assert.False(Verifies(signed, Encoding.UTF8.GetBytes("other text")));
        Assert.Equal("Test Signer", signed.GetProperty("certName").GetString());
        Assert.Equal(fixture.Signer.SerialNumber, signed.GetProperty("certSerial").GetString());
        Assert.Equal(fixture.Signer.RawData, Convert.FromBase64String(signed.GetProperty("certChainB64").GetString()!));
    }

    [Fact]
    public async Task Sign_FindsPrivateCertThroughPinLogin()
    {
        var (status, signed) = await SignAsync(new { hash = Hash, pin = Pin, certSerial = fixture.Private.SerialNumber });

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal(fixture.Private.SerialNumber, signed.GetProperty("certSerial").GetString());
        Assert.True(Verifies(signed, Content));
    }

    [Fact]
    public async Task Sign_ErrorPaths()
    {
        var (status, error) = await SignAsync(new { pin = Pin });
        // A body with a PIN but no hash fails on the hash, so the hash is checked first.
        Assert.Equal((HttpStatusCode.BadRequest, "hash required"), (status, error.GetProperty("error").GetString()));

        (status, error) = await SignAsync(new { hash = Hash });
        Assert.Equal((HttpStatusCode.BadRequest, "PIN_REQUIRED"), (status, error.GetProperty("error").GetString()));

        (status, error) = await SignAsync(new { hash = Hash, pin = "9999", certSerial = fixture.Signer.SerialNumber });
        Assert.Equal((HttpStatusCode.BadRequest, "SIGN_FAILED"), (status, error.GetProperty("error").GetString()));
        Assert.False(PinCountLow("private"));  // the PIN went to the chosen token alone

        // With this config no certificate is found, so a request without certSerial yields 404.
        fixture.UseConf("empty.conf");
        try { (status, error) = await SignAsync(new { hash = Hash, pin = Pin }); }
        finally { fixture.UseConf("softhsm2.conf"); }
        Assert.Equal((HttpStatusCode.NotFound, "CERT_NOT_FOUND"), (status, error.GetProperty("error").GetString()));
    }
}
