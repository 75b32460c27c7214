/*
 * Adds an error-report method to the application class, taking a type, code, exception and
 * optional message with format arguments.
 */
using System;

namespace QuateRo
{
    partial class Application
    {
        public void SendErrorReport(ErrorType type, ErrorCode code, Exception context, string message = null, params object[] args)
        {
        }
    }
}
