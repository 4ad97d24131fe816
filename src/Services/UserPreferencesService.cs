/*
 * Declares the per-user preference data: language, parental-control switch and PIN hash,
 * remembered logins and the last username, each with a default set by its initializer.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace MeltaLin.Services;

public sealed class SavedLoginEntry
{
    public string Username { get; set; } = string.Empty;
    public string PasswordData { get; set; } = string.Empty;
}

public sealed class UserPreferences
{
    public string Language { get; set; } = "pt-BR";
    public bool ParentalControlEnabled { get; set; } = true;
    /// <summary>
    /// Computed by HashPin each time an instance is constructed.
    /// </summary>
    public string ParentPinHash { get; set; } = UserPreferencesService.HashPin("0000");
    public List<SavedLoginEntry> SavedLogins { get; set; } = new();
    public string LastLoginUsername { get; set; } = string.Empty;
}
