using System.Globalization;
using System.Text.Json;
using CalnoTor.Core.Debug;
using CalnoTor.Core.Integration;
using CalnoTor.Core.Ipc;
using Xunit;

namespace CalnoTor.Tests.Core;

public sealed class EventTemplateTests
{
    private static ClickEventMessage Event() => new()
    {
        Type = "add_to_cart",
        EventId = "ev-1",
        Payload = JsonDocument.Parse(
            """{"productCode":"789 01","quantity":2,"item":{"price":12.50,"tags":["a"]},"note":null}""").RootElement,
    };

    [Fact]
    public void RenderFillsEventFieldsAndDottedPayloadPathsInvariantly()
    {
        var previous = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
        try
        {
            var url = TemplateRenderer.Render(
                "erp://add?c={{ productCode }}&p={{item.price}}&t={{eventType}}&id={{eventId}}",
                Event(), Uri.EscapeDataString, LogCategory.DeeplinkSaida);

            Assert.Equal("erp://add?c=789%2001&p=12.50&t=add_to_cart&id=ev-1", url);
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
        }
    }

    [Fact]
    public void MissingFieldsResolveToNullAndRenderEmpty()
    {
        var resolver = new EventFieldResolver(Event());

        Assert.Null(resolver.ResolveText("item.cost"));
        Assert.Null(resolver.ResolveText("productCode.length"));
        Assert.Equal(string.Empty, resolver.ResolveText("note"));
        Assert.Equal("""["a"]""", resolver.ResolveText("item.tags"));
        Assert.Equal("[]", TemplateRenderer.Render("[{{missing}}]", Event(), null, LogCategory.Integracao));
    }

    [Fact]
    public void PrepareTurnsEveryFieldIntoAParameter()
    {
        var command = SqlCommandTemplate.Prepare(
            "INSERT INTO t VALUES ({{productCode}}, {{quantity}}, {{item.price}}, '{{quantity}}', {{missing}}, {{eventType}})",
            Event(), SqlParameterStyle.ColonNamed);

        Assert.Equal("INSERT INTO t VALUES (:p0, :p1, :p2, :p3, :p4, :p5)", command.CommandText);
        Assert.Equal(new object?[] { "789 01", 2L, 12.50m, "2", null, "add_to_cart" },
            command.Parameters.Select(p => p.Value));
    }

    [Fact]
    public void ParameterMarkersFollowTheDriverStyle()
    {
        const string query = "SELECT {{productCode}}, '{{quantity}}'";

        Assert.Equal("SELECT @p0, @p1", SqlCommandTemplate.Prepare(query, Event(), SqlParameterStyle.AtNamed).CommandText);
        Assert.Equal("SELECT ?, ?", SqlCommandTemplate.Prepare(query, Event(), SqlParameterStyle.Positional).CommandText);
    }
}
