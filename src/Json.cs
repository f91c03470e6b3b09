using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace BRITENEX
{
    /// <summary>
    /// Reads and writes the launcher's JSON with the framework's serializer, so the launcher stays
    /// one EXE. Only public fields and properties are read; internal ones are never set from JSON.
    /// </summary>
    public static class Json
    {
        static JavaScriptSerializer Serializer()
        {
            // Manifests may be up to 12 MB.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        public static T Parse<T>(byte[] bytes)
        {
            return Serializer().Deserialize<T>(Encoding.UTF8.GetString(bytes));
        }

        /// <summary>
        /// Gives null when the file is absent.
        /// </summary>
        public static T Read<T>(string path) where T : class
        {
            return File.Exists(path) ? Parse<T>(File.ReadAllBytes(path)) : null;
        }

        public static void Write(string path, object value)
        {
            File.WriteAllText(path, Serializer().Serialize(value), new UTF8Encoding(false));
        }
    }
}
