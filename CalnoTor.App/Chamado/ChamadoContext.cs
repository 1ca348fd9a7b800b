namespace CalnoTor.App.Chamado;

/// <summary>
/// O que o chamado leva junto além do vídeo e da descrição: a versão do widget, o ERP e a página aberta.
/// O nome da máquina e o usuário do Windows entram no cadastro sozinhos; o endereço vira só o caminho,
/// sem o que veio depois do ?.
/// </summary>
public sealed record ChamadoContext(string WidgetVersion, string? ErpName, string? PageUrl);
