/*
 * Runs APIManager, IxrarelSceneDownloader and IxrarelAPIManager against a local service that
 * TestHost.StartService starts with one capture. Each coroutine is driven to its end with
 * TestHost.Run, and its success or error callback is caught in locals. xUnit makes a new instance
 * for each test, so the constructor's fresh data folders and SignOut keep one test's session and
 * caches from reaching the next. Dispose stops that test's service.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DorvaRa.API;
using Microsoft.AspNetCore.Builder;
using UnityEngine;
using Xunit;

namespace DorvaRa.Tests
{
    /// <summary>
    /// Each test starts the service stand-in with data of its own and a new app data folder.
    /// </summary>
    public class ServiceTests : System.IDisposable
    {
        /// <summary>
        /// The service started for this test and the id of the one capture it holds.
        /// </summary>
        readonly WebApplication service;
        readonly string captureId;

        public ServiceTests()
        {
            Application.persistentDataPath = TestHost.NewFolder();
            Application.streamingAssetsPath = TestHost.NewFolder();
            // Signing out before the service starts means each test begins without a session.
            APIManager.SignOut();
            service = TestHost.StartService(out captureId);
        }

        public void Dispose()
        {
            service.StopAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Signs in with a fixed email. Only the callback that fires fills its half of the pair;
        /// the other stays null.
        /// </summary>
        static (UserInfo user, ErrorResponse error) SignIn(string password)
        {
            UserInfo user = null;
            ErrorResponse error = null;
            TestHost.Run(APIManager.SignInUser(new SignInAccountRequest { email = "ann@example.com", password = password }, u => user = u, e => error = e));
            return (user, error);
        }

        static (UserInfo user, ErrorResponse error) GetProfile()
        {
            UserInfo user = null;
            ErrorResponse error = null;
            TestHost.Run(APIManager.GetProfile(u => user = u, e => error = e));
            return (user, error);
        }

        static CaptureAPI[] GetCaptures()
        {
            CaptureDLAPI list = null;
            // GetSDKCaptures takes only a success callback, so a failed call shows up as null
            // here.
            TestHost.Run(APIManager.GetSDKCaptures(l => list = l));
            return list?.captures;
        }

        [Fact]
        public void SignInKeepsTheSessionAndAWrongPasswordDropsIt()
        {
            (UserInfo user, ErrorResponse error) = SignIn("secret");
            Assert.Null(error);
            Assert.Equal("ann", user.accountName);
            Assert.Equal("Ann", user.displayName);
            Assert.Equal("p.png", user.picture);

            (user, error) = SignIn("wrong");
            Assert.Null(user);
            Assert.Equal(401, error.code);
            Assert.False(string.IsNullOrEmpty(error.message));
            Assert.NotNull(GetProfile().error);
        }

        [Fact]
        public void ProfileNeedsTheSessionUntilSignOut()
        {
            Assert.Equal(401, GetProfile().error.code);
            SignIn("secret");

            (UserInfo user, ErrorResponse error) = GetProfile();
            Assert.Null(error);
            Assert.Equal("ann", user.accountName);

            APIManager.SignOut();
            (user, error) = GetProfile();
            Assert.Null(user);
            Assert.Equal(401, error.code);
        }

        [Fact]
        public async Task CaptureListComesFromTheCacheWhenTheServiceIsDown()
        {
            SignIn("secret");
            CaptureAPI capture = Assert.Single(GetCaptures());
            Assert.Equal(captureId, capture.id);
            Assert.Equal("Test capture", capture.name);
            // Length is compared to three decimal places.
            Assert.Equal(0.1f, capture.length, 3);
            Assert.True(capture.size > 0);

            // With the service stopped, the same capture comes back, so the list is served from
            // what the first call kept.
            await service.StopAsync();
            CaptureAPI cached = Assert.Single(GetCaptures());
            Assert.Equal(capture.downloadUrl, cached.downloadUrl);
            Assert.Equal(capture.updatedAt, cached.updatedAt);
        }

        [Fact]
        public void DownloadUnpacksIntoAFolderOfItsOwn()
        {
            string folder = TestHost.NewFolder();
            var progress = new List<float>();
            int completed = 0;
            string error = null;

            // Downloading the same capture twice into one folder puts the second copy in
            // captureId_2 and leaves exactly two entries, so nothing else stays behind.
            for (int i = 0; i < 2; i++)
            {
                TestHost.Run(IxrarelSceneDownloader.DownloadCapture(folder, captureId, () => completed++, null, e => error = e, progress.Add));
            }

            Assert.Null(error);
            Assert.Equal(2, completed);
            Assert.Equal(1f, progress.Last());
            Assert.True(File.Exists(CaptureAPI.GetDatPath(Path.Combine(folder, captureId))));
            Assert.Equal("Test capture", CaptureAPI.GetCaptureInfo(Path.Combine(folder, captureId + "_2")).name);
            Assert.Equal(2, Directory.GetFileSystemEntries(folder).Length);

            string emptyFolder = TestHost.NewFolder();
            // An unknown id fails with 404 in the error, never calls the completion callback and
            // leaves the folder empty.
            TestHost.Run(IxrarelSceneDownloader.DownloadCapture(emptyFolder, "unknown", () => completed++, null, e => error = e, progress.Add));
            Assert.Contains("404", error);
            Assert.Equal(2, completed);
            Assert.Empty(Directory.GetFileSystemEntries(emptyFolder));
        }

        [Fact]
        public void ThumbnailsLoadFromTheServiceAndFromAFile()
        {
            SignIn("secret");
            Texture2D remote = null, local = null;

            // The remote image comes through the thumbnail URL of the listed capture, and the
            // local one from the file TestHost.SampleThumbnail names. Both decode to 64 by 48.
            TestHost.Run(IxrarelAPIManager.GetTexture(GetCaptures()[0].thumbnail, t => remote = t));
            TestHost.Run(IxrarelAPIManager.DownloadThumbnailCoroutine(TestHost.SampleThumbnail, t => local = t));

            Assert.Equal((64, 48), (remote.width, remote.height));
            Assert.Equal((64, 48), (local.width, local.height));
        }
    }
}
