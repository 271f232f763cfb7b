/*
 * File helpers: recursive and pattern-based deletion, human-readable byte sizes, and paths under
 * the streaming assets folder.
 */
using System.IO;
using UnityEngine;

namespace DorvaRa.API.Internal
{
    internal class FileUtils
    {
        /// <summary>
        /// Clears file attributes, e.g. read-only, before deleting each file. It recurses into
        /// subfolders, then deletes the folder once it is empty.
        /// </summary>
        public static void DeleteDirectory(string target_dir)
        {
            var files = Directory.GetFiles(target_dir);
            var dirs = Directory.GetDirectories(target_dir);

            foreach (var file in files)
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }

            foreach (var dir in dirs)
            {
                DeleteDirectory(dir);
            }

            Directory.Delete(target_dir, false);
        }

        /// <summary>
        /// 指定したパスに含まれる指定した条件に一致するファイルを削除
        /// </summary>
        public static void DeleteFiles(string path, string searchPattern)
        {
            // Matches only the top folder, not subfolders.
            foreach(var f in Directory.GetFiles(path, searchPattern))
            {
                File.Delete(f);
            }
        }

        /// <summary>
        /// Convert byte to B/KB/MB/GB/TB/PB/EB
        /// </summary>
        public static string BytesToString(long byteCount)
        {
            string[] suf = { "B", "KB", "MB", "GB", "TB", "PB", "EB" }; //Longs run out around EB
            if (byteCount == 0)
                return "0" + suf[0];
            // Picks the largest unit by log base 1024 and rounds to one decimal: 1536 gives 1.5KB,
            // and -2048 gives -2KB with the sign restored.
            long bytes = System.Math.Abs(byteCount);
            int place = System.Convert.ToInt32(System.Math.Floor(System.Math.Log(bytes, 1024)));
            double num = System.Math.Round(bytes / System.Math.Pow(1024, place), 1);
            return (System.Math.Sign(byteCount) * num).ToString() + suf[place];
        }

        /// <summary>
        /// Creates the folder if missing; SceneDownloadPath below builds the same path without
        /// creating it.
        /// </summary>
        public static string GetSceneDownloadPath(string downloadPath)
        {
            string path = Path.Combine(Application.streamingAssetsPath, downloadPath);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);  //create folder inside which we will save files
            }
            return path;
        }

        public static string SceneDownloadPath(string downloadPath)
        {
            return Path.Combine(Application.streamingAssetsPath, downloadPath);
        }
    }
}
