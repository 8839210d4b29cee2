/*
 * Extracts embedded resources to disk. CopyAll walks the embedded file list and hands each entry
 * to CopyFile. CopyFile reads the named manifest resource from this assembly into memory and
 * writes it under the same file name in the target folder, reporting success as a bool.
 */
using SetupLibrary;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;

namespace Installer {
    class Resources {
        // Copy Embedded Source
        internal static bool CopyAll(string targetFolder, string embeddedFolder, List<InvokeObject> embeddedFiles) {
            bool result = true;
            // Copy Packages
            foreach (InvokeObject embeddedFile in embeddedFiles) {
                // &= keeps copying after a failure; the result is true only if every file copied.
                result &= CopyFile(targetFolder, $"{embeddedFolder}.{embeddedFile.ObjectName}", embeddedFile.ObjectName);
            }
            // End
            return result;
        }
        internal static bool CopyFile(string targetFolder, string embeddedPath, string embeddedName) {
            bool result = false;
            try {
                Logger.WriteLine(Logger.Loglevel.DEBUG, "Copy Embedded File, Source: {0}, Target: {1}", embeddedPath, targetFolder);
                // A resource name not in the assembly yields a null stream, so input.Length throws
                // and the copy is reported as failed.
                using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(embeddedPath)) {
                    // The buffer has one spare byte, and only input.Length bytes are written back;
                    // a length too big for an int converts to 0.
                    byte[] buffer = new byte[input.Length + 1];
                    input.Read(buffer, 0, Converter.ToInt32(input.Length, 0));
                    // FileMode.Create replaces any file of that name.
                    using (FileStream output = new FileStream(Path.Combine(targetFolder, embeddedName), FileMode.Create)) {
                        output.Write(buffer, 0, Converter.ToInt32(buffer.Length - 1, 0));
                        output.Flush();
                        output.Close();
                        result = true;
                    }
                }
            } catch (Exception ex) {
                Logger.WriteLine(Logger.Loglevel.ERROR, "Copy Embedded File Exception, Source: {0}, Reason:\n{1}", embeddedPath, ex.ToString());
            }
            return result;
        }
    }
}
