/*
 * Renames SDK names inside Visual Studio solution and project files across a directory tree. Main
 * checks that the given folder holds a solution file. The constructor asks which rename to apply
 * and stores it in selection. DirSearch then walks every subfolder and hands each .sln and .vcproj
 * file to replace, which reads the whole file, copies it to a BACKUP_-prefixed file beside it,
 * applies the chosen renames and writes it back. The constructor must run before DirSearch, since
 * replace reads selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;

namespace SDK_WorkspaceUpdater
{
    class SDKUpdate
    {
        // global constants
        public static string BACKUPSTRING = "BACKUP_";

        // Global variables
        int selection;
        public const int CE5 = 1, CE6 = 2, CE7 = 3, CE8 = 4, ALLVERSIONS = 5;

        static void Main(string[] args)
        {
            Console.WriteLine("Modify workspaces for upgraded Lanbemex SDKs...");

            // Without a path the program returns at once, before the final key wait.
            if (args.Length == 0)
            {
                Console.WriteLine("No path to the project directory provided.");
                Console.WriteLine("Usage: SKDUpdate.exe <Path to a project direcotry>.");
                Console.WriteLine("Press any key to exit.");
                return;
            }

            string directory = args[0];
            // Creating the instance shows the menu and waits for the choice, so the choice is
            // asked before the directory is checked.
            SDKUpdate sdkUpdate = new SDKUpdate();
            if (sdkUpdate.isProjectDir(directory))
            {
                sdkUpdate.updateConfigFiles(directory);
            }
            else
            {
                Console.WriteLine("Not a valid project directory. Directory must contain at least a  *.sln file.");
            }


            Console.WriteLine("Press any key to exit.");
            Console.ReadKey();
        }


        public SDKUpdate()
        {
            Console.WriteLine("Which SDK do you want to update?");
            Console.WriteLine("1) CE5: Name changed from \"Colibri\"    to \"Lanbemex_CE500\"");
            Console.WriteLine("2) CE6: Name changed from \"Colibri600\" to \"Lanbemex_CE600\"");
            Console.WriteLine("3) CE7: Name changed from \"SDK2wince7\" to \"Lanbemex_CE700\"");
            Console.WriteLine("4) CE8: Name changed from \"Lanbemex800\" to \"Lanbemex_CE800\"");
            Console.WriteLine("5) Update all SDK names");

            System.ConsoleKeyInfo key = Console.ReadKey(false);
            if (Char.IsDigit(key.KeyChar))
            {
                // Any digit is accepted, so 0 or 6 to 9 are stored too and later match no case; a
                // non-digit leaves selection at 0 and the run continues without changing any file.
                selection = Convert.ToInt32(Char.GetNumericValue(key.KeyChar));
                return;
            }
            Console.WriteLine("Error: Selection not valid. Exit");
        }



        /// <summary>
        /// If a directory is given as parameter then walk through all files in it 
        /// searching for Solution files (".sln")
        /// </summary>
        private bool isProjectDir(String directory)
        {
            // A missing directory yields an empty list, so the result is false rather than an
            // exception; only the top folder is checked, not its subfolders.
            String[] projectFiles = Directory.Exists(directory) ? Directory.GetFiles(directory, "*.sln") : new String[0];
            // The body returns on its first pass, so the result is true exactly when one or more
            // .sln files exist.
            for (int i = 0; i < projectFiles.Length; i++)
            {
                // first return true;
                return true;
            }
            return false;
        }

        private void updateConfigFiles(String directory)
        {
            DirSearch(directory);
        }

        void DirSearch(string sDir)
        {
            try
            {
                foreach (string f in Directory.GetFiles(sDir, "*.sln").Concat(Directory.GetFiles(sDir, "*.vcproj")))
                {
                    // The check runs on the full path, so every file under a folder whose name
                    // holds the prefix is skipped as well.
                    if (!f.Contains(BACKUPSTRING))
                    {
                        try
                        {
                            replace(f);
                        }
                        catch (System.Exception excpt)
                        {
                            // A file that cannot be updated does not stop the rest of the folder.
                            Console.WriteLine(excpt.Message);
                        }
                    }
                    else
                    {
                        Console.WriteLine("Skipping file {0:G}, looks like a backup file.", f);
                    }
                }
                foreach (string d in Directory.GetDirectories(sDir))
                {
                    DirSearch(d);
                }
            }
            catch (System.Exception excpt)
            {
                // An error listing this folder, such as denied access, ends the walk of this
                // folder and its subfolders, while the caller's loop still visits sibling folders.
                Console.WriteLine(excpt.Message);
            }
        }


        private void replace(string path)
        {
            Dictionary<string, string> replacements = new Dictionary<string, string>();


            // Byte order mark detection is on; CurrentEncoding reports the detected encoding only
            // after the read below.
            StreamReader inputReader = new StreamReader(path, Encoding.Latin1, true);

            switch (selection) //Use switch statment to know what to replace
            {
                case CE5:
                    {
                        // The trailing space keeps this key from matching the start of Colibri600.
                        replacements.Add("Colibri ", "Lanbemex_CE500 ");
                        break;
                    }
                case CE6:
                    {
                        replacements.Add("Colibri600", "Lanbemex_CE600");
                        break;
                    }
                case CE7:
                    {
                        replacements.Add("SDK2wince7", "Lanbemex_CE700");
                        break;
                    }
                case CE8:
                    {
                        replacements.Add("Lanbemex800", "Lanbemex_CE800");
                        break;
                    }
                case ALLVERSIONS:
                    {
                        replacements.Add("Colibri ", "Lanbemex_CE500 ");
                        replacements.Add("Colibri600", "Lanbemex_CE600");
                        replacements.Add("SDK2wince7", "Lanbemex_CE700");
                        replacements.Add("Lanbemex800", "Lanbemex_CE800");
                        break;
                    }
            }

            string input = inputReader.ReadToEnd();
            inputReader.Close();
            // The first key found triggers one backup and one rewrite that applies all keys, and
            // the break then ends the loop. Example: with option 5 and a file holding only
            // Colibri600, the key Colibri with a space is not found, Colibri600 is, and all four
            // renames run.
            foreach (KeyValuePair<string, string> p in replacements)
            {
                if (input.Contains(p.Key))
                {
                    Console.WriteLine("Updating " + path + ".");
                    string destFile = Path.GetDirectoryName(path) + Path.DirectorySeparatorChar + BACKUPSTRING + Path.GetFileName(path);
                    try
                    {
                        // Without the overwrite flag the copy throws when a backup already exists,
                        // so an earlier backup is kept and the file stays unchanged for this key;
                        // any later key present in the file meets the same existing backup.
                        System.IO.File.Copy(path, destFile);

                    }
                    catch (System.IO.IOException e)
                    {
                        Console.WriteLine("Skipping " + path + ": " + e.Message);
                        continue;
                    }

                    foreach (KeyValuePair<string, string> q in replacements)
                    {
                        // Each key is used as a regular expression pattern; none holds a special
                        // character, so each matches its literal text.
                        input = Regex.Replace(input, q.Key, q.Value);
                    }

                    // The file is written back in the encoding it was read with: a byte order mark is kept,
                    // and without one Latin1 maps each byte to one character, so in any code page the bytes
                    // outside the renamed names stay as they were.
                    StreamWriter outputWriter = new StreamWriter(path, false, inputReader.CurrentEncoding);
                    outputWriter.Write(input);
                    outputWriter.Close();
                    break;
                }
            }
        }
    }
}
