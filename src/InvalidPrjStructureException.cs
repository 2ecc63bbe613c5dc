/*
 * Defines an exception for an invalid project structure, offering the standard Exception
 * constructors.
 */
using System;
using System.Runtime.Serialization;

namespace QopsModule
{
    [Serializable]
    internal class InvalidPrjStructureException : Exception
    {
        public InvalidPrjStructureException()
        {
        }

        public InvalidPrjStructureException(string message) : base(message)
        {
        }

        public InvalidPrjStructureException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Used when an instance is rebuilt through [Serializable] deserialization; it only
        /// forwards to the base constructor.
        /// </summary>
        protected InvalidPrjStructureException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
