using System.Text.Json;
using CalnoTor.App.Integration;
using CalnoTor.Core.Config;
using CalnoTor.Core.Integration;
using CalnoTor.Core.Ipc;
using Xunit;

namespace CalnoTor.Tests.Integration;

/// <summary>
/// O deeplink configurado abre pelo shell do SO (Process.Start com UseShellExecute): aqui só a URL
/// que ele abriria e o caminho sem configuração, que não abre nada.
/// </summary>
public sealed class DeeplinkAndClipboardTests
{
    private static ClickEventMessage Click() => new()
    {
        Type = "add_to_cart",
        EventId = "e 9",
        Payload = JsonSerializer.SerializeToElement(new { productCode = "7891 & 2/3", price = 10.5, quantity = 2 }),
    };

    [Fact]
    public void ErpEventUrl_ReplacesPlaceholdersEscaped()
    {
        var template = ErpProtocolSlug.BuildDefaultUrlTemplate("Meu ERP");

        Assert.Equal("meuerp://carrinho?evento=add_to_cart&produto=7891%20%26%202%2F3&preco=10.5&id=e%209", ErpEventUrlBuilder.TryBuildUrl(template, Click()));
        Assert.Equal("x://?a=&b={productCodeInterno}", ErpEventUrlBuilder.TryBuildUrl("x://?a={price}&b={productCodeInterno}", new ClickEventMessage { Type = "t", Payload = JsonSerializer.SerializeToElement(new { }) }));
        Assert.Equal("x://?c=7891%20%26%202%2F3&q=2", ErpEventUrlBuilder.TryBuildUrl("x://?c={{productCode}}&q={{ quantity }}", Click()));
        Assert.Null(ErpEventUrlBuilder.TryBuildUrl(" ", Click()));
    }

    [Fact]
    public async Task Deeplink_NothingConfigured_OpensNothing()
    {
        var result = await DeeplinkIntegration.SendAsync(null, Click());

        Assert.Equal((false, "Integração não configurada", "Falta a URL do ERP na tela de configuração."), (result.Success, result.Message, result.Detail));
    }

    [Fact]
    public void Clipboard_RendersTemplateOrRefusesEmptyText()
    {
        var copied = ClipboardIntegration.Render(new ClipboardIntegrationConfig { Template = "{{productCode}}\t{{quantity}}" }, Click());
        var empty = ClipboardIntegration.Render(new ClipboardIntegrationConfig { Template = "{{naoVeio}}" }, Click());

        Assert.Equal((true, "7891 & 2/3\t2"), (copied.Success, copied.Detail));
        Assert.Equal((false, "Nada copiado"), (empty.Success, empty.Message));
    }
}
