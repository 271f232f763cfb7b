/*
 * Keeps the SDK's values between calls in PlayerPrefs under string keys; a key that is absent
 * gives the caller's default, and DeleteKey removes a key so later reads get that default again.
 */
using UnityEngine;

namespace DorvaRa.API.Internal
{
    /// <summary>
    /// Values the SDK keeps between calls, stored in PlayerPrefs.
    /// </summary>
    internal class Setting
    {
        public static readonly string KEY_LOGIN_COOKIE = "login_cookie";

        public static string GetString(string key, string defaultValue)
        {
            return PlayerPrefs.GetString(key, defaultValue);
        }

        public static void SetString(string key, string value)
        {
            PlayerPrefs.SetString(key, value);
        }

        public static void DeleteKey(string key)
        {
            PlayerPrefs.DeleteKey(key);
        }
    }
}
