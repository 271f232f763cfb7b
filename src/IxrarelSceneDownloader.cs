/*
 * Downloads a capture archive by id, unpacks it into its own folder under the download location,
 * and reports progress, errors and completion through callbacks. The callbacks are kept in a
 * static dictionary keyed by capture id and looked up again at each step, so registering the same
 * id again replaces the callbacks that an earlier run invokes. The archive is written to disk as a
 * zip, extracted, then deleted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using DorvaRa.API.Internal;
using UnityEngine;
using UnityEngine.Networking;

namespace DorvaRa.API
{
    public class IxrarelSceneDownloader
    {
        /// <summary>
        /// Callback set for a download keyed by project name and scene id; the SDK variant below
        /// differs only in passing an error message to onError.
        /// </summary>
        class DownloadInfo
        {
            public Action onComplete;
            public Action onCancel;
            public Action onError;
            public Action<float> progress;
            public UnityWebRequest currentRequest;
        }

        class SDKDownloadInfo
        {
            public Action onComplete;
            public Action onCancel;
            public Action<string> onError;
            public Action<float> progress;
            public UnityWebRequest currentRequest;
        }

        /// <summary>
        /// Keyed by GetDictionaryKey; for example, project "p" and scene "s" give "p-s".
        /// </summary>
        static Dictionary<string, DownloadInfo> cachedDownloadInfoDictionary = new Dictionary<string, DownloadInfo>();
        /// <summary>
        /// Keyed by capture id alone.
        /// </summary>
        static Dictionary<string, SDKDownloadInfo> cachedDownloadCaptureInfoDictionary = new Dictionary<string, SDKDownloadInfo>();

        /// <summary>
        /// Replaces the callbacks of an entry that is already registered; an unknown key is
        /// ignored, not added.
        /// </summary>
        static void MayUpdateOngoingDownloadInfo(string projectName, string sharedSceneId, Action onComplete, Action onCancel, Action onError, Action<float> progress)
        {
            //register progress
            string key = GetDictionaryKey(projectName, sharedSceneId);
            if (cachedDownloadInfoDictionary.ContainsKey(key))
            {
                var info = cachedDownloadInfoDictionary[key];
                info.onComplete = onComplete;
                info.onCancel = onCancel;
                info.onError = onError;
                info.progress = progress;
            }
        }

        /// <summary>
        /// Must run as a coroutine. While the download runs, progress is called once per frame with
        /// the request's progress, then once more with 1 just before onComplete.
        /// </summary>
        public static IEnumerator DownloadCapture(string folderPath, string captureId, Action onComplete, Action onCancel, Action<string> onError, Action<float> progress)
        {
            string url = Constants.GetDownloadCaptureURL(captureId);

            using UnityWebRequest apiReq = UnityWebRequest.Get(url);
            UnityWebRequestAsyncOperation asyncReq = apiReq.SendWebRequest();

            //register progress
            cachedDownloadCaptureInfoDictionary[captureId] = new SDKDownloadInfo()
            {
                onComplete = onComplete,
                onCancel = onCancel,
                onError = onError,
                progress = progress
            };

            //wait for download
            while (!asyncReq.isDone)
            {
                //progress
                cachedDownloadCaptureInfoDictionary[captureId].progress(asyncReq.progress);
                yield return null;
            }
            // On failure onError receives Unity's error text and nothing is written to disk.
            if (apiReq.isNetworkError || apiReq.isHttpError)
            {
                cachedDownloadCaptureInfoDictionary[captureId].onError(apiReq.error);
                yield break;
            }

            string fileName = "download-" + captureId + ".zip";
            string compressedFilePath = Path.Combine(FileUtils.GetSceneDownloadPath(folderPath), fileName);
            File.WriteAllBytes(compressedFilePath, apiReq.downloadHandler.data);

            //unzip
            string unZipFilePath = Path.Combine(FileUtils.GetSceneDownloadPath(folderPath), captureId);

            // Picks an unused folder: if "abc" exists it tries "abc_2", then "abc_3", so an
            // earlier copy of the same capture is never overwritten.
            int num = 1;
            while (Directory.Exists(unZipFilePath))
            {
                num += 1;
                unZipFilePath = Path.Combine(FileUtils.GetSceneDownloadPath(folderPath), captureId + "_" + num.ToString());
            }

            // Yields for a tenth of a second on each side of the extraction, which itself runs
            // synchronously within one frame.
            yield return new WaitForSeconds(0.1f);
            UnZip(compressedFilePath, unZipFilePath);
            yield return new WaitForSeconds(0.1f);
            //delete compressed file
            File.Delete(compressedFilePath);
            
            cachedDownloadCaptureInfoDictionary[captureId].progress(1);
            cachedDownloadCaptureInfoDictionary[captureId].onComplete();
        }

        static string GetDictionaryKey(string projectName, string sceneId)
        {
            return projectName + "-" + sceneId;
        }

        static void UnZip(string zipPath, string extractPath)
        {
            ZipFile.ExtractToDirectory(zipPath, extractPath);
        }
    }

}
