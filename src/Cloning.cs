/*
 * Deep-copies an object graph by serializing it with BinaryFormatter into a memory stream,
 * rewinding the stream, and deserializing a new instance from it.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Linq.Expressions;

public class Cloning
{
    public static T DeepClone<T>(T obj)
    {
        using (var ms = new MemoryStream())
        {
            var formatter = new BinaryFormatter();
            formatter.Serialize(ms, obj);
            ms.Position = 0;

            return (T) formatter.Deserialize(ms);
        }
    }
}
