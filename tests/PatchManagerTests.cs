/*
 * These xUnit tests pin down what PatchManager is expected to do when it builds file lists from a
 * directory, saves and reloads them, and compares them. Each test builds real files under a
 * private temp directory, drives PatchManager through build, save, load and patch calls, and
 * checks its list properties or the saved text. Paths are expected as keys that start with "/" and
 * are relative to the scanned root, and each key is paired with an uppercase hex MD5 in the saved
 * list.
 */
using System;
using System.IO;
using System.Linq;
using PatchSystem;
using Xunit;

namespace PatchSystem.Tests
{
    public class PatchManagerTests : IDisposable
    {
        /// <summary>
        /// Expected MD5 of the three bytes "abc", as written by WriteFile.
        /// </summary>
        private const string m_stringMD5Abc = "900150983CD24FB0D6963F7D28E17F72";
        /// <summary>
        /// xUnit makes a new class instance for each test, so each test gets its own fresh
        /// directory, which Dispose then deletes with everything in it.
        /// </summary>
        private readonly string m_stringTempDir = Path.Combine(Path.GetTempPath(), "PatchSystemTests-" + Guid.NewGuid().ToString("N"));

        public PatchManagerTests()
        {
            Directory.CreateDirectory(m_stringTempDir);
        }

        public void Dispose()
        {
            Directory.Delete(m_stringTempDir, true);
        }

        private string WriteFile(string i_stringRelativePath, string i_stringText)
        {
            string stringPath = Path.Combine(m_stringTempDir, i_stringRelativePath);
            // Creates any missing parent folders, so nested paths such as "v1/sub/b.txt" can be
            // written.
            Directory.CreateDirectory(Path.GetDirectoryName(stringPath));
            File.WriteAllText(stringPath, i_stringText);
            return stringPath;
        }

        [Fact]
        public void BuildKeysEveryFileByItsPathAfterTheRootWithItsMD5()
        {
            WriteFile("v1/a.txt", "abc");
            WriteFile("v1/sub/b.txt", "new");
            string stringRoot = Path.Combine(m_stringTempDir, "v1");
            string stringList = Path.Combine(m_stringTempDir, "list.txt");
            PatchManager patchManager = new PatchManager();

            patchManager.BuildPatchSource(stringRoot);
            patchManager.BuildPatchTarget(stringRoot);
            // Building again from an empty path is expected to leave the lists already built
            // unchanged, since the asserts below still find both files.
            patchManager.BuildPatchSource("");
            patchManager.SavePatchSource(stringList);

            // The lists are sorted ordinally first, so the asserts do not depend on the order in
            // which the manager returns files.
            Assert.Equal(new[] { "/a.txt", "/sub/b.txt" }, patchManager.PatchSourceFiles.OrderBy(s => s, StringComparer.Ordinal));
            Assert.Equal(new[] { "/a.txt", "/sub/b.txt" }, patchManager.PatchTargetFiles.OrderBy(s => s, StringComparer.Ordinal));
            Assert.Equal(new[] { "/a.txt " + m_stringMD5Abc, "/sub/b.txt 22AF645D1859CB5CA6DA0C484F1F37EA" },
                File.ReadAllLines(stringList).OrderBy(s => s, StringComparer.Ordinal));
        }

        [Fact]
        public void KeyKeepsTheRootNameWhereItRecursInAFileName()
        {
            WriteFile("v1/readme-v1.txt", "y");
            string stringCurrentDir = Directory.GetCurrentDirectory();
            PatchManager patchManager = new PatchManager();
            // The root is given as the relative "v1", so the current directory must point at the
            // temp folder; the finally block restores it even if a build throws.
            Directory.SetCurrentDirectory(m_stringTempDir);
            try
            {
                patchManager.BuildPatchSource("v1");
                patchManager.BuildPatchTarget("v1");
            }
            finally
            {
                Directory.SetCurrentDirectory(stringCurrentDir);
            }

            // Only the leading root is dropped from the key; the "v1" inside the file name must
            // survive.
            Assert.Equal(new[] { "/readme-v1.txt" }, patchManager.PatchSourceFiles);
            Assert.Equal(new[] { "/readme-v1.txt" }, patchManager.PatchTargetFiles);
        }

        [Fact]
        public void SavedListLoadsBackTheSameEntries()
        {
            WriteFile("v1/a.txt", "abc");
            WriteFile("v1/sub/b.txt", "new");
            string stringList = Path.Combine(m_stringTempDir, "list.txt");
            string stringListAgain = Path.Combine(m_stringTempDir, "again.txt");
            PatchManager patchManagerSource = new PatchManager();
            patchManagerSource.BuildPatchSource(Path.Combine(m_stringTempDir, "v1"));
            patchManagerSource.SavePatchSource(stringList);

            PatchManager patchManager = new PatchManager();
            patchManager.LoadPatchSoruceFromMemory(File.ReadAllBytes(stringList));
            // Loading null is expected to keep the entries from the previous load, so the second
            // save still matches the first.
            patchManager.LoadPatchSoruceFromMemory(null);
            patchManager.SavePatchSource(stringListAgain);

            Assert.Equal(File.ReadAllText(stringList), File.ReadAllText(stringListAgain));
        }

        [Fact]
        public void LoadTakesALineApartAtItsLastSpaceAndSkipsOneWithNone()
        {
            PatchManager patchManager = new PatchManager();

            // "nospace" has no space and is skipped, while "/my file.txt" is split at its last
            // space, so the space inside the name stays in the key.
            patchManager.LoadPatchSoruceFromMemory(System.Text.Encoding.UTF8.GetBytes("nospace\n/my file.txt " + m_stringMD5Abc + "\n"));

            Assert.Equal(new[] { "/my file.txt" }, patchManager.PatchSourceFiles);
            // A list that repeats a path is expected to make the load throw.
            Assert.Throws<ArgumentException>(() => patchManager.LoadPatchSoruceFromMemory(System.Text.Encoding.UTF8.GetBytes("/a.txt A\n/a.txt B\n")));
        }

        [Fact]
        public void PatchListsNewAndChangedSourceFilesOnly()
        {
            WriteFile("v1/same.txt", "abc");
            WriteFile("v1/changed.txt", "new");
            WriteFile("v1/new.txt", "x");
            WriteFile("v2/same.txt", "abc");
            WriteFile("v2/changed.txt", "old");
            WriteFile("v2/gone.txt", "only");
            PatchManager patchManager = new PatchManager();
            patchManager.BuildPatchSource(Path.Combine(m_stringTempDir, "v1"));
            patchManager.BuildPatchTarget(Path.Combine(m_stringTempDir, "v2"));

            patchManager.Patch();

            // "same.txt" has the same hash in both trees and "gone.txt" exists only in the target,
            // so neither of them is listed.
            Assert.Equal(new[] { "/changed.txt", "/new.txt" }, patchManager.PatchFiles.OrderBy(s => s, StringComparer.Ordinal));
        }

        [Fact]
        public void MD5IsUppercaseHexAndAMissingFileThrows()
        {
            string stringFile = WriteFile("abc.txt", "abc");

            Assert.Equal(m_stringMD5Abc, PatchManager.GetMD5FromFile(stringFile));
            Assert.Throws<FileNotFoundException>(() => PatchManager.GetMD5FromFile(Path.Combine(m_stringTempDir, "missing.txt")));
        }
    }
}
