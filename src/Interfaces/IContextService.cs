/*
 * Gives per-request access to the signed-in user and the session, plus the client's address, host,
 * device and User-Agent. Program registers it as scoped.
 */
using FENVOZO.Models;
using FENVOZO.Mvc;
using System.Net;

#nullable enable

namespace FENVOZO.Interfaces;

public interface IContextService
{
    Task<bool> Login(UserIdentity user, string scheme, bool isPersistent = true);

    Task<bool> Logout(string scheme);

    UserIdentity? CurrentUser();

    Task<UserIdentity?> CurrentUser(string scheme);

    string? GetSession(string key);

    T? GetSession<T>(string key);

    bool SetSession(string key, string? value);

    /// <summary>
    /// The tests expect that storing null clears the key, so GetSession then gives null.
    /// </summary>
    bool SetSession<T>(string key, T value);

    IPAddress? ClientIpAddress();

    string? Host();

    DeviceInfo? DeviceInfo();

    Guid? DeviceId();

    string? UserAgent();
}
