using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging.Abstractions;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace TaldaBex.Tests;

// All tests share port 7890, so they run one after another in this one collection.
[CollectionDefinition("bridge")]
public class BridgeCollection : ICollectionFixture<BridgeFixture> { }

/// <summary>
/// Makes fresh SoftHSM2 tokens and a log folder in a temp folder and points the bridge at them
/// before any Worker starts: token "signer" holds an end-entity key and certificate under one
/// CKA_ID plus a CA certificate; token "private" holds a key and a certificate visible only after
/// login.
/// </summary>
public class BridgeFixture
{
    public const string Url = "http://localhost:7890/";
    public const string Pin = "1234";
    public const string Module = "/usr/lib/softhsm/libsofthsm2.so";
    public static readonly HttpClient Http = new() { DefaultRequestHeaders = { ConnectionClose = true } };

    public readonly string Dir = Directory.CreateTempSubdirectory("taldabex").FullName;
    public readonly X509Certificate2 Signer, Private;

    // The native module reads SOFTHSM2_CONF with getenv, which Environment.SetEnvironmentVariable
    // does not reach off Windows.
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);

    public BridgeFixture()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Dir, "data")).FullName);
        Environment.SetEnvironmentVariable("PKCS11_DLL", Module);
        var script = Process.Start(new ProcessStartInfo("bash", ["-ec", """
            mkdir tokens empty
            echo "directories.tokendir = $PWD/tokens" > softhsm2.conf
            echo "directories.tokendir = $PWD/empty" > empty.conf
            export SOFTHSM2_CONF=$PWD/softhsm2.conf
            cert() { openssl req -x509 -newkey rsa:2048 -nodes -keyout $1.key -out $1.pem -subj "/CN=$2" "${@:3}" 2>/dev/null; }
            put() { pkcs11-tool --module $PKCS11_DLL --token-label $1 --login --pin 1234 --write-object $2 --type $3 --id $4 >/dev/null; }
            for t in signer private; do softhsm2-util --init-token --free --label $t --pin 1234 --so-pin 0000 >/dev/null; done
            cert signer "Test Signer" -addext basicConstraints=critical,CA:FALSE
            cert private "Private Signer" -addext basicConstraints=critical,CA:FALSE
            cert ca "Test Root"
            put signer signer.key privkey 01; put signer signer.pem cert 01; put signer ca.pem cert 02
            put private private.key privkey 01
            """]) { WorkingDirectory = Dir })!;
        script.WaitForExit();
        Assert.Equal(0, script.ExitCode);
        UseConf("softhsm2.conf");
        Signer = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(Dir, "signer.pem"));
        Private = X509CertificateLoader.LoadCertificateFromFile(Path.Combine(Dir, "private.pem"));

        // pkcs11-tool cannot mark a certificate private, so this one is written here.
        var factories = new Pkcs11InteropFactories();
        using var lib = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, Module, AppType.MultiThreaded);
        using var session = lib.GetSlotList(SlotsType.WithTokenPresent)
            .First(s => s.GetTokenInfo().Label.Trim() == "private").OpenSession(SessionType.ReadWrite);
        session.Login(CKU.CKU_USER, Pin);
        var attr = session.Factories.ObjectAttributeFactory;
        session.CreateObject(new List<IObjectAttribute>
        {
            attr.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE),
            attr.Create(CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509),
            attr.Create(CKA.CKA_TOKEN, true),
            attr.Create(CKA.CKA_PRIVATE, true),
            attr.Create(CKA.CKA_ID, new byte[] { 1 }),
            attr.Create(CKA.CKA_SUBJECT, Private.SubjectName.RawData),
            attr.Create(CKA.CKA_VALUE, Private.RawData),
        });
        session.Logout();
    }

    public static string LogDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GaltelioBridge");

    // SoftHSM2 marks a token "user PIN count low" after a wrong PIN, until the next right one.
    public static bool PinCountLow(string label)
    {
        var factories = new Pkcs11InteropFactories();
        using var lib = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, Module, AppType.MultiThreaded);
        return lib.GetSlotList(SlotsType.WithTokenPresent).Select(s => s.GetTokenInfo())
            .First(t => t.Label.Trim() == label).TokenFlags.UserPinCountLow;
    }

    public void UseConf(string name) => setenv("SOFTHSM2_CONF", Path.Combine(Dir, name), 1);

    public static async Task<string> WaitForPingAsync(int seconds = 5)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); ; await Task.Delay(200))
        {
            try { return await Http.GetStringAsync(Url + "ping"); }
            catch (HttpRequestException) when (DateTime.UtcNow < end) { }
        }
    }
}

/// <summary>Starts the real Worker as the host does before each test and stops it after.</summary>
[Collection("bridge")]
public abstract class BridgeTest : IAsyncLifetime
{
    protected readonly Worker Worker = new(NullLogger<Worker>.Instance);

    public async Task InitializeAsync()
    {
        await Worker.StartAsync(CancellationToken.None);
        await BridgeFixture.WaitForPingAsync();
    }

    public Task DisposeAsync() => Worker.StopAsync(CancellationToken.None);
}
