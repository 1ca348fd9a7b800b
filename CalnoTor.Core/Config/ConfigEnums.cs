namespace CalnoTor.Core.Config;

public enum LocalIntegrationMethod
{
    Deeplink,
    Database,
    File,
    Clipboard,
}

public enum DatabaseProvider
{
    SqlServer,
    MySql,
    PostgreSql,
    Oracle,
    Firebird,
    Sqlite,
    Access,
    Odbc,
}

/// <summary>
/// How the connection fields of DatabaseIntegrationConfig are interpreted.
/// </summary>
public enum DatabaseConnectionKind
{
    Server,
    EmbeddedFile,
    Dsn,
}

public enum FileEncodingOption
{
    Utf8,
    Ansi,
}

/// <summary>
/// Where the cart video comes from: Native is the widget's own capture; Local is a local source.
/// </summary>
public enum CartCaptureMode
{
    Native,
    LocalIntegration,
}

public enum SizeMode
{
    Percent,
    Pixels,
}

public enum OverlapMitigationMode
{
    Off,
    AutoHideOnOverlap,
}

/// <summary>
/// Whole-widget theme. System leaves window and page colors to WebView2's own prefers-color-scheme
/// heuristic; Light/Dark pin both the window paint and the SPA UI to the chosen theme.
/// </summary>
public enum ThemeMode
{
    System,
    Light,
    Dark,
}

/// <summary>Where the panel docks: right side keeps mascot on the left; left side mirrors mascot to the right.</summary>
public enum PanelSide
{
    Right,
    Left,
}
