/*
 * Wraps the server's capture-list, profile and sign-in endpoints as Unity coroutines that report
 * results through callbacks. It also defines the JSON-serializable types that those endpoints and
 * the on-disk capture metadata use. SignInUser stores the returned Set-Cookie value in Setting and
 * GetProfile sends it back, so sign-in must succeed before GetProfile can act as the signed-in
 * user; SignOut clears it. When the capture-list request fails, the list is read from a file under
 * the persistent data path that is named from the request URL.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DorvaRa.API.Internal;
using UnityEngine;
using UnityEngine.Networking;

namespace DorvaRa.API
{
    public class APIManager
    {
        /// <summary>
        /// Subfolder of Application.persistentDataPath that holds one cached response file per URL.
        /// </summary>
        public static readonly string CACHE_DIR = ".cache";

        /// <summary>
        /// Runs GetCaptures against the fixed captures endpoint with the cache fallback on; nothing
        /// happens unless the caller runs it as a coroutine.
        /// </summary>
        public static IEnumerator GetSDKCaptures(Action<CaptureDLAPI> onComplete)
        {
            yield return GetCaptures(Constants.CAPTURES_API_URL, onComplete);
        }

        /// <summary>
        /// On a network or HTTP error with useCache set, the callback gets whatever is parsed from
        /// the cached file for this URL; with useCache false it is never called on error. A
        /// successful body that fails to parse reaches the callback as null.
        /// </summary>
        private static IEnumerator GetCaptures(string url, Action<CaptureDLAPI> onComplete, bool useCache = true)
        {
            using UnityWebRequest apiReq = UnityWebRequest.Get(url);
            apiReq.timeout = 5; //wait five seconds, time out
            apiReq.downloadHandler = new DownloadHandlerBuffer();
            yield return apiReq.SendWebRequest();
            if (apiReq.isNetworkError || apiReq.isHttpError)
            {
                if (useCache)
                {
                    //load from cache
                    CaptureDLAPI cachedResponseData = JsonUtility.FromJson<CaptureDLAPI>(GetCache(url));
                    onComplete?.Invoke(cachedResponseData);
                }
                yield break;
            }

            string resText = apiReq.downloadHandler.text;
            SaveCache(url, resText);
            // Parsing is wrapped so a malformed body reaches the caller as null instead of ending
            // the coroutine with an exception.
            CaptureDLAPI res;
            try
            {
                res = JsonUtility.FromJson<CaptureDLAPI>(resText);
            }
            catch
            {
                res = null;
            }
            onComplete?.Invoke(res);
        }

        /// <summary>
        /// Removes the stored login cookie and clears Unity's cookie cache, so later GetProfile
        /// calls send no Cookie header.
        /// </summary>
        public static void SignOut()
        {
            Setting.DeleteKey(Setting.KEY_LOGIN_COOKIE);
            UnityWebRequest.ClearCookieCache();
        }

        /// <summary>
        /// Authenticates only with the cookie that SignInUser stored. On failure the response body
        /// is parsed as an ErrorResponse; on success the callback receives the user field of a
        /// UserInfoResponse.
        /// </summary>
        public static IEnumerator GetProfile(Action<UserInfo> onComplete, Action<ErrorResponse> onFailure)
        {
            using UnityWebRequest apiReq = UnityWebRequest.Get(Constants.USER_PROFILE_URL);
            string cookieStr = Setting.GetString(Setting.KEY_LOGIN_COOKIE, "");
            // With no stored cookie the request is still sent, just without the header.
            if (!string.IsNullOrEmpty(cookieStr))
            {
                apiReq.SetRequestHeader("Cookie", cookieStr);
            }
            
            apiReq.timeout = 5; //wait five seconds, time out
            apiReq.downloadHandler = new DownloadHandlerBuffer();
            yield return apiReq.SendWebRequest();
            if (apiReq.isNetworkError || apiReq.isHttpError)
            {
                ErrorResponse failureObject = JsonUtility.FromJson<ErrorResponse>(apiReq.downloadHandler.text);
                onFailure?.Invoke(failureObject);
                yield break;
            }

            var responseObject = JsonUtility.FromJson<UserInfoResponse>(apiReq.downloadHandler.text);
            onComplete?.Invoke(responseObject.user);
        }

        /// <summary>
        /// Posts the credentials as a UTF-8 JSON body and, on success, keeps the session cookie for
        /// later requests.
        /// </summary>
        public static IEnumerator SignInUser(SignInAccountRequest reqObject, Action<UserInfo> onComplete, Action<ErrorResponse> onFailure)
        {
            string reqBody = JsonUtility.ToJson(reqObject);
            byte[] jsonBytes = System.Text.Encoding.UTF8.GetBytes(reqBody);

            using UnityWebRequest apiReq = new UnityWebRequest(Constants.USER_SIGNIN_URL, "POST");
            apiReq.timeout = 5; //wait five seconds, time out
            apiReq.uploadHandler = new UploadHandlerRaw(jsonBytes); //body
            apiReq.downloadHandler = new DownloadHandlerBuffer();
            apiReq.SetRequestHeader("Content-Type", "application/json");
            yield return apiReq.SendWebRequest();
            
            if (apiReq.isNetworkError || apiReq.isHttpError)
            {
                // Sign-out runs before the failure callback, so no cookie from an earlier session
                // stays stored after a failed sign-in.
                SignOut();
                ErrorResponse failureObject = JsonUtility.FromJson<ErrorResponse>(apiReq.downloadHandler.text);
                onFailure?.Invoke(failureObject);
                yield break;
            }

            // The raw Set-Cookie value is kept as is and later sent back verbatim as the Cookie
            // header by GetProfile.
            string cookieStr = apiReq.GetResponseHeader("Set-Cookie");
            var responseObject = JsonUtility.FromJson<UserInfoResponse>(apiReq.downloadHandler.text);
            // Stored before onComplete runs, so the callback can start GetProfile right away.
            Setting.SetString(Setting.KEY_LOGIN_COOKIE, cookieStr);
            onComplete?.Invoke(responseObject.user);
        }

        /// <summary>
        /// Writes a response body to the cache file for the URL, replacing any earlier copy.
        /// </summary>
        static void SaveCache(string url, string body)
        {
            string savePath = GetCachePath(url);
            File.WriteAllText(savePath, body);
        }

        static void SaveCache(string url, byte[] data)
        {
            string savePath = GetCachePath(url);
            File.WriteAllBytes(savePath, data);
        }

        /// <summary>
        /// Returns an empty string when no cache file exists for the URL.
        /// </summary>
        static string GetCache(string url)
        {
            string savePath = GetCachePath(url);
            if (File.Exists(savePath))
            {
                return File.ReadAllText(savePath);
            }
            return "";
        }

        /// <summary>
        /// Creates the cache folder on first use, so callers that read or write the returned path
        /// can rely on the folder existing.
        /// </summary>
        static string GetCachePath(string url)
        {
            string cacheDir = Path.Combine(Application.persistentDataPath, CACHE_DIR);
            if (!Directory.Exists(cacheDir))
            {
                Directory.CreateDirectory(cacheDir);
            }
            // The URL passed through PathEscaper.Escape becomes the file name inside the cache
            // folder.
            string escapedFileName = PathEscaper.Escape(url);
            return Path.Combine(cacheDir, escapedFileName);
        }
    }

    /// <summary>
    /// One entry of the shared-capture list as the server returns it; field names must match the
    /// JSON keys for JsonUtility to fill them.
    /// </summary>
    [Serializable]
    public class CaptureAPI
    {
        public string id, name, thumbnail, userDisplayName, sceneName, downloadUrl, version;
        public long size, updatedAt;
        public float length;
        /// <summary>
        /// Only builds the path; it does not check that the file exists.
        /// </summary>
        public static string GetDatPath(string captureDir)
        {
            return Path.Combine(captureDir, "depth.dat");
        }

        /// <summary>
        /// Returns null when the folder has no captureinfo.json; otherwise joins the folder with
        /// the videoFileName recorded in that file.
        /// </summary>
        public static string GetVideoPath(string captureDir)
        {
            if (GetCaptureInfo(captureDir) == null) return null;
            return Path.Combine(captureDir, GetCaptureInfo(captureDir).videoFileName);
        }

        /// <summary>
        /// Reads and parses captureinfo.json from a capture folder, or returns null if the file is
        /// absent.
        /// </summary>
        public static CaptureDPInfo GetCaptureInfo(string captureDir)
        {
            string path = Path.Combine(captureDir, Constants.CAPTURE_INFO_FILE_NAME);
            if (!File.Exists(path)) return null;

            string text = File.ReadAllText(path);
            return JsonUtility.FromJson<CaptureDPInfo>(text);
        }
    }

    /// <summary>
    /// JsonUtility cannot parse a top-level JSON array, so the list arrives wrapped in an object
    /// under a captures key.
    /// </summary>
    [Serializable]
    public class CaptureDLAPI
    {
        //shared captures
        public CaptureAPI[] captures;
    }

    /// <summary>
    /// Playback settings read from captureinfo.json, adding frame sizes, compression and effect
    /// choices to the base fields.
    /// </summary>
    [Serializable]
    public class CaptureDPInfo : CaptureInfoBase
    {
        public int dataBlockSize, colorWidth, colorHeight, depthWidth, depthHeight, depthScale = 4;
        public float viewPortScale;
        public int orientation;
        /// <summary>
        /// Values that compressionType may hold.
        /// </summary>
        public const int COMPRESSION_TYPE_NONE = 0;
        public const int COMPRESSION_TYPE_RVL = 1;
        public int compressionType;

        /// <summary>
        /// Values that effectType may hold.
        /// </summary>
        public const int EFFECT_TYPE_NONE = 0;
        public const int EFFECT_TYPE_EDGE_NORMAL_GLOW = 1;
        public int effectType;

        public bool isChromaKey, isFloating;
        public Vector3 originPosition = Vector3.zero;
        public Quaternion originRotation = Quaternion.identity;
    }

    [Serializable]
    public class CaptureInfoBase
    {
        /// <summary>
        /// NonSerialized keeps id out of the JSON, so it stays null after parsing until code sets
        /// it.
        /// </summary>
        [NonSerialized] public string id;
        public string name, videoFileName;
        public int totalFrame;
        public bool isBasePositionFound;
        public Vector3 basePosition;
        public Vector3[] occlusionPlanePositions, occlusionPlaneNormals;
        public float nearClip;
        public int frameOffset;
        public bool isAudioMute;
        public long createdAt, updatedAt;
        public string version;
        public bool isDepthkitData;
        public string sdkdataPath;
        public string sdkvideoPath;

        /// <summary>
        /// Transform, clip and playback values that a new instance starts with.
        /// </summary>
        public Vector3 offsetPosition = Vector3.zero;
        public Quaternion offsetRotation = Quaternion.identity;
        public Vector3 scale = Vector3.one;
        public float groundOffset = 0.004f, farClip = 5, speed = 1;
        public bool isLoop = true;
        public float intensity = 1.0f;
        public float fps = 30.0f;
    }

    public class DateUtils
    {
        /// <summary>
        /// Converts to UTC first, so local and UTC inputs for the same instant give the same count,
        /// then drops fractional seconds: a time 90.9 seconds after the epoch gives 90.
        /// </summary>
        public static long ToUnixTime(DateTime targetTime)
        {
            targetTime = targetTime.ToUniversalTime();
            return (long)(targetTime - UNIX_EPOCH).TotalSeconds;
        }

        /// <summary>
        /// The result has UTC kind, not local time.
        /// </summary>
        public static DateTime FromUnixTime(long unixTime)
        {
            return UNIX_EPOCH.AddSeconds(unixTime);
        }

        public static long GetCurrentUnixTime()
        {
            return ToUnixTime(DateTime.Now);
        }

        /// <summary>
        /// Uses local time on a 24-hour clock, unlike the UTC-based Unix conversions above.
        /// </summary>
        public static string GetCurrentDateString()
        {
            return DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
        }

        public static DateTime UNIX_EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
    }

    /// <summary>
    /// Body shape of failed requests, parsed on the failure paths of GetProfile and SignInUser.
    /// </summary>
    [Serializable]
    public class ErrorResponse
    {
        public int code;
        public string message;
    }

    [Serializable]
    public class SignInAccountRequest
    {
        public string email, password;
    }

    [Serializable]
    public class UserInfoResponse
    {
        public UserInfo user;
        public string message;
    }

    [Serializable]
    public class UserInfo
    {
        public string accountName, displayName, picture;
        /// <summary>
        /// Generates a GUID and saves it to PlayerPrefs on the first call, then returns that same
        /// value on later calls until the preference is cleared.
        /// </summary>
        public static string GetUserId()
        {
            string userId = PlayerPrefs.GetString(Constants.PREF_USER_ID, "");
            if (string.IsNullOrEmpty(userId))
            {
                userId = Guid.NewGuid().ToString();
                PlayerPrefs.SetString(Constants.PREF_USER_ID, userId);
            }
            return userId;
        }
    }
}
