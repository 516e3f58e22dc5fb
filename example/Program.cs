using System;
using System.IO;
using PatchSystem;

namespace Example
{
    /// <summary>
    /// A patcher's part: lists the files of SOURCE_DIR that TARGET_DIR lacks or holds in another
    /// form, through a saved list as a patch server would hand it on.
    /// </summary>
    public class Program
    {
        public static int Main(string[] i_arrayArgs)
        {
            if (i_arrayArgs.Length < 3)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- SOURCE_DIR TARGET_DIR LIST_FILE");
                return 1;
            }
            PatchManager patchManagerSource = new PatchManager();
            patchManagerSource.BuildPatchSource(i_arrayArgs[0]);
            patchManagerSource.SavePatchSource(i_arrayArgs[2]);

            PatchManager patchManager = new PatchManager();
            patchManager.LoadPatchSoruceFromMemory(File.ReadAllBytes(i_arrayArgs[2]));
            patchManager.BuildPatchTarget(i_arrayArgs[1]);
            patchManager.Patch();
            foreach (string path in patchManager.PatchFiles)
            {
                Console.WriteLine(path);
            }
            return 0;
        }
    }
}
