/*
 * Lets the user pick a running process, look up its PID and save a watcher entry for it in
 * crashWatcher.json beside the executable. The combo box is filled once from the running
 * processes. Set copies the chosen name and shows its PID, and the save button repeats the PID
 * lookup before writing. Saving reads the whole file into a dictionary keyed by process name, adds
 * or replaces the entry, writes it back indented and asks the owning MainWindow to reload its
 * profiles, which only happens when _mainWindow has been set by the opener.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace CrashWatchManager.libs.windows
{
    /// <summary>
    /// Interaction logic for addProcess.xaml
    /// </summary>
    public partial class addProcess : Window
    {
        /// <summary>
        /// Set by MainWindow when it opens this dialog; if left null, saving still works but no
        /// profile reload is triggered.
        /// </summary>
        public MainWindow _mainWindow;

        public addProcess()
        {
            InitializeComponent();
            GetProcessToComboBox();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.ResizeMode = ResizeMode.NoResize;
            this.ResizeMode = ResizeMode.CanMinimize;
        }

        private void Drag_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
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

        // Close Window
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        // minimize window
        private void btnMin_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void GetProcessToComboBox()
        {
            // There is one item per running process rather than per name, so a program with
            // several processes appears several times; names have no .exe extension, which is the
            // form GetProcessesByName expects.
            var processNames = Process.GetProcesses()
                                      .Select(process => process.ProcessName)
                                      .OrderBy(name => name);

            // The list is built only in the constructor, so processes started after the dialog
            // opened are not offered.
            ProcessNameHolder.ItemsSource = processNames;
        }

        private async void SetProcess_Click(object sender, RoutedEventArgs e)
        {
            // Update the SelectedProcessTextBox with the selected process name
            SelectedProcessTextBox.Text = ProcessNameHolder.Text;

            // Retrieve and set the PID
            string processName = SelectedProcessTextBox.Text;
            string pid = await GetPIDForProcessName(processName);
            if (!string.IsNullOrEmpty(pid))
            {
                CurrentPIDTextBox.Text = pid;
            }
            else
            {
                MessageBox.Show("Could not find PID for " + processName);
            }
        }

        private async Task<string> GetPIDForProcessName(string processName)
        {
            try
            {
                // GetProcessesByName runs on a thread-pool thread, and awaiting it inside the try
                // lets its exceptions reach the catch, while the code after the await resumes on
                // the UI thread, where MessageBox is shown.
                Process[] processes = await Task.Run(() => Process.GetProcessesByName(processName));
                if (processes.Length > 0)
                {
                    // With several matching processes the first element of the returned array is
                    // used, and an empty string tells both callers there was no match or an error.
                    return processes[0].Id.ToString();
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error retrieving PID: " + ex.Message);
                return string.Empty;
            }
        }

        private async void GenerateNewWatcher_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Retrieve process details from your form or elsewhere
                string processName = SelectedProcessTextBox.Text;

                // An empty name returns before the save button is disabled.
                if (string.IsNullOrEmpty(processName)) {
                    MessageBox.Show("Please Enter a Process Name");
                    return;
                }

                // Disable the save button to prevent multiple clicks
                SaveButton.IsEnabled = false;

                // Retrieve the PID for the selected process
                string pid = await GetPIDForProcessName(processName);
                if (!string.IsNullOrEmpty(pid))
                {
                    CurrentPIDTextBox.Text = pid;
                }
                else
                {
                    MessageBox.Show("Could not find PID for: " + processName);
                    return;
                }

                // IsChecked is a nullable bool, so comparing it with true turns an unset (null)
                // checkbox into false.
                bool isActive = isActiveCheckBox.IsChecked == true;
                bool autoRestart = AutoRestartCheckBox.IsChecked == true;
                bool checkHang = CheckHangCheckBox.IsChecked == true;
                bool checkCrash = CheckCrashCheckBox.IsChecked == true;

                // Save the configuration
                await SaveProcessConfiguration(processName, pid, isActive, autoRestart, checkCrash, checkHang);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: " + ex.Message);
            }
            finally
            {
                // Runs on every exit path, including the early return when no PID is found, so the
                // button is always re-enabled.
                SaveButton.IsEnabled = true; // Re-enable the save button
            }
        }

        /// <summary>
        /// Failures are shown inside this method, so they never reach the catch in
        /// GenerateNewWatcher_Click.
        /// </summary>
        private async Task SaveProcessConfiguration(string processName, string pid, bool isActive, bool autoRestart, bool checkCrash, bool checkHang)
        {
            try
            {
                // Any existing entry with the same name is replaced outright, resetting crash
                // count to 0 and last crash to DateTime.MinValue; the PID string comes from
                // Id.ToString, so int.Parse accepts it.
                string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crashWatcher.json");

                // Read existing configurations
                var processConfigurations = ReadProcessConfigurations(filePath);

                // Add or update the process configuration
                processConfigurations[processName] = new ProcessConfiguration
                {
                    ProcessPID = int.Parse(pid),
                    CrashCount = 0,
                    LastCrash = DateTime.MinValue,
                    CheckforCrash = checkCrash,
                    CheckforHang = checkHang,
                    AutoRestart = autoRestart,
                    CheckInterval = 15, // Use Const Interval to Check Every 15 secs
                    IsPActive = isActive
                };

                // Save the updated configurations back to the file
                string json = JsonConvert.SerializeObject(processConfigurations, Formatting.Indented);
                // The whole dictionary is written, so entries for other processes are kept as they
                // were read.
                File.WriteAllText(filePath, json);

                MessageBox.Show("Process configuration saved successfully.");

                // The null-conditional call skips the reload when no main window was supplied.
                _mainWindow?.reloadProfileAutomatic();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving process configuration: " + ex.Message);
            }
        }

        private Dictionary<string, ProcessConfiguration> ReadProcessConfigurations(string filePath)
        {
            // A missing file and content that deserializes to null both give an empty dictionary,
            // so the first save creates the file, while invalid JSON throws and is reported by
            // SaveProcessConfiguration.
            if (File.Exists(filePath))
            {
                string json = File.ReadAllText(filePath);
                return JsonConvert.DeserializeObject<Dictionary<string, ProcessConfiguration>>(json)
                        ?? new Dictionary<string, ProcessConfiguration>();
            }
            return new Dictionary<string, ProcessConfiguration>();
        }
    }

/// <summary>
/// Shape of one entry in crashWatcher.json; its property names match MainWindow.ProcessInfo, which
/// reads the same file, so renaming a property on one side stops the other side from reading it.
/// </summary>
public class ProcessConfiguration
{
    public int ProcessPID { get; set; }
    public int CrashCount { get; set; }
    public DateTime LastCrash { get; set; }
    public bool CheckforCrash { get; set; }
    public bool CheckforHang { get; set; }
    public bool AutoRestart { get; set; }
    public int CheckInterval { get; set; } // Interval to check for crashes (e.g., every 15 seconds)
    public bool IsPActive { get; set; }
}
}
