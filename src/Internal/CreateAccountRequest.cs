/*
 * Serializable holder of account and display names, email, password and language, each defaulting
 * to null.
 */
using System;

namespace DorvaRa.API.Internal
{
    [Serializable]
    internal class CreateAccountRequest
    {
        public string accountName = null;
        public string displayName = null;
        public string email = null;
        public string password = null;
        public string lang = null;
    }
}
