/*
 * Holds the screen-recording consent text with its version and a fingerprint of the exact wording.
 * The static Sha256 is computed once from Titulo and Texto, so any change to either changes the
 * hash, even when Versao stays the same.
 */
using System.Text;

namespace CalnoTor.Core.Instalacao;

public static class TermoGravacao
{
    public const string Versao = "1";
    public const string Titulo = "Gravação da tela para suporte";

    public const string Texto =
        "Para entender e corrigir problemas no uso do Solnefen, o time da Syvolia pode " +
        "gravar a tela deste computador enquanto um canal do ERP estiver aberto no Solnefen.\n\n" +
        "O que entra na gravação: a tela inteira, em todos os monitores, incluindo o ERP " +
        "e qualquer outro programa aberto (por exemplo, dados de clientes, e-mail ou " +
        "mensagens). Não há gravação de áudio.\n\n" +
        "Quando acontece: só quando o time da Syvolia liga a gravação para esta loja, " +
        "vendedor ou computador, por tempo limitado. Cada gravação dura no máximo 30 " +
        "minutos e termina quando o canal é fechado. Enquanto grava, o ícone do Solnefen " +
        "na bandeja muda.\n\n" +
        "Para que serve e quem vê: só para suporte e melhoria do Solnefen, pelo time da " +
        "Syvolia. Os vídeos ficam guardados por até 30 dias e depois são apagados.\n\n" +
        "Você pode mudar esta resposta quando quiser em Opções > Gravação para suporte. " +
        "Recusar não muda nada no uso do Solnefen.";

    /// <summary>
    /// The hash covers the title, two newlines and the text, encoded as UTF-8; accented characters,
    /// punctuation and whitespace all count.
    /// </summary>
    public static string Sha256 { get; } = ComputeSha256(Titulo + "\n\n" + Texto);

    private static string ComputeSha256(string value)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value));
        // The result is 64 lowercase hex characters.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
