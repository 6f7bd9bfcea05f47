/*
 * Reads and writes a whole object as JSON. Load returns a fresh T instead of failing on a missing
 * or broken file, and Save writes indented JSON to a ".tmp" file beside the target before moving
 * it over.
 */
using Newtonsoft.Json;

namespace Fuse.Core.Config;

/// <summary>设置类文件的整份 JSON 读写。</summary>
internal static class JsonFile
{
    /// <summary>文件不存在、读不了或内容损坏时给一个新的 T（坏文件在下次保存时被覆盖）。</summary>
    public static T Load<T>(string path) where T : class, new()
    {
        try
        {
            // A file holding just "null" deserializes to null, and that also gives a new T.
            if (File.Exists(path))
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) ?? new T();
        }
        catch (IOException) { }
        catch (JsonException) { }
        // Reached for a missing file or after an IOException or JsonException; other exception
        // types, such as access denied, are not caught.
        return new T();
    }

    /// <summary>先写临时文件再替换，写到一半崩溃不会留下半个文件。</summary>
    public static void Save(string path, object value)
    {
        // GetFullPath lets a bare file name still resolve to a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonConvert.SerializeObject(value, Formatting.Indented));
        // overwrite: true replaces the old file, so readers see either the old content or the new.
        File.Move(tmp, path, overwrite: true);
    }
}
