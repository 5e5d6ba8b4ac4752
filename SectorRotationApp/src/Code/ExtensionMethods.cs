/*
 * Deep-copies any object by serializing it with BinaryFormatter into a memory stream, rewinding,
 * and deserializing a new object graph; types must be serializable.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace SectorRotationApp.Code
{
    public static class ExtensionMethods
    {
        public static T CloneClass<T>(T oldList)
        {
            using (var stream = new MemoryStream())
            {
                var formatter = new BinaryFormatter();
                formatter.Serialize(stream, oldList);
                stream.Position = 0;
                return (T)formatter.Deserialize(stream);
            }
        }
    }
}
