using System.Xml.Serialization;

namespace CommonLibrary
{
    /// <summary>
    /// Custom deserialization interface
    /// </summary>
    public interface ICustomDeserializable
    {
        /// <summary>
        /// Is deserialization active?
        /// </summary>
        bool IsDeserializing { get; set; }
    }
}
