using CalnoTor.App.WebView;
using CalnoTor.Core.Debug;
using CalnoTor.Core.Integration;
using CalnoTor.Core.Ipc;

namespace CalnoTor.Tests.Panel;

public class PageMessageParserTests
{
    [Fact]
    public void AddToCartEnvelopeBecomesClickReadyForTheTemplate()
    {
        // O envelope que WebViewHost monta com o corpo da requisição capturada.
        var body = """{"productCode":"7891","quantity":2,"item":{"price":10.5}}""";
        var message = PageMessageParser.Parse($"{{\"type\":\"add_to_cart\",\"payload\":{body}}}")!;

        var click = Assert.IsType<ClickEventMessage>(message.Click);
        Assert.Equal("add_to_cart", click.Type);
        Assert.False(string.IsNullOrEmpty(click.EventId));
        Assert.Equal("add_to_cart;7891;2;10.5",
            TemplateRenderer.Render("{{eventType}};{{productCode}};{{quantity}};{{item.price}}", click, null, LogCategory.Integracao));
    }
}
