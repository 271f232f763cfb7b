/*
 * Central table of fixed values for the API layer: a preference key, scene and file names, tags,
 * timer and frame-rate codes, colors and web addresses. Every web address is concatenated from one
 * base read from an environment variable, and some hold a {0} slot that must be formatted before
 * use. Most colors are set inline, but three start unset and are parsed from hex strings in the
 * static constructor.
 */
using UnityEngine;

namespace DorvaRa.API.Internal
{
	internal class Constants
	{
		public static readonly string MAIN_PROJECT_NAME = "main";
		public static readonly string SHARED_PROJECT_NAME = "shared";

		public static readonly string PREF_USER_ID = "user_id";

		// scene name
		public static readonly string SCENE_NAME_STUDIO = "Studio";
		public static readonly string SCENE_NAME_EDITOR = "Editor";
		public static readonly string SCENE_NAME_HOME = "Home";
		public static readonly string SCENE_NAME_TUTORIAL = "Tutorial";
		public static readonly string SCENE_NAME_INFO = "Info";

		// scene file
		public static readonly string SCENE_INFO_FILE_NAME = "sceneinfo.json";
		public static readonly string CAPTURE_INFO_FILE_NAME = "captureinfo.json";

		/// <summary>
		/// Read once when the type initializes; if the variable is unset the fallback host is used,
		/// and later changes to the environment are not seen.
		/// </summary>
		public static readonly string WEB_BASE_URL = System.Environment.GetEnvironmentVariable("DORVARA_WEB_BASE_URL") ?? "https://service-host.example";
		/// <summary>
		/// Static field initializers run in textual order, so this must stay below WEB_BASE_URL;
		/// placed above it, it would read null and concatenate to just "/app".
		/// </summary>
		public static readonly string WEBAPP_BASE_URL = WEB_BASE_URL + "/app";

		// api request url
		public static readonly string SCENES_API_URL = WEBAPP_BASE_URL + "/api/scenes";
		/// <summary>
		/// Update and delete share one identical template; string.Format with "abc" gives
		/// WEBAPP_BASE_URL + "/api/scenes/abc".
		/// </summary>
		public static readonly string SCENES_UPDATE_API_URL = WEBAPP_BASE_URL + "/api/scenes/{0}";
		public static readonly string SCENES_DELETE_API_URL = WEBAPP_BASE_URL + "/api/scenes/{0}";
		public static readonly string SCENES_THUMBNAIL_UPDATE_API_URL = WEBAPP_BASE_URL + "/api/scenes/{0}/thumbnail";
		public static readonly string FEATURED_SCENES_API_URL = WEBAPP_BASE_URL + "/api/featuredScenes";
		public static readonly string LATEST_SCENES_API_URL = WEBAPP_BASE_URL + "/api/latestScenes";
		public static readonly string USER_REGISTRATION_URL = WEBAPP_BASE_URL + "/api/users";
		public static readonly string USER_PROFILE_URL = WEBAPP_BASE_URL + "/api/me";
		public static readonly string USER_PROFILE_PICTURE_URL = WEBAPP_BASE_URL + "/api/me/picture";
		public static readonly string MY_SCENES_URL = WEBAPP_BASE_URL + "/api/me/scenes";
		public static readonly string EMAIL_CONFIRMATION_URL = WEBAPP_BASE_URL + "/api/users/confirmation";
		public static readonly string USER_SIGNIN_URL = WEBAPP_BASE_URL + "/api/users/login";
		/// <summary>
		/// Same string as EMAIL_CONFIRMATION_URL, so the two addresses alone do not tell
		/// confirmation and resend apart.
		/// </summary>
		public static readonly string RESEND_CONFIRMATION_EMAIL_URL = WEBAPP_BASE_URL + "/api/users/confirmation";
		public static readonly string CHANGE_PASSWORD_URL = WEBAPP_BASE_URL + "/api/users/password";
		public static readonly string RESET_PASSWORD_URL = WEBAPP_BASE_URL + "/api/users/password/reset";
		public static readonly string REPORT_URL = WEBAPP_BASE_URL + "/api/report";
		/// <summary>
		/// Terms, privacy, FAQ, how-to and credit pages hang off WEB_BASE_URL rather than the /app
		/// base; FAQ and how-to still need their {0} filled.
		/// </summary>
		public static readonly string TERMS_URL = WEB_BASE_URL + "/terms";
		public static readonly string PRIVACY_URL = WEB_BASE_URL + "/privacy-policy";
		public static readonly string FAQ_URL = WEB_BASE_URL + "/{0}/faq";
		public static readonly string HOWTO_URL = WEB_BASE_URL + "/{0}/howtouse";
		public static readonly string CREDIT_URL = WEB_BASE_URL + "/credit";

		// tag name
		public static readonly string TAG_TOAST = "Toast";
		public static readonly string TAG_OCCLUSION_GEOMETRY_PREVIEW = "OcclusionGeometryPreview";

		// folder name
		public static readonly string SCENE_DOWNLOAD_FOLDER_NAME = "scene-download";

		// self timer
		public static readonly int SELF_TIMER_TYPE_NONE = 0;
		/// <summary>
		/// Like every int here, these are readonly rather than const, so they cannot be used as
		/// switch case labels.
		/// </summary>
		public static readonly int SELF_TIMER_TYPE_3SECS = 1;
		public static readonly int SELF_TIMER_TYPE_10SECS = 2;

		// fps Type
		public static readonly int FPS_TYPE_30 = 0;
		public static readonly int FPS_TYPE_60 = 1;

		// FPS for exporting the video for capture sharing
		public const float EXPORT_FPS = 30.0f;

		/// <summary>
		/// No initializer here; the static constructor assigns this and the other two hex-defined
		/// colors.
		/// </summary>
		public static readonly Color DELETE_COLOR;
		public static readonly Color CLONE_COLOR;
		public static readonly Color CANCEL_COLOR = Color.gray;
		public static readonly Color RENAME_COLOR;
		public static readonly Color SELECTED_MESH_COLOR = Color.yellow;
		public static readonly Color DESELECTED_MESH_COLOR = Color.white;
		public static readonly Color UI_ACTIVE_COLOR = Color.white;
		public static readonly Color UI_DEACTIVE_COLOR = Color.gray;

		public static readonly int HEADER_BLOCK_SIZE = 105;

		public static readonly string CONTENTS_DOWNLOAD_PATH = "DorvaRa/Contents";

		// Capture API
		public static readonly string CAPTURES_API_URL = WEBAPP_BASE_URL + "/api/me/captures";
		public static readonly string CAPTURES_DL_API_URL = WEBAPP_BASE_URL + "/api/captures";
		/// <summary>
		/// Concatenates base, "/", id and "/download", so "abc" gives
		/// .../api/captures/abc/download; the id is not escaped, and null concatenates as empty.
		/// </summary>
		public static string GetDownloadCaptureURL(string captureId)
		{
			return CAPTURES_DL_API_URL + "/" + captureId + "/download";
		}

		/// <summary>
		/// Runs after every field initializer above; the boolean result of each parse is discarded.
		/// </summary>
		static Constants()
		{
			ColorUtility.TryParseHtmlString("#FC3030", out DELETE_COLOR);
			ColorUtility.TryParseHtmlString("#BFA500", out CLONE_COLOR);
			ColorUtility.TryParseHtmlString("#6A67E5", out RENAME_COLOR);
		}
	}
}
