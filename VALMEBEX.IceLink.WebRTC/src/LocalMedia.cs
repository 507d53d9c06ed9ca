using System;
using VALMEBEX.IceLink.WebRTC;

namespace VALMEBEX.IceLink.WebRTC {
    /// <summary>
    /// Represents a local start action.
    /// </summary>
    public class LocalStartArgs : BaseMediaArgs {

        /// <summary>
        /// Gets or sets the handler that will be called on a success.
        /// </summary>
        public VALMEBEX.SingleAction<LocalStartSuccessArgs> OnSuccess { get; set; }

        /// <summary>
        /// Gets or sets the handler that will be called on a failure.
        /// </summary>
        public VALMEBEX.SingleAction<LocalStartFailureArgs> OnFailure { get; set; }

        //SERIALIZATION
        /// <summary>
        /// Converts an instance of this object to its string representation.
        /// </summary>
        /// <returns>A string containing the serialized representation of this object.</returns>
        public string ToJson () {
            // Delegates to the static overload so instance and static serialization share a single
            // path through the serializer.
            return ToJson(this);
        }
        /// <summary>
        /// Converts the specified instance of LocalStartArgs to its string representation.
        /// </summary>
        /// <param name="startArgs">An instance of LocalStartArgs.</param>
        /// <returns>A string containing the serialized representation of the specified LocalStartArgs instance.</returns>
        public static string ToJson (LocalStartArgs startArgs) {
            // Serialization is handed to the shared Serializer, so the JSON shape is defined there
            // and not in this class; the handler properties are delegates and carry no data of
            // their own.
            return Serializer.SerializeLocalStartArgs(startArgs);
        }
        /// <summary>
        /// Converts the string representation of a LocalStartArgs to its object representation.
        /// </summary>
        /// <param name="startArgsJson">The string representation of a LocalStartArgs.</param>
        /// <returns>A LocalStartArgs instance.</returns>
        public static LocalStartArgs FromJson (string startArgsJson) {
            // Returns whatever the serializer builds from the text; callers should expect
            // OnSuccess and OnFailure to be unset on the result, because handlers cannot be
            // carried in a string.
            return Serializer.DeserializeLocalStartArgs(startArgsJson);
        }
    }

    /// <summary>
    /// Represents a local start failure action.
    /// </summary>
    public class LocalStartFailureArgs : BaseMediaArgs {

        /// <summary>
        /// Gets or sets the local stream.
        /// </summary>
        public LocalMediaStream LocalStream { get; set; }

        /// <summary>
        /// Gets or sets the exception that led to the failure.
        /// </summary>
        public System.Exception Exception { get; set; }

        //SERIALIZATION
        /// <summary>
        /// Converts an instance of this object to its string representation.
        /// </summary>
        /// <returns>A string containing the serialized representation of this object.</returns>
        public string ToJson () {
            // Uses the same static path as the other argument types, so all three classes
            // serialize alike.
            return ToJson(this);
        }
        /// <summary>
        /// Converts the specified instance of LocalStartFailureArgs to its string representation.
        /// </summary>
        /// <param name="startFailureArgs">An instance of LocalStartFailureArgs.</param>
        /// <returns>A string containing the serialized representation of the specified LocalStartFailureArgs instance.</returns>
        public static string ToJson (LocalStartFailureArgs startFailureArgs) {
            // The exception and local stream are passed through as they stand; how they appear in
            // the output is decided by the serializer.
            return Serializer.SerializeLocalStartFailureArgs(startFailureArgs);
        }
        /// <summary>
        /// Converts the string representation of a LocalStartFailureArgs to its object representation.
        /// </summary>
        /// <param name="startFailureArgsJson">The string representation of a LocalStartFailureArgs.</param>
        /// <returns>A LocalStartFailureArgs instance.</returns>
        public static LocalStartFailureArgs FromJson (string startFailureArgsJson) {
            // Rebuilds the failure arguments from text produced by ToJson; the matching serializer
            // method must accept the same shape.
            return Serializer.DeserializeLocalStartFailureArgs(startFailureArgsJson);
        }
    }

    /// <summary>
    /// Represents a local start success action.
    /// </summary>
    public class LocalStartSuccessArgs : BaseMediaArgs {

        /// <summary>
        /// Gets or sets the local stream.
        /// </summary>
        public LocalMediaStream LocalStream { get; set; }

        //SERIALIZATION
        /// <summary>
        /// Converts an instance of this object to its string representation.
        /// </summary>
        /// <returns>A string containing the serialized representation of this object.</returns>
        public string ToJson () {
            // Delegates to the static overload so the serializer is the single place that defines
            // the format.
            return ToJson(this);
        }
        /// <summary>
        /// Converts the specified instance of LocalStartSuccessArgs to its string representation.
        /// </summary>
        /// <param name="startSuccessArgs">An instance of LocalStartSuccessArgs.</param>
        /// <returns>A string containing the serialized representation of the specified LocalStartSuccessArgs instance.</returns>
        public static string ToJson (LocalStartSuccessArgs startSuccessArgs) {
            // Serializes the success arguments, including the local stream reference, through the
            // shared serializer.
            return Serializer.SerializeLocalStartSuccessArgs(startSuccessArgs);
        }
        /// <summary>
        /// Converts the string representation of a LocalStartSuccessArgs to its object representation.
        /// </summary>
        /// <param name="startSuccessArgsJson">The string representation of a LocalStartSuccessArgs.</param>
        /// <returns>A LocalStartSuccessArgs instance.</returns>
        public static LocalStartSuccessArgs FromJson (string startSuccessArgsJson) {
            // Inverse of ToJson; the text must come from the matching serializer method for the
            // round trip to hold.
            return Serializer.DeserializeLocalStartSuccessArgs(startSuccessArgsJson);
        }
    }
}
