/*
 * Names the program area each log entry is filed under.
 */
namespace CalnoTor.Core.Debug;

public enum LogCategory
{
    Sistema,
    DeeplinkEntrada,
    DeeplinkSaida,
    Integracao,
    WebView,
    Atualizacao,
    Chamado,
    Instalacao,
    Erro,
}
