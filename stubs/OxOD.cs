// Stand-in for OxOD's FileDialog (a Unity file-dialog asset): instead of a window it asks at the
// console, reading the chosen path as one line of standard input; an empty line cancels.
using System;
using System.Collections;
using System.IO;
using UnityEngine;

namespace OxOD
{
    public class FileDialog : MonoBehaviour
    {
        public enum FileDialogMode
        {
            Open,
            Save,
            FolderSelector
        }

        /// <summary>The chosen path, or null when the dialog was cancelled.</summary>
        public string result;

        public IEnumerator Open(string path, string extensions, string title, object caller, int maxSize, bool saveLastPath)
        {
            Ask(title, path, false);
            yield break;
        }

        public IEnumerator Save(string path, string extensions, string title, object caller, bool saveLastPath)
        {
            Ask(title, path, false);
            yield break;
        }

        /// <summary>The result ends with a directory separator, so file names can be appended to it.</summary>
        public IEnumerator SelectFolder(string path, string title, object caller, bool saveLastPath)
        {
            Ask(title, path, true);
            yield break;
        }

        void Ask(string title, string path, bool folder)
        {
            Console.WriteLine(title + " (start: " + path + "), type a path, or an empty line to cancel:");
            string line = Console.ReadLine();
            line = line?.Trim();
            if (string.IsNullOrEmpty(line))
            {
                result = null;
                return;
            }
            if (folder && !line.EndsWith(Path.DirectorySeparatorChar) && !line.EndsWith(Path.AltDirectorySeparatorChar))
            {
                line += Path.DirectorySeparatorChar;
            }
            result = line;
        }
    }
}
