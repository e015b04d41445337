using System.Net;
using System.Text;
using BraroRia.AppServices;

namespace BraroRia.Tests;

public class AppServicesTests
{
    [Fact]
    public void ChosenLanguageTranslatesAndExplanationsKeepEvidence()
    {
        try
        {
            AppLocalizer.SetLanguage("zh", false);
            Assert.Equal("zh-Hans", AppLocalizer.Code);
            Assert.Equal("矿机列表", AppLocalizer.T("Miner list"));
            Assert.Equal("Not in the catalogue", AppLocalizer.T("Not in the catalogue"));
            Assert.Equal("状态\n  Line 3: Status", AppLocalizer.Explanation("Status\n  Line 3: Status"));
            AppLocalizer.SetLanguage("zh-Hant", false);
            Assert.Equal("礦機列表", AppLocalizer.T("Miner list"));
            AppLocalizer.SetLanguage("ar", false);
            Assert.True(AppLocalizer.IsRtl);
            Assert.Equal("Miner list", AppLocalizer.T("Miner list"));
            Assert.Equal("", AppLocalizer.T(null));
        }
        finally { AppLocalizer.SetLanguage("en", false); }
        Assert.Equal("de", AppLocalizer.NormalizeCode("de-AT"));
        Assert.Equal("en", AppLocalizer.NormalizeCode("xx-unknown"));
    }

    [Fact]
    public async Task FeedCheckReportsThatItCouldNotCheckWithoutTheKey()
    {
        var fake = new Fake((_, _) => Fake.Reply("{\"Payload\":\"e30=\",\"Signature\":\"AA==\"}"));
        var service = new UpdateService(() => new HttpClient(fake), Directory.CreateTempSubdirectory().FullName);
        await service.CheckAsync(true);
        Assert.False(service.LastCheckSucceeded);
        Assert.StartsWith("Could not check for updates.", service.StatusFor("linux-x64", "1.2.1"));
        Assert.Equal(["GET /app/update-feed.json"], fake.Requests);
        var missing = Assert.Throws<InvalidDataException>(() => UpdateService.Verify(Encoding.UTF8.GetBytes("{\"Payload\":\"e30=\",\"Signature\":\"AA==\"}")));
        Assert.Equal("Missing update verification key.", missing.Message);
        Assert.Throws<InvalidDataException>(() => UpdateService.Verify(new byte[262145]));
        Assert.Null(service.NewRelease("linux-x64", "1.2.1"));
        Assert.Equal(ReleaseHighlights.For("linux-x64", "1.2.1"), service.InstalledReleaseNotes("linux-x64", "1.2.1"));
    }

    [Fact]
    public void OnlyTheVendorsHttpsHostsAreTrusted()
    {
        Assert.True(UpdateService.Allowed(new Uri("https://appvendor.example/app/x.zip")));
        Assert.False(UpdateService.Allowed(new Uri("http://appvendor.example/app/x.zip")));
        Assert.False(UpdateService.Allowed(new Uri("https://appvendor.example:8443/x")));
        Assert.False(UpdateService.Allowed(new Uri("https://user@appvendor.example/x")));
        Assert.False(UpdateService.Allowed(new Uri("https://appvendor.example.evil/x")));
    }

    [Fact]
    public void DarkModeInvertsOnlyLightSurfacesAndDarkText()
    {
        Assert.Equal(0xFF000000u, ThemeColors.Map(0xFFFFFFFF, ColorRole.Background, true));
        Assert.Equal(0xFFFFFFFFu, ThemeColors.Map(0xFFFFFFFF, ColorRole.Background, false));
        Assert.Equal(0xFF0A58CAu, ThemeColors.Map(0xFF0A58CA, ColorRole.Background, true));
        Assert.Equal(0xFFEEEEEEu, ThemeColors.Map(0xFF111111, ColorRole.Foreground, true));
        Assert.Equal(0x00FFFFFFu, ThemeColors.Map(0x00FFFFFF, ColorRole.Border, true));
    }
}
