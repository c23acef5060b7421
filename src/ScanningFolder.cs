/*
 * Finds one input file for a configured folder: Scan looks in the working folder plus path for the
 * first file with the requested extension that opens for writing, and stores its full path in
 * filename, or null when none is found.
 */
using System;
using System.IO;

namespace LanmeVel
{
    class ScanningFolder
    {
        static bool running = true;

        public string key;
        public string path;
        public string filename;

        internal void Scan(String appPath, String scanExtension)
        {
            filename = ScanDirectory(appPath + path, scanExtension);
            if (filename != null)
                Console.WriteLine("Found " + new FileInfo(filename).Name);
        }

        public static String ScanDirectory(String dir, String ext)
        {

            // Both the mask and each file name are lowercased, so ext xlsx also matches
            // REPORT.XLSX.
            string fileMask = "." + ext.ToLower();
            try
            {

                foreach (string f in Directory.GetFiles(dir))
                {
                    if (f.ToLower().EndsWith(fileMask))
                    {
                        try
                        {
                            // FileMode.Open requests read/write access; a file that cannot be
                            // opened that way throws, and the catch moves on to the next match.
                            using (FileStream stream = new FileStream(f, FileMode.Open))
                            { 
                                if (stream.CanWrite) {
                                    return f;
                                }
                            }
                            break;
                        }
                        catch { }
                    }
                }
                return null;
            }
            catch (System.Exception excpt)
            {
                // A missing or unreadable directory is reported and treated like no match.
                Console.WriteLine("Error Scanning Directory " + excpt.Message);
                return null;
            }
        }

    }
}
