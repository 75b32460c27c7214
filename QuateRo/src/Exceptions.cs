using System;
using System.Runtime.Serialization;

namespace QuateRo {
    /// <summary>
    /// An exception thrown when a file fetch request
    /// was aborted by the user.
    /// </summary>
    [Serializable]
    public class FetchRequestAbortedException : Exception {
        /// <summary>
        /// Initializes the exception with no additional
        /// information.
        /// </summary>
        public FetchRequestAbortedException() { }
        
        /// <summary>
        /// Initializes the exception with a message.
        /// </summary>
        /// <param name="message">The exception message.</param>
        public FetchRequestAbortedException(string message)
            : base(message) { }

        /// <summary>
        /// Initializes the exception with a message and
        /// a reference to the previous exception.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="inner">The inner exception.</param>
        public FetchRequestAbortedException(string message, Exception inner)
            : base(message, inner) { }

        /// <summary>
        /// Populates serialization information.
        /// </summary>
        /// <param name="info">Serialization information.</param>
        /// <param name="context">Serialization streaming context.</param>
        protected FetchRequestAbortedException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }

    /// <summary>
    /// An exception thrown when a file fetch request
    /// times out.
    /// </summary>
    [Serializable]
    public class FetchRequestTimedOutException : Exception {
        /// <summary>
        /// Initializes the exception with no additional
        /// information.
        /// </summary>
        public FetchRequestTimedOutException() { }

        /// <summary>
        /// Initializes the exception with a message.
        /// </summary>
        /// <param name="message">The exception message.</param>
        public FetchRequestTimedOutException(string message)
            : base(message) { }

        /// <summary>
        /// Initializes the exception with a message and
        /// a reference to the previous exception.
        /// </summary>
        /// <param name="message">The exception message.</param>
        /// <param name="inner">The inner exception.</param>
        public FetchRequestTimedOutException(string message, Exception inner)
            : base(message, inner) { }

        /// <summary>
        /// Populates serialization information.
        /// </summary>
        /// <param name="info">Serialization information.</param>
        /// <param name="context">Serialization streaming context.</param>
        protected FetchRequestTimedOutException(SerializationInfo info, StreamingContext context)
            : base(info, context) { }
    }
}
