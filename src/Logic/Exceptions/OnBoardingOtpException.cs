/*
 * Exception with no message of its own, carrying a settable OtpMessage.
 */
using System;

namespace Shared.Client.Logic.Exceptions
{
    public class OnBoardingOtpException : Exception
    {
        public string OtpMessage { get; set; }
    }
}
