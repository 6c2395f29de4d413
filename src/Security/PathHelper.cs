/*
 * Tells whether a file's path passes through a reparse point, such as a symbolic link or a
 * junction.
 */
using System;
using System.IO;

namespace Torritix.Client.Framework.Security
{
    public enum PathRedirectionReturn
    {
        Success,
        RedirectionDetected,
        Failed
    }

    public static class PathHelper
    {
        /// <summary>
        /// RedirectionDetected when the file or any folder above it is a reparse point, Failed when
        /// that cannot be told.
        /// </summary>
        public static PathRedirectionReturn CheckPathRedirection(string path)
        {
            try
            {
                // Starts at the file and climbs one parent at a time to the root, where GetParent
                // returns null. A path that names a directory gives a FileInfo that does not
                // exist, so the result is Failed.
                for (FileSystemInfo info = new FileInfo(path); info != null; info = Directory.GetParent(info.FullName))
                {
                    if (!info.Exists)
                    {
                        return PathRedirectionReturn.Failed;
                    }

                    if (info.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        return PathRedirectionReturn.RedirectionDetected;
                    }
                }

                return PathRedirectionReturn.Success;
            }
            catch (Exception)
            {
                // Any exception, such as being denied access to the attributes, counts as Failed.
                return PathRedirectionReturn.Failed;
            }
        }
    }
}
