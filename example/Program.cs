/*
 * Does Unity's part for the SDK: builds the player object as a scene would, runs the SDK's
 * coroutines on a frame loop, and goes through sign-in, the capture list, a thumbnail, a download
 * and playback of the downloaded capture, then sign-out.
 * Usage: Example EMAIL PASSWORD [FOLDER]   (FOLDER holds the app's data; default: a new temporary one)
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DorvaRa;
using DorvaRa.API;
using UnityEngine;
using UnityEngine.Video;

namespace DorvaRa.Example
{
    /// <summary>
    /// The player object of a scene, with the parts a host reads.
    /// </summary>
    public class PlayerScene
    {
        /// <summary>
        /// Root carries the video, audio, compression and player components, while the mesh, camera
        /// and anchor are separate objects made in Build and handed to the player.
        /// </summary>
        public GameObject Root;
        public DepthPlayer Player;
        public VideoPlayer Video;
        public AudioSource Audio;
        public MeshFilter MeshFilter;
        public ComputeShader ResizeShader;
        public Transform FollowCamera;
        public Transform RemEditorAnchor;

        /// <summary>
        /// Adds the components to an inactive object, fills DepthPlayer's [SerializeField] fields
        /// as a scene file does, then activates it so Awake runs.
        /// </summary>
        public static PlayerScene Build()
        {
            // Root is deactivated before components are added, so AddComponent does not run their
            // Awake at once; each Awake runs only at SetActive(true), after the private fields
            // below are filled.
            var scene = new PlayerScene { Root = new GameObject() };
            scene.Root.SetActive(false);
            scene.Video = scene.Root.AddComponent<VideoPlayer>();
            scene.Audio = scene.Root.AddComponent<AudioSource>();
            // Sends audio track 0 of the video to this AudioSource.
            scene.Video.SetTargetAudioSource(0, scene.Audio);
            // Added before DepthPlayer, and SetActive awakens components in the order they were
            // added, so this one's Awake runs first.
            scene.Root.AddComponent<DepthCompression>();
            scene.Player = scene.Root.AddComponent<DepthPlayer>();

            // The mesh gets its own object with a MeshRenderer, whose material is created on first
            // use.
            var meshObject = new GameObject();
            scene.MeshFilter = meshObject.AddComponent<MeshFilter>();
            meshObject.AddComponent<MeshRenderer>();
            scene.ResizeShader = new ComputeShader();
            scene.FollowCamera = new GameObject().transform;
            scene.RemEditorAnchor = new GameObject().transform;

            // Each name must match a private instance field declared on DepthPlayer itself; a
            // wrong name makes GetField return null and SetValue throw a NullReferenceException.
            Serialize(scene.Player, "meshFilter", scene.MeshFilter);
            Serialize(scene.Player, "followCamera", scene.FollowCamera);
            Serialize(scene.Player, "resizeComputeShader", scene.ResizeShader);
            Serialize(scene.Player, "remEditorAnchor", scene.RemEditorAnchor);
            scene.Root.SetActive(true);
            return scene;
        }

        static void Serialize(object component, string field, object value)
        {
            // Type.GetField with NonPublic does not return private fields declared on a base
            // class, so only fields of the component's own type can be set this way.
            component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(component, value);
        }
    }

    public static class Program
    {
        /// <summary>
        /// Starts the routine on the behaviour and steps frames until it has ended.
        /// </summary>
        public static void Run(MonoBehaviour behaviour, IEnumerator routine)
        {
            // StartCoroutine runs the routine up to its first yield at once, so a routine that
            // never yields sets finished before the loop starts, and Run steps no frames.
            bool finished = false;
            behaviour.StartCoroutine(Then(routine, () => finished = true));
            // Frame logs an exception thrown by the routine and ends it; Then is still resumed and
            // sets finished, so Run returns instead of waiting forever.
            while (!finished)
            {
                Frame.Step();
                Thread.Sleep(1);
            }
        }

        static IEnumerator Then(IEnumerator routine, Action next)
        {
            // Yielding the enumerator makes Frame start it as a nested coroutine and resume Then
            // only once that coroutine and any it starts have finished.
            yield return routine;
            next();
        }

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: Example EMAIL PASSWORD [FOLDER]");
                return 2;
            }
            // Without a third argument a fresh temporary folder is used, so each run begins with
            // empty app data.
            string root = args.Length > 2 ? Path.GetFullPath(args[2]) : Directory.CreateTempSubdirectory("dorvara-example-").FullName;
            // Both paths are set before the scene is built and before any request, so everything
            // the SDK writes goes under root.
            Application.persistentDataPath = Path.Combine(root, "persistent");
            Application.streamingAssetsPath = Path.Combine(root, "StreamingAssets");
            Console.WriteLine($"App data in {root}");

            PlayerScene scene = PlayerScene.Build();
            DepthPlayer player = scene.Player;

            // Set only by the success callback; each error callback reads its argument with ?. so
            // a null error prints blanks instead of throwing.
            bool signedIn = false;
            Run(player, APIManager.SignInUser(new SignInAccountRequest { email = args[0], password = args[1] },
                user =>
                {
                    signedIn = true;
                    Console.WriteLine($"Signed in as {user.accountName}");
                },
                error => Console.WriteLine($"Sign-in failed: {error?.code} {error?.message}")));
            if (!signedIn)
            {
                // Exit codes: 2 for wrong arguments, 1 when a step fails, 0 when every step
                // completes.
                return 1;
            }
            Run(player, APIManager.GetProfile(
                user => Console.WriteLine($"Profile: {user.accountName} ({user.displayName}), picture {user.picture}"),
                error => Console.WriteLine($"Profile failed: {error?.code} {error?.message}")));

            CaptureAPI[] captures = null;
            // A null list or a null captures array both leave captures null, which is handled like
            // an empty list below.
            Run(player, APIManager.GetSDKCaptures(list => captures = list?.captures));
            if (captures == null || captures.Length == 0)
            {
                Console.WriteLine("No captures");
                return 1;
            }
            foreach (CaptureAPI capture in captures)
            {
                Console.WriteLine($"Capture {capture.id}: {capture.name}, {capture.size} bytes");
            }
            CaptureAPI first = captures[0];

            Run(player, IxrarelAPIManager.GetTexture(first.thumbnail,
                texture => Console.WriteLine($"Thumbnail: {texture.width}x{texture.height}")));

            string downloadFolder = Path.Combine(Application.streamingAssetsPath, "downloads");
            bool downloaded = false;
            // Starting at -1 makes the first report print even when it is 0; after that, only
            // changed values print, so reports 0, 0, 0.5 give "0%" and then "50%".
            float shownProgress = -1;
            Run(player, IxrarelSceneDownloader.DownloadCapture(downloadFolder, first.id,
                () => downloaded = true,
                () => Console.WriteLine("Download cancelled"),
                error => Console.WriteLine($"Download failed: {error}"),
                progress =>
                {
                    if (progress != shownProgress)
                    {
                        shownProgress = progress;
                        Console.WriteLine($"Download progress: {progress:P0}");
                    }
                }));
            if (!downloaded)
            {
                return 1;
            }
            // Folders are matched by the capture id as a prefix and ordered by creation time, so
            // after repeated downloads the newest unpacked copy is used.
            string captureFolder = new DirectoryInfo(downloadFolder).GetDirectories(first.id + "*").OrderBy(d => d.CreationTimeUtc).Last().FullName;
            Console.WriteLine($"Unpacked into {captureFolder}");

            Run(player, IxrarelAPIManager.DownloadThumbnailCoroutine(Path.Combine(captureFolder, "thumbnail.png"),
                texture => Console.WriteLine($"Local thumbnail: {texture.width}x{texture.height}")));

            // Setup is a coroutine and runs to its end; IsPlayerSetup then shows whether it
            // succeeded.
            Run(player, player.Setup(captureFolder, MeshMode.Fatest));
            if (!player.IsPlayerSetup())
            {
                return 1;
            }
            player.Play();
            // Each Step advances the clock by one video frame and ticks playing video players, so
            // the loop moves playback one frame per iteration; GetTotalFrame is read again on
            // every pass.
            for (int i = 0; i < player.GetTotalFrame(); i++)
            {
                Frame.Step();
                Console.WriteLine($"Frame {scene.Video.frame}: camera {scene.FollowCamera.localPosition} {scene.FollowCamera.localRotation}");
            }
            player.Pause();
            // Halving happens in integer arithmetic before the division by the rate: with 301
            // frames and a rate of 30, 301 / 2 gives 150, and 150 / 30 gives 5.000 s.
            float middle = player.GetTotalFrame() / 2 / (float)VideoPlayer.FrameRate;
            player.Seek(middle);
            // A single step lets the video player reach the sought time before the frame and
            // camera are read.
            Frame.Step();
            Console.WriteLine($"Seek to {middle:F3} s, frame {scene.Video.frame}: camera {scene.FollowCamera.localPosition} {scene.FollowCamera.localRotation}");
            player.StopPlaying();

            APIManager.SignOut();
            // The profile is requested again after SignOut, showing whether the session still
            // answers.
            Run(player, APIManager.GetProfile(
                user => Console.WriteLine($"Profile after sign-out: {user.accountName}"),
                error => Console.WriteLine($"Profile after sign-out failed: {error?.code} {error?.message}")));
            return 0;
        }
    }
}
