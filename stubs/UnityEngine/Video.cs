/*
 * Stand-in for Unity's VideoPlayer and AudioSource (a device: nothing is decoded or heard). The
 * player runs at a fixed 30 frames a second on Frame.Step and raises frameReady as a real one
 * does, so the code driven by its frames runs.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.Video
{
    public enum VideoRenderMode
    {
        CameraFarPlane,
        CameraNearPlane,
        RenderTexture,
        MaterialOverride,
        APIOnly
    }

    public class VideoPlayer : Behaviour
    {
        public const double FrameRate = 30;

        internal static readonly List<VideoPlayer> players = new List<VideoPlayer>();

        readonly Dictionary<ushort, AudioSource> audioTargets = new Dictionary<ushort, AudioSource>();
        double playHead = -1;
        long shownFrame = -1;
        bool isFrameSet;

        public VideoPlayer()
        {
            players.Add(this);
        }

        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        public event FrameReadyEventHandler frameReady;

        public string url { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool sendFrameReadyEvents { get; set; }
        public bool isLooping { get; set; }
        public float playbackSpeed { get; set; } = 1;
        public bool isPrepared { get; private set; }
        public bool isPlaying { get; private set; }

        /// <summary>
        /// -1 until a frame is shown; a frame that code sets is shown on the next frame step.
        /// </summary>
        public long frame
        {
            get => shownFrame;
            set
            {
                shownFrame = value;
                playHead = value;
                isFrameSet = true;
            }
        }

        public double time
        {
            get => Math.Max(0, shownFrame) / FrameRate;
            set => frame = (long)Math.Round(value * FrameRate);
        }

        public void Prepare()
        {
            isPrepared = true;
        }

        /// <summary>
        /// Prepares first when needed, as Unity does.
        /// </summary>
        public void Play()
        {
            isPrepared = true;
            isPlaying = true;
        }

        public void Pause()
        {
            isPlaying = false;
        }

        public void Stop()
        {
            isPlaying = false;
            isPrepared = false;
            playHead = shownFrame = -1;
        }

        public AudioSource GetTargetAudioSource(ushort trackIndex)
        {
            return audioTargets.TryGetValue(trackIndex, out AudioSource source) ? source : null;
        }

        public void SetTargetAudioSource(ushort trackIndex, AudioSource source)
        {
            audioTargets[trackIndex] = source;
        }

        /// <summary>
        /// One frame step: a frame set by code is shown; otherwise a playing player moves on by
        /// playbackSpeed when that is above zero. A newly shown frame raises frameReady.
        /// </summary>
        internal void Tick()
        {
            if (!isPrepared || !gameObject.activeSelf)
            {
                return;
            }
            if (!isFrameSet)
            {
                if (!isPlaying || playbackSpeed <= 0)
                {
                    return;
                }
                playHead += playbackSpeed;
                if ((long)Math.Floor(playHead) == shownFrame)
                {
                    return;
                }
                shownFrame = (long)Math.Floor(playHead);
            }
            isFrameSet = false;
            if (sendFrameReadyEvents)
            {
                frameReady?.Invoke(this, shownFrame);
            }
        }
    }
}

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        public bool mute { get; set; }
    }
}
