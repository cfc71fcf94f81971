/*
 * Serializes a value to JSON in a uniquely named temporary file beside the target, forces it to
 * disk, then replaces the target with it or moves it into place.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Garbenia.Services;

internal static class AtomicJson
{
    internal static void Write<T>(string path, T value, JsonSerializerOptions? options = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, value, options);
                stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally
        {
            // After a successful replace or move the temporary name is gone, so this only removes
            // leftovers from a failed write; File.Delete ignores a missing file.
            File.Delete(temp);
        }
    }
}
