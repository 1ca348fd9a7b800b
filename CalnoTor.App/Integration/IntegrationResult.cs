/*
 * Outcome of one integration attempt: a success flag, a short message and optional detail, built
 * through Ok or Fail.
 */
namespace CalnoTor.App.Integration;

public sealed record IntegrationResult(bool Success, string Message, string? Detail = null)
{
    public static IntegrationResult Ok(string message, string? detail = null) => new(true, message, detail);
    public static IntegrationResult Fail(string message, string? detail = null) => new(false, message, detail);
}
