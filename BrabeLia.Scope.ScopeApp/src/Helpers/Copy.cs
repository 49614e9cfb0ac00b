using System;
using System.IO;
using System.Runtime.Serialization;

namespace BrabeLia.Scope.ScopeApp.Helpers {
    public static class Copy {
        // Provides a method for performing a deep copy of an object.
        // Data contract serialization is used to perform the copy.

        public static T DeepCopy<T>(T item) {
            // A null item falls back to T, which GetType cannot give. The runtime type keeps
            // members of derived types.
            Type type = item == null ? typeof(T) : item.GetType();
            // Preserving object references keeps shared and cyclic references shared in the copy.
            DataContractSerializer serializer = new DataContractSerializer(type, null, int.MaxValue, false, true, null);
            MemoryStream stream = new MemoryStream();
            serializer.WriteObject(stream, item);
            stream.Seek(0, SeekOrigin.Begin);
            T result = (T)serializer.ReadObject(stream);
            stream.Close();
            return result;
        }
    }
}
