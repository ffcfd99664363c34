/*
 * Each test gets its own temporary folder and a local StandInServer, which refuses every license
 * key. LicenseService instances are built against that server, against a port where nothing
 * listens, or with an empty address. The refusal must come back as NotFound and leave the plan
 * Free with no license file written. The other tests call the static parsers and checks directly,
 * with no network.
 */
using ApiServer;
using ScreenRecorder.Services.Licensing;
using Xunit;

namespace ScreenRecorder.Tests;

/// <summary>Licensing through the local stand-in of the licensing web app, which refuses every key.</summary>
public sealed class LicensingTests : IDisposable
{
    /// <summary>Nothing listens on port 1: a request there comes back Offline.</summary>
    const string DeadAddress = "http://127.0.0.1:1/";

    readonly string _dir = Directory.CreateTempSubdirectory("licensing").FullName;
    readonly StandInServer _server;

    public LicensingTests()
    {
        // The server hashes the installer as it starts, so the file has to exist before Start is
        // called.
        File.WriteAllText(Path.Combine(_dir, "setup.exe"), "installer");
        // Port 0 makes Start probe the loopback interface for a free port, so parallel test
        // classes don't collide.
        _server = StandInServer.Start(0, "1.0.0", Path.Combine(_dir, "setup.exe"));
    }

    public void Dispose()
    {
        // The server is closed before the folder is deleted, so nothing is still serving the
        // installer file when it goes.
        _server.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// The license store file sits in the per-test folder, which lets a test check whether
    /// activation wrote it. The device identity is fixed, so no hardware is read.
    /// </summary>
    LicenseService Service(string url) =>
        new(new LicenseClient(url, "recordangle"), new LicenseStore(Path.Combine(_dir, "license.dat")),
            () => new DeviceIdentity("a1b2c3", "test", "", "", "", "TEST-PC", "Windows 11 (22631)"));

    [Fact]
    public async Task ActivationIsRefusedAsNotFoundAndThePlanStaysFree()
    {
        var service = Service(_server.Address);
        // The key has spaces around it, yet the outcome is NotFound and not IncompleteKey, so the
        // padding does not make a full key look short.
        var result = await service.ActivateAsync(" ABCD-EFGH-JKLM-NPQR ");

        // The server only sends "License key not found."; the sentence checked here is the
        // service's own wording for that refusal.
        Assert.Equal(ActivationOutcome.NotFound, result.Outcome);
        Assert.Equal("That license key was not found. Check it against your purchase email.", result.Message);
        Assert.Equal(Plan.Free, service.Plan);
        Assert.Null(service.Record);
        // A refused key leaves no license file behind.
        Assert.False(File.Exists(Path.Combine(_dir, "license.dat")));
    }

    [Fact]
    public async Task AShortKeyAndAMissingAddressAreAnsweredWithoutARequest()
    {
        // Three groups fail as IncompleteKey even against the dead address, and an empty address
        // gives NotConfigured. Only the full key at the dead address gets as far as a request,
        // which fails as Offline.
        Assert.Equal(ActivationOutcome.IncompleteKey, (await Service(DeadAddress).ActivateAsync("ABCD-EFGH-JKLM")).Outcome);
        Assert.Equal(ActivationOutcome.NotConfigured, (await Service("").ActivateAsync("ABCD-EFGH-JKLM-NPQR")).Outcome);
        Assert.Equal(ActivationOutcome.Offline, (await Service(DeadAddress).ActivateAsync("ABCD-EFGH-JKLM-NPQR")).Outcome);
    }

    /// <summary>
    /// The message match ignores case and needs no found flag, and expired arrives as a string. A
    /// non-empty devices list, or an active_count of "3" against max_devices 3, counts as full. A
    /// message that matches nothing falls back to Refused.
    /// </summary>
    [Theory]
    [InlineData("""{"found":false,"message":"bad"}""", ActivationOutcome.NotFound)]
    [InlineData("""{"message":"License key Not Found"}""", ActivationOutcome.NotFound)]
    [InlineData("""{"message":"This key is not valid for this product"}""", ActivationOutcome.WrongProduct)]
    [InlineData("""{"expired":"1"}""", ActivationOutcome.Expired)]
    [InlineData("""{"status":"refunded"}""", ActivationOutcome.Revoked)]
    [InlineData("""{"devices":[{"name":"OFFICE-PC"}]}""", ActivationOutcome.SlotsFull)]
    [InlineData("""{"active_count":"3","max_devices":3}""", ActivationOutcome.SlotsFull)]
    [InlineData("""{"message":"Try again tomorrow"}""", ActivationOutcome.Refused)]
    public void ClassifyTellsEachRefusalApart(string json, ActivationOutcome expected) =>
        Assert.Equal(expected, LicenseService.Classify(LicenseAnswer.Parse(json)).Outcome);

    [Fact]
    public void ParseReadsFlagsSentAsStringsAndNumbers()
    {
        // "1", "true", "True", 2 and 1 all read as true, and seat_moved is read into Rebound.
        var on = LicenseAnswer.Parse("""{"success":"1","valid":"true","found":2,"device_match":"True","seat_moved":1}""");
        Assert.True(on.Success && on.Valid && on.Found == true && on.DeviceMatch == true && on.Rebound);

        // "0", 0 and "false" read as false, and so does "yes". A found of 0 becomes false rather
        // than null, while an explicit null device_match stays null.
        var off = LicenseAnswer.Parse("""{"success":"0","valid":"yes","found":0,"expired":"false","device_match":null}""");
        Assert.False(off.Success || off.Valid || off.Expired || off.IsAccepted);
        Assert.Equal(false, off.Found);
        Assert.Null(off.DeviceMatch);
    }

    [Fact]
    public void SmbiosParseReadsTheSystemAndBoardStructures()
    {
        byte[] system = [1, 27, 0, 0, 1, 0, 0, 2, .. Enumerable.Range(0, 16).Select(i => (byte)i), 6, 0, 0];
        byte[] board = [2, 8, 1, 0, 1, 2, 0, 3];
        byte[] table =
        [
            .. system, .. "Maker\0SYS-42\0\0"u8,
            .. board, .. "Board Co\0B450\0BRD-7\0\0"u8,
            127, 4, 2, 0, 0, 0,
            1, 27, 0, 0, // after the end: never read
        ];

        // SmbiosInfo is compared by value, so the UUID, serial, maker, product and board serial
        // must all match.
        Assert.Equal(new SmbiosInfo("03020100-0504-0706-0809-0a0b0c0d0e0f", "SYS-42", "Board Co", "B450", "BRD-7"),
            SmbiosReader.Parse(table));
    }

    /// <summary>
    /// Only the first UUID is accepted; the all-F, repeated-digit and truncated ones are refused.
    /// </summary>
    [Theory]
    [InlineData("4c4c4544-0042-3510-8052-b4c04f4e3732", true)]
    [InlineData("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", false)]
    [InlineData("03000200-0400-0500-0006-000700080009", false)]
    [InlineData("22222222-2222-2222-2222-222222222222", false)]
    [InlineData("4c4c4544-0042-3510-8052", false)]
    public void UsableUuid(string uuid, bool usable) => Assert.Equal(usable, DeviceIdentity.IsUsableUuid(uuid));

    /// <summary>
    /// Only the first text is accepted; the padded "Default string" is refused as well as the
    /// unpadded placeholders.
    /// </summary>
    [Theory]
    [InlineData("PF2XK9QA", true)]
    [InlineData("To Be Filled By O.E.M.", false)]
    [InlineData(" Default string ", false)]
    [InlineData("00000000", false)]
    [InlineData("ab ", false)]
    public void UsableText(string text, bool usable) => Assert.Equal(usable, DeviceIdentity.IsUsableText(text));
}
