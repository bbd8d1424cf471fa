namespace FENVOZO.Interfaces;

/// <summary>
/// The application's own response bodies for the API filters.
/// </summary>
public interface IApiResultProvider
{
    object ErrorBadRequest();

    object UpgradeRequired();

    object CreateException(string message);

    object ErrorNeedToLogin();
}
