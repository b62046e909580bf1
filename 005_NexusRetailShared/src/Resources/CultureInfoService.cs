/*
 * Resolves the culture name: a name given to SetCultureInfo wins, then the request's culture
 * cookie, then "ro".
 */
using Microsoft.AspNetCore.Http;
using System.Globalization;

namespace Nexus.Retail.Shared.Resources;

public class CultureInfoService
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public string Name 
    {
        // For the cookie "c=en-US|uic=en-US", the segment starting with "c=" gives "en-US". A
        // missing context, cookie or segment falls back to "ro".
        get => _name ?? _httpContextAccessor.HttpContext?.Request.Cookies[".AspNetCore.Culture"]?.Split('|')?.FirstOrDefault(x => x.StartsWith("c="))?.Replace("c=", "") ?? "ro";
        private set => _name = value; 
    }
    private string? _name;

    public CultureInfo GetCultureInfo()
    {  
        return new CultureInfo(Name);
    }

    public CultureInfoService(IHttpContextAccessor httpContextAccessor)
    {
        this._httpContextAccessor = httpContextAccessor;
    }

    public void SetCultureInfo(string name)
    {
        Name = name;
    }
}
