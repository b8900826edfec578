using System.IO;
using Newtonsoft.Json;

namespace Shared.Client.App
{
    /// <summary>
    /// Reads an object's [JsonProperty] members from a JSON file and writes them back, the file
    /// readable and writable only by its owner.
    /// </summary>
    public static class JsonFile
    {
        private const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;

        public static void Load(string path, object target)
        {
            if (File.Exists(path))
            {
                JsonConvert.PopulateObject(File.ReadAllText(path), target);
            }
        }

        /// <summary>
        /// Writes a temporary file first and moves it over the old one, so a crash leaves either
        /// file whole.
        /// </summary>
        public static void Save(string path, object source)
        {
            var temporary = path + ".tmp";
            var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = OwnerOnly };
            using (var writer = new StreamWriter(temporary, options))
            {
                writer.Write(JsonConvert.SerializeObject(source, Formatting.Indented));
            }
            File.SetUnixFileMode(temporary, OwnerOnly);
            File.Move(temporary, path, true);
        }

        public static void Delete(string path)
        {
            File.Delete(path);
        }
    }
}
