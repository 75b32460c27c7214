using System;
using System.Runtime.Serialization;

namespace QuateRo
{
    /// <summary>
    /// Used for unique exceptions to best define the error thrown.
    /// </summary>
    [Serializable]
    public class CodedErrorException : ApplicationException
    {
        /// <summary>
        /// A unique error code that can be used to identify a problem.
        /// It can be an enum, string or anything.
        /// <seealso cref="Exception.Message" />
        /// </summary>
        public object Reason { get; private set; }

        /// <summary>
        /// Empty initializer.
        /// </summary>
        public CodedErrorException() { }

        /// <summary>
        /// Provides a message based exception.
        /// </summary>
        /// <param name="message">The message describing why this exception occurred.</param>
        public CodedErrorException(string message)
            : base(message) { }

        /// <summary>
        /// Provides a message based exception with an inner exception.
        /// </summary>
        /// <param name="message">The message describing why this exception occurred.</param>
        /// <param name="inner">The original exception that occurred before this exception.</param>
        public CodedErrorException(string message, Exception inner)
            : base(message, inner) { }

        /// <summary>
        /// Provides a coded based exception.
        /// </summary>
        /// <param name="errorCode">A value to uniquely identify this exception.</param>
        public CodedErrorException(object errorCode)
        { Reason = errorCode; }

        /// <summary>
        /// Provides a coded based exception.
        /// </summary>
        /// <param name="errorCode">A value to uniquely identify this exception.</param>
        /// <param name="message">The message describing this exception.</param>
        public CodedErrorException(object errorCode, string message)
            : base(message)
        { Reason = errorCode; }

        /// <summary>
        /// Provides a coded based exception.
        /// </summary>
        /// <param name="errorCode">A value to uniquely identify this exception.</param>
        /// <param name="inner">The original exception that occurred before this exception.</param>
        public CodedErrorException(object errorCode, Exception inner)
            : base(string.Empty, inner)
        { Reason = errorCode; }

        /// <summary>
        /// Provides a coded based exception.
        /// </summary>
        /// <param name="errorCode">A value to uniquely identify this exception.</param>
        /// <param name="message">The message describing why this exception occurred.</param>
        /// <param name="inner">The original exception that occurred before this exception.</param>
        public CodedErrorException(object errorCode, string message, Exception inner)
            : base(message, inner)
        { Reason = errorCode; }

        /// <summary>
        /// Initializes the exception using serialization data.
        /// </summary>
        /// <param name="info">The object that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The contextual information about the source or destination.</param>
        protected CodedErrorException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { Reason = info.GetValue("ErrorCode", typeof(object)); }

        /// <summary>
        /// When overridden in a derived class, sets the System.Runtime.Serialization.SerializationInfo
        /// with information about the exception.
        /// </summary>
        /// <param name="info">The target for serialization.</param>
        /// <param name="context">The source and destination of the exception.</param>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Base data goes in first so the message, inner exception and stack trace round-trip.
            // The key added below must not match a key the base already wrote, because a duplicate
            // name makes AddValue throw. A null Reason is stored as null and comes back as null.
            base.GetObjectData(info, context);
            // "ErrorCode" must match the key read in the serialization constructor. Renaming it on
            // only one side makes deserialization throw, and renaming it on both sides still
            // breaks data already stored under the old key. Reason is typed as object, so whatever
            // it holds, such as an enum or string, must itself be serializable, or serializing the
            // exception fails.
            info.AddValue("ErrorCode", Reason, typeof(object));
        }
    }
}
