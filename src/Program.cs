using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace SpotifyUpdater
{
    class Program
    {
        static void Main(string[] args)
        {
            //Get files and paths
            string appName = "Spotify";
            string appPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string assumedUpdatePath = @"\AppData\Local\Spotify\Update";
            string spotifyInstallationPath = @"\AppData\Roaming\Spotify";
            //Check if the app isn't running
            Process[] allApps = Process.GetProcessesByName(appName);
            if (allApps.Length == 0)
            {
                Console.WriteLine(appName + "is not running...   (great!)");
                Console.WriteLine("Checking for update in " + appPath + assumedUpdatePath);
                if (Directory.Exists(appPath + assumedUpdatePath))
                {
                    Console.WriteLine("Update folder found, checking version...");
                    string read = File.ReadAllText(appPath+ assumedUpdatePath+ @"\update.json");
                    JObject o = JObject.Parse(read);
                    Console.WriteLine(string.Format("Current version is {0}, new version is {1}", o["version_from"], o["version_to"]));

                    if (!JToken.DeepEquals(o["version_from"], o["version_to"]))
                    {
                        Console.WriteLine("Starting the magic...");
                        //run application for unpackin
                        string guh = o["update_path"].ToString();
                        string[] itemPath = guh.Split(new char[] { '\\' });
                        int lastitem = itemPath.Length - 1;
                        string lk = itemPath[lastitem].Remove(itemPath[lastitem].Length - 4, 4);
                        var process = new Process
                        {
                            StartInfo = new ProcessStartInfo { FileName = o["update_path"].ToString() }
                        };

                        //We waiting for application to unpack our file
                        process.Start();
                        Console.WriteLine("Unpacking...");
                        bool unpacked = false;
                        while (!unpacked)
                        {
                            
                            Process[] getfiles = Process.GetProcessesByName("Spotify");
                            if (getfiles.Length > 0)
                            {
                                unpacked = true;
                            }
                            System.Threading.Thread.Sleep(250);
                        }
               
                        //We got it unpack!
                        System.Threading.Thread.Sleep(500);
                        process.Kill();
                        //Shenanigans
                        DirectoryInfo appAppdata = new DirectoryInfo(appPath + spotifyInstallationPath);
                        DirectoryInfo[] AppAppdataDirs = appAppdata.GetDirectories();
                        FileInfo[] appAppdataFiles =appAppdata.GetFiles();
                        Console.WriteLine("Starting copying of all files...");
                        foreach(DirectoryInfo j in AppAppdataDirs)
                        {
                            DateTime today = DateTime.Now.Date;
                            DateTime lastModify = j.LastWriteTime.Date;
                            var dayDiff = (today - lastModify).TotalDays;
                            if(lastModify == today || dayDiff <= 7)
                            {
                                Console.WriteLine("Copying " + j.Name);
                                DirectoryCopy(j.FullName, Path.Combine("C:\\Spotify", j.Name), true);
                            }

                        }
                        foreach (FileInfo j in appAppdataFiles)
                        {
                            DateTime today = DateTime.Now.Date;
                            DateTime lastModify = j.LastWriteTime.Date;
                            var dayDiff = (today - lastModify).TotalDays;
                            if (lastModify == today || dayDiff <= 7)
                            {
                                Console.WriteLine("Copying " + j.Name);
                                File.Copy(j.FullName, "C:\\Spotify\\" + j.Name, true);
                            }
                        
                        }
                        //So we are going to just remove the update folder, because we not longer need it
                        Directory.Delete(appPath+assumedUpdatePath, true);


                        Console.WriteLine("All done!! Press any key to exit");
                        Console.ReadKey();
                        Environment.Exit(0);
                    }

                    
                }
                else
                {
                    Console.WriteLine("It seems you have no new updates waiting...");
                    Console.WriteLine("Press any key to return to life...");
                    Console.ReadKey();
                    Environment.Exit(0);
                }
            }



        }

        private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            
            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException(
                    "Source directory does not exist or could not be found: "
                    + sourceDirName);
            }

            DirectoryInfo[] dirs = dir.GetDirectories();
            // If the destination directory doesn't exist, create it.
            Directory.CreateDirectory(destDirName);

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                file.CopyTo(temppath, true);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {  
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }

    }
}
