// Stand-in for SQL Server: the system procedures the project calls. Add one by adding a row to All
// (name → body; it gets the call's arguments, sets OUTPUT ones in place and returns the return status).
using System.Security.Cryptography;

namespace SqlServerStandIn;

static class SystemProcs
{
    static Arg Get(List<Arg> a, string name, int pos) =>
        a.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? (pos < a.Count && a[pos].Name == "" ? a[pos] : null);

    public static readonly Dictionary<string, Func<Session, List<Arg>, TdsWriter, int>> All = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sp_executesql"] = (s, a, w) => s.ExecuteSql(a, w),
        // application roles: the stand-in holds no roles, so any role is accepted; the cookie is made here and checked on unset
        ["sp_setapprole"] = (s, a, w) =>
        {
            if (Get(a, "@rolename", 0)?.Value == null) throw new SqlError(201, "Procedure or function 'sp_setapprole' expects parameter '@rolename', which was not supplied.", 16);
            if (s.AppRoleCookie != null) throw new SqlError(15422, "Application roles can only be activated at the ad hoc level.", 16);
            s.AppRoleCookie = RandomNumberGenerator.GetBytes(36);
            s.AppRoleName = SqlType.ToStr(Get(a, "@rolename", 0).Value);
            var cookie = Get(a, "@cookie", 4);
            if (cookie != null && SqlType.ToLong(Get(a, "@fCreateCookie", 3)?.Value ?? 0L) != 0) cookie.Value = s.AppRoleCookie;
            return 0;
        },
        ["sp_unsetapprole"] = (s, a, w) =>
        {
            var cookie = Get(a, "@cookie", 0)?.Value as byte[];
            if (s.AppRoleCookie == null || cookie == null || !cookie.AsSpan().SequenceEqual(s.AppRoleCookie))
                throw new SqlError(15422, "The application role cookie is not valid for this connection.", 16);
            s.AppRoleCookie = null;
            return 0;
        },
    };
}
