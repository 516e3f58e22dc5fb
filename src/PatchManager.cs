/*
 * Compares two directory trees by MD5 to find which files need patching. BuildPatchSource hashes
 * every file under a root into the source map, keyed by its path relative to that root.
 * LoadPatchSoruceFromMemory can instead restore that map from text written by SavePatchSource, and
 * BuildPatchTarget fills the target map the same way. Patch then collects each source entry whose
 * path is missing from the target or whose hash differs. Both build methods overwrite the shared
 * root field, and Patch reads whatever both maps hold when it runs, so both maps must be filled
 * before it is called.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.IO;

namespace PatchSystem
{
    public class PatchManager
    {
        /// <summary>
        /// Root last given to either build method, with backslashes turned to slashes; its length
        /// is what gets cut from the front of each file path.
        /// </summary>
        protected string m_stringPatchRootDir = "";
        /// <summary>
        /// Maps each relative path to the uppercase hex MD5 of that file under the source root.
        /// </summary>
        protected Dictionary<string,string> m_dictionaryPatchSource = new Dictionary<string,string>();
        protected Dictionary<string,string> m_dictionaryPatchTarget = new Dictionary<string,string>();
        /// <summary>
        /// Result of Patch: the source entries that the target lacks or holds with a different
        /// hash.
        /// </summary>
        protected Dictionary<string,string> m_dictionaryPatchFiles = new Dictionary<string,string>();

        public IEnumerable<string> PatchSourceFiles
        {
            get
            {
                return m_dictionaryPatchSource.Keys;
            }
        }

        public IEnumerable<string> PatchTargetFiles
        {
            get
            {
                return m_dictionaryPatchTarget.Keys;
            }
        }

        public IEnumerable<string> PatchFiles
        {
            get
            {
                return m_dictionaryPatchFiles.Keys;
            }
        }

        /// <summary>
        /// Writes one "path hash" line per source entry, the form that LoadPatchSoruceFromMemory
        /// parses back.
        /// </summary>
        public void SavePatchSource(string i_stringFileName)
        {
            StreamWriter streamWriter = File.CreateText(i_stringFileName);
            foreach (KeyValuePair<string, string> item in m_dictionaryPatchSource)
            {
                streamWriter.WriteLine(item.Key + " " + item.Value);
            }
            streamWriter.Close();
        }

        public void LoadPatchSoruceFromMemory(byte[] i_bytes)
        {
            // A null buffer leaves the current source map as it is.
            if (i_bytes == null)
            {
                return;
            }
            m_dictionaryPatchSource.Clear();
            Stream stream = new MemoryStream(i_bytes);
            StreamReader streamReader = new StreamReader(stream);
            while (true)
            {
                string text = streamReader.ReadLine();
                if (text == null)
                {
                    break;
                }
                // A hash never holds a space, so the line is taken apart at its last space and a
                // path may hold spaces; a line with no space is skipped.
                int index = text.LastIndexOf(' ');
                if (index >= 0)
                {
                    // Add throws if two lines give the same path.
                    m_dictionaryPatchSource.Add(text.Substring(0, index), text.Substring(index + 1));
                }
            }
        }

        public void BuildPatchSource(string i_stringRootDir)
        {
            if (string.IsNullOrEmpty(i_stringRootDir))
            {
                return;
            }
            // Keys are made relative by cutting this normalized root from the start of each path,
            // so a file under "C:/Game" becomes "/Data/a.bin"; source and target must therefore be
            // built from roots with the same form for their keys to match.
            m_stringPatchRootDir = i_stringRootDir.Replace("\\", "/");
            m_dictionaryPatchSource.Clear();
            foreach (string item in EnumeratePatchFiles(m_stringPatchRootDir))
            {
                string mD5FromFile = GetMD5FromFile(item);
                m_dictionaryPatchSource.Add(item.Substring(m_stringPatchRootDir.Length), mD5FromFile);
            }
        }

        public void BuildPatchTarget(string i_stringRootDir)
        {
            if (string.IsNullOrEmpty(i_stringRootDir))
            {
                return;
            }
            m_stringPatchRootDir = i_stringRootDir.Replace("\\", "/");
            m_dictionaryPatchTarget.Clear();
            foreach (string item in EnumeratePatchFiles(m_stringPatchRootDir))
            {
                string mD5FromFile = GetMD5FromFile(item);
                m_dictionaryPatchTarget.Add(item.Substring(m_stringPatchRootDir.Length), mD5FromFile);
            }
        }

        /// <summary>
        /// A file present only in the target is not listed, so the result holds only additions and
        /// changes, never deletions. For example, source {"/a": "X", "/b": "Y"} against target
        /// {"/a": "X", "/c": "Z"} yields {"/b": "Y"}.
        /// </summary>
        public void Patch()
        {
            m_dictionaryPatchFiles.Clear();
            foreach (KeyValuePair<string, string> item in m_dictionaryPatchSource)
            {
                if (m_dictionaryPatchTarget.ContainsKey(item.Key))
                {
                    if (m_dictionaryPatchTarget[item.Key] != item.Value)
                    {
                        m_dictionaryPatchFiles[item.Key] = item.Value;
                    }
                }
                else
                {
                    m_dictionaryPatchFiles[item.Key] = item.Value;
                }
            }
        }

        /// <summary>
        /// Yields files lazily and depth first, so each subdirectory's files come before the files
        /// directly in this directory. Paths are returned with slashes so they match the form of
        /// the normalized root.
        /// </summary>
        private IEnumerable<string> EnumeratePatchFiles(string i_stringPath)
        {
            string[] directories = Directory.GetDirectories(i_stringPath);
            foreach (string path in directories)
            {
                foreach (string item in EnumeratePatchFiles(path))
                {
                    yield return item;
                }
            }
            string[] files = Directory.GetFiles(i_stringPath);
            foreach (string file in files)
            {
                yield return file.Replace("\\", "/");
            }
        }

        /// <summary>
        /// Returns 32 uppercase hex characters, two per hash byte; "X2" pads each byte, so 10
        /// becomes "0A".
        /// </summary>
        public static string GetMD5FromFile(string i_stringFileName)
        {
            try
            {
                using (FileStream stream = File.OpenRead(i_stringFileName))
                {
                    using (MD5CryptoServiceProvider mD5CryptoServiceProvider = new MD5CryptoServiceProvider())
                    {
                        byte[] hash = mD5CryptoServiceProvider.ComputeHash(stream);
                        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                        for (int i = 0; i < hash.Length; i++)
                        {
                            stringBuilder.Append(hash[i].ToString("X2"));
                        }
                        return stringBuilder.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
