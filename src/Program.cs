using System;
using GalleniaUtilsNET;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Reflection;

namespace SelfUpdater
{
    /// <summary>
    /// This is the unattended driver. Each round runs these steps in order: download with "r",
    /// PidUpdater, download with "d", PidUpdater, then upload with "u". Main returns 0 when the
    /// loop ends normally, 5 when PidUpdater asks to exit, and -1 on setup or upload failure.
    /// </summary>
    class Program
    {
        /// <summary>
        /// args is never read. All paths come from the running folder and from GalleniaUtils
        /// lookups.
        /// </summary>
        static int Main(string[] args)
        {
            // The log lives in a Logs subfolder of the running folder. Whether that folder is
            // created is up to LogFile.
            string     logFileName = Path.Combine(GalleniaUtils.GetRunningFolder(), @"Logs\SelfUpdater.exe.log");
            LogFile    log = new LogFile(logFileName);

            // First, add the intro to the log file...
            log.Log(false, "************************************\r\n" + 
                "Fabrikam Self Updater Log\r\n" +
                "Version {0}\r\n" +
                "Run Time: {1}\r\n\r\n",
                Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            try
            {
                // Next, get the paths needed...
                string      runningFolder = GalleniaUtils.GetRunningFolder();

                // Print out the running folder for debug purpose...
                log.Log(false, "Running directorty  : {0}\r\n", runningFolder);

                string      app = Path.Combine(runningFolder, "GalleniaSelfUpdate.exe");

                log.Log(false, "Download/Upload app : {0}\r\n", app);

                string      pidapp = Path.Combine(runningFolder, "PidUpdater.exe");

                log.Log(false, "PidUpdater app      : {0}\r\n", pidapp);

                string      updateIni = Path.Combine(GalleniaUtils.GetVectorUpdatesFolder(), @"Asset Management Client\Updates.ini");

                log.Log(false, "Updates.ini         : {0}\r\n", updateIni);

                // Get the LuClient folder...
                string  luClientFolder = GalleniaUtils.GetVectorAssetManagementClientFolder();

                // Verify we have a valid folder...
                if (luClientFolder == null || luClientFolder.Length == 0)
                {
                    log.Log(false, "LuClient.ini         : NOT FOUND! Exiting...\r\n");
                    return -1;              // Exit now...
                }

                string      luClientIni = Path.Combine(luClientFolder, "luclient.ini");

                log.Log(false, "LuClient.ini        : {0}\r\n", luClientIni);
                log.Log(false, "\r\n");                     // Add a second blank line...

                // Check to see if Updates.ini file exists... if not, create it...
                if (!File.Exists(updateIni))
                {
                    CreateUpdateIniFile(updateIni);
                    log.Log("Creating updates.ini file for first use.\r\n");
                }
                else
                {
                    log.Log("Updates.ini file already exists.\r\n");
                }

                // Now we can continue until the PidUpdater.exe says to exit or is done...
                bool    keepLooping = true;
                int     maxCallLoops = 5;
                int     callLoops = 0;

                // keepLooping starts true so the first round runs, is cleared at the top of each
                // round, and is set again only when a PidUpdater run exits with 0. The loop stops
                // after a round with no success or once callLoops reaches 5.
                while (keepLooping && callLoops < maxCallLoops)
                {
                    log.Log(false, "\r\n");

                    keepLooping = false;

                    // STEP 1...
                    // Setup the process needed to download [a/v] the file...
                    Process     downloaderPro = new Process();

                    downloaderPro.StartInfo.FileName = app;
                    // The helper takes a one-letter mode ("r", "d" or "u") and then the quoted
                    // Updates.ini and luclient.ini paths. The quoting keeps paths with spaces as
                    // single arguments.
                    downloaderPro.StartInfo.Arguments = "r ";
                    downloaderPro.StartInfo.Arguments += GalleniaUtils.DoubleQuoteString(updateIni);
                    downloaderPro.StartInfo.Arguments += " ";
                    downloaderPro.StartInfo.Arguments += GalleniaUtils.DoubleQuoteString(luClientIni);

                    // Seconds before we kill the child if it is still active (-1 = no timeout)...
                    int     secondsLoops = 0;
                    // With -1 the kill check below never fires, so each child is waited on for as
                    // long as it runs. Setting a positive value kills the child after roughly that
                    // many one-second polls.
                    int     timeout = -1;

                    try
                    {
                        log.Log("Launching Downloader process.\r\n");
                        log.Log("FileName : {0}\r\n", app);
                        log.Log("Arguments: {0}\r\n", downloaderPro.StartInfo.Arguments);
                        downloaderPro.Start();

                        while (!downloaderPro.HasExited)
                        {
                            Thread.Sleep(1000);
                            secondsLoops++;

                            // Kill is not followed by a break. The loop keeps polling HasExited
                            // until the process is gone. If Kill throws, the step's catch logs it
                            // and moves on.
                            if (timeout != -1 && secondsLoops >= timeout)
                            {
                                log.Log("Downloader program is still running while timeout has expired - killing process.\r\n");
                                downloaderPro.Kill();
                            }
                        }
                        log.Log("Downloader program has exited.\r\n");
                    }
                    catch (System.Exception ex)
                    {
                        log.Log("Exception thrown: {0}\r\n", ex.Message);
                    }
                    finally
                    {
                        downloaderPro.Dispose();
                    }

                    // STEP 2...
                    // Setup the process needed to check if files need to be updated...
                    Process     updaterPro = new Process();

                    updaterPro.StartInfo.FileName = pidapp;
                    updaterPro.StartInfo.Arguments = GalleniaUtils.DoubleQuoteString(updateIni);

                    try
                    {
                        log.Log(false, "\r\n");
                        log.Log("Launching PidUpdater process.\r\n");
                        log.Log("FileName : {0}\r\n", pidapp);
                        log.Log("Arguments: {0}\r\n", updaterPro.StartInfo.Arguments);
                        updaterPro.Start();

                        // The counter must be reset before each wait, or time already spent on the
                        // earlier child would count toward this one's timeout.
                        secondsLoops = 0;
                        while (!updaterPro.HasExited)
                        {
                            Thread.Sleep(1000);
                            secondsLoops++;

                            if (timeout != -1 && secondsLoops >= timeout)
                            {
                                log.Log("PidUpdater program is still running while timeout has expired - killing process.\r\n");
                                updaterPro.Kill();
                            }
                        }
                        log.Log("PidUpdater program has exited.\r\n");

                        // If PidUpdater program says to exit now...
                        if (updaterPro.ExitCode == 5)
                        {
                            log.Log("PidUpdater program has indicated that we should exit.\r\n");
                            return 5;
                        }

                        // If all went well with updaterPro.Exit(0), then we need to loop around again for other files...
                        if (updaterPro.ExitCode == 0)
                        {
                            log.Log("PidUpdater program has successfully updated the system.\r\n");
                            keepLooping = true;
                            // callLoops counts successful PidUpdater runs, not rounds. A round
                            // with two successes adds 2, so the five-run limit can be reached
                            // after three rounds (2 + 2 + 1).
                            callLoops++;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        log.Log("Exception thrown: {0}\r\n", ex.Message);
                        // Clearing here also undoes a success from earlier in this round, because
                        // PidUpdater is the only step that sets the flag.
                        keepLooping = false;
                    }
                    finally
                    {
                        updaterPro.Dispose();
                    }

                    // STEP 3...
                    // Setup the process needed to download [a/v] the file...
                    downloaderPro = new Process();

                    downloaderPro.StartInfo.FileName = app;
                    downloaderPro.StartInfo.Arguments = "d ";
                    downloaderPro.StartInfo.Arguments += GalleniaUtils.DoubleQuoteString(updateIni);
                    downloaderPro.StartInfo.Arguments += " ";
                    downloaderPro.StartInfo.Arguments += GalleniaUtils.DoubleQuoteString(luClientIni);

                    // Seconds before we kill the child if it is still active (-1 = no timeout)...
                    secondsLoops = 0;
                    timeout = -1;

                    try
                    {
                        log.Log("Launching Downloader process.\r\n");
                        log.Log("FileName : {0}\r\n", app);
                        log.Log("Arguments: {0}\r\n", downloaderPro.StartInfo.Arguments);
                        downloaderPro.Start();

                        while (!downloaderPro.HasExited)
                        {
                            Thread.Sleep(1000);
                            secondsLoops++;
    
                            if (timeout != -1 && secondsLoops >= timeout)
                            {
                                log.Log("Downloader program is still running while timeout has expired - killing process.\r\n");
                                downloaderPro.Kill();
                            }
                        }
                        log.Log("Downloader program has exited.\r\n");
                    }
                    catch (System.Exception ex)
                    {
                        log.Log("Exception thrown: {0}\r\n", ex.Message);
                    }
                    finally
                    {
                        downloaderPro.Dispose();
                    }

                    // STEP 4...
                    // Setup the process needed to check if files need to be updated...
                    updaterPro = new Process();

                    updaterPro.StartInfo.FileName = pidapp;
                    updaterPro.StartInfo.Arguments = GalleniaUtils.DoubleQuoteString(updateIni);

                    try
                    {
                        log.Log(false, "\r\n");
                        log.Log("Launching PidUpdater process.\r\n");
                        log.Log("FileName : {0}\r\n", pidapp);
                        log.Log("Arguments: {0}\r\n", updaterPro.StartInfo.Arguments);
                        updaterPro.Start();

                        secondsLoops = 0;
                        while (!updaterPro.HasExited)
                        {
                            Thread.Sleep(1000);
                            secondsLoops++;
    
                            if (timeout != -1 && secondsLoops >= timeout)
                            {
                                log.Log("PidUpdater program is still running while timeout has expired - killing process.\r\n");
                                updaterPro.Kill();
                            }
                        }
                        log.Log("PidUpdater program has exited.\r\n");

                        // If PidUpdater program says to exit now...
                        if (updaterPro.ExitCode == 5)
                        {
                            log.Log("PidUpdater program has indicated that we should exit.\r\n");
                            return 5;
                        }

                        // If all went well with updaterPro.Exit(0), then we need to loop around again for other files...
                        if (updaterPro.ExitCode == 0)
                        {
                            log.Log("PidUpdater program has successfully updated the system.\r\n");
                            keepLooping = true;
                            // If only this second PidUpdater run fails, keepLooping is still true
                            // from the first run and the loop goes on. A round ends the loop only
                            // when both runs fail or throw.
                            callLoops++;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        log.Log("Exception thrown: {0}\r\n", ex.Message);
                        keepLooping = false;
                    }
                    finally
                    {
                        updaterPro.Dispose();
                    }

                    // STEP 5...
                    // Setup the process needed to upload [a/v] the file...
                    downloaderPro = new Process();

                    // timeout and secondsLoops are not set again here. This step reuses the values
                    // from step 3.
                    downloaderPro.StartInfo.FileName = app;
                    downloaderPro.StartInfo.Arguments = "u ";
                    downloaderPro.StartInfo.Arguments += GalleniaUtils.DoubleQuoteString(updateIni);
                    downloaderPro.StartInfo.Arguments += " ";
                    downloaderPro.StartInfo.Arguments += GalleniaUtils.DoubleQuoteString(luClientIni);

                    try
                    {
                        log.Log(false, "\r\n");
                        log.Log("Launching Uploader process.\r\n");
                        log.Log("FileName : {0}\r\n", app);
                        log.Log("Arguments: {0}\r\n", downloaderPro.StartInfo.Arguments);
                        downloaderPro.Start();

                        secondsLoops = 0;
                        while (!downloaderPro.HasExited)
                        {
                            Thread.Sleep(1000);
                            secondsLoops++;

                            if (timeout != -1 && secondsLoops >= timeout)
                            {
                                log.Log("Uploader program is still running while timeout has expired - killing process.\r\n");
                                downloaderPro.Kill();
                            }
                        }
                        log.Log("Uploader program has exited.\r\n");
                    }
                    catch (System.Exception ex)
                    {
                        log.Log("Exception thrown: {0}\r\n", ex.Message);

                        // We need to get out if there is a problem uploading the new versions...
                        return -1;
                    }
                    finally
                    {
                        downloaderPro.Dispose();
                    }
                }

                // All done, so we just return
                return 0;
            }
            catch (System.Exception ex)
            {
                // log is assigned before this try, so it is never null here. Failures in building
                // the log path or in the LogFile constructor are outside this try and are not
                // caught.
                if (log != null)
                    log.Log("General Exception thrown: {0}\r\n", ex.Message);

                return -1;
            }
        }

        /// <summary>
        /// This only ensures the file and its directory exist. It creates an empty Updates.ini and
        /// does not overwrite one that is already there.
        /// </summary>
        static void CreateUpdateIniFile(string updateIni)
        {
            string      updateDir = Path.GetDirectoryName(updateIni);

            // Check to see if Updates directory exists... if not, create it...
            if (!Directory.Exists(updateDir))
            {
                Directory.CreateDirectory(updateDir);
            }

            // This checks again because the caller's earlier check and this create are separate
            // steps. An existing file is left untouched.
            if (!File.Exists(updateIni))
            {
                FileStream  fs = File.Create(updateIni);
                // The handle is closed at once so the child processes can open the file later.
                fs.Close();
            }
        }
    }
}
