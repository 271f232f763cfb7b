using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using DorvaRa.API.Internal;
using UnityEngine;
using UnityEngine.Networking;

namespace DorvaRa.API
{
    public class IxrarelAPIManager
    {
        /// <summary>
        /// No timeout is set for this local read, unlike GetTexture.
        /// </summary>
        public static IEnumerator DownloadThumbnailCoroutine(string filePath, Action<Texture2D> onComplete)
        {
            using UnityWebRequest apiReq = UnityWebRequestTexture.GetTexture("file://" + filePath);
            yield return apiReq.SendWebRequest();
            if (apiReq.isNetworkError || apiReq.isHttpError)
            {
                Debug.LogError(apiReq.error);
                yield break;
            }

            Texture2D res = ((DownloadHandlerTexture) apiReq.downloadHandler).texture;
            onComplete.Invoke(res);
        }

        public static IEnumerator GetTexture(string url, Action<Texture2D> onComplete)
        {
            using UnityWebRequest apiReq = UnityWebRequestTexture.GetTexture(url);
            apiReq.timeout = 5; //wait five seconds, time out
            yield return apiReq.SendWebRequest();
            if (apiReq.isNetworkError || apiReq.isHttpError)
            {
                Debug.LogError(apiReq.error);
                yield break;
            }

            Texture2D res = ((DownloadHandlerTexture)apiReq.downloadHandler).texture;
            onComplete.Invoke(res);
        }
    }
}
