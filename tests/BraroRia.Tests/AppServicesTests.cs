/*
 * Covers localization, signed update feed handling, update host checks and dark-mode color
 * mapping. Each test calls the app-services members directly. The update tests sign a feed with a
 * fresh RSA key through Feed and Release. They then expect Verify either to accept the feed or to
 * throw InvalidDataException with a fixed message. The localization test changes a shared static
 * language and restores English in its finally block, so later tests comparing texts start from
 * English.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BraroRia.AppServices;

namespace BraroRia.Tests;

public class AppServicesTests
{
    [Fact]
    public void ChosenLanguageTranslatesAndExplanationsKeepEvidence()
    {
        // The try/finally matters because SetLanguage changes static state seen by every test in
        // the run, and leaving another language set would change the texts other tests compare.
        try
        {
            // The short code "zh" is expected to resolve to the listed code "zh-Hans".
            AppLocalizer.SetLanguage("zh", false);
            Assert.Equal("zh-Hans", AppLocalizer.Code);
            Assert.Equal("矿机列表", AppLocalizer.T("Miner list"));
            // A key with no catalogue entry comes back unchanged, not empty.
            Assert.Equal("Not in the catalogue", AppLocalizer.T("Not in the catalogue"));
            // Explanation translates the heading line but keeps the indented evidence line exactly
            // as written.
            Assert.Equal("状态\n  Line 3: Status", AppLocalizer.Explanation("Status\n  Line 3: Status"));
            AppLocalizer.SetLanguage("zh-Hant", false);
            Assert.Equal("礦機列表", AppLocalizer.T("Miner list"));
            AppLocalizer.SetLanguage("ar", false);
            // Arabic is expected to set IsRtl.
            Assert.True(AppLocalizer.IsRtl);
            Assert.Equal("قائمة أجهزة التعدين", AppLocalizer.T("Miner list"));
            AppLocalizer.SetLanguage("de", false);
            Assert.Equal("Minerliste", AppLocalizer.T("Miner list"));
            // Every listed language has a row with a text for every label.
            Assert.All(AppLocalizer.Languages, l => Assert.Equal(AppLocalizer.Packs["en"].Count, AppLocalizer.Packs[l.Code].Values.Count(v => v.Length > 0)));
            // A null key gives an empty string instead of an exception.
            Assert.Equal("", AppLocalizer.T(null));
        }
        finally { AppLocalizer.SetLanguage("en", false); }
        // NormalizeCode is checked outside the try as a pure mapping: a regional tag falls back to
        // its base language, and an unknown tag falls back to English.
        Assert.Equal("de", AppLocalizer.NormalizeCode("de-AT"));
        Assert.Equal("en", AppLocalizer.NormalizeCode("xx-unknown"));
    }

    [Fact]
    public async Task FeedCheckReportsThatItCouldNotCheckWithoutTheKey()
    {
        // The reply has the shape of a signed envelope, but Verify without a key throws "Missing
        // update verification key.", so CheckAsync is expected to end as a failed check rather
        // than as up to date.
        var fake = new Fake((_, _) => Fake.Reply("{\"Payload\":\"e30=\",\"Signature\":\"AA==\"}"));
        // The service takes an HttpClient factory, so the fake handler sees every request, and a
        // fresh temporary folder for its own files.
        var service = new UpdateService(() => new HttpClient(fake), Directory.CreateTempSubdirectory().FullName);
        await service.CheckAsync(true);
        Assert.False(service.LastCheckSucceeded);
        Assert.StartsWith("Could not check for updates.", service.StatusFor("linux-x64", "1.2.1"));
        // Exactly one GET to the feed path is made, and nothing else is requested after the feed
        // fails.
        Assert.Equal(["GET /app/update-feed.json"], fake.Requests);
        var missing = Assert.Throws<InvalidDataException>(() => UpdateService.Verify(Encoding.UTF8.GetBytes("{\"Payload\":\"e30=\",\"Signature\":\"AA==\"}")));
        Assert.Equal("Missing update verification key.", missing.Message);
        // With no verified feed there is no newer release, and the installed notes fall back to
        // ReleaseHighlights for that runtime and version.
        Assert.Null(service.NewRelease("linux-x64", "1.2.1"));
        Assert.Equal(ReleaseHighlights.For("linux-x64", "1.2.1"), service.InstalledReleaseNotes("linux-x64", "1.2.1"));
    }

    /// <summary>A feed signed with the test's own key.</summary>
    static byte[] Feed(RSA key, UpdateFeed feed, Func<byte[], byte[]>? tamper = null)
    {
        // The signature below covers these exact serialized bytes.
        var payload = JsonSerializer.SerializeToUtf8Bytes(feed);
        var signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The tamper function alters the payload after signing, so a tampered feed carries a
        // signature made over the original bytes.
        return JsonSerializer.SerializeToUtf8Bytes(new SignedFeed(Convert.ToBase64String((tamper ?? (p => p))(payload)), Convert.ToBase64String(signature)));
    }
    /// <summary>
    /// The defaults form a valid release: an https vendor URL, a 64-character hash string and a
    /// positive size. Each refusal case below overrides one of these.
    /// </summary>
    static ReleaseInfo Release(string url = "https://appvendor.example/app/BraroRia-1.3.0.zip", string sha = "", long size = 1000) =>
        new("1.3.0", url, sha.Length > 0 ? sha : new string('a', 64), size, "Notes");

    [Fact]
    public void FeedsAreRefusedUnlessSignedAndWellFormed()
    {
        using var key = RSA.Create(2048);
        // Releases are keyed by their index as p0, p1 and so on, with schema version 1 and the
        // current time, which are the values Verify accepts.
        UpdateFeed With(params ReleaseInfo[] releases) => new(1, DateTimeOffset.UtcNow, releases.Select((r, i) => ("p" + i, r)).ToDictionary(p => p.Item1, p => p.r), []);
        // On the happy path the feed's own key verifies it, and the release comes back under key
        // p0.
        Assert.Equal("1.3.0", UpdateService.Verify(Feed(key, With(Release())), key).Releases["p0"].Version);
        string Refusal(byte[] feed) => Assert.Throws<InvalidDataException>(() => UpdateService.Verify(feed, key)).Message;
        // Replacing the version inside the payload after signing must fail the signature check
        // rather than parse as 9.9.9.
        Assert.Equal("The update signature could not be verified.", Refusal(Feed(key, With(Release()), p => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(p).Replace("1.3.0", "9.9.9")))));
        using var other = RSA.Create(2048);
        // A valid signature made with a different key is refused with the same message.
        Assert.Equal("The update signature could not be verified.", Refusal(Feed(other, With(Release()))));
        // Each of the next three cases breaks one field of a correctly signed release: a plain
        // http URL, a three-character hash, and a size of zero.
        Assert.Equal("Invalid release information.", Refusal(Feed(key, With(Release(url: "http://appvendor.example/app/x.zip")))));
        Assert.Equal("Invalid release information.", Refusal(Feed(key, With(Release(sha: "xyz")))));
        Assert.Equal("Invalid release information.", Refusal(Feed(key, With(Release(size: 0)))));
        // Both an unknown schema version and a publication time two days ahead are reported as an
        // unsupported feed.
        Assert.Equal("Unsupported update feed.", Refusal(Feed(key, With(Release()) with { SchemaVersion = 2 })));
        Assert.Equal("Unsupported update feed.", Refusal(Feed(key, With(Release()) with { PublishedAt = DateTimeOffset.UtcNow.AddDays(2) })));
        // 262145 bytes is 256 × 1024 + 1, one byte over the limit. The message shows that the size
        // is checked before any attempt to parse.
        Assert.Equal("Update feed is too large.", Refusal(new byte[262145]));
    }

    [Fact]
    public void OnlyTheVendorsHttpsHostsAreTrusted()
    {
        // Only the https vendor host on the default port passes. Plain http, an explicit port,
        // user info in the URL, and a longer host that merely starts with the vendor name are all
        // refused.
        Assert.True(UpdateService.Allowed(new Uri("https://appvendor.example/app/x.zip")));
        Assert.False(UpdateService.Allowed(new Uri("http://appvendor.example/app/x.zip")));
        Assert.False(UpdateService.Allowed(new Uri("https://appvendor.example:8443/x")));
        Assert.False(UpdateService.Allowed(new Uri("https://user@appvendor.example/x")));
        Assert.False(UpdateService.Allowed(new Uri("https://appvendor.example.evil/x")));
    }

    [Fact]
    public void DarkModeInvertsOnlyLightSurfacesAndDarkText()
    {
        // For a background in dark mode 0xFFFFFFFF becomes 0xFF000000, and when the dark flag is
        // false it is returned unchanged.
        Assert.Equal(0xFF000000u, ThemeColors.Map(0xFFFFFFFF, ColorRole.Background, true));
        Assert.Equal(0xFFFFFFFFu, ThemeColors.Map(0xFFFFFFFF, ColorRole.Background, false));
        // 0xFF0A58CA stays unchanged as a dark-mode background, so not every background value is
        // replaced.
        Assert.Equal(0xFF0A58CAu, ThemeColors.Map(0xFF0A58CA, ColorRole.Background, true));
        // A foreground 0xFF111111 becomes 0xFFEEEEEE: each of the three low bytes goes from 0x11
        // to 0xEE, which is 0xFF − 0x11.
        Assert.Equal(0xFFEEEEEEu, ThemeColors.Map(0xFF111111, ColorRole.Foreground, true));
        // With a top byte of 0x00, the value is returned unchanged even in dark mode.
        Assert.Equal(0x00FFFFFFu, ThemeColors.Map(0x00FFFFFF, ColorRole.Border, true));
    }
}
