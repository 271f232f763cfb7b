/*
 * Serializable email and language fields, the same shape as ResendConfirmationEmailRequest.
 */
using System;

namespace DorvaRa.API.Internal
{
    [Serializable]
    internal class ResetPasswordRequest
    {
        public string email = null;
        public string lang = null;
    }
}
