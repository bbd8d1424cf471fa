/*
 * Gives services request-scoped access to sign-in, the current user, session values and client
 * details through IHttpContextAccessor. Each member first checks that an HTTP context exists and,
 * if not, returns false, null or an empty UserIdentity instead of throwing. Typed session access
 * runs through the injected serializer and then the string methods, so both kinds share one stored
 * format.
 */
using FENVOZO.Analyzers;
using FENVOZO.Api;
using FENVOZO.Interfaces;
using FENVOZO.Models;
using FENVOZO.Mvc;
using Microsoft.AspNetCore.Http;
using System.Net;
using System.Security.Claims;
using System.Security.Principal;

namespace FENVOZO.Services;


[DiGenerate]
public class ContextService(ISerializer serializer, IHttpContextAccessor httpContextAccessor) : IContextService {

    public async Task<bool> Login(UserIdentity user, string scheme, bool isPersistent = true) {

        if (httpContextAccessor.HttpContext == null) {
            return false;
        }

        await httpContextAccessor.HttpContext.Login(user, scheme, isPersistent);
        // Replacing the principal lets later code in this same request read the new user's claims
        // from HttpContext.User under the given scheme.
        httpContextAccessor.HttpContext.User = new ClaimsPrincipal(new ClaimsIdentity(user.Claims(), scheme));
        return true;
    }

    public async Task<bool> Logout(string scheme) {

        if (httpContextAccessor.HttpContext == null) {
            return false;
        }

        await httpContextAccessor.HttpContext.Logout(scheme);
        return true;
    }

    public UserIdentity? CurrentUser() {
        // Falls back to an empty UserIdentity both when there is no context and when the lookup
        // yields null.
        return httpContextAccessor.HttpContext?.CurrentUser() ?? new UserIdentity();
    }

    public async Task<UserIdentity?> CurrentUser(string scheme) {

        if (httpContextAccessor.HttpContext == null) {
            return new UserIdentity();
        }

        // Unlike the synchronous overload, this passes the scheme lookup's result through without
        // a fallback.
        return await httpContextAccessor.HttpContext.CurrentUser(scheme);
    }

    public string? GetSession(string key) {
        return httpContextAccessor.HttpContext?.Session.GetString(key);
    }

    public T? GetSession<T>(string key) {
        return serializer.FromString<T>(GetSession(key));
    }

    public bool SetSession(string key, string? value) {

        if (httpContextAccessor.HttpContext == null) {
            return false;
        }

        // A null value removes the key, so GetSession reads null back.
        if (value == null) {
            httpContextAccessor.HttpContext.Session.Remove(key);
            return true;
        }

        httpContextAccessor.HttpContext.Session.SetString(key, value);
        return true;
    }

    public bool SetSession<T>(string key, T value) {
        // Serializes first and stores through the string overload, so a null serialized value
        // removes the key.
        return SetSession(key, serializer.ToString(value));
    }

    public IPAddress? ClientIpAddress() {
        return httpContextAccessor.HttpContext?.ClientIpAddress();
    }

    public string? Host() {
        var request = httpContextAccessor.HttpContext?.Request;
        // Joins scheme and host, including any port, without path or query.
        return request == null ? null : $"{request.Scheme}://{request.Host}";
    }

    public DeviceInfo? DeviceInfo() {
        return httpContextAccessor.HttpContext?.Request.Headers.DeviceInfo();
    }

    public Guid? DeviceId() {
        return httpContextAccessor.HttpContext?.Request.Headers.DeviceId();
    }

    public string? UserAgent() {
        // StringValues.ToString gives an empty string when the header is absent and joins repeated
        // values with commas.
        return httpContextAccessor.HttpContext?.Request.Headers.UserAgent.ToString();
    }
}
