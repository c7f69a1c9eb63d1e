/*
 * Runs the main window of a tool that keeps per-process watch settings in crashWatcher.json beside
 * the executable and shows them as a bound list of profiles. LoadProfiles is the single path that
 * fills the Profiles collection: it stops the CrashWatcher, turns every top-level JSON property
 * into a Profile, then starts watching again from the same file. The Save and Remove buttons
 * inside each list item find their Profile through the visual tree. They rewrite the file after a
 * Yes/No confirmation and call LoadProfiles so the list and the watcher match the file again. The
 * add-process dialog gets a reference to this window and calls reloadProfileAutomatic after it
 * writes a new entry.
 */
using CrashWatchManager.libs.windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.IO.Path;


namespace CrashWatchManager
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

    // Handle Main Window
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Profiles is created before DataContext is set and before LoadProfiles runs, so
            // bindings find a collection even when loading the file fails.
            InitializeComponent();
            MessageBox.Show("WARNING\nCrash Watch Manager Is in Alpha\nPlease Make sure you have The Following Frameworks Installed:\n.net v4.2.7");
            Profiles = new ObservableCollection<Profile>();

            // Pointing DataContext at the window itself lets the XAML bind directly to the
            // Profiles property.
            DataContext = this;
            LoadProfiles();
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The second assignment is the one that stays, so the window can be minimized but not
            // resized.
            this.ResizeMode = ResizeMode.NoResize;
            this.ResizeMode = ResizeMode.CanMinimize;
        }

        private void Drag_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is held down, so the press is checked
            // first, and only rectangles act as drag handles.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                var rectangle = sender as Rectangle;
                if (rectangle == null)
                {
                    return; // Exit if the sender is not a rectangle
                }

                var window = Window.GetWindow(rectangle); // Get the window containing the rectangle
                if (window != null)
                {
                    window.DragMove(); // Start dragging the window
                }
                else
                {
                    // Handle the case where the window is null
                    Console.WriteLine("Window is null");
                }
            }
        }
        private void reloadProfile(object sender, RoutedEventArgs e)
        {
            LoadProfiles();
        }
        /// <summary>
        /// Public counterpart of the reload button handler, called by the add-process dialog after
        /// it saves a watcher.
        /// </summary>
        public void reloadProfileAutomatic()
        {
            LoadProfiles();
        }
        // Close Window
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        // Minimize Window
        private void btnMin_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void openDiscordInviteClick(object sender, RoutedEventArgs e)
        {
            // Passing an address to Process.Start opens it through the shell's default handler,
            // normally the browser.
            Process.Start("https://chat.example/invite");
        }

        private void openGitHubClick(object sender, RoutedEventArgs e)
        {
            Process.Start("https://repo.example/crash-watch-manager");
        }

        private void openDonateClick(object sender, RoutedEventArgs e)
        {
            Process.Start("https://donate.example/crash-watch-manager");
        }

        private void OpenAddProcessClick(object sender, RoutedEventArgs e)
        {
            // The dialog keeps this reference so it can refresh the profile list after saving, and
            // ShowDialog blocks here until the dialog closes.
            var addprocessWindow = new addProcess
            {
                _mainWindow = this
            }; // Pass the current instance of MainWindow
            addprocessWindow.ShowDialog();
        }
        private void GoToUpdates_Click(object sender, RoutedEventArgs e) {
            Process.Start("https://repo.example/crash-watch-manager/releases");
        }
    }

public partial class MainWindow
{
    // Profiles

    // Define Profile class
    public class Profile
    {
        /// <summary>
        /// Key of the entry in crashWatcher.json, and Save and Remove look the entry up by this
        /// exact name.
        /// </summary>
        public string ProcessName { get; set; }
        /// <summary>
        /// Value of the JSON entry, mapped onto ProcessInfo, whose property names match
        /// ProcessConfiguration in the add-process dialog so both classes read and write the same
        /// fields.
        /// </summary>
        public ProcessInfo ProcessInfo { get; set; }
    }

    // Define ProcessInfo class
    public class ProcessInfo
    {
        public int ProcessPID { get; set; }
        public int CrashCount { get; set; }
        public DateTime LastCrash { get; set; }
        public bool CheckforCrash { get; set; }
        public bool CheckforHang { get; set; }
        public bool AutoRestart { get; set; }
        public int CheckInterval { get; set; }
        public bool IsPActive { get; set; }
    }

    /// <summary>
    /// ObservableCollection raises change notifications, so Clear and Add in LoadProfiles update
    /// the bound list in place.
    /// </summary>
    public ObservableCollection<Profile> Profiles { get; set; }

    public void LoadProfiles()
    {
        string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crashWatcher.json");
        // Watching is stopped before the file is read and restarted only at the end of the try
        // block, so if reading or parsing throws, the error is shown and watching stays stopped
        // until a later load succeeds.
        libs.resources.Tools.CrashWatcher.StopWatchProcesses(); // Stop Watching to avoid Conflicts

        try
        {
            string json = File.ReadAllText(filePath); // Read JSON
            // Parsing into a JObject keeps each top-level property name, which becomes the
            // profile's ProcessName; for example, an entry keyed notepad yields one profile named
            // notepad.
            JObject jsonData = JsonConvert.DeserializeObject<JObject>(json); // Deconstruct JSON

            // Clearing keeps the same collection instance the UI is bound to, and a new one is
            // created only when none exists.
            if (Profiles != null) // Clear The Current Profiles
            {
                Profiles.Clear();
            }
            else
            {
                Profiles = new ObservableCollection<Profile>();
            }

            // When parsing yields null, the list stays empty and watching still restarts from the
            // file.
            if (jsonData != null)
            {
                foreach (var entry in jsonData.Properties())
                {
                    var processInfo = entry.Value.ToObject<ProcessInfo>();

                    var profile = new Profile
                    {
                        ProcessName = entry.Name,
                        ProcessInfo = processInfo
                    };

                    Profiles.Add(profile);
                }
            }

            libs.resources.Tools.CrashWatcher.WatchProcessesFromJson(filePath); // Watch processes after loading profiles
        }
        catch (Exception ex)
        {
            // A missing file or invalid JSON ends here with an error box, and the list keeps
            // whatever it held before the failure.
            MessageBox.Show("Error loading profiles: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Button_Click(object sender, RoutedEventArgs e)
    {
        // The handler climbs from the clicked button to its ListBoxItem and takes the Profile from
        // that item's DataContext, so a button with no such ancestor or profile is ignored.
        if (sender is Button button)
        {
            // Find the ListBoxItem that is the parent of this button
            var listBoxItem = FindAncestor<ListBoxItem>(button);
            if (listBoxItem != null)
            {
                // Retrieve the data context (which should be the Profile object)
                if (listBoxItem.DataContext is Profile profile)
                {
                    // The action is chosen by the button's visible text, so any Content other than
                    // exactly Remove or Save makes the click do nothing.
                    switch (button.Content.ToString())
                    {
                        case "Remove":
                            MessageBox.Show("Remove Button clicked for Process Watcher: " + profile.ProcessName);
                            await RemoveEntry(profile.ProcessName);
                            break;
                        case "Save":
                            MessageBox.Show("Save Button Clicked for profile: " + profile.ProcessName);
                            // Only the four flags are passed, read from the in-memory Profile, so
                            // whatever those properties currently hold is what gets written.
                            await updateEntryValues(profile.ProcessName, profile.ProcessInfo.CheckforCrash, profile.ProcessInfo.CheckforHang, profile.ProcessInfo.AutoRestart, profile.ProcessInfo.IsPActive);
                            break;
                        default:
                            break;
                    }

                    
                } 
            }
        }
    }

    /// <summary>
    /// Checks the element itself first, so a control that already is a T is returned; otherwise it
    /// walks up the VisualTreeHelper parents until one matches, returning null once the root is
    /// passed.
    /// </summary>
    private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
    {
        do
        {
            if (current is T)
            {
                return (T)current;
            }
            current = VisualTreeHelper.GetParent(current);
        }
        while (current != null);
        return null;
    }

    private async Task updateEntryValues(string processName, bool watchCrash, bool watchHang, bool autoRestart, bool IsPActive)
    {
        string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crashWatcher.json");

        // Rq Confirmation
        if (MessageBox.Show($"WARNING\nBy Pressing Okay You will be Updating the crash watcher for the process {processName}\nIf You Wish to Update this watcher Please Press OK", "Confirmation", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        {
            try
            {
                // Load the JSON file and deserialize it
                var processConfigurations = JsonConvert.DeserializeObject<Dictionary<string, ProcessInfo>>(File.ReadAllText(filePath));

                // A name that is not in the file is skipped with no write and no message, and the
                // dictionary lookup is case-sensitive, so the name must match the key exactly.
                if (processConfigurations != null && processConfigurations.ContainsKey(processName))
                {
                    // Update the process configuration
                    var processConfig = processConfigurations[processName];
                    // Only these four flags change, and PID, crash count, last crash time and
                    // check interval are written back as they were read.
                    processConfig.CheckforCrash = watchCrash;
                    processConfig.CheckforHang = watchHang;
                    processConfig.AutoRestart = autoRestart;
                    processConfig.IsPActive = IsPActive;

                    // Serialize and save the updated JSON
                    var json = JsonConvert.SerializeObject(processConfigurations, Formatting.Indented);
                    File.WriteAllText(filePath, json);

                    // Reload profiles
                    LoadProfiles();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error Updating entry: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        else
        {
            MessageBox.Show("Selected NO\nCanceling Entry Update Request");
        }
    }

    private async Task RemoveEntry(string processName)
    {
        string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crashWatcher.json");

        // rq Confirmation
        if (MessageBox.Show($"WARNING\nBy Pressing Okay You will be removing the crash watcher for the process{processName}\nIf You Wish to remove this watcher and all its saved data Please Press OK", "Confirmation", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        {
            try
            {

                // Load the JSON file and deserialize it
                var jsonData = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(filePath));

                if (jsonData != null)
                {
                    // Find and remove the entry
                    if (jsonData.TryGetValue(processName, out JToken entry))
                    {
                        // TryGetValue returns the value token, whose Parent is the JProperty
                        // holding both name and value, so removing that parent deletes the whole
                        // entry.
                        entry.Parent.Remove();
                    }

                    // Save the updated JSON back to the file
                    File.WriteAllText(filePath, jsonData.ToString());

                    // Reload profiles after removing the entry
                    LoadProfiles();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error removing entry: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        else
        {
            MessageBox.Show("Selected NO\nCanceling Entry Deletion Request");
        }
    }
}
}
