using System.Text.Json;
using System.Windows;
using CalnoTor.Core.Integration;
using CalnoTor.Core.Ipc;

namespace CalnoTor.App.Admin;

/// <summary>
/// Os campos que um template pode usar (<c>eventType</c>, <c>eventId</c> e os caminhos do payload, com pontos nos
/// objetos aninhados), com os valores do clique dado ou de um exemplo.
/// </summary>
public partial class FieldDictionaryWindow : Window
{
    public FieldDictionaryWindow(ClickEventMessage? message)
    {
        InitializeComponent();
        SourceText.Text = message is null
            ? "Nenhum clique capturado ainda: os valores abaixo são de exemplo. Use cada campo no template como está na coluna Campo."
            : $"Valores do último clique ({message.Type}). Use cada campo no template como está na coluna Campo.";

        var source = message ?? AdminWindow.SampleEvent(); // o mesmo produto de teste da query
        var rows = new List<FieldRow> { new("{{eventType}}", source.Type), new("{{eventId}}", source.EventId) };
        AddPayloadFields(rows, source.Payload, null);
        FieldsGrid.ItemsSource = rows;
    }

    private static void AddPayloadFields(List<FieldRow> rows, JsonElement element, string? prefix)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (var property in element.EnumerateObject())
        {
            var path = prefix is null ? property.Name : $"{prefix}.{property.Name}";
            if (property.Value.ValueKind == JsonValueKind.Object)
            {
                AddPayloadFields(rows, property.Value, path);
            }
            else
            {
                rows.Add(new FieldRow($"{{{{{path}}}}}", EventFieldResolver.FormatScalar(property.Value)));
            }
        }
    }

    public sealed record FieldRow(string Token, string Value);
}
