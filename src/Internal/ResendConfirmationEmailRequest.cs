/*
 * Serializable email and language pair, both null until assigned.
 */
using System;

namespace DorvaRa.API.Internal
{
    [Serializable]
    internal class ResendConfirmationEmailRequest
    {
        public string email = null;
        public string lang = null;
    }
}
