using System;
using System.Runtime.Versioning;
using Display.zRoot;
using std;
using SelmeVex;

namespace Display.Error
{
    /// <summary> A handler. </summary>
    public class Handler
    {
        /// <summary> Delegate for handling errors. </summary>
        /// <param name="ex"> The exception. </param>
        public delegate void OnErrorHandler(Exception ex);

        /// <summary>
        /// Event queue for all listeners interested in OnError events.
        /// </summary>
        public event OnErrorHandler OnError;

        /// <summary>
        /// Raises OnError for every listener; with no subscriber the exception is dropped silently
        /// rather than thrown.
        /// </summary>
        internal void HandleError(Exception ex)
        {
            // Copying the event into a local first means a listener removed on another thread
            // between the check and the call cannot leave a null delegate to invoke.
            OnErrorHandler handler = OnError;
            if (handler != null)
            {
                handler(ex);
            }
        }
    }

    /// <summary> A bad data exception. </summary>
    /// <seealso cref="T:System.Exception"/>
    public class BadDataException : Exception
    {
        /// <summary> Initializes a new instance of the BadDataException class. </summary>
        /// <param name="message"> Message describing the exception. </param>
        public BadDataException(string message)
            : base(message) { }
    }

    /// <summary> An OpenGL exception. </summary>
    /// <seealso cref="T:System.Exception"/>
    public class OpenGLException : Exception
    {
        /// <summary> Initializes a new instance of the OpenGLException class. </summary>
        /// <param name="message"> Message describing the exception. </param>
        public OpenGLException(string message)
            : base(message) { }
    }

    /// <summary> A run time exception. </summary>
    /// <seealso cref="T:System.Exception"/>
    public class RunTimeException : Exception
    {
        /// <summary> Initializes a new instance of the RunTimeException class. </summary>
        /// <param name="message"> Message describing the exception. </param>
        public RunTimeException(string message)
            : base(message) { }
    }

    /// <summary> A shader exception. </summary>
    /// <seealso cref="T:System.Exception"/>
    public class ShaderException : Exception
    {
        /// <summary> Initializes a new instance of the ShaderException class. </summary>
        /// <param name="message"> Message describing the exception. </param>
        public ShaderException(string message)
            : base(message) { }
    }

    /// <summary> A shut down exception. </summary>
    /// <seealso cref="T:System.Exception"/>
    public class ShutDownException : Exception
    {
        /// <summary> Initializes a new instance of the ShutDownException class. </summary>
        /// <param name="message"> Message describing the exception. </param>
        public ShutDownException(string message)
            : base(message) { }
    }

    /// <summary> A start up exception. </summary>
    /// <seealso cref="T:System.Exception"/>
    public class StartUpException : Exception
    {
        /// <summary> Initializes a new instance of the StartUpException class. </summary>
        /// <param name="message"> Message describing the exception. </param>
        public StartUpException(string message)
            : base(message) { }
    }

    /// <summary> A warning exception. </summary>
    /// <seealso cref="T:System.Exception"/>
    public class WarningException : Exception
    {
        /// <summary> Initializes a new instance of the WarningException class. </summary>
        /// <param name="message"> Message describing the exception. </param>
        public WarningException(string message)
            : base(message) { }
    }
}
