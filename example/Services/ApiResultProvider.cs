/*
 * Every error body goes through CreateException, so all four messages come out in the same shape;
 * the tests check the login and bad-request texts.
 */
using FENVOZO.Interfaces;

namespace FENVOZO.Example.Services;

/// <summary>
/// The example's response format: {"error": message}.
/// </summary>
public class ApiResultProvider : IApiResultProvider
{
    public object ErrorBadRequest() => CreateException("Bad request.");

    public object UpgradeRequired() => CreateException("Please update the app.");

    public object CreateException(string message) => new { error = message };

    public object ErrorNeedToLogin() => CreateException("Please log in.");
}
