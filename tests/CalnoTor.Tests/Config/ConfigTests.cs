using Xunit;
using CalnoTor.Core;
using CalnoTor.Core.Config;
using CalnoTor.Core.Integration;

namespace CalnoTor.Tests.Config;

public sealed class ConfigTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("calnotor-config-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string TempPath(string name) => Path.Combine(_dir, name);

    /// <summary>O `--configurar-erp=&lt;ERP&gt; [--dados-banco=&lt;json&gt;]` como o App.OnStartup o junta.</summary>
    private static WidgetConfig ConfigurarErp(ConfigStore store, string erpName, string? dataPath)
    {
        var config = store.Load();
        ErpPresets.Apply(config, erpName);
        if (config.Erp.LocalMethod == LocalIntegrationMethod.Database && dataPath is not null && File.Exists(dataPath))
        {
            ErpPresets.ApplyInstallerDatabaseData(config.Erp.Database, File.ReadAllText(dataPath));
        }

        store.Save(config);
        return new ConfigStore(store.FilePath).Load();
    }

    [Fact]
    public void ConfigurarErp_Visatel_SavesPresetWithInstallerDatabaseData()
    {
        var dataPath = TempPath("dados.json");
        File.WriteAllText(dataPath, """{"server":"srv-loja","port":"6543","user":"visa","password":"s3 nha","database":" "}""");

        var saved = ConfigurarErp(new ConfigStore(TempPath("config.json")), "visatel", dataPath);

        Assert.Equal("Visatel", saved.Erp.ErpName);
        Assert.Equal(CartCaptureMode.LocalIntegration, saved.Erp.CaptureMode);
        Assert.Equal(LocalIntegrationMethod.Database, saved.Erp.LocalMethod);
        var db = saved.Erp.Database;
        Assert.Equal((DatabaseProvider.PostgreSql, "srv-loja", 6543, "bdsistema", "visa", "s3 nha"), (db.Provider, db.Server, db.Port, db.Database, db.User, db.Password));
        Assert.Equal(ErpPresets.VisatelQuery, db.Query);
    }

    [Fact]
    public void ConfigurarErp_MissingDataFile_KeepsVisatelPreset()
    {
        var saved = ConfigurarErp(new ConfigStore(TempPath("config.json")), "Visatel", TempPath("nao-existe.json"));

        var db = saved.Erp.Database;
        Assert.Equal(("localhost", 5434, "bdsistema", null), (db.Server, db.Port, db.Database, db.User));
    }

    [Fact]
    public void ConfigurarErp_UnknownErp_GetsDeeplinkTemplateFromItsName()
    {
        var store = new ConfigStore(TempPath("config.json"));
        var before = store.Load();
        before.Erp.Database.Query = "SELECT 1";
        store.Save(before);

        var saved = ConfigurarErp(store, "  Gestão Ágil 2 ", TempPath("dados.json"));

        Assert.Equal("Gestão Ágil 2", saved.Erp.ErpName);
        Assert.Null(ErpPresets.PresetMethod(saved.Erp.ErpName));
        Assert.Equal(LocalIntegrationMethod.Deeplink, saved.Erp.LocalMethod);
        Assert.Equal(CartCaptureMode.LocalIntegration, saved.Erp.CaptureMode);
        Assert.StartsWith("gestaoagil2://", saved.Erp.UrlTemplate);
        foreach (var placeholder in new[] { "{eventType}", "{productCode}", "{price}", "{eventId}" })
        {
            Assert.Contains(placeholder, saved.Erp.UrlTemplate);
        }
        Assert.Equal("SELECT 1", saved.Erp.Database.Query);
        Assert.StartsWith("erp123://", ErpProtocolSlug.BuildDefaultUrlTemplate("123"));
    }

    [Fact]
    public void InstallerDatabaseData_InvalidJson_ChangesNothing()
    {
        var db = ErpPresets.VisatelDatabase();

        ErpPresets.ApplyInstallerDatabaseData(db, "{ server: ");

        Assert.Equal(("localhost", 5434), (db.Server, db.Port));
    }

    [Fact]
    public void ConfigStore_UnreadableFile_GivesDefaults()
    {
        var path = TempPath("config.json");
        File.WriteAllText(path, "{ \"hotkey\": ");

        Assert.Equal("Ctrl+Alt+S+P", new ConfigStore(path).Load().Hotkey);
    }

    [Fact]
    public void HomeUrlPolicy_KeepsOnlyCompleteHttpAddressOtherThanDefault()
    {
        Assert.Equal(HomeUrlPolicy.Default, HomeUrlPolicy.Resolve(new WidgetConfig()));
        Assert.Equal("http://intranet.local/p", HomeUrlPolicy.Resolve(new WidgetConfig { HomeUrlOverride = "http://intranet.local/p" }));
        Assert.Equal(HomeUrlPolicy.Default, HomeUrlPolicy.Resolve(new WidgetConfig { HomeUrlOverride = "ftp://x.example" }));

        Assert.Null(HomeUrlPolicy.ToOverride(" " + HomeUrlPolicy.Default + " "));
        Assert.Null(HomeUrlPolicy.ToOverride(""));
        Assert.Equal("https://a.example/b", HomeUrlPolicy.ToOverride(" https://a.example/b "));
        Assert.False(HomeUrlPolicy.IsValid("app.vitrine.example/p"));
        Assert.False(HomeUrlPolicy.IsValid("javascript:alert(1)"));
    }

    [Fact]
    public void OverlapMitigationPolicy_GavetaBelow1600Pixels()
    {
        Assert.Equal(OverlapMitigationMode.AutoHideOnOverlap, OverlapMitigationPolicy.ForMonitorWidth(1599));
        Assert.Equal(OverlapMitigationMode.Off, OverlapMitigationPolicy.ForMonitorWidth(1600));
    }

    [Fact]
    public void IntegrationFileName_ExtensionRulesAndOneNamePerEvent()
    {
        Assert.True(IntegrationFileName.IsValidExtension("txt"));
        Assert.True(IntegrationFileName.IsValidExtension(".abcde12345"));
        Assert.False(IntegrationFileName.IsValidExtension(".abcde123456"));
        Assert.False(IntegrationFileName.IsValidExtension(".t-x"));
        Assert.False(IntegrationFileName.IsValidExtension("."));

        Assert.Equal(".csv", IntegrationFileName.NormalizeExtension(" CSV ", ".txt"));
        Assert.Equal(".txt", IntegrationFileName.NormalizeExtension(null, ".txt"));
        Assert.Equal(".txt", IntegrationFileName.NormalizeExtension("../x", ".txt"));

        var first = IntegrationFileName.BaseNameFromContent("789/10\t2\nsegunda linha", "e1");
        var second = IntegrationFileName.BaseNameFromContent("789/10\t2\nsegunda linha", "e2");
        Assert.Equal("789_10_2_e1", first);
        Assert.NotEqual(first, second);
        Assert.Equal("e3", IntegrationFileName.BaseNameFromContent("***", "e3"));
    }
}
