/*
 * Persists user preferences as indented JSON in preferences.json under the local application data
 * folder, including saved logins and a parental PIN hash. Load and Save both normalize the
 * language, replace a blank PIN hash with the hash of "0000" and replace a null login list, so
 * callers get an object they can use directly. Load also de-duplicates logins and clears a
 * last-login name that has no matching entry. Each mutating method changes the UserPreferences
 * passed in and then calls Save at once. Passwords are encrypted with Windows DPAPI for the
 * current user, with a second AES-based format accepted when decrypting, and file and crypto
 * failures are swallowed.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MeltaLin.Services;

public sealed class UserPreferencesService
{
    /// <summary>
    /// The constructor creates the containing folder before building this path, so later writes
    /// don't fail on a missing directory.
    /// </summary>
    private readonly string _filePath;

    public UserPreferencesService()
    {
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MeltaLin");
        Directory.CreateDirectory(root);
        _filePath = Path.Combine(root, "preferences.json");
    }

    public UserPreferences Load()
    {
        try
        {
            // On first run a default object is written to disk so the file exists for later loads.
            if (!File.Exists(_filePath))
            {
                var created = new UserPreferences();
                Save(created);
                return created;
            }

            var json = File.ReadAllText(_filePath, Encoding.UTF8);
            // A JSON literal null deserializes to null, so a fresh default object is used instead.
            var preferences = JsonSerializer.Deserialize<UserPreferences>(json, JsonOptions()) ?? new UserPreferences();
            preferences.Language = LocalizationService.NormalizeLanguage(preferences.Language);
            if (string.IsNullOrWhiteSpace(preferences.ParentPinHash))
            {
                preferences.ParentPinHash = HashPin("0000");
            }

            preferences.SavedLogins ??= new List<SavedLoginEntry>();
            // Drops entries with blank usernames and keeps one entry per username, compared
            // case-insensitively after trimming; the last entry in file order wins. For example,
            // "Ann" followed by "ann " leaves only "ann ", and the kept username itself is not
            // trimmed.
            preferences.SavedLogins = preferences.SavedLogins
                .Where(x => !string.IsNullOrWhiteSpace(x.Username))
                .GroupBy(x => x.Username.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(x => x.Last())
                .ToList();
            preferences.LastLoginUsername = (preferences.LastLoginUsername ?? string.Empty).Trim();
            // A last-login name that no longer matches any saved entry is cleared, so the
            // preference can't point at a removed login.
            if (!string.IsNullOrWhiteSpace(preferences.LastLoginUsername) &&
                !preferences.SavedLogins.Any(x => x.Username.Equals(preferences.LastLoginUsername, StringComparison.OrdinalIgnoreCase)))
            {
                preferences.LastLoginUsername = string.Empty;
            }
            return preferences;
        }
        catch
        {
            // Any read, parse or normalization failure falls back to defaults without writing them
            // back to disk.
            return new UserPreferences();
        }
    }

    public void Save(UserPreferences preferences)
    {
        try
        {
            // Applies the same defaults as Load, so the file never gets a blank PIN hash or a null
            // login list.
            preferences.Language = LocalizationService.NormalizeLanguage(preferences.Language);
            if (string.IsNullOrWhiteSpace(preferences.ParentPinHash))
            {
                preferences.ParentPinHash = HashPin("0000");
            }

            preferences.SavedLogins ??= new List<SavedLoginEntry>();
            var json = JsonSerializer.Serialize(preferences, JsonOptions());
            // Write errors are swallowed, so the in-memory object keeps its changes even when the
            // file is not updated.
            File.WriteAllText(_filePath, json, Encoding.UTF8);
        }
        catch
        {
        }
    }

    public bool VerifyPin(UserPreferences preferences, string pin)
    {
        // Blank input is rejected before hashing, so a PIN made only of spaces never verifies.
        if (string.IsNullOrWhiteSpace(pin))
        {
            return false;
        }

        try
        {
            // Both hashes are hex-decoded and compared in constant time; a malformed stored hash
            // makes FromHexString throw, which counts as a mismatch.
            var expected = Convert.FromHexString(preferences.ParentPinHash);
            var actual = Convert.FromHexString(HashPin(pin));
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch
        {
            return false;
        }
    }

    public void SetPin(UserPreferences preferences, string pin)
    {
        preferences.ParentPinHash = HashPin(pin);
        Save(preferences);
    }

    public void UpsertSavedLogin(UserPreferences preferences, string username, string password)
    {
        // Both values are trimmed before the blank check, so whitespace-only input returns without
        // saving.
        username = username.Trim();
        password = password.Trim();
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            return;
        }

        preferences.SavedLogins ??= new List<SavedLoginEntry>();
        // Removing every case-insensitive match first keeps one entry per username, and the new
        // entry goes to the end of the list.
        preferences.SavedLogins.RemoveAll(x => x.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
        // If encryption fails, ProtectPassword returns an empty string, and ReadSavedLogins later
        // skips that entry.
        preferences.SavedLogins.Add(new SavedLoginEntry
        {
            Username = username,
            PasswordData = ProtectPassword(password)
        });

        Save(preferences);
    }

    public void RemoveSavedLogin(UserPreferences preferences, string username)
    {
        preferences.SavedLogins ??= new List<SavedLoginEntry>();
        preferences.SavedLogins.RemoveAll(x => x.Username.Equals(username, StringComparison.OrdinalIgnoreCase));
        if (preferences.LastLoginUsername.Equals(username, StringComparison.OrdinalIgnoreCase))
        {
            preferences.LastLoginUsername = string.Empty;
        }
        Save(preferences);
    }

    public void SetLastLogin(UserPreferences preferences, string username)
    {
        username = username.Trim();
        if (string.IsNullOrWhiteSpace(username))
        {
            return;
        }

        preferences.LastLoginUsername = username;
        Save(preferences);
    }

    public (string Username, string Password)? ReadLastLogin(UserPreferences preferences)
    {
        if (string.IsNullOrWhiteSpace(preferences.LastLoginUsername))
        {
            return null;
        }

        // Searches the decrypted list, so a last login whose password can't be decrypted also
        // yields null.
        foreach (var login in ReadSavedLogins(preferences))
        {
            if (login.Username.Equals(preferences.LastLoginUsername, StringComparison.OrdinalIgnoreCase))
            {
                return login;
            }
        }

        return null;
    }

    public List<(string Username, string Password)> ReadSavedLogins(UserPreferences preferences)
    {
        var result = new List<(string Username, string Password)>();
        preferences.SavedLogins ??= new List<SavedLoginEntry>();

        foreach (var entry in preferences.SavedLogins)
        {
            // Entries with a blank username or payload, or whose decryption gives an empty result,
            // are left out, so the result can be shorter than SavedLogins.
            if (string.IsNullOrWhiteSpace(entry.Username) || string.IsNullOrWhiteSpace(entry.PasswordData))
            {
                continue;
            }

            var password = UnprotectPassword(entry.PasswordData);
            if (string.IsNullOrWhiteSpace(password))
            {
                continue;
            }

            result.Add((entry.Username.Trim(), password));
        }

        return result;
    }

    public static string HashPin(string pin)
    {
        // The PIN gets a fixed prefix before SHA-256, and the 32-byte digest is returned as 64
        // uppercase hex characters; the same PIN always gives the same hash, which VerifyPin
        // relies on.
        var bytes = Encoding.UTF8.GetBytes("CYDATOR-PARENTAL-PIN|" + pin);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash);
    }


    /// <summary>
    /// The same extra entropy must be passed to both Protect and Unprotect, or decryption fails.
    /// </summary>
    private static readonly byte[] PasswordEntropy = Encoding.UTF8.GetBytes("CYDATOR-LOGIN|LOCAL-V2");

    private static string ProtectPassword(string password)
    {
        try
        {
            var plain = Encoding.UTF8.GetBytes(password);
            // CurrentUser scope means the ciphertext only decrypts under the same Windows user
            // profile.
            var encrypted = ProtectedData.Protect(plain, PasswordEntropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string UnprotectPassword(string payloadText)
    {
        try
        {
            var payload = Convert.FromBase64String(payloadText);
            var plain = ProtectedData.Unprotect(payload, PasswordEntropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException)
        {
            // A CryptographicException means DPAPI rejected the payload, so it is retried as the
            // AES format; other errors, such as invalid Base64, return empty.
            return UnprotectLegacyPassword(payloadText);
        }
        catch
        {
            return string.Empty;
        }
    }

    private static string UnprotectLegacyPassword(string payloadText)
    {
        try
        {
            var payload = Convert.FromBase64String(payloadText);
            using var aes = Aes.Create();
            aes.Key = BuildLocalKey();

            // Payload layout is the IV, one block long (16 bytes for AES), followed by the
            // ciphertext; a payload no longer than the IV has no ciphertext and is rejected.
            var iv = new byte[aes.BlockSize / 8];
            if (payload.Length <= iv.Length)
            {
                return string.Empty;
            }

            Buffer.BlockCopy(payload, 0, iv, 0, iv.Length);
            aes.IV = iv;

            var encryptedBytes = new byte[payload.Length - iv.Length];
            Buffer.BlockCopy(payload, iv.Length, encryptedBytes, 0, encryptedBytes.Length);

            using var decryptor = aes.CreateDecryptor();
            // Decrypts with the Aes defaults of CBC mode and PKCS7 padding; a wrong key typically
            // fails padding and lands in the catch.
            var plain = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return string.Empty;
        }
    }

    private static byte[] BuildLocalKey()
    {
        // The key is SHA-256 of the machine and user names between fixed labels, giving 32 bytes
        // for AES-256; renaming the machine or user changes the key, and existing payloads then
        // fail to decrypt.
        var raw = "CYDATOR-LOGIN|" + Environment.MachineName + "|" + Environment.UserName + "|LOCAL-V1";
        return SHA256.HashData(Encoding.UTF8.GetBytes(raw));
    }

    /// <summary>
    /// A new options instance is built on each call; case-insensitive matching lets JSON with
    /// differently cased property names still bind.
    /// </summary>
    private static JsonSerializerOptions JsonOptions() => new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };
}
