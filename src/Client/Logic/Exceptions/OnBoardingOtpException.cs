/*
 * Exception built without a message; its OTP message and username are settable properties filled
 * in after construction.
 */
using System;

namespace Shared.Client.Logic.Exceptions
{
    public class OnBoardingOtpException : Exception
    {
        public string OtpMessage { get; set; }
        public string Username { get; set; }
        
        public OnBoardingOtpException()
        {
        }
    }
}
