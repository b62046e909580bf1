/*
 * MemoryPack-serializable staff account with per-point-of-sale roles: admins pass every permission
 * check, and others need an exact role match at that point of sale.
 */
using MemoryPack;

namespace Nexus.Retail.Shared.Models
{
    [MemoryPackable]
    public partial class SystemUser : BaseUser
    {
        public required string Username { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public required bool IsAdmin { get; set; }
        public string? Email { get; set; }
        public string? ProfilePictureUrl { get; set; }
        public string? PhoneNumber { get; set; }
        /// <summary>
        /// Maps a point-of-sale id to one role name. It starts empty, so a non-admin with no
        /// entries fails every check.
        /// </summary>
        public Dictionary<decimal, string> RolePerPos { get; set; } = new();

        public bool HasPermission(decimal posId, string requiredRole)
        {
            if (IsAdmin) return true;

            // Exact ordinal comparison: "Manager" at pos 3 passes (3, "Manager") but fails (3,
            // "manager") and (4, "Manager").
            return RolePerPos.TryGetValue(posId, out var role) && role == requiredRole;
        }
    }
}
