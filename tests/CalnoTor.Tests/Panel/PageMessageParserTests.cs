using CalnoTor.App.WebView;
using CalnoTor.Core.Captura;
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

    [Fact]
    public void PostedClickAsStringKeepsThePageEventId()
    {
        // `postMessage(JSON.stringify(...))` chega como string JSON; um eventId numérico vira texto.
        var posted = """ "{\"type\":\"remove_item\",\"eventId\":42,\"payload\":{\"productCode\":\"A1\"}}" """;

        var click = PageMessageParser.Parse(posted)!.Click!;

        Assert.Equal("remove_item", click.Type);
        Assert.Equal("42", click.EventId);
        Assert.Equal("A1", new EventFieldResolver(click).ResolveText("productCode"));
    }

    [Fact]
    public void ControlMessagesAreNotClicksAndKeepTheirFields()
    {
        var captura = PageMessageParser.Parse(
            """{"type":"syvolia:captura","action":"start","capturaId":"0f8fad5b-d9cb-469f-a165-70867728950e","token":"t","payload":{}}""")!;
        var notice = PageMessageParser.Parse("""{"type":"syvolia:notificacao","titulo":"Oi","payload":{"x":1}}""")!;
        var noPayload = PageMessageParser.Parse("""{"type":"add_to_cart","payload":"7891"}""")!;

        Assert.Null(captura.Click);
        Assert.Equal(WebMessageTypes.Captura, captura.Type);
        Assert.True(CapturaMessage.TryParse(captura.Root, out var start) && start!.IsStart);
        Assert.Null(notice.Click);
        Assert.Equal("Oi", notice.Text("titulo"));
        Assert.Null(notice.Text("payload"));
        Assert.Null(noPayload.Click);
    }

    [Fact]
    public void BrokenOrUntypedJsonIsDropped()
    {
        Assert.Null(PageMessageParser.Parse("{\"type\":\"add_to_cart\",\"payload\":"));
        Assert.Null(PageMessageParser.Parse("\"{not json\""));
        Assert.Null(PageMessageParser.Parse("{\"payload\":{\"productCode\":\"1\"}}"));
        Assert.Null(PageMessageParser.Parse("[1,2]"));
        Assert.Null(PageMessageParser.Parse("{\"type\":\" \"}"));
    }
}
