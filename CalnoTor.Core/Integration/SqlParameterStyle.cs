namespace CalnoTor.Core.Integration;

/// <summary>SQL dialects differ in parameter markers; this names the style per driver family.</summary>
public enum SqlParameterStyle
{
    /// <summary>@Name — SQL Server, MySQL/MariaDB, Firebird.</summary>
    AtNamed,

    /// <summary>:Name — PostgreSQL, Oracle.</summary>
    ColonNamed,

    /// <summary>? — ODBC: parameters match by position.</summary>
    Positional,
}
