/*
 * Turns a player name into a deterministic UUID; surrounding whitespace does not change the
 * result.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Fuse.Core.Accounts;

/// <summary>离线账号 UUID（无皮肤站和正版登录验证）。</summary>
public static class OfflineAccount
{
    public static Guid CreateUuid(string playerName)
    {
        if (string.IsNullOrWhiteSpace(playerName))
            throw new ArgumentException("用户名不能为空", nameof(playerName));

        using var md5 = MD5.Create();
        var hash = md5.ComputeHash(Encoding.UTF8.GetBytes("OfflinePlayer:" + playerName.Trim()));
        // Sets version 3 in the high nibble of byte 6 and the variant bits 10 at the top of byte
        // 8.
        hash[6] = (byte)((hash[6] & 0x0f) | 0x30);
        hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
        var hex = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
            hex.Append(b.ToString("x2"));
        var s = hex.ToString();
        // Parsing the hex text keeps the bytes in printed order, unlike new Guid(byte[]), which
        // reorders the first three groups.
        return Guid.Parse($"{s.Substring(0, 8)}-{s.Substring(8, 4)}-{s.Substring(12, 4)}-{s.Substring(16, 4)}-{s.Substring(20, 12)}");
    }
}
