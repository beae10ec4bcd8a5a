/*
 * Manages adapter config files, the saved login and the last fetched page. ListSchools merges JSON
 * files from a per-user directory and a bundled assets directory, and a user file wins over a
 * bundled one with the same id. ById, ImportConfig and ConfigText work on those same two
 * directories. Passwords are stored as Base64 of Windows DPAPI output tied to the current account,
 * and any failure to encrypt or decrypt becomes an empty string. The raw page from the last course
 * fetch is written to one file and read back when asked for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace UniversitySchedule.Core;

public static class JwStore
{
    /// <summary>学校列表里固定排在首位的内置配置。</summary>
    public const string FirstBuiltin = "glut_ys";
    /// <summary>模板示例配置的 id，不出现在学校列表里。</summary>
    public const string ExampleId = "your_school";
    private const string DirName = "jw";

    /// <summary>
    /// Every read of this property creates the directory if it is missing, so listing or writing
    /// here never needs an existence check.
    /// </summary>
    public static string ExternalDir
    {
        get
        {
            var p = Path.Combine(DataPaths.Root, DirName);
            Directory.CreateDirectory(p);
            return p;
        }
    }

    /// <summary>
    /// Bundled configs sit beside the executable under Assets/jw. This folder is never created, so
    /// ListSchools checks that it exists first.
    /// </summary>
    public static string BuiltinDir => Path.Combine(AppContext.BaseDirectory, "Assets", DirName);

    public static string RawFile => Path.Combine(DataPaths.Root, "jw_last_raw.html");

    /// <summary>先内置、后用户；同 id 用户的覆盖内置。</summary>
    public static List<JwSchool> ListSchools()
    {
        // The ordinal comparer makes ids that differ only in case count as separate schools.
        var map = new Dictionary<string, JwSchool>(StringComparer.Ordinal);
        try
        {
            // User files are read first, in ordinal name order. If two of them share an id, the
            // later file overwrites the earlier map entry: with a.json and b.json both using id
            // "x", b.json is kept.
            foreach (var f in Directory.GetFiles(ExternalDir, "*.json").OrderBy(x => x, StringComparer.Ordinal))
            {
                var s = JwSchool.FromJson(File.ReadAllText(f, Encoding.UTF8), "external");
                // Files that fail to parse or have an empty id are skipped without notice.
                if (s != null && s.Id.Length > 0) map[s.Id] = s;
            }
        }
        catch { }
        try
        {
            if (Directory.Exists(BuiltinDir))
            {
                foreach (var f in Directory.GetFiles(BuiltinDir, "*.json").OrderBy(x => x, StringComparer.Ordinal))
                {
                    var s = JwSchool.FromJson(File.ReadAllText(f, Encoding.UTF8), "builtin");
                    // A bundled config is added only when its id is not yet taken, which is what
                    // lets user files take precedence. Among bundled files that share an id, the
                    // first one read wins.
                    if (s != null && s.Id.Length > 0 && !map.ContainsKey(s.Id)) map[s.Id] = s;
                }
            }
        }
        catch { }
        // 示例配置不列出；FirstBuiltin 固定排首位，其余保持读入顺序。
        return map.Values.Where(s => s.Id != ExampleId).Select((s, i) => (s, i))
            .OrderBy(x => x.s.Id == FirstBuiltin ? 0 : 1).ThenBy(x => x.i).Select(x => x.s).ToList();
    }

    /// <summary>
    /// Re-reads and parses every file on each call. Returns null when no school matches, including
    /// the example id, which ListSchools leaves out.
    /// </summary>
    public static JwSchool? ById(string id) => ListSchools().FirstOrDefault(s => s.Id == id);

    /// <summary>把用户选的文件存进管理目录，文件名取自配置里的 id。</summary>
    public static (bool ok, string msg) ImportConfig(string text)
    {
        // The checks run in a fixed order and only the first failing reason is returned: empty
        // text, parse failure, missing id, missing baseUrl, then neither steps nor a login URL.
        if (string.IsNullOrWhiteSpace(text)) return (false, "读不到这个文件");
        var s = JwSchool.FromJson(text, "external");
        if (s == null) return (false, "不是合法的适配文件（JSON 解析失败）");
        if (string.IsNullOrWhiteSpace(s.Id)) return (false, "这份配置缺少 id 字段");
        if (string.IsNullOrWhiteSpace(s.BaseUrl)) return (false, "这份配置缺少 baseUrl 字段");
        if (s.Steps.Count == 0 && string.IsNullOrWhiteSpace(s.Login.Url))
            return (false, "这份配置既没有抓取步骤也没有登录地址");

        try
        {
            // The file name comes from the sanitized id, so importing the same id again replaces
            // the earlier file. Ids that sanitize alike, such as "a.b" and "a_b", share one file.
            var safeName = SafeName(s.Id);
            var path = Path.Combine(ExternalDir, safeName + ".json");
            // The text as the user wrote it is saved, not the normalized object, so comments and
            // field spelling survive. It is written as UTF-8 without a BOM.
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return (true, "已导入「" + s.DisplayName + "」");
        }
        catch (Exception ex)
        {
            return (false, "保存失败：" + ex.Message);
        }
    }

    public static string ConfigText(string id)
    {
        try
        {
            // Looks for the user copy under the sanitized id first, then the bundled file under
            // the id as given. Returns "" when neither exists or reading throws.
            var ext = Path.Combine(ExternalDir, SafeName(id) + ".json");
            if (File.Exists(ext)) return File.ReadAllText(ext, Encoding.UTF8);
            var bi = Path.Combine(BuiltinDir, id + ".json");
            return File.Exists(bi) ? File.ReadAllText(bi, Encoding.UTF8) : "";
        }
        catch { return ""; }
    }

    private static string SafeName(string id)
    {
        // id 来自用户文件，字母、数字、- 和 _ 以外的字符换成下划线。
        var cleaned = new string(id.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
        return cleaned.Length > 0 ? cleaned : "school";
    }

    /// <summary>解出保存的密码；解不开时返回空串，调用方按"没有密码"处理。</summary>
    public static string DecryptPassword(string stored)
    {
        // A blank value, bad Base64 or a DPAPI failure (for example on another account) all return
        // "". Callers then see no password.
        if (string.IsNullOrWhiteSpace(stored)) return "";
        try { return Encoding.UTF8.GetString(Dpapi.Unprotect(Convert.FromBase64String(stored))); }
        catch { return ""; }
    }

    /// <summary>用 DPAPI 加密后转成 Base64；同一台电脑同一个账户解得开，换机换账户解不开。</summary>
    public static string EncryptPassword(string password)
    {
        // Only null or "" short-circuits. A password of spaces is still encrypted.
        if (string.IsNullOrEmpty(password)) return "";
        try { return Convert.ToBase64String(Dpapi.Protect(Encoding.UTF8.GetBytes(password))); }
        catch { return ""; }
    }

    /// <summary>
    /// The password comes back as "" when remember was off, because SaveAccount stored "" in that
    /// case.
    /// </summary>
    public static (string user, string pass, bool remember) LoadAccount(JwSettings settings)
        => (settings.User, DecryptPassword(settings.Password), settings.RememberPassword);

    public static void SaveAccount(JwSettings settings, string user, string pass, bool remember)
    {
        settings.User = user;
        settings.RememberPassword = remember;
        // Turning remember off clears the stored password. A failed encryption also stores "".
        settings.Password = remember ? EncryptPassword(pass) : "";
    }

    public static void SaveLastRaw(string html)
    {
        try
        {
            // Empty html deletes the old file, so LastRaw afterwards returns "".
            if (string.IsNullOrWhiteSpace(html))
            {
                if (File.Exists(RawFile)) File.Delete(RawFile);
                return;
            }
            Directory.CreateDirectory(DataPaths.Root);
            File.WriteAllText(RawFile, html, new UTF8Encoding(false));
        }
        catch { }
    }

    public static string LastRaw()
    {
        try { return File.Exists(RawFile) ? File.ReadAllText(RawFile, Encoding.UTF8) : ""; }
        catch { return ""; }
    }
}

/// <summary>DPAPI（crypt32.dll 的 CryptProtectData/CryptUnprotectData）的封装：
/// 加密密钥由当前 Windows 账户派生并绑在本机上，换机换账户解不开。</summary>
internal static class Dpapi
{
    /// <summary>
    /// Sequential layout matches the native DATA_BLOB: a byte count followed by a pointer to the
    /// bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob
    {
        public int Size;
        public IntPtr Data;
    }

    /// <summary>
    /// Only the protect call passes a description string. The unprotect signature takes IntPtr.Zero
    /// because the description it could return is not wanted.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob dataIn, string? description,
        IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DataBlob dataIn, IntPtr description,
        IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out DataBlob dataOut);

    /// <summary>
    /// LocalFree releases the output buffer that crypt32 allocates for the result.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr handle);

    public static byte[] Protect(byte[] data) => Transform(data, true);

    public static byte[] Unprotect(byte[] data) => Transform(data, false);

    private static byte[] Transform(byte[] input, bool protect)
    {
        // The input array is pinned so the garbage collector can't move it while native code reads
        // through its address.
        var handle = GCHandle.Alloc(input, GCHandleType.Pinned);
        DataBlob output = default;
        try
        {
            var inputBlob = new DataBlob { Size = input.Length, Data = handle.AddrOfPinnedObject() };
            // Both directions pass no extra entropy, no prompt and flags 0. Decryption only
            // succeeds with the same entropy used to protect, which here is none.
            bool ok = protect
                ? CryptProtectData(ref inputBlob, "UniversitySchedule", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, out output)
                : CryptUnprotectData(ref inputBlob, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, out output);
            // SetLastError = true on the imports is what makes GetLastWin32Error report the
            // crypt32 failure code.
            if (!ok) throw new CryptographicException(Marshal.GetLastWin32Error());

            // The result is copied into a managed array before finally frees the native buffer.
            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, output.Size);
            return result;
        }
        finally
        {
            // output.Data stays zero when the call fails, so LocalFree runs only on a buffer that
            // was allocated. The pin is released on every path.
            if (output.Data != IntPtr.Zero) LocalFree(output.Data);
            handle.Free();
        }
    }
}
