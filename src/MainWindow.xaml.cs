/*
 * Watches the journal folder and, when a file whose name contains "Status" changes, rereads the
 * newest .log journal on the UI thread, parses each new line as JSON and acts on three event
 * kinds. FSDJump and Location entries update a stored star position; Screenshot entries move the
 * named image from the picture folder into the capture folder under a new name. ReadJournalFile
 * fills the shared journal list, DecodeJournal walks it by index, and the helpers read entries by
 * that same index before the list is cleared. Three checkbox flags, read at startup and kept in
 * step by their handlers, decide renaming, per-system folders and coordinates in the name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Media;
using System.Windows.Media.Media3D;
using System.IO;

namespace BraleVo {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        System.IO.FileSystemWatcher journalFolderWatcher;
        System.IO.FileSystemWatcher pictureFolderWatcher;

        /// <summary>
        /// Tick count (100 ns units) taken once in Init; Journal_Changed compares against it to
        /// ignore changes arriving right after startup.
        /// </summary>
        long lastTime;
        public string picturePath = String.Empty;
        /// <summary>
        /// Kept with a trailing backslash because GetLatestJournal joins file names to it directly.
        /// </summary>
        public string journalPath = String.Empty;
        public string capturePath = String.Empty;

        /// <summary>
        /// Last known star position; stays at (0,0,0) until an FSDJump or Location entry is
        /// decoded, and is used by ProcScreenshot when coordinates go into names.
        /// </summary>
        System.Windows.Media.Media3D.Point3D location;

        /// <summary>
        /// Every distinct corrected line read so far, kept across reads so that rereading the whole
        /// journal file parses only lines not seen before.
        /// </summary>
        List<string> journalJSON = new List<string>();
        /// <summary>
        /// Parsed entries waiting for DecodeJournal, which clears this list when done.
        /// </summary>
        List<JObject> journal = new List<JObject>();

        public MainWindow() {
            InitializeComponent();
            Init();
        }

        public void Init() {
            // Settings Initialization
            renameFiles = renameFile.IsChecked.Value;
            createDir = addFolder.IsChecked.Value;
            addCoord = sysCoordinates.IsChecked.Value;
            System.Diagnostics.Debug.WriteLine(createDir);
            
            // Journal Path
            // %USERPROFILE%\Saved Games\Frontier Developments\Elite Dangerous
            journalPath = Environment.GetEnvironmentVariable("USERPROFILE") + "\\Saved Games\\Frontier Developments\\Elite Dangerous\\";
            journalFolderPath.Text = journalPath;

            // Screenshot Path
            // %USERPROFILE%\Pictures\Frontier Developments\Elite Dangerous
            picturePath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) + "\\Frontier Developments\\Elite Dangerous\\";
            pictureFolderPath.Text = picturePath;

            // Capture Path
            capturePath = picturePath + "BraleVo\\";
            captureFolderPath.Text = capturePath;
            // Created up front because ProcScreenshot moves files straight into this folder when
            // per-system folders are off.
            Directory.CreateDirectory(capturePath);

            // Keeping track of when the file has been updated
            lastTime = DateTime.Now.Ticks;
            // Enable Journal Folder Listener
            JournalFolderListener(journalPath);
        }

        /// <summary>
        /// Returns the full path of the .log file with the latest creation time, or an empty string
        /// when the folder has none; on equal times the first file listed wins because the
        /// comparison is strict.
        /// </summary>
        public string GetLatestJournal() {
            DirectoryInfo journalDirectory = new DirectoryInfo(journalPath);
            FileInfo[] files = journalDirectory.GetFiles("*.log");
            DateTime lastCreatedTime = new DateTime(0);
            string latestJournal = string.Empty;

            foreach (FileInfo file in files) {
                DateTime fileCreationTime = file.CreationTime;
                if (fileCreationTime > lastCreatedTime) {
                    lastCreatedTime = fileCreationTime;
                    latestJournal = journalPath + file.Name;
                }
            }
            return latestJournal;
        }

        /// <summary>
        /// Renames the first "event" key in a line to "events", the name DecodeJournal looks for.
        /// The 6 characters taken are the opening quote plus event, so {"event":"Scan"} splits into
        /// {, "event plus s, and ":"Scan"}, giving {"events":"Scan"}. A line without the key is
        /// returned unchanged.
        /// </summary>
        public string CorrectJSON(string json) {
            if (json.IndexOf("\"event\"") != -1) {
                int indexStart = json.IndexOf("\"event\"");
                string word = json.Substring(indexStart, 6);
                word = word + "s";
                string json1 = json.Substring(0, indexStart);
                json1 = json1 + word;
                json1 = json1 + json.Substring(indexStart + 6);
                json = json1;
            }
            return json;
        }

        private void ReadJournalFile() {
            string latestJournalPath = GetLatestJournal();
            // FileSystemWatcher raises Changed on a worker thread, so reading and decoding go
            // through the dispatcher; the lists and location are then touched only on the UI
            // thread, and Invoke makes the watcher thread wait until the work finishes.
            journalStatusIndicator.Dispatcher.Invoke(DispatcherPriority.Normal,
                new Action(() => {
                    // Check to insure a new file is not in the folder
                    string newLatestJournalPath = GetLatestJournal();

                    string line = string.Empty;

                    // FileShare.ReadWrite lets the journal be opened while the writing process
                    // still holds it open.
                    using (FileStream fs = File.Open(newLatestJournalPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (StreamReader streamReader = new StreamReader(fs)) {
                        while ((line = streamReader.ReadLine()) != null) {
                            // The correction runs before the duplicate check, so journalJSON
                            // stores the corrected form of each line.
                            line = CorrectJSON(line);
                            // Convert JSON to an array of objects
                            if (!journalJSON.Contains(line)) {
                                // Add to and read JSON files
                                journalJSON.Add(line);

                                // Deserialize the JSON through a dynamic data type
                                Newtonsoft.Json.Linq.JObject entryObject = JsonConvert.DeserializeObject<dynamic>(line);
                                journal.Add(entryObject);
                            }
                        }
                    }
                    
                    // Parse the event in the list of JObjects
                    DecodeJournal();
                })
         );
        }

        private void DecodeJournal() {
            int entryID = 0;
            string journalTimeStamp = string.Empty;
            string actualevent = string.Empty;
            // Properties() yields the properties of every entry in list order, filtered to
            // "events"; entryID counts these matches, so it points at the matching entry in
            // journal as long as each entry has exactly one "events" property.
            foreach (Newtonsoft.Json.Linq.JProperty prop in journal.Properties().Where(p => p.Name == "events")) {
                journalTimeStamp = journal[entryID].Property("timestamp").Value.ToString();
                actualevent = prop.Value.ToString();
                // Event names other than the three below are passed over.
                switch (actualevent) {
                    case "FSDJump": {
                            FetchLocation(entryID);

                            break;
                        }
                    case "Location": {
                            FetchLocation(entryID);

                            break;
                        }
                    case "Screenshot": {
                            ProcScreenshot(entryID);

                            break;
                        }
                }
                entryID++;
            }
            // journalJSON is left intact, so the next read parses only lines added since.
            journal.Clear();
        }

        // Updates location vector
        private void FetchLocation(int entryID) {
            // StarPos is read as a three-element array of x, y and z.
            Newtonsoft.Json.Linq.JArray starPos = journal[entryID].Property("StarPos").Value as Newtonsoft.Json.Linq.JArray;
            location.X = Convert.ToDouble(starPos[0]);
            location.Y = Convert.ToDouble(starPos[1]);
            location.Z = Convert.ToDouble(starPos[2]);
        }

        private void ProcScreenshot(int entryID) {
            string imageFilename = journal[entryID].Property("Filename").Value.ToString();
            string system = journal[entryID].Property("System").Value.ToString();
            string body = journal[entryID].Property("Body").Value.ToString();
            // Keeps the name from the first "Screenshot" onward, dropping any folder prefix; this
            // part is joined to picturePath to find the source file.
            imageFilename = imageFilename.Substring(imageFilename.IndexOf("Screenshot"));

            string coordinates = string.Empty;
            if (addCoord == false) {             
                coordinates = "";
            }
            if (addCoord == true) {
                // The int casts truncate toward zero: a position of (12.9, -3.5, 0.2) gives
                // ".12.-3.0".
                coordinates = "." + (int)location.X + "." + (int)location.Y + "." + (int)location.Z;
            }

            string destinationPath = capturePath;
            // With per-system folders on, the system name becomes a subfolder of the capture
            // folder, created if missing.
            if (createDir == true) {
                destinationPath = capturePath + system;
                Directory.CreateDirectory(destinationPath);
                destinationPath = capturePath + system + "\\";
            }

            string firstSuffix = ".000";
            // For system Sol, body Earth and coordinates on at (0,0,0) this gives
            // Sol.Earth.000.0.0.0.bmp; with coordinates off, Sol.Earth.000.bmp.
            string destinationFilename = system + "." + body + firstSuffix + coordinates + ".bmp";
            // The clash loop numbers the name between these two parts.
            string clashStart = system + "." + body;
            string clashEnd = coordinates + ".bmp";
            // With renaming off the original screenshot name is kept, and clash numbers go just
            // before its extension.
            if (renameFiles == false) {
                destinationFilename = imageFilename;
                clashStart = System.IO.Path.GetFileNameWithoutExtension(imageFilename);
                clashEnd = System.IO.Path.GetExtension(imageFilename);
            }
            try {
                string sourceFile = picturePath + imageFilename;
                string destFile = destinationPath + destinationFilename;
                // Check to prevent destination clobbering
                int i = 0;
                // The suffix is padded to three digits: i = 0..9 gives ".00i", i = 10..99 gives
                // ".0i", and i >= 100 gives ".i". With renaming on, at i = 0 the name equals the
                // first candidate ".000", so the first fresh name comes from i = 1, ".001".
                while (File.Exists(destFile)) {
                    if (i >= 100) {
                        destinationFilename = clashStart + "." + i + clashEnd;
                    }
                    // For i below 10 this branch and the next both match; the later assignment
                    // wins, giving the two-zero padding.
                    if (i < 100) {
                        destinationFilename = clashStart + ".0" + i + clashEnd;
                    }
                    if (i < 10) {
                        destinationFilename = clashStart + ".00" + i + clashEnd;
                    }
                    destFile = destinationPath + destinationFilename;
                    i++;
                }
                // The image is moved, not copied, so it leaves the picture folder; an IOException
                // here, including a missing source file, is swallowed and that screenshot is left
                // where it was.
                File.Move(sourceFile, destFile);
            }
            catch (IOException) { }
        }

        /// <summary>
        /// Watches the journal folder and its subfolders. The watcher keeps the path it is given
        /// here; choosing another journal folder replaces it with a watcher on that folder.
        /// </summary>
        public void JournalFolderListener(string path) {
            journalFolderWatcher = new FileSystemWatcher(path);
            journalFolderWatcher.IncludeSubdirectories = true;
            journalFolderWatcher.NotifyFilter = NotifyFilters.LastAccess;
            // This assignment replaces the previous one, so only size changes raise Changed.
            journalFolderWatcher.NotifyFilter = NotifyFilters.Size;
            journalFolderWatcher.Changed += new FileSystemEventHandler(Journal_Changed);
            journalFolderWatcher.EnableRaisingEvents = true;
        }

        private void Journal_Changed(object sender, FileSystemEventArgs e) {
            long newTime = DateTime.Now.Ticks;
            long diffTime = (newTime - lastTime);

            // Only react to status updates arriving after the startup time window
            if ((diffTime > 750000) && (e.Name.Contains("Status"))) {
                // 750000 ticks is 75 ms; since lastTime is set only in Init, after that window
                // every change to a matching file triggers a full reread of the newest journal,
                // whichever file changed.
                ReadJournalFile();
            }
        }

        private void journalFolderBrowse_Click(object sender, RoutedEventArgs e) {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.SelectedPath = journalPath;
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                journalPath = dialog.SelectedPath + "\\";
                journalFolderPath.Text = journalPath;
                // The old watcher is disposed before the new one starts so the previous folder
                // stops raising events.
                journalFolderWatcher.Dispose();
                JournalFolderListener(journalPath);
            }
        }

        private void pictureFolderBrowse_Click(object sender, RoutedEventArgs e) {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.SelectedPath = picturePath;
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                // Takes effect at the next screenshot; the capture path is not rebuilt from the
                // new picture folder.
                picturePath = dialog.SelectedPath + "\\";
                pictureFolderPath.Text = picturePath;
            }
        }

        private void captureFolderBrowse_Click(object sender, RoutedEventArgs e) {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.SelectedPath = capturePath;
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                capturePath = dialog.SelectedPath + "\\";
                captureFolderPath.Text = capturePath;
            }
        }

        // Settings
        bool renameFiles;
        bool createDir;
        bool addCoord;

        /// <summary>
        /// IsChecked is a nullable bool; when it is null neither branch runs and the flag keeps its
        /// previous value.
        /// </summary>
        private void RenameFile_Checked(object sender, RoutedEventArgs e) {
            var box = sender as CheckBox;
            if (box.IsChecked == false) {
                renameFiles = false;
            }
            if (box.IsChecked == true) {
                renameFiles = true;
            }
        }

        /// <summary>
        /// Same pattern as RenameFile_Checked, setting the per-system folder flag.
        /// </summary>
        private void AddFolder_Checked(object sender, RoutedEventArgs e) {
            var box = sender as CheckBox;
            if (box.IsChecked == false) {
                createDir = false;
            }
            if (box.IsChecked == true) {
                createDir = true;
            }
        }

        /// <summary>
        /// Same pattern again, setting whether coordinates are added to file names.
        /// </summary>
        private void SysCoord_Checked(object sender, RoutedEventArgs e) {
            var box = sender as CheckBox;
            if (box.IsChecked == false) {
                addCoord = false;
            }
            if (box.IsChecked == true) {
                addCoord = true;
            }
        }
    }
}
