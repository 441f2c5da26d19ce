/*
 * Defines the error status values and an exception built from a status and a message.
 */
using System;

namespace AlreNor.Services.DevTools.Request
{
    public enum ERROR_STATUS
    {
        UNKNOWN_ERROR
    }

    public class AlreNorError : Exception
    {
        public AlreNorError(ERROR_STATUS status, string message) : base(message)
        {
        }
    }
}
