using System.Globalization;
using System.Text.RegularExpressions;

namespace CalnoTor.Core.Update;

/// <summary>
/// Versões do app como o manifesto as anuncia e o assembly as carrega.
///
/// Um build beta leva o número do beta na quarta parte da versão: <c>1.4.0.2</c> é o beta 2 do
/// 1.4.0, escrito <c>1.4.0-beta.2</c> no manifesto. O lançamento tem a quarta parte 0
/// (<c>1.4.0</c>), e o beta vem antes do lançamento a que leva.
/// </summary>
public static class AppVersion
{
    private static readonly Regex ManifestFormat = new(
        @"^(?<major>\d+)\.(?<minor>\d+)\.(?<build>\d+)(-beta\.(?<beta>[1-9]\d*))?$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>Ordena as versões: major, minor e build; no mesmo build, os betas antes do lançamento.</summary>
    public static IComparer<Version> Comparer { get; } = Comparer<Version>.Create(Compare);

    public static int Compare(Version left, Version right)
    {
        int result = left.Major.CompareTo(right.Major);
        if (result == 0)
            result = left.Minor.CompareTo(right.Minor);
        if (result == 0)
            result = Math.Max(left.Build, 0).CompareTo(Math.Max(right.Build, 0));
        if (result != 0)
            return result;

        int leftBeta = BetaNumber(left), rightBeta = BetaNumber(right);
        if (leftBeta == rightBeta)
            return 0;
        if (leftBeta == 0)
            return 1;
        if (rightBeta == 0)
            return -1;
        return leftBeta.CompareTo(rightBeta);
    }

    public static bool IsBeta(Version version) => BetaNumber(version) > 0;

    /// <summary>Formato do manifesto: <c>1.4.0</c> ou <c>1.4.0-beta.2</c>.</summary>
    public static string ToManifestString(Version version)
    {
        var release = Release(version);
        return IsBeta(version)
            ? string.Create(CultureInfo.InvariantCulture, $"{release}-beta.{version.Revision}")
            : release;
    }

    /// <summary>Lê o formato do manifesto; devolve a versão com as quatro partes.</summary>
    public static bool TryParse(string? text, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        var match = ManifestFormat.Match(text?.Trim() ?? string.Empty);
        if (!match.Success
            || !int.TryParse(match.Groups["major"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var major)
            || !int.TryParse(match.Groups["minor"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var minor)
            || !int.TryParse(match.Groups["build"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var build))
        {
            return false;
        }

        int beta = 0;
        if (match.Groups["beta"].Success
            && !int.TryParse(match.Groups["beta"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out beta))
        {
            return false;
        }

        version = new Version(major, minor, build, beta);
        return true;
    }

    /// <summary>Como a tela de configurações mostra: <c>1.4.0</c> ou <c>1.4.0 Beta 2</c>.</summary>
    public static string ToDisplay(Version version)
    {
        var release = Release(version);
        return IsBeta(version)
            ? string.Create(CultureInfo.InvariantCulture, $"{release} Beta {version.Revision}")
            : release;
    }

    private static string Release(Version version) => string.Create(CultureInfo.InvariantCulture,
        $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}");

    private static int BetaNumber(Version version) => Math.Max(version.Revision, 0);
}
