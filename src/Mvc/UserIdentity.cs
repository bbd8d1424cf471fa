/*
 * Represents the signed-in user as an id, a name and a role, and converts to and from claims.
 * Claims produces the identifier, name and role claims that the principal constructor reads back.
 * The constants name the authentication schemes and the id of an anonymous user.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Mvc;

namespace FENVOZO.Mvc
{
  public class UserIdentity
  {
    public const string SchemeApi = "Api";

    public const string SchemeAdmin = "Admin";

    public const string SchemeDefault = CookieAuthenticationDefaults.AuthenticationScheme;

    public const int AnonymousId = -1;

    public UserIdentity(int id, string name, string role = "")
    {
      Id = id;
      Name = name;
      Role = role;
    }

    public UserIdentity() : this(UserIdentity.AnonymousId, string.Empty, string.Empty) { }

    public UserIdentity(ClaimsPrincipal principal)
    {
      // A missing or non-numeric identifier claim leaves Id at 0, not at AnonymousId.
      if (int.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out int id))
        Id = id;

      Name = principal.FindFirstValue(ClaimTypes.Name) ?? string.Empty;
      Role = principal.FindFirstValue(ClaimTypes.Role) ?? string.Empty;
    }

    public int Id { get; set; }

    public string Name { get; set; }

    public string Role { get; set; }

    public List<Claim> Claims()
    {
      return new List<Claim>()
      {
        new(ClaimTypes.NameIdentifier, Id.ToString()),
        new(ClaimTypes.Name, Name),
        new(ClaimTypes.Role, Role)
      };
    }
  }
}
