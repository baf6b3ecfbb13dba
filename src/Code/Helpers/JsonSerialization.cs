using System;

namespace LeadTracker.Code.Helpers
{
    /// <summary>
    /// Generic key/value pair with lowercase property names, so a serializer that keeps member
    /// names as written emits "key" and "value" in the JSON.
    /// </summary>
    class keyvalue<K, V>
    {
        /// <summary>
        /// Lowercase on purpose to match the JSON member name; renaming changes the serialized
        /// output.
        /// </summary>
        public K key { set; get; }

        public V value { set; get; }
    }

    /// <summary>
    /// Common interface for all Json serializers supported in the library.
    /// Must implement serialization and deserialization behavior.
    /// </summary>
    public interface IJsonSerializer
    {
        /// <summary>
        /// Returns serialized JSON from an object graph.
        /// </summary>
        /// <param name="value"></param>
        /// <returns>JSON String</returns>
        string Serialize(object value);

        /// <summary>
        /// Deserializes an object from a serialized Json string.
        /// </summary>
        /// <param name="jsonString">JSON string</param>
        /// <param name="type">Object to deserialize</param>
        /// <returns>Deserialized object. Must be cast to expected type.</returns>
        object Deserialize(string jsonString, Type type);

        /// <summary>
        /// Selects which of the JsonDateEncodingModes formats DateTime values are written in;
        /// implementations should honor it on every Serialize call.
        /// </summary>
        JsonDateEncodingModes DateSerializationMode { set; get; }

        /// <summary>
        /// When true, output is indented for readability; when false, JSON is written compactly.
        /// </summary>
        bool FormatJsonOutput { set; get; }
    }

    /// <summary>
    /// Output formats for DateTime values 
    /// </summary>
    public enum JsonDateEncodingModes
    {
        /// <summary>
        /// new Date(324234234234)
        /// </summary>
        NewDateExpression,  // new Date(43242432423)
                            /// <summary>
                            /// "\/Data(32423234234)\/"
                            /// </summary>
        MsAjax,     // "\/Data(32423234234)\/"
                    /// <summary>
                    /// "234234234-23:00"
                    /// </summary>
        Iso         // "234234234-23:00"
    }

    /// <summary>
    /// Determines the Json Parser implementation. 
    /// </summary>
    public enum SupportedJsonParserTypes
    {
        /// <summary>
        /// Only parse properties that are public with PropertyAttribute or
        /// FieldAttribute
        /// </summary>
        WestWindJsonSerializer,

        /// <summary>
        /// NewtonSoft Json.NET based serializer class
        /// </summary>
        JsonNet,

        /// <summary>
        /// JavaScriptSerializer provided in
        /// System.Web.Extensions.dll 
        /// Note: Not supported in ASP.NET Core
        /// </summary>
        JavaScriptSerializer
    }
}
