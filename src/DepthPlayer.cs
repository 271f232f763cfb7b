/*
 * Plays back a captured recording as a depth-displaced mesh. The VideoPlayer renders colour into a
 * RenderTexture, and each ready frame triggers a read of the matching record from the binary depth
 * file. That depth is resized on the GPU into a float texture, and both textures plus the record's
 * inverse view-projection matrix are bound to the mesh material. The public Setup coroutine checks
 * the folder and picks a mesh resolution, then hands off to the private Setup, which applies the
 * metadata, builds the mesh and textures, and opens the data file and prepares the video. Play,
 * Pause, Seek and StopPlaying then drive the VideoPlayer, and FpsLoop steps frames by hand when
 * Speed is negative.
 */
using UnityEngine;
using UnityEngine.Video;
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using DorvaRa.API.Internal;

namespace DorvaRa.API
{
    [RequireComponent(typeof(VideoPlayer))]
    public class DepthPlayer : MonoBehaviour
    {
        /// <summary>
        /// Reads the metadata loaded by Setup, so it needs Setup to have run; the setter clamps
        /// negatives to 0 and writes both the material and the metadata, e.g. -0.5 becomes 0 with
        /// an error logged.
        /// </summary>
        [HideInInspector]
        public float NearClip
        {
            get
            {
                return _metaData.nearClip;
            }
            set
            {
                if (value < 0)
                {
                    value = 0;
                    Debug.LogError("Ixrarel Error : Please set the NearClip to 0 ≦ value");
                }
                mr.material.SetFloat("_nearClip", value);
                _metaData.nearClip = value;
            }
        }

        public float FarClip
        {
            get
            {
                return _metaData.farClip;
            }
            set
            {
                if (value < 0)
                {
                    value = 0;
                    Debug.LogError("Ixrarel Error : Please set the FarClip to 0 ≦ value");
                }
                mr.material.SetFloat("_farClip", value);
                _metaData.farClip = value;
            }
        }

        /// <summary>
        /// Held in its own field rather than in the metadata, so a value set before Setup is kept
        /// and pushed to the material when Setup(string) runs; the setter clamps to 0..2, e.g. 3
        /// becomes 2.
        /// </summary>
        public float DepthEdgeSensitivity
        {
            get
            {
                return depthEdgeSensitivity;
            }
            set
            {
                if (value > 2)
                {
                    value = 2;
                    Debug.LogError("Ixrarel Error : Please set the DepthEdgeSensitivity to 0 ≦ value ≦ 2");
                }
                if (value < 0)
                {
                    value = 0;
                    Debug.LogError("Ixrarel Error : Please set the DepthEdgeSensitivity to 0 ≦ value ≦ 2");
                }
                mr.material.SetFloat("_depthEdgeSensitivity", value);
                depthEdgeSensitivity = value;
            }
        }

        /// <summary>
        /// Gives 0 when the metadata has no plane array.
        /// </summary>
        private int OcclusionPlanesCount
        {
            get
            {
                return _metaData.occlusionPlanePositions == null ? 0 : _metaData.occlusionPlanePositions.Length;
            }
        }

        private bool isFollowCamera;
        /// <summary>
        /// When false, UpdateVolumetric still places the follow camera once, on the first depth
        /// frame, and then leaves it where it is.
        /// </summary>
        public bool IsFollowCamera
        {
            get
            {
                return isFollowCamera;
            }
            set
            {
                isFollowCamera = value;
            }
        }

        /// <summary>
        /// The setter rebuilds the mesh at once, and that reads metaData.orientation, so it needs
        /// Setup to have loaded metadata.
        /// </summary>
        public MeshMode MeshModeType
        {
            get
            {
                return currentMeshMode;
            }
            set
            {
                currentMeshMode = value;
                UpdateMeshMode(currentMeshMode);
            }
        }

        /// <summary>
        /// Clamped to -2..2 and passed to the VideoPlayer's playback speed; while it is negative,
        /// LocalUpdate moves the play head itself.
        /// </summary>
        public float Speed
        {
            get
            {
                return _metaData.speed;
            }
            set
            {
                if (value > 2)
                {
                    value = 2;
                    Debug.LogError("Ixrarel Error : Please set the speed to -2 ≦ value ≦ 2");
                }
                if (value < -2)
                {
                    value = -2;
                    Debug.LogError("Ixrarel Error : Please set the speed to -2 ≦ value ≦ 2");
                }
                videoPlayer.playbackSpeed = value;
                _metaData.speed = value;
            }
        }

        public bool IsLoop
        {
            get
            {
                return _metaData.isLoop;
            }
            set
            {
                videoPlayer.isLooping = value;
                _metaData.isLoop = value;
            }
        }

        /// <summary>
        /// Mutes only the audio source of track 0.
        /// </summary>
        public virtual bool IsAudioMute
        {
            get
            {
                return _metaData.isAudioMute;
            }
            set
            {
                videoPlayer.GetTargetAudioSource(0).mute = value;
                _metaData.isAudioMute = value;
            }
        }

        [SerializeField]
        MeshFilter meshFilter;

        [SerializeField]
        Transform followCamera;

        [SerializeField]
        ComputeShader resizeComputeShader;

        [SerializeField]
        IDepthCompression depthCompression;

        [SerializeField]
        Transform remEditorAnchor;

        private DataIO dataIO;
        private CaptureDPInfo metaData;

        /// <summary>
        /// Vertex grid side length per mesh mode; even Medium gives 512 × 512 = 262,144 vertices,
        /// which is above the 65,535 a 16-bit index can reach, so MakeEmptyMesh uses 32-bit
        /// indices.
        /// </summary>
        private Dictionary<MeshMode, int> meshModeDic = new Dictionary<MeshMode, int>{
                { MeshMode.Fatest, 256 },
                { MeshMode.Medium, 512 },
                { MeshMode.Best, 1024 }
            };

        private int meshSize = 512;
        MeshRenderer mr;

        /// <summary>
        /// Colour target of the VideoPlayer, bound as _MainTex.
        /// </summary>
        RenderTexture replayTex;
        /// <summary>
        /// Used only for uncompressed depth, as the compute shader's source texture.
        /// </summary>
        Texture2D depthTexToRead;
        Matrix4x4 ivpToRead;
        /// <summary>
        /// Used only for compressed depth: bytes read from the file, decoded into the short array
        /// and uploaded to the buffer.
        /// </summary>
        byte[] depthBytesToRead;
        short[] depthShortArray;
        ComputeBuffer depthShortArrayBuffer;
        /// <summary>
        /// Output of the resize kernel, bound as _DispTex.
        /// </summary>
        RenderTexture depthTexResized;

        private MeshMode currentMeshMode;
        private int kernelIdResize;
        private int exportFrame = 0;
        private Texture2D colorTexToRead = null;
        private float depthEdgeSensitivity = 1;
        private bool isSetup = false;
        private Color meshColor;

        bool _isReplaying;
        CaptureInfoBase _metaData;
        VideoPlayer videoPlayer;
        float frameF;    // We need Play-Head's value as float, and videoPlayer.frame is integer
        /// <summary>
        /// Set by the first UpdateVolumetric call so the camera is placed at least once even when
        /// not following.
        /// </summary>
        private bool isInitDepth;

        /// <summary>
        /// Replaces the serialized depthCompression with the component found on this GameObject,
        /// and subscribes to frameReady, which drives per-frame depth updates.
        /// </summary>
        private void Awake()
        {
            depthCompression = GetComponent<IDepthCompression>();
            videoPlayer = GetComponent<VideoPlayer>();
            videoPlayer.renderMode = VideoRenderMode.RenderTexture;
            videoPlayer.sendFrameReadyEvents = true;
            videoPlayer.frameReady += VideoPlayer_frameReady;
            mr = meshFilter.GetComponent<MeshRenderer>();

            // A per-instance copy, so the textures, buffers and ints bound in Setup do not land on
            // the shared shader asset.
            resizeComputeShader = Instantiate(resizeComputeShader);
        }

        private void OnDestroy()
        {
            if (dataIO != null) dataIO.Close();
            if (depthShortArrayBuffer != null)
            {
                depthShortArrayBuffer.Dispose();
            }

            if (replayTex != null)
            {
                Destroy(replayTex);
                replayTex = null;
            }

            if (depthTexToRead != null)
            {
                Destroy(depthTexToRead);
                depthTexToRead = null;
            }

            if (depthTexResized != null)
            {
                Destroy(depthTexResized);
                depthTexResized = null;
            }
        }

        /// <summary>
        /// Needs Setup to have set metaData.
        /// </summary>
        public int GetTotalFrame()
        {
            return metaData.totalFrame;
        }

        public bool IsPlayerSetup()
        {
            return isSetup;
        }

        /// <summary>
        /// キャプチャフォルダを読み込み、再生の準備を行います。
        /// </summary>
        public IEnumerator Setup(string captureFolder, MeshMode meshmode = MeshMode.Medium, bool _isFollowCamera = true)
        {
            // Missing folders log an error and end the coroutine without setting isSetup.
            if (!Directory.Exists(captureFolder))
            {
                Debug.LogError("Select the correct captureDir");
                yield break;
            }

            // Problems are collected into one message, so a single log lists every missing file.
            string errorMessage = string.Empty;

            string depthFile = CaptureAPI.GetDatPath(captureFolder);
            CaptureDPInfo loadedInfo = CaptureAPI.GetCaptureInfo(captureFolder);
            string videoPath = CaptureAPI.GetVideoPath(captureFolder);

            if (!File.Exists(depthFile))
            {
                errorMessage = "depth.dat not loaded\n";
            }
            if (loadedInfo == null)
            {
                errorMessage += "captureinfo.json not loaded\n";
            }
            if (!File.Exists(videoPath))
            {
                errorMessage += "videoFile not loaded\n";
            }

            if (!string.IsNullOrEmpty(errorMessage))
            {
                Debug.LogError(errorMessage);
                yield break;
            }

            // The resolved paths are stored on the info: the data path opens DataIO in Setup, and
            // the video path becomes the VideoPlayer URL in PrepareCoroutine.
            loadedInfo.sdkvideoPath = videoPath;
            loadedInfo.sdkdataPath = depthFile;

            this.meshSize = meshModeDic[meshmode];
            this.currentMeshMode = meshmode;
            this.isFollowCamera = _isFollowCamera;

            mr.material.SetFloat("_depthEdgeSensitivity", depthEdgeSensitivity);

            // Runs the inner Setup with the first frame prepared and waits for it, so isSetup is
            // true when this coroutine ends.
            yield return StartCoroutine(Setup(loadedInfo, true));
        }

        /// <summary>
        /// Builds a new flat grid; its bounds are replaced by a 10-unit cube centred on the
        /// player's world position rather than the 0..1 grid box.
        /// </summary>
        public void UpdateMeshMode(MeshMode meshmode)
        {
            meshSize = meshModeDic[meshmode];
            var mesh = DepthUtils.MakeEmptyMesh(meshSize, meshSize, metaData.orientation);
            meshFilter.mesh = mesh;
            mesh.bounds = new Bounds(transform.position, Vector3.one * 10);
        }

        /// <summary>
        /// メタデータと撮影した動画データを読み込みます。
        /// </summary>
        IEnumerator Setup(CaptureDPInfo metaData, bool displayFirstFrame = false)
        {
            // Both fields refer to the same object; _metaData is the base type read by the
            // property getters.
            this.metaData = metaData;
            _metaData = metaData;

            // EditorMode
#region [EDIT MODE]
            Speed = _metaData.speed;
            // Running the setters pushes the stored values into the VideoPlayer and material, and
            // writes any clamped value back into the metadata.
            NearClip = _metaData.nearClip;
            FarClip = _metaData.farClip;
            IsLoop = _metaData.isLoop;
            IsAudioMute = _metaData.isAudioMute;

            if (remEditorAnchor == null)
            {
                Debug.LogError("Ixrarel Error : RemEditorAnchor not found");
            }
            else
            {
                remEditorAnchor.localPosition = _metaData.offsetPosition;
                remEditorAnchor.localRotation = _metaData.offsetRotation;
                remEditorAnchor.localScale = _metaData.scale;
            }
#endregion
            // Starts the timer that steps frames backward during negative-speed playback; it runs
            // at the recording's frame rate.
            StartCoroutine(FpsLoop((int)_metaData.fps));

            meshColor = Constants.DESELECTED_MESH_COLOR;
            mr.material.SetColor("_Color", meshColor);

            // A previous data file is closed before a new reader replaces it.
            if (dataIO != null) dataIO.Close();
            this.dataIO = new DataIO(metaData.sdkdataPath);
            var mesh = DepthUtils.MakeEmptyMesh(meshSize, meshSize, metaData.orientation);
            meshFilter.mesh = mesh;
            mesh.bounds = new Bounds(transform.position, Vector3.one * 10);

            // Created once and reused by later Setup calls.
            if (replayTex == null)
            {
                replayTex = new RenderTexture(metaData.colorWidth, metaData.colorHeight, 0, RenderTextureFormat.ARGB32);
                replayTex.enableRandomWrite = true;
                replayTex.Create();
                videoPlayer.targetTexture = replayTex;
            }

            // Releases what an earlier Setup made before replacing it.
            if (depthShortArrayBuffer != null) depthShortArrayBuffer.Dispose();
            if (depthTexToRead != null) Destroy(depthTexToRead);
            if (depthTexResized != null) Destroy(depthTexResized);

            // Depth samples per frame, e.g. 256 × 192 = 49,152.
            int dataSize = (metaData.depthWidth * metaData.depthHeight);
            depthBytesToRead = new byte[metaData.dataBlockSize - Constants.HEADER_BLOCK_SIZE];   // ヘッダの大きさ実データ(ピクセルデータ)のサイズ引く
            depthTexResized = new RenderTexture(metaData.depthWidth, metaData.depthHeight, 0, RenderTextureFormat.RFloat);
            depthTexResized.enableRandomWrite = true;
            depthTexResized.filterMode = FilterMode.Bilinear;
            depthTexResized.Create();
            // The kernel depends on the compression type. Uncompressed depth is uploaded as a
            // float texture. RVL depth is decoded to shorts and passed in a raw buffer of dataSize
            // 4-byte elements, with source and destination sizes set as ints.
            if (metaData.compressionType == CaptureDPInfo.COMPRESSION_TYPE_NONE)
            {
                kernelIdResize = resizeComputeShader.FindKernel("Bilinear16x16");
                depthTexToRead = new Texture2D(metaData.depthWidth, metaData.depthHeight, TextureFormat.RFloat, false);
                resizeComputeShader.SetTexture(kernelIdResize, "src", depthTexToRead);
            }
            else if (metaData.compressionType == CaptureDPInfo.COMPRESSION_TYPE_RVL)
            {
                kernelIdResize = resizeComputeShader.FindKernel("Bilinear16x16FromShortArray");
                depthShortArray = new short[dataSize];
                depthShortArrayBuffer = new ComputeBuffer(dataSize, sizeof(int), ComputeBufferType.Raw);
                resizeComputeShader.SetInt("srcWidth", metaData.depthWidth);
                resizeComputeShader.SetInt("srcHeight", metaData.depthHeight);
                resizeComputeShader.SetInt("destWidth", depthTexResized.width);
                resizeComputeShader.SetInt("destHeight", depthTexResized.height);
                resizeComputeShader.SetBuffer(kernelIdResize, "srcArray", depthShortArrayBuffer);
            }
            // Both kernels write into the same resized texture.
            resizeComputeShader.SetTexture(kernelIdResize, "dest", depthTexResized);

            mr.material.SetTexture("_MainTex", replayTex);
            mr.material.SetTexture("_DispTex", depthTexResized);
            mr.material.SetFloat("_viewPortScale", metaData.viewPortScale);
            // Orientations 1 and 2 give 0, matching the width/height swap MakeEmptyMesh does for
            // them; others give 1.
            var cropMode = 1.0f;
            if (metaData.orientation == 1 || metaData.orientation == 2)
            {
                cropMode = 0;
            }
            mr.material.SetFloat("_viewPortScaleWidthOrHeight", cropMode);

            // Scales inversely with depthScale, e.g. depthScale 2 gives 10.
            mr.material.SetFloat("_maxPointSize", 20f / metaData.depthScale);
            mr.material.SetFloat("_isFloating", metaData.isFloating ? 1 : 0);

            // Opens the data file and prepares the video before isSetup is set.
            if (displayFirstFrame)
            {
                yield return StartCoroutine(DisplayFirstFrameCoroutine());
            }

            isSetup = true;
        }

        /// <summary>
        /// Waits 0.99 / fps seconds between calls, e.g. 0.033 s at 30 fps; the loop never ends on
        /// its own.
        /// </summary>
        private IEnumerator FpsLoop(int fps)
        {
            while (true)
            {
                yield return new WaitForSeconds(0.99f / fps);
                LocalUpdate();
            }
        }

        /// <summary>
        /// Only works during negative-speed replay of a prepared video. It shows the integer part
        /// of frameF, then adds Speed and wraps into 0..totalFrame. For example, with 100 frames,
        /// frameF 0.5 and speed -1, frame 0 is shown and frameF becomes 99.5.
        /// </summary>
        private void LocalUpdate()
        {
            if (!_isReplaying || !videoPlayer.isPrepared || Speed >= 0)
            {
                return;
            }

            var previousFrameIdx = (int)frameF;
            videoPlayer.frame = previousFrameIdx;

            frameF += Speed;
            if (frameF < 0)
            {
                frameF += _metaData.totalFrame;
            }
            else if (frameF >= _metaData.totalFrame)
            {
                frameF -= _metaData.totalFrame;
            }
        }

        /// <summary>
        /// Builds the occlusion planes in world space and uploads them to the material.
        /// </summary>
        private void UpdateOcclusionPlanes()
        {
            List<Vector4> positions = new List<Vector4>();
            List<Vector4> normals = new List<Vector4>();

            // NOTE: HACK
            Vector3 pos = this.transform.position;
            // The first plane is horizontal, at the player's height plus groundOffset, facing up.
            positions.Add(new Vector4(pos.x, pos.y + metaData.groundOffset, pos.z, 0));
            normals.Add(new Vector4(0, 1, 0, 0));

            if (metaData.occlusionPlanePositions != null)
            {
                for (int i = 0; i < metaData.occlusionPlanePositions.Length; i++)
                {
                    // ワールド空間に変換する。
                    var _position = this.transform.TransformPoint(metaData.occlusionPlanePositions[i]);
                    // Normals are indexed with the positions' index, so the normals array must be
                    // at least as long.
                    var _normal = this.transform.TransformVector(metaData.occlusionPlaneNormals[i]);

                    positions.Add(_position);
                    normals.Add(_normal);
                }
            }

            // 配列を更新
            for (int i = positions.Count; i < 4; i++)
            {
                // Pads to at least four entries with zero vectors; with two metadata planes there
                // are three real ones and one pad, so the count sent is 4.
                positions.Add(Vector4.zero);
                normals.Add(Vector4.zero);
            }

            mr.material.SetInt("_OcclusionPlaneNumber", positions.Count);
            mr.material.SetVectorArray("_OcclusionPlanePos", positions);
            mr.material.SetVectorArray("_OcclusionPlaneNormal", normals);
        }

        /// <summary>
        /// Returns at once while already replaying, so the file is not reopened. Otherwise it opens
        /// the data file, resets the play head, and waits until the video is prepared.
        /// </summary>
        private IEnumerator PrepareCoroutine(bool doExporting = false)
        {
            if (_isReplaying)
            {
                yield break;
            }

            dataIO.OpenRead();
            frameF = 0;
            _isReplaying = true;

            UpdateOcclusionPlanes();

            // Prepare videoplayer
            var prefix = Application.platform == RuntimePlatform.Android ? "" : "file://";
            videoPlayer.url = prefix + metaData.sdkvideoPath;
            videoPlayer.Prepare();

            while (!videoPlayer.isPrepared)
            {
                yield return null;
            }
        }

        private IEnumerator DisplayFirstFrameCoroutine()
        {
            // Open data file and prepare the video
            yield return StartCoroutine(PrepareCoroutine());
        }

        /// <summary>
        /// Moves the video to a time and shows its depth. A paused player is briefly played so a
        /// frame is read, then paused again one frame later.
        /// </summary>
        IEnumerator SeekCoroutine(float toTimeSeconds)
        {
            // NOTE: VideoPlayer needs to read the frame while it is playing
            videoPlayer.time = toTimeSeconds;

            // NOTE: Play temporarily so we can read caputured frame
            bool isPlayingTemporarily = false;
            if (!videoPlayer.isPlaying)
            {
                isPlayingTemporarily = true;
                videoPlayer.Play();
            }

            // A negative frame index is clamped so the first record is read.
            int frameIdx = Mathf.Max(0, (int)videoPlayer.frame);

            // Called directly because frameReady ignores frames while the player is not playing.
            UpdateVolumetric(videoPlayer, frameIdx);

            // NOTE: Back to pausing state
            if (isPlayingTemporarily)
            {
                yield return null;
                videoPlayer.Pause();
            }
        }

        /// <summary>
        /// Seeks to frameIdx × dataBlockSize, so every record in the file must take exactly
        /// dataBlockSize bytes. It reads the header and depth, decodes and uploads the depth if
        /// compressed, then runs the resize kernel. The kernel runs in 16 × 16 groups, e.g. 256 ×
        /// 192 gives 16 × 12 groups.
        /// </summary>
        private void UpdateVolumetric(VideoPlayer source, long frameIdx)
        {
            dataIO.SetFrame(frameIdx, metaData.dataBlockSize);

            long _frameIdx;
            Vector3 pos;
            Quaternion rot;
            if (metaData.compressionType == CaptureDPInfo.COMPRESSION_TYPE_NONE)
            {
                dataIO.Read(out _frameIdx, out pos, out rot, out ivpToRead, ref depthTexToRead);
            }
            else
            {
                dataIO.Read(out _frameIdx, out pos, out rot, out ivpToRead, ref depthBytesToRead);
                depthCompression.DecodeRVL(ref depthBytesToRead, ref depthShortArray, metaData.depthWidth * metaData.depthHeight);
                depthShortArrayBuffer.SetData(depthShortArray);
            }

            resizeComputeShader.Dispatch(kernelIdResize, depthTexResized.width / 16, depthTexResized.height / 16, 1);

            mr.material.SetMatrix("_IVP", ivpToRead);

            if (isFollowCamera || !isInitDepth)
            {
                isInitDepth = true;
                followCamera.localPosition = pos;
                followCamera.localRotation = rot;
            }
        }


        /// <summary>
        /// A positive frameOffset moves the play head there on each call before playing.
        /// </summary>
        public void Play()
        {
            _isReplaying = true;

            if (metaData.frameOffset > 0)
            {
                videoPlayer.frame = metaData.frameOffset;
            }

            videoPlayer.Play();
        }

        public void Pause()
        {
            videoPlayer.Pause();
        }

        /// <summary>
        /// Stops the video and clears the replay flag; the data file stays open.
        /// </summary>
        public void StopPlaying()
        {
            if (_isReplaying)
            {
                _isReplaying = false;
                videoPlayer.Stop();
            }
        }

        /// <summary>
        /// toTimeSeconds秒後の指定ポイントのシークを開始します。
        /// </summary>
        public void Seek(float toTimeSeconds)
        {
            StartCoroutine(SeekCoroutine(toTimeSeconds));
        }

        /// <summary>
        /// Called when videoPlayer's new frame is ready to render. Start or Update DepthPointCloud rendering.
        /// </summary>
        private void VideoPlayer_frameReady(VideoPlayer source, long frameIdx)
        {
            if (frameIdx < 0 || frameIdx >= metaData.totalFrame)
            {
                Debug.LogWarning($"frame idx is out of range: {frameIdx} <=> {metaData.totalFrame}");
                return;
            }

            if (!videoPlayer.isPlaying)
            {
                return;
            }

            UpdateVolumetric(source, frameIdx);
        }
    }
}
