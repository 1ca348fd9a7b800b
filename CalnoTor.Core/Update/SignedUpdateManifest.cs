using System.Security.Cryptography;
using System.Text.Json;

namespace CalnoTor.Core.Update;

/// <summary>
/// O feed assinado: um envelope JSON com os bytes do manifesto e a assinatura sobre exatamente
/// esses bytes.
/// <code>
/// { "manifest": "&lt;base64 dos bytes do manifesto JSON&gt;", "signature": "&lt;base64 da assinatura&gt;" }
/// </code>
/// A assinatura é ECDSA P-256 com SHA-256, em DER (RFC 3279, como <c>openssl dgst -sha256 -sign</c>
/// a produz; no .NET, <c>SignData(bytes, HashAlgorithmName.SHA256,
/// DSASignatureFormat.Rfc3279DerSequence)</c>). As chaves públicas são PEM
/// <c>BEGIN PUBLIC KEY</c>.
/// </summary>
public static class SignedUpdateManifest
{
    /// <summary>
    /// Confere a assinatura com qualquer uma das chaves e só então lê o manifesto; senão lança
    /// <see cref="UpdateManifestException"/>.
    /// </summary>
    public static UpdateManifest Verify(ReadOnlySpan<byte> envelope, IEnumerable<string> publicKeyPems)
    {
        byte[] manifest, signature;
        try
        {
            var dto = JsonSerializer.Deserialize<EnvelopeDto>(envelope)
                ?? throw new UpdateManifestException("Envelope de atualização vazio.");
            if (dto.Manifest is null || dto.Signature is null)
                throw new UpdateManifestException("Envelope de atualização sem manifesto ou sem assinatura.");
            manifest = Convert.FromBase64String(dto.Manifest);
            signature = Convert.FromBase64String(dto.Signature);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            throw new UpdateManifestException("Envelope de atualização ilegível.", ex);
        }

        foreach (var pem in publicKeyPems)
        {
            if (VerifiesWith(pem, manifest, signature))
                return UpdateManifest.Parse(manifest);
        }

        throw new UpdateManifestException("Assinatura do manifesto de atualização não confere com nenhuma chave.");
    }

    private static bool VerifiesWith(string pem, byte[] data, byte[] signature)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(pem);
            return key.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (Exception ex) when (ex is ArgumentException or CryptographicException)
        {
            // Chave que não é ECDSA ou PEM inválida: não serve para esta assinatura.
            return false;
        }
    }

    private sealed class EnvelopeDto
    {
        [System.Text.Json.Serialization.JsonPropertyName("manifest")]
        public string? Manifest { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("signature")]
        public string? Signature { get; set; }
    }
}
