/*
 * Reads a name-keyed map of ApplicationInfo from a JSON file, then polls each active entry every
 * five seconds on a background task. For each name it finds running processes by file name without
 * extension, keeps the first match, and attaches an Exited handler once per PID. With
 * CheckforCrash set, a nonzero exit code raises CrashCount, stamps LastCrash, shows a message box,
 * merges those counters into crashWatcher.json in the base directory and pauses that app's checks
 * for five minutes. Loop and handlers share state through static fields, and StopWatchProcesses
 * ends the loop through the cancellation source made by the latest start.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CrashWatchManager.libs.resources.Tools
{
    public class CrashWatcher
    {
        /// <summary>
        /// A new source is made on each start, so StopWatchProcesses cancels only the most recent
        /// loop.
        /// </summary>
        private static CancellationTokenSource cancellationTokenSource;

        /// <summary>
        /// The file is read once, so later edits to its settings are not seen by a running loop; a
        /// missing file throws here, before any task starts.
        /// </summary>
        public static void WatchProcessesFromJson(string jsonFilePath)
        {
            Dictionary<string, ApplicationInfo> applications = ReadApplicationFromJson(jsonFilePath);
            StartWatchProcesses(applications);
        }
        /// <summary>
        /// Only requests cancellation: the loop sees it at the top of its next pass, up to five
        /// seconds later, and nothing happens if no watch was started.
        /// </summary>
        public static void StopWatchProcesses()
        {
            cancellationTokenSource?.Cancel();
        }
        private static void StartWatchProcesses(Dictionary<string, ApplicationInfo> applications)
        {
            // Start watching in background and return immediately
            cancellationTokenSource = new CancellationTokenSource();


            Console.WriteLine("Watching processes");
            // Crash updates always go to this fixed file, which need not be the path
            // WatchProcessesFromJson read from.
            string jsonFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crashWatcher.json");

            Task.Run(() =>
            {

                // Because the token is also passed to Task.Run, the task is not started at all if
                // cancellation came first.
                WatchProcesses(applications, jsonFilePath, cancellationTokenSource.Token);
            }, cancellationTokenSource.Token);
        }

        /// <summary>
        /// Keyed by application name; an entry here makes the loop skip that app for 5 minutes.
        /// Concurrent, as the Exited handlers write it while the loop reads it.
        /// </summary>
        private static ConcurrentDictionary<string, DateTime> lastProcessedTimes = new ConcurrentDictionary<string, DateTime>();

        /// <summary>
        /// PIDs that already have an Exited handler; only the loop thread touches this set, and no
        /// PID is ever removed from it.
        /// </summary>
        private static HashSet<int> watchedProcessIds = new HashSet<int>();

        /// <summary>
        /// One slot, so when several Exited handlers fire together only one UpdateJson call reads
        /// and writes the file at a time.
        /// </summary>
        private static SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        private static void WatchProcesses(Dictionary<string, ApplicationInfo> applications, string jsonFilePath, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                foreach (var app in applications)
                {
                    var appName = app.Key;
                    var appInfo = app.Value;
                    // Fresh on each pass and captured by that pass's Exited handler, so it only
                    // keeps one handler from recording the same exit twice.
                    bool isUpdated = false;

                    // Check if the application has been processed within the last 5 minutes
                    if (lastProcessedTimes.TryGetValue(appName, out DateTime lastProcessedTime))
                    {
                        // Skip this iteration if it's less than 5 minutes since the last processing
                        if ((DateTime.Now - lastProcessedTime).TotalMinutes < 5)
                        {
                            continue;
                        }
                    }

                    // Check if IsPActive is true before proceeding
                    if (!appInfo.IsPActive)
                    {
                        Console.WriteLine($"{appName} is not active (IsPActive is false). Skipping.");
                    }
                    else
                    {

                        // For example "MyApp.exe" becomes "MyApp"; every process with that name is
                        // returned, and only the first one is watched.
                        Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(appName));
                        // The other matches are released at once.
                        for (int i = 1; i < processes.Length; i++)
                        {
                            processes[i].Dispose();
                        }
                        if (processes.Length == 0)
                        {
                            Console.WriteLine($"{appName} is not running");
                        }
                        else if (!processes[0].HasExited)
                        {
                            // Add returns false for a PID seen on an earlier pass, so each process
                            // gets one handler, not one per five-second pass.
                            bool isNewProcess = watchedProcessIds.Add(processes[0].Id);
                            if (isNewProcess)
                            {
                                // Exited fires only once this is on.
                                processes[0].EnableRaisingEvents = true;
                                processes[0].Exited += (sender, e) =>
                                {
                                    Console.WriteLine($"{appName} exited with code: {processes[0].ExitCode}");
                                    // An exit code of 0 counts as a normal exit, and with
                                    // CheckforCrash off any exit is only logged.
                                    if (appInfo.CheckforCrash && processes[0].ExitCode != 0)
                                    {
                                        Console.WriteLine($"{appName} might have crashed\nPlease Check The Applications Log For Further Information!");

                                        if (isUpdated == false)
                                        {
                                            appInfo.CrashCount++;  // Increment crash count
                                            Console.WriteLine($"Added Crash count of 1");
                                            System.Windows.MessageBox.Show($"Process: {appName} might have crashed\nPlease Check The Applications Log For Further Information!");

                                            appInfo.LastCrash = DateTime.Now;  // Set last crash time to now
                                            Console.WriteLine($"Added Time");

                                            // Handlers run on their own threads, so the semaphore
                                            // inside UpdateJson orders their file writes.
                                            UpdateJson(jsonFilePath, applications);  // Update the JSON file

                                            // From now on the loop skips this name for five
                                            // minutes, about sixty passes at the five-second
                                            // sleep.
                                            lastProcessedTimes[appName] = DateTime.Now;


                                            isUpdated = true;  // Prevent duplicate notifications

                                        }
                                    }
                                };
                            }
                            // Check for hang (if the application is not responding)
                            if (appInfo.CheckforHang && !processes[0].Responding)
                            {
                                Console.WriteLine($"{appName} is Not Responding with PID: {processes[0].Id}");
                            }
                            Console.WriteLine($"{appName} is running with PID: {processes[0].Id}");
                            // The registered instance stays open for its Exited handler; a later
                            // pass's copy of it is released.
                            if (!isNewProcess)
                            {
                                processes[0].Dispose();
                            }
                            continue;
                        }
                        else
                        {
                            Console.WriteLine($"{appName} has already exited");
                            processes[0].Dispose();
                        }
                    }
                }
                // Cancellation is checked only after this sleep, before the next pass begins.
                Thread.Sleep(5000);  // Check every 5 seconds
            }

            Console.WriteLine("WatchProcesses task has been canceled.");
        }
        /// <summary>
        /// Merges the in-memory CrashCount and LastCrash into the file's current contents, so other
        /// settings edited in the file survive; names missing from the file are logged and not
        /// added.
        /// </summary>
        private static void UpdateJson(string jsonFilePath, Dictionary<string, ApplicationInfo> applications)
        {
            int retries = 0;
            while (retries < 3)
            {
                try
                {
                    // Each attempt takes and releases the semaphore itself, so the one-second
                    // retry wait in the catch runs while it is still held.
                    semaphore.Wait();

                    // Read current JSON data
                    string currentJson = File.ReadAllText(jsonFilePath);
                    var currentApplications = JsonConvert.DeserializeObject<Dictionary<string, ApplicationInfo>>(currentJson);

                    // Update current JSON data with the new data
                    foreach (var app in applications)
                    {
                        var appName = app.Key;
                        var appInfo = app.Value;

                        if (currentApplications.ContainsKey(appName))
                        {
                            currentApplications[appName].CrashCount = appInfo.CrashCount;
                            currentApplications[appName].LastCrash = appInfo.LastCrash;
                        }
                        else
                        {
                            Console.WriteLine($"{appName} does not exist in json");
                        }
                    }

                    // Write updated JSON data back to file
                    string updatedJson = JsonConvert.SerializeObject(currentApplications, Formatting.Indented);
                    File.WriteAllText(jsonFilePath, updatedJson);
                    Console.WriteLine("JSON updated successfully.");
                    // Leaving here keeps retries below 3, so the failure message below is not
                    // printed.
                    break;
                }
                catch (IOException)
                {
                    // Retry after short wait
                    Thread.Sleep(1000);
                    // Three IOExceptions bring this to 3 and end the loop; exceptions of other
                    // types are not caught and leave UpdateJson.
                    retries++;
                }
                finally
                {
                    semaphore.Release();
                }
            }
            if (retries == 3)
            {
                Console.WriteLine("Failed to update JSON after maximum retries.");
            }
        }
        /// <summary>
        /// Keys are the names given to the process lookup, so they should match executable names
        /// with or without the extension.
        /// </summary>
        private static Dictionary<string, ApplicationInfo> ReadApplicationFromJson(string jsonFilePath)
        {
            string json = File.ReadAllText(jsonFilePath);
            return JsonConvert.DeserializeObject<Dictionary<string, ApplicationInfo>>(json);
        }
    }
}
