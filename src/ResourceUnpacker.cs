using System;
using System.IO;
using System.Reflection;

namespace HRUpdater
{
    /// <summary>
    /// Unpacks the driver packages that the updater carries as embedded resources (named by
    /// their relative path, such as Drivers/CDC/usb_cdc_ser.inf) into a temporary folder.
    /// </summary>
    internal class ResourceUnpacker
    {
        public string TempPath { get; private set; }

        public ResourceUnpacker()
        {
            TempPath = Path.Combine(Path.GetTempPath(), "HRUpdater");
            Assembly assembly = typeof(ResourceUnpacker).Assembly;
            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (!name.StartsWith("Drivers/"))
                    continue;
                string target = Path.Combine(TempPath, name.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (Stream source = assembly.GetManifestResourceStream(name))
                using (FileStream output = File.Create(target))
                {
                    source.CopyTo(output);
                }
            }
            Log.Print("Drivers unpacked to " + TempPath);
        }

        /// <summary>
        /// Loads difxapi.dll from TempPath when it is there, so that the DriverPackage calls find
        /// it. Nothing is thrown when it is missing or cannot be loaded.
        /// </summary>
        public void LoadDifxapi()
        {
            string path = Path.Combine(TempPath, "difxapi.dll");
            if (!File.Exists(path))
            {
                Log.Print("difxapi.dll not found in " + TempPath);
                return;
            }
            try
            {
                Log.Print("difxapi.dll loaded: " + (NativeMethods.LoadLibrary(path) != IntPtr.Zero));
            }
            catch (Exception ex)
            {
                Log.Print("difxapi.dll could not be loaded: " + ex.Message);
            }
        }
    }
}
