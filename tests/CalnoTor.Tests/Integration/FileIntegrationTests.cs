using System.Text;
using System.Text.Json;
using CalnoTor.App.Integration;
using CalnoTor.Core.Config;
using CalnoTor.Core.Ipc;
using Xunit;

namespace CalnoTor.Tests.Integration;

public sealed class FileIntegrationTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("calnotor-file-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static ClickEventMessage Click(string productCode) => new()
    {
        Type = "add_to_cart",
        EventId = "e-7",
        Payload = JsonSerializer.SerializeToElement(new { productCode, quantity = 3 }),
    };

    [Fact]
    public async Task SendAsync_WritesTemporaryThenFinalName()
    {
        var folder = Path.Combine(_dir, "erp", "entrada");
        var config = new FileIntegrationConfig { Folder = folder, Template = "{{productCode}}\t{{quantity}}", TempExtension = "TMP", FinalExtension = "ped" };

        var result = await FileIntegration.SendAsync(config, Click("789"));

        Assert.True(result.Success, result.Detail);
        Assert.Equal("789_3_e-7.ped", result.Detail);
        Assert.Equal(new[] { Path.Combine(folder, "789_3_e-7.ped") }, Directory.GetFiles(folder));
        Assert.Equal("789\t3", File.ReadAllText(Path.Combine(folder, "789_3_e-7.ped")));
    }

    [Fact]
    public async Task SendAsync_EncodesUtf8OrAnsi()
    {
        var utf8 = new FileIntegrationConfig { Folder = Path.Combine(_dir, "utf8"), Encoding = FileEncodingOption.Utf8 };
        var ansi = new FileIntegrationConfig { Folder = Path.Combine(_dir, "ansi"), Encoding = FileEncodingOption.Ansi };

        var utf8Name = (await FileIntegration.SendAsync(utf8, Click("Pão"))).Detail!;
        var ansiName = (await FileIntegration.SendAsync(ansi, Click("Pão"))).Detail!;

        Assert.Equal(new byte[] { 0x50, 0xC3, 0xA3, 0x6F }, File.ReadAllBytes(Path.Combine(utf8.Folder, utf8Name)));
        Assert.Equal(new byte[] { 0x50, 0xE3, 0x6F }, File.ReadAllBytes(Path.Combine(ansi.Folder, ansiName)));
    }

    [Fact]
    public async Task SendAsync_SameExtensionsWriteDirectly()
    {
        var config = new FileIntegrationConfig { Folder = _dir, TempExtension = ".csv", FinalExtension = "CSV" };

        var result = await FileIntegration.SendAsync(config, Click("123"));

        Assert.True(result.Success, result.Detail);
        Assert.Equal(new[] { Path.Combine(_dir, "123_e-7.csv") }, Directory.GetFiles(_dir));
    }

    [Fact]
    public async Task SendAsync_EmptyContentRefused()
    {
        var config = new FileIntegrationConfig { Folder = _dir, Template = "{{campoQueNaoVeio}} " };

        var result = await FileIntegration.SendAsync(config, Click("123"));

        Assert.Equal((false, "Arquivo não gerado"), (result.Success, result.Message));
        Assert.Empty(Directory.GetFileSystemEntries(_dir));
    }

    [Fact]
    public async Task SendAsync_FolderThatCannotBeWritten_Fails()
    {
        var blocker = Path.Combine(_dir, "arquivo");
        File.WriteAllText(blocker, "não é pasta");
        var config = new FileIntegrationConfig { Folder = Path.Combine(blocker, "saida") };

        var result = await FileIntegration.SendAsync(config, Click("123"));

        Assert.Equal((false, "Não foi possível gravar o arquivo"), (result.Success, result.Message));
        Assert.False(string.IsNullOrWhiteSpace(result.Detail));
    }
}
