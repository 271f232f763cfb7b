/*
 * Builds a PlayerScene for each test and runs DepthPlayer.Setup on a capture folder that TestHost
 * writes. It then advances frame steps with TestHost.Steps and checks the video frame, the follow
 * camera's pose and the decoded depth against TestHost's per-frame values. Private reads
 * non-public fields of DepthPlayer by reflection, so the depth texture and compute buffer can be
 * compared value by value. Other tests cover seeking, clamped settings, a player without follow
 * camera, rewriting a depth file with DataIO, and a round trip through the RVL encoder.
 */
using System.IO;
using System.Reflection;
using DorvaRa.API;
using DorvaRa.API.Internal;
using DorvaRa.Example;
using UnityEngine;
using Xunit;

namespace DorvaRa.Tests
{
    public class DepthPlayerTests
    {
        /// <summary>
        /// Depth values in one frame. Uncompressed frames hold 4 bytes per value, so the payloads
        /// and texture reads below use Pixels * 4.
        /// </summary>
        const int Pixels = TestHost.DepthWidth * TestHost.DepthHeight;

        /// <summary>
        /// Runs the Setup coroutine to its end through TestHost.Run before returning, so callers
        /// find the player already set up or already failed.
        /// </summary>
        static PlayerScene SetUp(string folder, MeshMode meshMode = MeshMode.Fatest, bool followCamera = true)
        {
            PlayerScene scene = PlayerScene.Build();
            TestHost.Run(scene.Player.Setup(folder, meshMode, followCamera));
            return scene;
        }

        /// <summary>
        /// Looks the field up by name. If the field is renamed, GetField gives null and the call
        /// throws NullReferenceException.
        /// </summary>
        static T Private<T>(DepthPlayer player, string field)
        {
            return (T)typeof(DepthPlayer).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(player);
        }

        /// <summary>
        /// Checks both the video frame and the pose. AssertPose alone is used where the two differ,
        /// as when the video runs past the recorded frames or steps backwards.
        /// </summary>
        static void AssertShows(PlayerScene scene, int frame)
        {
            Assert.Equal(frame, scene.Video.frame);
            AssertPose(scene, frame);
        }

        static void AssertPose(PlayerScene scene, int frame)
        {
            Assert.Equal(TestHost.Position(frame), scene.FollowCamera.localPosition);
            Assert.Equal(TestHost.Rotation(frame), scene.FollowCamera.localRotation);
        }

        [Fact]
        public void SetupLoadsTheCaptureFolder()
        {
            string folder = TestHost.WriteCapture(CaptureDPInfo.COMPRESSION_TYPE_NONE, 3, info =>
            {
                info.offsetPosition = new Vector3(1, 2, 3);
                info.offsetRotation = new Quaternion(0, 0, 1, 0);
                info.scale = new Vector3(2, 2, 2);
            });

            PlayerScene scene = SetUp(folder);

            Assert.True(scene.Player.IsPlayerSetup());
            Assert.Equal(3, scene.Player.GetTotalFrame());
            // MeshMode.Fatest gives a 256 by 256 grid of vertices; Medium, further down, gives 512
            // by 512.
            Assert.Equal(256 * 256, scene.MeshFilter.mesh.vertexCount);
            Assert.Equal(new Vector3(1, 2, 3), scene.RemEditorAnchor.localPosition);
            Assert.Equal(new Quaternion(0, 0, 1, 0), scene.RemEditorAnchor.localRotation);
            Assert.Equal(new Vector3(2, 2, 2), scene.RemEditorAnchor.localScale);
            Material material = scene.MeshFilter.GetComponent<MeshRenderer>().material;
            Assert.Equal(20f / 4, material.GetFloat("_maxPointSize"));
            Assert.Equal(1, material.GetFloat("_viewPortScaleWidthOrHeight"));

            // Without depth.dat, or with a folder that does not exist, Setup ends with
            // IsPlayerSetup false.
            File.Delete(CaptureAPI.GetDatPath(folder));
            Assert.False(SetUp(folder).Player.IsPlayerSetup());
            Assert.False(SetUp(Path.Combine(folder, "missing")).Player.IsPlayerSetup());
        }

        [Fact]
        public void PlayShowsEachFramesPoseAndDepth()
        {
            PlayerScene scene = SetUp(TestHost.WriteCapture(CaptureDPInfo.COMPRESSION_TYPE_NONE, 4));
            scene.Player.Play();

            // The first step shows frame 0 and two more reach frame 2, one frame a step at the
            // default speed.
            TestHost.Steps(1);
            AssertShows(scene, 0);
            TestHost.Steps(2);
            AssertShows(scene, 2);
            // Uncompressed depth lands in depthTexToRead as one 4-byte float per pixel, checked
            // against frame 2's values.
            byte[] depth = Private<Texture2D>(scene.Player, "depthTexToRead").GetRawTextureData();
            for (int i = 0; i < Pixels; i++)
            {
                Assert.Equal(TestHost.Depth(2, i), System.BitConverter.ToSingle(depth, i * 4));
            }

            scene.Player.Pause();
            // While paused, the steps change neither the frame nor the pose.
            TestHost.Steps(2);
            AssertShows(scene, 2);

            // Frames past the recorded ones have no depth record and leave the last frame shown.
            scene.Player.Play();
            // From frame 2, three steps take the video to 5, while the pose stays at 3, the last
            // of the four recorded frames.
            TestHost.Steps(3);
            Assert.Equal(5, scene.Video.frame);
            Assert.Equal(TestHost.Position(3), scene.FollowCamera.localPosition);

            scene.Player.StopPlaying();
            // After StopPlaying the video no longer plays, and the pose stays that of frame 3.
            TestHost.Steps(2);
            Assert.False(scene.Video.isPlaying);
            Assert.Equal(TestHost.Position(3), scene.FollowCamera.localPosition);
        }

        [Fact]
        public void RecordingAgainOverDepthDataLeavesNoOldFrames()
        {
            // The capture already holds three frames. Opening it for writing and appending one
            // frame must drop the rest, so a single read reaches the end.
            var dataIO = new DataIO(CaptureAPI.GetDatPath(TestHost.WriteCapture(CaptureDPInfo.COMPRESSION_TYPE_NONE, 3)));
            var payload = new byte[Pixels * 4];
            dataIO.OpenWrite();
            dataIO.Append(0, Vector3.zero, Quaternion.identity, new Matrix4x4(), ref payload);
            dataIO.Close();

            dataIO.OpenRead();
            dataIO.Read(out _, out _, out _, out _, ref payload);
            Assert.True(dataIO.EOF);
            dataIO.Close();
        }

        [Fact]
        public void PlayDecodesRvlDepthIntoTheComputeBuffer()
        {
            // The first step shows frame 0 and the second shows frame 1.
            PlayerScene scene = SetUp(TestHost.WriteCapture(CaptureDPInfo.COMPRESSION_TYPE_RVL, 3));
            scene.Player.Play();
            TestHost.Steps(2);

            AssertShows(scene, 1);
            var depth = new short[Pixels];
            // RVL depth is checked as shorts in the compute buffer, not in a texture as
            // uncompressed depth is.
            Private<ComputeBuffer>(scene.Player, "depthShortArrayBuffer").GetData(depth);
            for (int i = 0; i < Pixels; i++)
            {
                Assert.Equal(TestHost.Depth(1, i), depth[i]);
            }
            scene.Player.StopPlaying();
        }

        [Fact]
        public void SeekWhilePausedShowsTheFrameAtThatTime()
        {
            PlayerScene scene = SetUp(TestHost.WriteCapture(CaptureDPInfo.COMPRESSION_TYPE_NONE, 6));

            // 0.1 seconds at the video's 30 frames a second is frame 3, shown as soon as Seek
            // returns. The steps after it keep frame 3 and leave the video stopped.
            scene.Player.Seek(0.1f);
            AssertShows(scene, 3);
            TestHost.Steps(3);

            AssertShows(scene, 3);
            Assert.False(scene.Video.isPlaying);
        }

        [Fact]
        public void PlaybackSettingsAreClampedAndApplied()
        {
            PlayerScene scene = SetUp(TestHost.WriteCapture(CaptureDPInfo.COMPRESSION_TYPE_NONE, 4));
            DepthPlayer player = scene.Player;
            Material material = scene.MeshFilter.GetComponent<MeshRenderer>().material;

            // A negative speed steps back one frame a tick, shown a tick later, wrapping at the start.
            player.Speed = -1;
            player.Play();
            // With four frames, two steps show frame 0, the third wraps to 3 and the fourth goes
            // on to 2.
            TestHost.Steps(2);
            AssertPose(scene, 0);
            TestHost.Steps(1);
            AssertPose(scene, 3);
            TestHost.Steps(1);
            AssertPose(scene, 2);
            player.StopPlaying();

            // Speed is clamped to between -2 and 2, and the clamped value is what the video gets
            // as playbackSpeed.
            player.Speed = 5;
            Assert.Equal(2, player.Speed);
            Assert.Equal(2, scene.Video.playbackSpeed);
            player.Speed = -5;
            Assert.Equal(-2, player.Speed);
            // NearClip and FarClip do not go below 0, and DepthEdgeSensitivity stays between 0 and
            // 2. Where the material is checked, it holds the clamped value.
            player.NearClip = -1;
            Assert.Equal(0, player.NearClip);
            Assert.Equal(0, material.GetFloat("_nearClip"));
            player.FarClip = 3;
            Assert.Equal(3, material.GetFloat("_farClip"));
            player.FarClip = -3;
            Assert.Equal(0, player.FarClip);
            player.DepthEdgeSensitivity = 3;
            Assert.Equal(2, material.GetFloat("_depthEdgeSensitivity"));
            player.DepthEdgeSensitivity = -1;
            Assert.Equal(0, player.DepthEdgeSensitivity);
            Assert.Equal(0, material.GetFloat("_depthEdgeSensitivity"));

            // IsLoop and IsAudioMute are passed on to the video's isLooping and the audio source's
            // mute.
            player.IsLoop = false;
            Assert.False(scene.Video.isLooping);
            player.IsAudioMute = true;
            Assert.True(scene.Audio.mute);

            // Changing MeshModeType after setup rebuilds the mesh at 512 by 512 vertices.
            player.MeshModeType = MeshMode.Medium;
            Assert.Equal(512 * 512, scene.MeshFilter.mesh.vertexCount);
        }

        [Fact]
        public void WithoutFollowCameraOnlyTheFirstFrameSetsThePose()
        {
            // Without follow camera, three steps reach frame 2 but the pose stays that of frame 0.
            // Once IsFollowCamera is on, the next step shows frame 3 with its pose.
            PlayerScene scene = SetUp(TestHost.WriteCapture(CaptureDPInfo.COMPRESSION_TYPE_NONE, 4), followCamera: false);
            scene.Player.Play();
            TestHost.Steps(3);

            Assert.Equal(2, scene.Video.frame);
            Assert.Equal(TestHost.Position(0), scene.FollowCamera.localPosition);

            scene.Player.IsFollowCamera = true;
            TestHost.Steps(1);
            AssertShows(scene, 3);
            scene.Player.StopPlaying();
        }

        [Fact]
        public void RvlRoundTripsLongZeroRunsAndLargeJumps()
        {
            // The encoder is taken from the scene's root as a component and used directly, with no
            // capture or player.
            IDepthCompression compression = PlayerScene.Build().Root.GetComponent<IDepthCompression>();
            // The input mixes runs of about a thousand zeros, a jump from short.MaxValue to
            // short.MinValue, and small values of both signs. From index 2000 it holds values i *
            // 7919 % 30000, which lie in 0 to 29999 and fit a short.
            var input = new short[3000];
            input[1000] = short.MaxValue;
            input[1001] = short.MinValue;
            input[1002] = 1;
            input[1003] = -7;
            for (int i = 2000; i < input.Length; i++)
            {
                input[i] = (short)(i * 7919 % 30000);
            }
            // Four bytes per input value, more room than the assertion below lets the encoder use.
            var encoded = new byte[input.Length * 4];
            var decoded = new short[input.Length];

            int size = compression.EncodeRVL(ref input, ref encoded, input.Length);
            compression.DecodeRVL(ref encoded, ref decoded, input.Length);

            // The encoded size is a whole number of 4-byte words and under the 6000 bytes that
            // 3000 raw shorts take, and decoding gives the input back exactly.
            Assert.True(size > 0 && size % 4 == 0 && size < input.Length * 2);
            Assert.Equal(input, decoded);
        }
    }
}
