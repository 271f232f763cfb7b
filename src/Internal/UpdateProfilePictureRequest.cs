/*
 * Serializable single-field holder for a profile picture path, null by default.
 */
using System;

namespace DorvaRa.API.Internal
{
    [Serializable]
    internal class UpdateProfilePictureRequest
    {
        public string profilePicturePath = null;
    }
}
