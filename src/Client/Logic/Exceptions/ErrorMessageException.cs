/*
 * Exception that also stores its message as an ErrorMessage and can hold an optional second
 * ErrorMessage; the IO subtype always uses code zero.
 */
using System;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions
{
    public class ErrorMessageException : Exception
    {
        public readonly ErrorMessage ErrorMessage;
        public readonly ErrorMessage ExtraErrorMessage;

        public ErrorMessageException(string message, int code = 0) : base(message)
        {
            ErrorMessage = new ErrorMessage(message, code);
        }

        /// <summary>
        /// Chains to the first constructor, so ErrorMessage gets code 0; ExtraErrorMessage is null
        /// unless this constructor is used.
        /// </summary>
        public ErrorMessageException(string message, string extraMessage) : this(message)
        {
            ExtraErrorMessage = new ErrorMessage(extraMessage);
        }
    }
    public class IOErrorMessageException : ErrorMessageException
    {
        public IOErrorMessageException(string message) : base(message, 0)
        {
        }
    }
}
