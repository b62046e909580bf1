/*
 * MemoryPack-serializable user account carrying profile data and identity-style fields such as
 * password hash, security stamp, two-factor and lockout state. It comes with a login record that
 * links back to its user. Email and NormalizedEmail stay in step because only the Email setter
 * writes the normalized copy.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Identity;
using MemoryPack;

namespace Nexus.Retail.Shared.Models;

[MemoryPackable]
public partial class User : BaseUser
{
    private string _email = string.Empty;

    [MaxLength(255)]
    [Required]
    public required string Email
    {
        get => _email;
        set
        {
            _email = value;
            NormalizedEmail = value.ToUpper();
        }
    }

    [MaxLength(255)]
    [Required]
    public string NormalizedEmail { get; private set; } = string.Empty;

    public DateTime? DateOfBirth { get; set; }

    [MaxLength(50)]
    public string? FirstName { get; set; }

    [MaxLength(50)]
    public string? LastName { get; set; }

    public bool EmailConfirmed { get; set; }

    public string? ProfilePictureUrl { get; set; }

    public decimal? PartnerId { get; set; }
    public short? PartnerWorkplaceId { get; set; }
    public string? PasswordHash { get; set; }
    public string? SecurityStamp { get; set; }

    [MaxLength(50)]
    public string? PhoneNumber { get; set; }
    public bool PhoneNumberConfirmed { get; set; }
    public bool TwoFactorEnabled { get; set; }
    public DateTimeOffset? LockoutEnd { get; set; }
    public bool LockoutEnabled { get; set; }
    public int AccessFailedCount { get; set; }
}

[MemoryPackable]
public partial class UserLogin : IdentityUserLogin<string>
{
    /// <summary>
    /// The default! initializer only silences the nullable warning, so this stays null until it is
    /// assigned or loaded.
    /// </summary>
    public User User { get; set; } = default!;
}
