using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace TaxonomyReader.Controller
{
    /// <summary>
    /// The disk cache of read taxonomy files. The object read from a file is kept under
    /// TaxonomyLoader.SerializedFilesPath, at the file's path below the taxonomy folder
    /// (partPathTaxonomies, e.g. "\Taxonomies\v1\") with ".bin" added.
    /// </summary>
    internal class SerializeDeserialize
    {
        /// <summary>
        /// The cached object for path, or null when nothing is cached.
        /// </summary>
        internal object Deserialize(string path, string partPathTaxonomies)
        {
            string serializedPath = GetSerializedPath(path, partPathTaxonomies);
            if (!File.Exists(serializedPath))
                return null;
            using (FileStream stream = File.OpenRead(serializedPath))
            {
                return new BinaryFormatter().Deserialize(stream);
            }
        }

        internal void Serialize(string path, object obj, string partPathTaxonomies)
        {
            string serializedPath = GetSerializedPath(path, partPathTaxonomies);
            Directory.CreateDirectory(Path.GetDirectoryName(serializedPath));
            using (FileStream stream = File.Create(serializedPath))
            {
                new BinaryFormatter().Serialize(stream, obj);
            }
        }

        static string GetSerializedPath(string path, string partPathTaxonomies)
        {
            int index = path.IndexOf(partPathTaxonomies);
            string relativePath = index < 0 ? Path.GetFileName(path) : path.Substring(index + partPathTaxonomies.Length);
            return Path.Combine(TaxonomyLoader.SerializedFilesPath, relativePath.Replace('\\', Path.DirectorySeparatorChar) + ".bin");
        }
    }
}
