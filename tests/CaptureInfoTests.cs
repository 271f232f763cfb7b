/*
 * Checks that CaptureAPI turns a folder's captureinfo.json into a CaptureDPInfo and builds the
 * video and depth paths from that folder, and that DateUtils converts to and from Unix seconds
 * while UserInfo.GetUserId gives the same id each time.
 */
using System;
using System.IO;
using DorvaRa.API;
using UnityEngine;
using Xunit;

namespace DorvaRa.Tests
{
    public class CaptureInfoTests
    {
        [Fact]
        public void CaptureFolderGivesItsMetadataAndPaths()
        {
            string folder = TestHost.NewFolder();
            // The file sets compressionType 1, which the test expects to equal
            // COMPRESSION_TYPE_RVL. It also sets an id that must come back null, so the reader
            // does not take id from this file.
            File.WriteAllText(Path.Combine(folder, "captureinfo.json"),
                "{\"name\":\"Desk\",\"videoFileName\":\"clip.mp4\",\"totalFrame\":12,\"compressionType\":1,\"offsetPosition\":{\"x\":1,\"y\":2,\"z\":3},\"id\":\"ignored\"}");

            CaptureDPInfo info = CaptureAPI.GetCaptureInfo(folder);

            Assert.Equal("Desk", info.name);
            Assert.Equal(12, info.totalFrame);
            Assert.Equal(CaptureDPInfo.COMPRESSION_TYPE_RVL, info.compressionType);
            Assert.Equal(new Vector3(1, 2, 3), info.offsetPosition);
            Assert.Null(info.id);
            // Keys absent from the file keep the values the class starts with.
            Assert.Equal(30f, info.fps);
            Assert.Equal(4, info.depthScale);
            Assert.Equal(Quaternion.identity, info.offsetRotation);
            // The video path joins the folder with videoFileName from the file. The depth path is
            // depth.dat in the folder, a name the JSON does not give.
            Assert.Equal(Path.Combine(folder, "clip.mp4"), CaptureAPI.GetVideoPath(folder));
            Assert.Equal(Path.Combine(folder, "depth.dat"), CaptureAPI.GetDatPath(folder));

            string empty = TestHost.NewFolder();
            // A folder with no captureinfo.json gives null for the info and for the video path.
            Assert.Null(CaptureAPI.GetCaptureInfo(empty));
            Assert.Null(CaptureAPI.GetVideoPath(empty));
        }

        [Fact]
        public void UnixTimeRoundTripsAndUserIdLasts()
        {
            DateTime time = DateUtils.UNIX_EPOCH.AddSeconds(90.9);
            // 90.9 seconds comes back as 90, so the fraction is dropped. The local-time form of
            // the same instant also gives 90, so the kind of the DateTime does not change the
            // result.
            Assert.Equal(90, DateUtils.ToUnixTime(time));
            Assert.Equal(90, DateUtils.ToUnixTime(time.ToLocalTime()));
            Assert.Equal(DateUtils.UNIX_EPOCH.AddSeconds(90), DateUtils.FromUnixTime(90));
            Assert.Equal(DateTimeKind.Utc, DateUtils.FromUnixTime(90).Kind);
            Assert.Matches(@"^\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2}$", DateUtils.GetCurrentDateString());

            string userId = UserInfo.GetUserId();
            Assert.False(string.IsNullOrEmpty(userId));
            Assert.Equal(userId, UserInfo.GetUserId());
        }
    }
}
