/*
 * Detects and repairs file permissions that the current user cannot work with.
 * DoesFileOrDirectoryExist gates every check. ArePermissionsBroken tests one path, checking a
 * directory by writing and reopening a probe file and a file by opening it read-only, and
 * ArePermissionsBrokenInDirectoryContents lists a tree through a privileged find and tests each
 * entry. FixPermissions gives ownership to the current uid and gid and then grants the owner read
 * and write access recursively, using privileged commands that share one authorization object.
 */
using System;
using System.Linq;

using Mono.Unix;
using Mono.Unix.Native;

using MonoDevelop.MacInterop;
using Xamarin.Installer.Common;
using IO  = System.IO;

namespace Xamarin.Web.Installer
{
    public class FilePermissionsHelper
    {
        /// <summary>
        /// Calls GetAttributes twice and checks that the Directory flag agrees with
        /// Directory.Exists or File.Exists. Not-found IOExceptions mean the path is absent and
        /// return false; any other IOException, and non-IO exceptions such as access denial,
        /// propagate to the caller.
        /// </summary>
        private static bool DoesFileOrDirectoryExist(string path)
        {
            if (String.IsNullOrEmpty (path))
                return false;

            try {
                var attrs = IO.File.GetAttributes (path);
                if (attrs.HasFlag (IO.FileAttributes.Directory) &&
                    !IO.Directory.Exists (path))
                    return false;
            } catch (IO.IOException e) {
                if (e is IO.DirectoryNotFoundException
                    || e is IO.FileNotFoundException
                    || e is IO.DriveNotFoundException
                )
                    return false;
                throw;
            }

            try {
                var attrs = IO.File.GetAttributes (path);
                if (!attrs.HasFlag (IO.FileAttributes.Directory) &&
                    !IO.File.Exists (path))
                    return false;
            } catch (IO.IOException e) {
                if (e is IO.DirectoryNotFoundException
                    || e is IO.FileNotFoundException
                    || e is IO.DriveNotFoundException
                )
                    return false;
                throw;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the path exists and the current user lacks access. For a
        /// directory, that means the probe write or reopen fails, unless skipDirectoryRWCheck is
        /// set or the directory name equals excludeDirectoryName. For a file, it means open fails
        /// with EACCES. Unexpected errno values and exceptions are logged and count as not broken.
        /// </summary>
        internal static bool ArePermissionsBroken (string path, string excludeDirectoryName = null, bool skipDirectoryRWCheck = false)
        {
            if (!DoesFileOrDirectoryExist (path))
                return false;

            if (IO.File.GetAttributes (path).HasFlag(IO.FileAttributes.Directory)) {
                if (skipDirectoryRWCheck || (!string.IsNullOrEmpty(excludeDirectoryName) && Utilities.GetPathFileName (path) == excludeDirectoryName))
                    return false;
                
                return !IsDirectoryReadableAndWritable (path);
            }

            // Don't use .CanRead, .CanWrite as those are slow
            // We only need to check if the file is readable, the rest of the files in the package
            // will be effectively (re-)created from their archive using the current (executing) user
            var fileDescriptor = -1;
            try 
            {
                fileDescriptor = Syscall.open (path, OpenFlags.O_RDONLY);
                if (fileDescriptor == -1) {
                    // Look up the error
                    var errno = Stdlib.GetLastError();

                    // Errno 2 - file doesn't exist
                    if (errno == Errno.ENOENT) {
                        return false;
                    }

                    // Errno 13 - permissions denied
                    if (errno == Errno.EACCES) {
                        return true;
                    }

                    // Other error codes, should be very rare.
                    Log.Error ("open failed for file '{0}'. {1}", path, Stdlib.strerror (Stdlib.GetLastError ()));
                }
            } 
            catch (Exception ex) 
            {
                Log.Error ("open for file '{0}'. threw exception {1}", path, ex);
            }
            finally 
		    {
                // The descriptor is closed on every path, including the early returns, so repeated
                // checks over a large tree do not leak descriptors.
                if (fileDescriptor != -1)
                {
                    Syscall.close (fileDescriptor);
                }
            }
            
            return false;
        }

        /// <summary>
        /// A path that does not exist returns false, but a nonzero status from find throws. With no
        /// expression, find prints the starting directory itself and every entry below it, one per
        /// line, and the scan stops at the first broken entry. A blank line, such as one produced
        /// by empty output, fails the existence check and is skipped.
        /// </summary>
        internal static bool ArePermissionsBrokenInDirectoryContents(string directoryPath, string excludeDirectoryName = null, bool skipDirectoryRWCheck = false)
        {
            if (!DoesFileOrDirectoryExist (directoryPath))
                return false;

            var authorization = new AuthorizationServices ($"Device Manager needs to check folder permissions.");
            var output = Utilities.RunWithPrivileges<string> (null, directoryPath, false, ref authorization, out int status, "/usr/bin/find", new string[] { directoryPath });
            if (status != 0) {
                throw new Exception ("Failed to list files in directory");
            }

            var lines = output.SafeTrim().Split(new char[] { '\n' });

            foreach (var line in lines) {
                if (ArePermissionsBroken (line, excludeDirectoryName, skipDirectoryRWCheck))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Writes a probe file with a random hex suffix and then reopens it read-write; the result
        /// is true only if both steps succeed. A failed write returns false, but the finally block
        /// runs first and removes any file that was created. Errors while deleting the probe file
        /// are ignored.
        /// </summary>
        private static bool IsDirectoryReadableAndWritable (string path)
        {
            if (!IO.Directory.Exists (path))
                return false;

            var readable = false;
            var rnd = new Random ();
            
            var tempFilePath = System.IO.Path.Combine(path, $".xamarinMacInstallerWriteTest2.{rnd.Next ().ToString("x")}");

            try {
                IO.File.WriteAllText(tempFilePath, "write test");
            } catch {
                return false; // Not even writable
            } finally {
                if (Utilities.FileExists(tempFilePath))
                {
                    var fileDescriptor = -1;
                    try
                    {
                        fileDescriptor = Syscall.open(tempFilePath, OpenFlags.O_RDWR);
                        readable = fileDescriptor != -1;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("open for file '{0}'. threw exception {1}", tempFilePath, ex);
                    }
                    finally
                    {
                        if (fileDescriptor != -1)
                        {
                            Syscall.close(fileDescriptor);
                        }
                    }

                    try {
                        IO.File.Delete(tempFilePath);
                    } catch {
                        ; // Ignore errors, we don't know who deletes the file here
                    }
                }
            }

            return readable;
        }

        /// <summary>
        /// Convenience overload that creates a new authorization prompt for a single repair.
        /// </summary>
        internal static void FixPermissions (string path) {
			var auth = new AuthorizationServices ($"Installer needs to fix folder permissions.");
			FixPermissions(path, ref auth);			
		}

        /// <summary>
        /// chown runs before chmod so the user owns every entry before the owner bits are added;
        /// u+rwX adds execute only to directories and to files that are already executable. Passing
        /// auth by ref lets both commands reuse one authorization. A nonzero status from either
        /// command logs any output and throws, so chmod never runs if chown failed.
        /// </summary>
        internal static void FixPermissions (string path, ref AuthorizationServices auth)
        {
            // On disk these do not exist but may throw as they are symlinks
            if (!DoesFileOrDirectoryExist (path))
                return;

            var uid = Syscall.getuid ();
            var gid = Syscall.getgid ();

            Log.Debug ("Chowning entry \"{0}\" to {1}:{2}", path, uid, gid);
            var output = Utilities.RunWithPrivileges<string> (null, path, true, ref auth, out int status, "/usr/sbin/chown", new string [] { "-R", $"{uid}:{gid}", path });
            if (status != 0) {
                if (!String.IsNullOrEmpty (output)) {
                    Log.Debug ("chown output:");
                    Log.Debug (output);
                }

                throw new Exception ("Failed to change ownersip of file entry to the current user");
            }

            Log.Debug ("Chmoding entry \"{0}\" to u+rwX", path);
            output = Utilities.RunWithPrivileges<string> (null, path, true, ref auth, out status, "/bin/chmod", new string [] { "-R", $"u+rwX", path });
            if (status != 0) {
                if (!String.IsNullOrEmpty (output)) {
                    Log.Debug ("chmod output:");
                    Log.Debug (output);
                }

                throw new Exception ("Failed to change access permissions of file entry");
            }
        }
    }
}
