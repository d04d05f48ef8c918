using System;
using System.IO;

namespace Galvoto.Revit.UI.TaggingReview
{
    // Immediate responsibility: put a review's navigation data on disk without
    // risking the file already there.
    //
    // Writing to another name, then renaming over the destination, means the
    // path never holds an empty or half-written file.
    public static class ReviewSessionFile
    {
        // A fresh run has no finished predecessor at this path, so any copy
        // already here can only be a previous run's state. It is replaced only
        // once the new run's file is written, so a failed save keeps it.
        public static void SaveNewRun(string path, Func<string> serialize)
        {
            Save(path, serialize);
        }

        public static void Save(string path, Func<string> serialize)
        {
            // Create the directory before serializing.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);

            var json = serialize();
            var temp = path + ".tmp";

            // The temp name is fixed, so a leftover from an earlier failed write is overwritten.
            File.WriteAllText(temp, json);
            // File.Replace needs an existing destination, so a first save moves the temp file into
            // place instead.
            if (File.Exists(path))
                File.Replace(temp, path, null);
            else
                File.Move(temp, path);
        }
    }
}
