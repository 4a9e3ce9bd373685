/*
 * Detects whether a project's build outputs changed since a snapshot. Update records the active
 * "Configuration|Platform" name and the UTC last-write time of each file URL in every output group
 * except "Symbols", keyed by the upper-cased path. ProjectChanged repeats that walk and reports
 * true on a configuration switch, an untracked file, a different timestamp or a different number
 * of matched files. The constructor takes the first snapshot, and each later Update call replaces
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using System.IO;

namespace Mivifen.Isp
{
    public class ProjectModification
    {
        private Dictionary<string, System.DateTime> _lastModifiedDates;
        private Project _project;
        private string _activeConfigName;

        public ProjectModification(Project project)
        {
            _lastModifiedDates = new Dictionary<string, DateTime>();
            _project = project;
            Update();
        }

        /// <summary>
        /// Clears the old snapshot first; with no active configuration it stores a null name and no
        /// files, which ProjectChanged treats as a baseline of its own.
        /// </summary>
        public void Update()
        {
            _lastModifiedDates.Clear();

            Configuration activeConfiguration = _project.ConfigurationManager.ActiveConfiguration;
            if (activeConfiguration == null)
            {
                _activeConfigName = null;
                return;
            }
            _activeConfigName = activeConfiguration.ConfigurationName + "|" + activeConfiguration.PlatformName;

            foreach (OutputGroup og in activeConfiguration.OutputGroups)
            {
                if (og.CanonicalName == "Symbols") continue;
                foreach (object item in (object[])og.FileURLs)
                {
                    // A failing entry, such as a duplicate key after upper-casing, is skipped so
                    // it cannot abort the snapshot; that file is then not tracked.
                    try
                    {
                        string builtFilename = item.ToString().Substring("file:///".Length);
                        FileInfo fi = new FileInfo(builtFilename);
                        // Upper-casing makes lookups case-insensitive, so "C:\Out\A.exe" and
                        // "c:\out\a.exe" share one entry.
                        _lastModifiedDates.Add(builtFilename.ToUpperInvariant(), fi.LastWriteTimeUtc);
                    }
                    catch
                    {
                    }
                }
            }
        }

        public bool ProjectChanged()
        {
            Configuration activeConfiguration = _project.ConfigurationManager.ActiveConfiguration;
            // With no active configuration now, the project counts as changed only if one existed
            // when the snapshot was taken.
            if (activeConfiguration == null)
            {
                if (_activeConfigName == null)
                    return false;
                else
                    return true;
            }

            string activeConfigName = activeConfiguration.ConfigurationName + "|" + activeConfiguration.PlatformName;
            if (activeConfigName != _activeConfigName) return true;

            int matchCount = 0;
            foreach (OutputGroup og in activeConfiguration.OutputGroups)
            {
                if (og.CanonicalName == "Symbols") continue;
                foreach (object item in (object[])og.FileURLs)
                {
                    try
                    {
                        string builtFilename = item.ToString().Substring("file:///".Length);
                        if (!_lastModifiedDates.ContainsKey(builtFilename.ToUpperInvariant())) return true;
                        FileInfo fi = new FileInfo(builtFilename);
                        if (_lastModifiedDates[builtFilename.ToUpperInvariant()] != fi.LastWriteTimeUtc) return true;
                        matchCount++;
                    }
                    catch
                    {
                    }
                }
            }
            // Catches tracked files that left the output groups: for example, 3 snapshotted files
            // with only 2 matched gives true.
            if (matchCount != _lastModifiedDates.Count) return true;
            return false;
        }
    }
}
