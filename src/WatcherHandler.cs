/*
 * Reads an XML config of watcher entries, each naming a directory, an optional name filter and
 * hooks keyed by change type, and turns each usable entry into an enabled FileSystemWatcher. Every
 * subscribed event goes to handleHook, which searches the loaded config again for entries whose
 * path matches the event's file, applies the filter, and runs the popup or system commands of
 * hooks whose type equals the event's change type. Any config or command error shows a message box
 * and clears running, which lets Main's loop exit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Diagnostics;
using FolderPwner.Properties;

using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace FolderPwner {
    public class WatcherHandler {
        private XmlDocument config;
        /// <summary>
        /// Volatile because handleHook runs on watcher event threads and can clear it while Main
        /// polls it on its own thread.
        /// </summary>
        public volatile bool running = true;

        private List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();

        public WatcherHandler(string configFile) {
            // An empty argument selects the relative path config.xml.
            string file = "config.xml";
            if (!configFile.Equals("")) {
                file = configFile;
            }
            config = new XmlDocument();
            try {
                // A missing file and malformed XML both land in this catch, so both show the same
                // message and stop before any watcher is created.
                config.Load(file);
            } catch {
                MessageBox.Show("XML not formatted correctly.");
                running = false;
                return;
            }

            foreach (XmlNode node in config.DocumentElement.SelectNodes("watcher")) {
                FileSystemWatcher watcher = new FileSystemWatcher();
                XmlNode path = node.SelectSingleNode("path");
                XmlNode exts = node.SelectSingleNode("filter");
                XmlNodeList hooks = node.SelectNodes("hook");

                bool hasHooks = false;
                // Entries lacking a path or any hook element are skipped silently; the watcher
                // made for them is never enabled or stored.
                if (path != null && hooks.Count > 0) {
                    try {
                        watcher.Path = path.InnerText;
                    } catch {
                        MessageBox.Show(path.InnerText + " is not a valid directory.");
                        // Clearing running ends Main's loop even though later entries are still
                        // processed here.
                        running = false;
                        continue;
                    }
                    if (exts != null)
                        watcher.Filter = exts.InnerText;

                    foreach (XmlNode hook in hooks) {
                        try {
                            // The type attribute is parsed ignoring case, so "created" and
                            // "Created" both work; a missing attribute throws a null reference and
                            // an unknown name throws from Enum.Parse, and both are caught below.
                            switch ((WatcherChangeTypes)Enum.Parse(
                                        typeof(WatcherChangeTypes),
                                        hook.Attributes["type"].Value,
                                        true)) {
                                case WatcherChangeTypes.Created:
                                    // Removing before adding keeps handleHook attached once per
                                    // event even when several hooks share a type, so one event
                                    // calls handleHook once and handleHook itself then runs every
                                    // hook of that type.
                                    watcher.Created -= new FileSystemEventHandler(handleHook);
                                    watcher.Created += new FileSystemEventHandler(handleHook);       
                                    break;
                                case WatcherChangeTypes.Changed:
                                    watcher.Changed -= new FileSystemEventHandler(handleHook);
                                    watcher.Changed += new FileSystemEventHandler(handleHook);
                                    break;
                                case WatcherChangeTypes.Deleted:
                                    watcher.Deleted -= new FileSystemEventHandler(handleHook);
                                    watcher.Deleted += new FileSystemEventHandler(handleHook);
                                    break;
                                case WatcherChangeTypes.Renamed:
                                    watcher.Renamed -= new RenamedEventHandler(handleHook);
                                    watcher.Renamed += new RenamedEventHandler(handleHook);
                                    break;
                            }
                            hasHooks = true;
                        } catch {
                            string message = "There was something wrong with your XML file.";
                            if (hook.Attributes["type"] != null)
                                message = hook.Attributes["type"].Value + " is not a valid Watcher Type.";
                            MessageBox.Show(message);
                            running = false;
                        }
                    }

                    // Only entries with at least one accepted hook get events turned on and are
                    // kept in the list.
                    if (hasHooks) {
                        watcher.EnableRaisingEvents = true;
                        watchers.Add(watcher);
                    }
                }
            }
        }

        /// <summary>
        /// Ignores which watcher raised the event and scans every configured entry instead, so all
        /// entries whose path matches run their hooks.
        /// </summary>
        public void handleHook(Object sender, FileSystemEventArgs e) {
            RenamedEventArgs eRename = null;
            if (e is RenamedEventArgs)
                eRename = (RenamedEventArgs)e;

            //Get watcher
            foreach (XmlNode node in config.DocumentElement.SelectNodes("watcher")) {
                XmlNode path = node.SelectSingleNode("path");
                if (path != null) {
                    // The configured path must match exactly apart from case; a trailing
                    // separator in the config is allowed.
                    if (e.FullPath.Equals(Path.Combine(path.InnerText, e.Name), StringComparison.OrdinalIgnoreCase)) {
                        bool validFilter = true;
                        XmlNode exts = node.SelectSingleNode("filter");
                        if (exts != null) {
                            // Turns the wildcard filter into an anchored case-insensitive regex:
                            // for *.txt, Regex.Escape yields \*\.txt and the replacements give
                            // ^.*\.txt$, which matches notes.TXT but not notes.txt.bak.
                            Regex stringReg = new Regex("^" + Regex.Escape(exts.InnerText).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                                RegexOptions.IgnoreCase);

                            if (!stringReg.IsMatch(e.Name)) {
                                validFilter = false;
                            }
                        }
                        if (validFilter) {
                            //Find the correct hook
                            foreach (XmlNode hook in node.SelectNodes("hook")) {
                                WatcherChangeTypes hookType = (WatcherChangeTypes)Enum.Parse(
                                        typeof(WatcherChangeTypes),
                                        hook.Attributes["type"].Value,
                                        true);
                                // Only Renamed events carry RenamedEventArgs, so eRename is set
                                // exactly when a Renamed hook runs.
                                if (e.ChangeType == hookType) {
                                    //Handle commands
                                    foreach (XmlNode execute in hook.ChildNodes) {
                                        try {
                                            switch (execute.Name.ToLower()) {
                                                //Popup command
                                                case "popup":
                                                    MessageBox.Show(parseKeywords(execute.InnerText, e, eRename));
                                                    break;
                                                //System command
                                                case "system":
                                                    // The text goes to cmd /c verbatim, without keyword
                                                    // substitution.
                                                    ProcessStartInfo psi = new ProcessStartInfo("cmd", "/c " + execute.InnerText);
                                                    Process proc = new Process();
                                                    proc.StartInfo = psi;
                                                    proc.Start();
                                                    // Dispose releases the handle without waiting for
                                                    // the command, which keeps running on its own.
                                                    proc.Dispose();
                                                    break;
                                            }
                                        } catch {
                                            MessageBox.Show("There was something wrong with your command.");
                                            running = false; //If the command fails we should kill the app or it will continue until they manually quit it
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces %name% and %path% with the event's relative name and full path, plus %oldName%
        /// and %oldPath% for renames; matching is case-sensitive, so "%name% added" for report.pdf
        /// becomes "report.pdf added" while %Name% stays as written.
        /// </summary>
        public string parseKeywords(string input, FileSystemEventArgs e, RenamedEventArgs eRename) {
            string returnValue = input.Replace("%name%", e.Name).Replace("%path%", e.FullPath);
            if (eRename != null) {
                returnValue = returnValue.Replace("%oldName%", eRename.OldName).Replace("%oldPath%", eRename.OldFullPath);
            }
            return returnValue;
        }
    }
}
