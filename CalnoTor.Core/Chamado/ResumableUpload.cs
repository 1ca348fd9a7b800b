using System.Globalization;

namespace CalnoTor.Core.Chamado;

/// <summary>
/// Cabeçalhos e pedaços do upload resumível. Funções puras (sem rede).
/// </summary>
public static class ResumableUpload
{
    /// <summary>Múltiplo de 256 KB para pedaços não-finais.</summary>
    public const int ChunkAlignment = 256 * 1024;

    /// <summary>8 MiB por PUT.</summary>
    public const int ChunkSize = 8 * 1024 * 1024;

    /// <summary>
    /// The end is inclusive. Example: offset 0, length 8,388,608, total 20,000,000 gives "bytes
    /// 0-8388607/20000000". A zero length or a chunk past the end throws.
    /// </summary>
    public static string ChunkContentRange(long offset, int length, long total)
    {
        if (length <= 0 || offset < 0 || offset + length > total)
        {
            throw new ArgumentOutOfRangeException(nameof(length), "Pedaço fora do arquivo.");
        }

        return string.Create(CultureInfo.InvariantCulture, $"bytes {offset}-{offset + length - 1}/{total}");
    }

    /// <summary>Content-Range do pedido de status: <c>bytes */total</c>.</summary>
    public static string StatusContentRange(long total) =>
        string.Create(CultureInfo.InvariantCulture, $"bytes */{total}");

    /// <summary>
    /// Lê o header <c>Range</c> (<c>bytes=0-N</c>) devolvido pelo servidor e devolve quantos bytes já foram persistidos (<c>N + 1</c>); vazio ou ausente conta como 0.
    /// </summary>
    public static long ParsePersistedBytes(string? rangeHeader)
    {
        if (string.IsNullOrWhiteSpace(rangeHeader))
        {
            return 0;
        }

        var range = rangeHeader.Trim();
        var dash = range.LastIndexOf('-');
        if (!range.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase) || dash < 0)
        {
            throw new FormatException($"Header Range inesperado: '{rangeHeader}'.");
        }

        // NumberStyles.None rejects signs and spaces. Only the text after the last dash is read,
        // so the start is not checked. Example: "bytes=0-524287" gives 524288.
        return long.Parse(
            range.AsSpan(dash + 1), NumberStyles.None, CultureInfo.InvariantCulture) + 1;
    }

    /// <summary>Tamanho do próximo pedaço a partir de <paramref name="offset"/>: <see cref="ChunkSize"/> ou o restante do arquivo, se for menor.</summary>
    public static int NextChunkLength(long offset, long total) => (int)Math.Min(ChunkSize, total - offset);
}
