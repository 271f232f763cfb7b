using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using DorvaRa.API;
using DorvaRa.API.Internal;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using Xunit;

// The engine stand-in's frame loop, PlayerPrefs and Application paths are shared by all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorvaRa.Tests
{
    /// <summary>
    /// Does the host's part: frames, temporary folders, capture folders and the service stand-in.
    /// </summary>
    static class TestHost
    {
        public const int DepthWidth = 32, DepthHeight = 24;

        public static string BaseUrl { get; private set; }

        /// <summary>
        /// Runs before any test reads Constants, so the SDK calls the stand-in server on this machine.
        /// </summary>
        [ModuleInitializer]
        internal static void PointAtStandInServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Environment.SetEnvironmentVariable("DORVARA_WEB_BASE_URL", BaseUrl);
        }

        public static string NewFolder()
        {
            return Directory.CreateTempSubdirectory("dorvara-test-").FullName;
        }

        /// <summary>
        /// Steps frames until the routine ends; fails after 20 seconds.
        /// </summary>
        public static void Run(IEnumerator routine)
        {
            bool finished = false;
            new GameObject().AddComponent<Runner>().StartCoroutine(Then(routine, () => finished = true));
            var clock = Stopwatch.StartNew();
            while (!finished)
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "the coroutine did not end");
                Frame.Step();
                Thread.Sleep(1);
            }
        }

        static IEnumerator Then(IEnumerator routine, Action next)
        {
            yield return routine;
            next();
        }

        public static void Steps(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Frame.Step();
            }
        }

        public static Vector3 Position(int frame) => new Vector3(frame, 2 * frame, -frame) * 0.5f;

        public static Quaternion Rotation(int frame) => new Quaternion(0.1f * frame, 0, 0, 1);

        /// <summary>
        /// Zeros every fifth pixel, large jumps between neighbours, and a per-frame offset.
        /// </summary>
        public static short Depth(int frame, int pixel) => (short)(pixel % 5 == 0 ? 0 : 500 + 37 * frame + pixel * 613 % 4000);

        /// <summary>
        /// Writes a capture folder: captureinfo.json, a placeholder video and depth.dat with one
        /// record of exactly dataBlockSize bytes a frame.
        /// </summary>
        public static string WriteCapture(int compressionType, int frames, Action<CaptureDPInfo> edit = null)
        {
            string folder = NewFolder();
            int pixels = DepthWidth * DepthHeight;
            var info = new CaptureDPInfo
            {
                name = "Test capture",
                videoFileName = "video.mp4",
                totalFrame = frames,
                colorWidth = DepthWidth,
                colorHeight = DepthHeight,
                depthWidth = DepthWidth,
                depthHeight = DepthHeight,
                compressionType = compressionType,
                orientation = 3,
                dataBlockSize = Constants.HEADER_BLOCK_SIZE + pixels * 4
            };
            edit?.Invoke(info);
            File.WriteAllText(Path.Combine(folder, "captureinfo.json"), JsonUtility.ToJson(info));
            File.WriteAllBytes(Path.Combine(folder, info.videoFileName), new byte[0]);

            var dataIO = new DataIO(CaptureAPI.GetDatPath(folder));
            dataIO.OpenWrite();
            for (int f = 0; f < frames; f++)
            {
                var payload = new byte[info.dataBlockSize - Constants.HEADER_BLOCK_SIZE];
                var depth = new short[pixels];
                for (int i = 0; i < pixels; i++)
                {
                    depth[i] = Depth(f, i);
                    if (compressionType == CaptureDPInfo.COMPRESSION_TYPE_NONE)
                    {
                        BitConverter.TryWriteBytes(payload.AsSpan(i * 4), (float)depth[i]);
                    }
                }
                if (compressionType == CaptureDPInfo.COMPRESSION_TYPE_RVL)
                {
                    new DepthCompression().EncodeRVL(ref depth, ref payload, pixels);
                }
                dataIO.Append(f, Position(f), Rotation(f), new Matrix4x4 { m00 = f }, ref payload);
            }
            dataIO.Close();
            return folder;
        }

        /// <summary>
        /// Starts the service stand-in on BaseUrl, serving a data folder with one user and one capture.
        /// </summary>
        public static WebApplication StartService(out string captureId)
        {
            string data = NewFolder();
            File.WriteAllText(Path.Combine(data, "users.json"),
                "[{\"email\":\"ann@example.com\",\"password\":\"secret\",\"accountName\":\"ann\",\"displayName\":\"Ann\",\"picture\":\"p.png\"}]");
            captureId = "cap1";
            string capture = Path.Combine(data, "captures", captureId);
            Directory.CreateDirectory(Path.GetDirectoryName(capture));
            Directory.Move(WriteCapture(CaptureDPInfo.COMPRESSION_TYPE_RVL, 3), capture);
            File.Copy(SampleThumbnail, Path.Combine(capture, "thumbnail.png"));

            WebApplication app = DorvaRa.ServiceStandIn.Program.Build(new[] { "--urls", BaseUrl, "--data", data, "--Logging:LogLevel:Default=Warning" });
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        /// <summary>
        /// The 64x48 placeholder of the stand-in server's sample data.
        /// </summary>
        public static string SampleThumbnail => Path.Combine(AppContext.BaseDirectory, "data", "captures", "sample", "thumbnail.png");

        class Runner : MonoBehaviour
        {
        }
    }
}
