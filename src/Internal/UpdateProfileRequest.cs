/*
 * Serializable pair of account name and display name, both defaulting null.
 */
using System;

namespace DorvaRa.API.Internal
{
    [Serializable]
    internal class UpdateProfileRequest
    {
        public string accountName = null;
        public string displayName = null;
    }
}
