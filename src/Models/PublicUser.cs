/*
 * User profile model read from JSON with several accepted spellings per field and written back
 * with one name per field, plus a session object that is logged in only while it holds a user.
 * FromJson maps each field through small readers that trim strings and accept numbers as text. The
 * constructor then applies defaults such as a minimum level of 1 and non-negative experience.
 * ToJson writes optional fields only when they hold text, and its spId key is the first name
 * FromJson looks for, so a saved profile reads back into the same values.
 */
using System.Text.Json;

namespace Rennofen.WinUI.Models;

public sealed class PublicUser(
    string id,
    string email,
    string nickname,
    string avatarUrl,
    string bio,
    string signature,
    string role,
    string roleTag,
    string roleTagLabel,
    int level,
    int experience,
    string levelTitle,
    string spCode)
{
    public string Id { get; } = id;

    public string Email { get; } = email;

    public string Nickname { get; } = string.IsNullOrWhiteSpace(nickname) ? "RennoFen 用户" : nickname;

    public string AvatarUrl { get; } = avatarUrl;

    public string Bio { get; } = bio;

    public string Signature { get; } = signature;

    public string Role { get; } = role;

    public string RoleTag { get; } = roleTag;

    public string RoleTagLabel { get; } = roleTagLabel;

    /// <summary>
    /// A level of zero or below becomes 1; experience below zero becomes 0 on the next line.
    /// </summary>
    public int Level { get; } = level <= 0 ? 1 : level;

    public int Experience { get; } = Math.Max(0, experience);

    public string LevelTitle { get; } = levelTitle;

    public string SpCode { get; } = spCode;

    /// <summary>
    /// Either the role or the role tag being admin, in any case, grants admin status.
    /// </summary>
    public bool IsAdmin =>
        string.Equals(Role, "admin", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(RoleTag, "admin", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A non-blank role tag label is shown as is; otherwise the label depends only on IsAdmin.
    /// </summary>
    public string DisplayRole => string.IsNullOrWhiteSpace(RoleTagLabel)
        ? (IsAdmin ? "管理员" : "成员")
        : RoleTagLabel;

    public string DisplayLevelTitle => string.IsNullOrWhiteSpace(LevelTitle)
        ? DisplayRole
        : LevelTitle;

    public static PublicUser FromJson(JsonElement json)
    {
        return new PublicUser(
            ReadString(json, new[] { "id", "Id", "userId", "UserId" }),
            ReadString(json, new[] { "email", "Email" }),
            ReadString(json, new[] { "nickname", "Nickname", "nickName", "name", "Name", "username", "Username" }, "RennoFen 用户"),
            ReadOptionalString(json, "avatarUrl", "AvatarUrl", "avatar", "Avatar"),
            ReadOptionalString(json, "bio", "Bio"),
            ReadOptionalString(json, "signature", "Signature") ?? ReadOptionalString(json, "bio", "Bio"),
            ReadOptionalString(json, "role", "Role"),
            ReadOptionalString(json, "roleTag", "RoleTag"),
            ReadOptionalString(json, "roleTagLabel", "RoleTagLabel"),
            ReadInt(json, 1, "level", "Level"),
            ReadInt(json, 0, "experience", "Experience"),
            ReadOptionalString(json, "levelTitle", "LevelTitle"),
            ReadOptionalString(
                json,
                "spId",
                "SpId",
                "spCode",
                "SpCode",
                "publicId",
                "PublicId",
                "displayId",
                "DisplayId",
                "memberCode",
                "MemberCode",
                "uid",
                "Uid"));
    }

    public string ToJson()
    {
        // Id, email, nickname, level and experience are always written, even when empty.
        var payload = new Dictionary<string, object?>
        {
            ["id"] = Id,
            ["email"] = Email,
            ["nickname"] = Nickname,
            ["level"] = Level,
            ["experience"] = Experience
        };

        AddIfPresent(payload, "avatarUrl", AvatarUrl);
        AddIfPresent(payload, "bio", Bio);
        AddIfPresent(payload, "signature", Signature);
        AddIfPresent(payload, "role", Role);
        AddIfPresent(payload, "roleTag", RoleTag);
        AddIfPresent(payload, "roleTagLabel", RoleTagLabel);
        AddIfPresent(payload, "levelTitle", LevelTitle);
        AddIfPresent(payload, "spId", SpCode);
        return JsonSerializer.Serialize(payload);
    }

    private static void AddIfPresent(IDictionary<string, object?> payload, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            payload[key] = value;
        }
    }

    private static string ReadString(JsonElement json, string[] names) => ReadString(json, names, string.Empty);

    private static string ReadString(JsonElement json, string[] names, string fallback)
    {
        var value = ReadOptionalString(json, names);
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    private static string? ReadOptionalString(JsonElement json, params string[] names)
    {
        if (json.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var name in names)
        {
            if (!json.TryGetProperty(name, out var value))
            {
                continue;
            }

            if (value.ValueKind == JsonValueKind.String)
            {
                var text = value.GetString()?.Trim();
                // An empty string after trimming returns null immediately, so later names are not
                // consulted; booleans, objects and nulls are skipped in favour of the next name.
                return string.IsNullOrEmpty(text) ? null : text;
            }

            if (value.ValueKind == JsonValueKind.Number)
            {
                return value.ToString();
            }
        }

        return null;
    }

    private static int ReadInt(JsonElement json, int fallback, params string[] names)
    {
        if (json.ValueKind != JsonValueKind.Object)
        {
            return fallback;
        }

        foreach (var name in names)
        {
            if (!json.TryGetProperty(name, out var value))
            {
                continue;
            }

            // A non-integer number such as 2.5 or an unparsable string moves on to the next name,
            // and the fallback is used when none succeed.
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
            {
                return number;
            }

            if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out number))
            {
                return number;
            }
        }

        return fallback;
    }
}

public sealed class AuthSession(PublicUser? user)
{
    public PublicUser? User { get; } = user;

    public bool IsLoggedIn => User is not null;

    /// <summary>
    /// Shared logged-out session with no user.
    /// </summary>
    public static AuthSession Empty { get; } = new(null);
}
