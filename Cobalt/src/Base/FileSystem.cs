/*
 * Maps virtual paths onto operating-system directories through mount points kept in two ordered
 * lists, one for reading and one for writing. A path starting with '~' resolves only against write
 * mounts, whose mount path also starts with '~'. Any other path resolves against read mounts, with
 * one leading '/' ignored. GetOsPath walks the chosen list from an index the caller holds, so Open
 * and GetSystemPath can move on to later mounts when an earlier one does not yield the file. The
 * constructor creates the directories of all write mounts.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Cobalt.Base
{
  public class FileSystem
  {
    public struct MountPoint
    {
      /// <summary>
      /// Normalizes the mount to end in '/' and not start with '/', so "/data" becomes "data/" and
      /// "~save" becomes "~save/". An empty mount is left empty.
      /// </summary>
      public MountPoint(string mount, string systemPath)
        : this() {
        if (mount == null) {
          throw new ArgumentNullException("mount");
        }
        if (systemPath == null) {
          throw new ArgumentNullException("systemPath");
        }

        this.SystemPath = systemPath;
        if (mount.Length > 0) {
          if (mount[mount.Length - 1] != '/') {
            mount += '/';
          }

          if (mount[0] == '/') {
            mount = mount.Remove(0, 1);
          }
        }

        this.MountPath = mount;
      }

      public string MountPath { get; private set; }
      public string SystemPath { get; private set; }
      /// <summary>
      /// A mount counts as writeable only if its normalized path starts with WriteTreeAnchor, so an
      /// empty mount is always a read mount.
      /// </summary>
      public bool IsWriteable { get { return MountPath.Length > 0 && MountPath[0] == '~'; } }
    }

    private List<MountPoint>  readMounts   = new List<MountPoint>();
    private List<MountPoint>  writeMounts   = new List<MountPoint>();
    public const  char        WriteTreeAnchor = '~';

    /// <summary>
    /// Each mount goes to exactly one list, and the order given here is kept within each list; that
    /// order is the order in which mounts are searched.
    /// </summary>
    public FileSystem(params MountPoint[] mounts)
    {
      foreach (MountPoint m in mounts) {
        if (m.IsWriteable) {
          writeMounts.Add(m);
        }
        else {
          readMounts.Add(m);
        }
      }

      // mkdirp the write mount points
      foreach (MountPoint m in writeMounts) {
        CreateDirectory(m.SystemPath);
      }
    }

    /// <summary>
    /// Directory.CreateDirectory also creates missing parents. An IOException is rethrown only if
    /// the directory still does not exist afterwards.
    /// </summary>
    public static void CreateDirectory(string osPath)
    {
      try {
        Directory.CreateDirectory(osPath);
      }
      catch (IOException) {
        if (!Directory.Exists(osPath)) {
          throw;
        }
      }
    }

    /// <summary>
    /// In the non-recursive case an IOException is ignored once the directory is gone, and rethrown
    /// while it still exists.
    /// </summary>
    public static void DeleteDirectory(string osPath, bool recursive)
    {
      if (recursive)
      {
        RecursiveDeleteDirectory(osPath);
      }
      else
      {
        try
        {
          Directory.Delete(osPath);
        }
        catch (IOException)
        {
          if (Directory.Exists(osPath))
          {
            throw;
          }
        }
      }
    }

    private static readonly string[] emptyListing = new string[0];
    /// <summary>
    /// Works depth first: subdirectories are emptied and removed, then files are deleted, then the
    /// directory itself is removed through the non-recursive path of DeleteDirectory.
    /// </summary>
    private static        void RecursiveDeleteDirectory(string osPath)
    {
      // List directories.
      foreach (string dir in Directory.GetDirectories(osPath) ?? emptyListing)
      {
        RecursiveDeleteDirectory(dir);
      }

      // List files.
      foreach (string file in Directory.GetFiles(osPath) ?? emptyListing)
      {
        File.Delete(file);
      }

      DeleteDirectory(osPath, false);
    }

    public Stream Open(string path,
      FileAccess access = FileAccess.Read,
      FileMode   openMode = FileMode.Open,
      FileFlags  flags = FileFlags.None)
    {
      if (String.IsNullOrEmpty(path)) {
        throw new ArgumentNullException("path");
      }

      // Any mode other than FileMode.Open counts as a write, so FileMode.OpenOrCreate with Read
      // access is still refused outside the write tree.
      bool writeIntent = ((access & FileAccess.Write) != 0 || openMode != FileMode.Open);

      bool inWriteTree = path[0] == WriteTreeAnchor;
      if (writeIntent && !inWriteTree)
      {
        throw new ArgumentException("Can't open a file for writing outside the write tree.");
      }

      // Write-tree files are opened exclusively, and read-tree files allow other readers.
      var shareMode = inWriteTree ? FileShare.None : FileShare.Read;
      // GetOsPath advances iMount itself, so each pass tries the next matching mount.
      // File-not-found and directory-not-found fall through to that next mount, and the method
      // returns null once no mount is left. Any other exception propagates.
      for (int iMount = 0; ; )
      {
        string osPath = GetOsPath(path, ref iMount);
        if (osPath == null)
        {
          return null;
        }
        try
        {
          return new FileStream(osPath, openMode, access, shareMode);
        }
        catch (FileNotFoundException) {
        }
        catch (DirectoryNotFoundException) {
        }
      }
    }

    /// <summary>
    /// Returns the OS path of the first matching mount where File.Exists is true, or null when no
    /// mount has it, so directories are never returned.
    /// </summary>
    public string GetSystemPath(string path)
    {
      if (String.IsNullOrEmpty(path))
        throw new ArgumentNullException("path");

      char c = path[0];

      // Find the first mount point that holds the file.
      int iMount = 0;
      for (; ; )
      {
        string osPath = GetOsPath(path, ref iMount);
        if (osPath == null)
        {
          return null;
        }
        if (File.Exists(osPath))
        {
          return osPath;
        }
      }
    }

    /// <summary>
    /// Returns the OS path for the next matching mount at or after iMount, and advances iMount past
    /// it so callers can resume. Returns null when the mounts are exhausted.
    /// </summary>
    private string GetOsPath(string path, ref int iMount)
    {
      // In the write tree the '~' is not skipped, because it matches the '~' kept at the start of
      // each write mount path. For example, "/data/a.txt" with read mount "data/" gives skip 1 and
      // combines that mount's SystemPath with "a.txt".
      bool  inWriteTree = path[0] == WriteTreeAnchor;
      int   skip = 0;
      if (!inWriteTree && path[0] == '/')
      {
        skip = 1;
      }
      List<MountPoint>  mounts = inWriteTree ? writeMounts : readMounts;

      while (iMount < mounts.Count)
      {
        MountPoint  mount = mounts[iMount++];
        string      root = mount.MountPath;
        if (Helpers.SubstringEquals(path, skip, root))
        {
          // We found a matching mount point.
          return Path.Combine(mount.SystemPath, path.Substring(skip + root.Length));
        }
      }
      return null;
    }
  }
}
