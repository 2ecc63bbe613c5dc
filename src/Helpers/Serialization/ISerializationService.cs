namespace QopsModule.Helpers.Serialization {
    /// <summary>
    /// Interface to a service that handles serialization and deserialization of qops objects
    /// </summary>
    public interface ISerializationService {
        /// <summary>
        /// Serializes the given object to string form (using services' serialization type)
        /// </summary>
        /// <param name="obj">The object to serialize</param>
        /// <param name="shouldReplaceAppId">Indicates whether the appid should be replaced with current (!) environment placeholder</param>
        /// <returns></returns>
        string Serialize(object obj, bool shouldReplaceAppId = false);

        /// <summary>
        /// Serializes the given object to YAML string form
        /// </summary>
        /// <param name="obj">The object to serialize</param>
        /// <returns></returns>
        string SerializeToYaml(object obj);

        /// <summary>
        /// Serializes the given object to JSON string form
        /// </summary>
        /// <param name="obj">The object to serialize</param>
        /// <returns></returns>
        string SerializeToJson(object obj);

        /// <summary>
        /// Deserializes the string with the services serialization type
        /// </summary>
        /// <typeparam name="T">Object to deserialize the stirng to</typeparam>
        /// <param name="obj">The object in string form</param>
        /// <returns>The deserialized object</returns>
        T Deserialize<T>(string obj);

        /// <summary>
        /// Deserializes the string with the services serialization type
        /// </summary>
        /// <param name="obj">The object in string form</param>
        /// <returns>The deserialized object</returns>
        object Deserialize(string obj, System.Type objectType);

        /// <summary>
        /// Desrializes the string with JSON
        /// </summary>
        /// <typeparam name="T">Object to deserialize the stirng to</typeparam>
        /// <param name="obj">The object in string form</param>
        /// <returns>The deserialized object</returns>
        T DeserializeJson<T>(string obj);

        /// <summary>
        /// Desrializes the string with YAML
        /// </summary>
        /// <typeparam name="T">Object to deserialize the stirng to</typeparam>
        /// <param name="obj">The object in string form</param>
        /// <returns>The deserialized object</returns>
        T DeserializeYaml<T>(string obj);
        object DeserializeJson(string obj, System.Type objectType);
        object DeserializeYaml(string obj, System.Type objectType);
        string FileExtension { get; }
    }
}
