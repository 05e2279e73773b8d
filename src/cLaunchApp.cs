using System;

namespace CallInst
{
    public class cLaunchApp
    {
        public string AppName;
        public string Param;
        public bool ParsingPathName(string Origin)
        {
            // A fully qualified name is used as given. Otherwise a leading directory separator is added
            // so concatenating with the current directory yields a separator; an empty Origin also gets one.
            bool bFullPath = System.IO.Path.IsPathFullyQualified(Origin);
            if (!bFullPath && Origin.IndexOf(System.IO.Path.DirectorySeparatorChar) != 0)
            {
                Origin = System.IO.Path.DirectorySeparatorChar + Origin;
            }

            // Resolved against the current directory, which Main sets to the executable's folder
            // before parsing.
            AppName = bFullPath ? Origin : System.IO.Directory.GetCurrentDirectory() + Origin;
            if (!System.IO.File.Exists(AppName))
            {

                Console.WriteLine("Please check parameter /app. The corrected path name is {0}", AppName);
                Console.WriteLine("Application {0} cannot be found!", AppName);
                return false;
            }
            return true;
        }
    }
}
