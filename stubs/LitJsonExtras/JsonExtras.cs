// Stand-in for members of the LitJson build XBook was written against, which the package LitJson
// lacks: a property written with its name in one call, and Contains for an object's key. Written
// over the package's own API.
namespace LitJson
{
    public static class JsonExtras
    {
        public static void Write(this JsonWriter writer, string value, string propertyName)
        {
            writer.WritePropertyName(propertyName);
            writer.Write(value);
        }

        public static void Write(this JsonWriter writer, int value, string propertyName)
        {
            writer.WritePropertyName(propertyName);
            writer.Write(value);
        }

        public static void Write(this JsonWriter writer, long value, string propertyName)
        {
            writer.WritePropertyName(propertyName);
            writer.Write(value);
        }

        public static void Write(this JsonWriter writer, double value, string propertyName)
        {
            writer.WritePropertyName(propertyName);
            writer.Write(value);
        }

        public static void Write(this JsonWriter writer, bool value, string propertyName)
        {
            writer.WritePropertyName(propertyName);
            writer.Write(value);
        }

        /// <summary>Whether the data is an object with that key.</summary>
        public static bool Contains(this JsonData data, string key)
        {
            return data.IsObject && data.ContainsKey(key);
        }
    }
}
