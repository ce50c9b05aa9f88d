using System;
using System.Collections.Concurrent;
using System.IO;
using System.Xml.Serialization;

namespace AutomationMachine.Data
{
    /// <summary>
    /// Reads and writes the XML files of the central data folder.
    /// </summary>
    public static class XmlStore
    {
        private static readonly ConcurrentDictionary<string, object> Locks = new ConcurrentDictionary<string, object>();

        public static object LockOf(string path)
        {
            return Locks.GetOrAdd(Path.GetFullPath(path), _ => new object());
        }

        public static T Load<T>(string path) where T : new()
        {
            lock (LockOf(path))
            {
                if (!File.Exists(path))
                {
                    return new T();
                }

                using (var stream = File.OpenRead(path))
                {
                    return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                }
            }
        }

        /// <summary>
        /// Loads a file, changes what it holds and saves it, with no other change to that file in between.
        /// </summary>
        public static void Change<T>(string path, Action<T> change) where T : new()
        {
            lock (LockOf(path))
            {
                var data = Load<T>(path);
                change(data);
                Save(path, data);
            }
        }

        /// <summary>
        /// A deep copy of an object, made through its XML form.
        /// </summary>
        public static T Clone<T>(T data)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, data);
                stream.Position = 0;
                return (T)serializer.Deserialize(stream);
            }
        }

        public static void Save<T>(string path, T data)
        {
            lock (LockOf(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var temporary = path + ".tmp";
                using (var stream = File.Create(temporary))
                {
                    new XmlSerializer(typeof(T)).Serialize(stream, data);
                }

                File.Move(temporary, path, true);
            }
        }
    }
}
