/*
 * Serializable pair of old and new password strings with an empty constructor.
 */
using System;
using UnityEngine;

namespace DorvaRa.API.Internal
{
    [Serializable]
    internal class ChangePasswordRequest
    {
        public string oldPassword;
        public string newPassword;
        public ChangePasswordRequest() {}
    }
}
