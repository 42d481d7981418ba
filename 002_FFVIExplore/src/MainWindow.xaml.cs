/*
 * Drives a WPF window that browses an OBB game archive, extracts or replaces its entries, builds
 * and applies patch files, and converts gzip and AKB audio files dropped on a utility tab. The
 * constructor parses the command line first. When that queues any action, loading the config is
 * put off, and Window_Loaded runs the actions in a progress dialog; CommandLineDoneWork then
 * either closes the window or switches to interactive mode. Long work runs on a BackgroundWorker
 * through ProgressDialog.Execute, and results that touch dependency properties return through
 * Dispatcher.Invoke. The shared config holds the open archive path, output folder and naming
 * option, and is written to ffvi.ncf on close.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Plossum.CommandLine;
using FFVI;

using Ookii.Dialogs.Wpf;
using FFVI_Explore.CommandLine;
using FFVI_Explore.Config;
using FFVI_Explore.Controls;
using FFVI_Explore.Extensions;
using FFVI.Obb;

using Microsoft.Win32;

using ICSharpCode.SharpZipLib.GZip;

namespace FFVI_Explore
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region Dependency Properties

        /// <summary>
        /// The loaded archive. Null means nothing is open, and the Save, Close, Delete, Extract
        /// All, Modding Mode and Apply Patch CanExecute handlers then disable their commands.
        /// </summary>
        public static readonly DependencyProperty ArchiveProperty = DependencyProperty.Register("Archive",
            typeof(ArchiveBase),
            typeof(MainWindow),
            new UIPropertyMetadata(null));

        /// <summary>
        /// Default collection view over Archive.Entries with the unknown-entry filter attached.
        /// Only PopulateControlsForLoadedArchive sets it, and closing the archive clears it.
        /// </summary>
        public static readonly DependencyProperty ArchiveViewProperty = DependencyProperty.Register("ArchiveView",
            typeof(ICollectionView),
            typeof(MainWindow),
            new UIPropertyMetadata(null));

        /// <summary>
        /// Number of entries that pass the view's filter, not the archive's total. It is recounted
        /// after a load and whenever the unknown-entries checkbox is clicked.
        /// </summary>
        public static readonly DependencyProperty ArchiveViewEntryCountProperty = DependencyProperty.Register("ArchiveViewEntryCount",
            typeof(int),
            typeof(MainWindow),
            new UIPropertyMetadata(0));

        /// <summary>
        /// Path of the archive shown in the view. When IncludeArchiveNameInPath is set, extraction
        /// uses its file name without extension as a subfolder.
        /// </summary>
        public static readonly DependencyProperty OpenArchivePathProperty = DependencyProperty.Register("OpenArchivePath",
            typeof(string),
            typeof(MainWindow),
            new UIPropertyMetadata(string.Empty));

        /// <summary>
        /// The default instance is created once, when the property is registered. Handlers replace
        /// Patch with a fresh object rather than emptying it when a patch is started, closed or
        /// loaded.
        /// </summary>
        public static readonly DependencyProperty PatchProperty = DependencyProperty.Register("Patch",
            typeof(Patch),
            typeof(MainWindow),
            new UIPropertyMetadata(new Patch()));

        /// <summary>
        /// Mirror of Patch.Entries.Count for binding. Handlers assign it by hand after a drop, a
        /// load or a new patch.
        /// </summary>
        public static readonly DependencyProperty PatchEntryCountProperty = DependencyProperty.Register("PatchEntryCount",
            typeof(int),
            typeof(MainWindow),
            new UIPropertyMetadata(0));

        /// <summary>
        /// Chosen extraction folder, seeded from the config's OutputPath. While it is blank or
        /// whitespace, extraction asks for a folder first.
        /// </summary>
        public static readonly DependencyProperty SelectedOutputPathProperty = DependencyProperty.Register("SelectedOutputPath",
            typeof(string),
            typeof(MainWindow),
            new UIPropertyMetadata(string.Empty));

        /// <summary>
        /// Whether extraction nests output under a folder named after the open archive.
        /// Window_Closed copies this value into the config on close; the other settings are written
        /// into the config as they change.
        /// </summary>
        public static readonly DependencyProperty IncludeArchiveNameInPathProperty = DependencyProperty.Register("IncludeArchiveNameInPath",
            typeof(bool),
            typeof(MainWindow),
            new UIPropertyMetadata(false));

        /// <summary>
        /// False while queued command-line actions run and true in interactive mode. The
        /// constructor sets it from ParseCommandLine's result, and CommandLineDoneWork sets it to
        /// true once the actions finish.
        /// </summary>
        public static readonly DependencyProperty IsNotRunningCommandLineProperty = DependencyProperty.Register("IsNotRunningCommandLine",
            typeof(bool),
            typeof(MainWindow),
            new PropertyMetadata(false));

        #endregion

        #region CLR Properties

        public ArchiveBase Archive
        {
            get
            {
                return (ArchiveBase)GetValue(ArchiveProperty);
            }
            set
            {
                SetValue(ArchiveProperty, value);
            }
        }

        public ICollectionView ArchiveView
        {
            get { return (ICollectionView)GetValue(ArchiveViewProperty); }
            set { SetValue(ArchiveViewProperty, value); }
        }

        public int ArchiveViewEntryCount
        {
            get { return (int)GetValue(ArchiveViewEntryCountProperty); }
            set { SetValue(ArchiveViewEntryCountProperty, value); }
        }

        public string OpenArchivePath
        {
            get { return (string)GetValue(OpenArchivePathProperty); }
            set { SetValue(OpenArchivePathProperty, value); }
        }

        public Patch Patch
        {
            get { return (Patch)GetValue(PatchProperty); }
            set { SetValue(PatchProperty, value); }
        }

        public int PatchEntryCount
        {
            get { return (int)GetValue(PatchEntryCountProperty); }
            set { SetValue(PatchEntryCountProperty, value); }
        }

        public string SelectedOutputPath
        {
            get { return (string)GetValue(SelectedOutputPathProperty); }
            set { SetValue(SelectedOutputPathProperty, value); }
        }

        public bool IncludeArchiveNameInPath
        {
            get { return (bool)GetValue(IncludeArchiveNameInPathProperty); }
            set { SetValue(IncludeArchiveNameInPathProperty, value); }
        }

        public bool IsNotRunningCommandLine
        {
            get { return (bool)GetValue(IsNotRunningCommandLineProperty); }
            set { SetValue(IsNotRunningCommandLineProperty, value); }
        }

        #endregion

        #region Constants
        /// <summary>
        /// Folder under the system temp path that holds the intermediate patch.fep of a
        /// self-applying patch. SaveSelfApplying empties and removes it afterwards.
        /// </summary>
        readonly string TempSelfApplyPatchDir = "FFVI Self Apply Patch";
        readonly string PatchSaveFilter = "FFVI Patch Files (*.fep)|*.fep";
        /// <summary>
        /// Opening accepts both plain patch files and self-applying executables, and TryLoadPatch
        /// tells them apart by extension.
        /// </summary>
        readonly string PatchOpenFilter = "FFVI Patch Files (*.fep, *.exe)|*.fep;*.exe";
        readonly string SelfApplyingPatchFilter = "FFVI Self-Applying Patches (*.exe)|*.exe";
        #endregion

        #region Private Members
        /// <summary>
        /// ParseCommandLine queues actions here in the order error, path, modding mode.
        /// Window_Loaded hands them as an array to CommandLineDoWork, which runs them in that
        /// order.
        /// </summary>
        readonly List<CommandLineAction> CommandLineActions = new List<CommandLineAction>();

        /// <summary>
        /// Temp folder name passed to Patch.Deserialize when a patch is loaded. CheckForSavePatch
        /// deletes its files and the folder after the user confirms discarding the current patch.
        /// </summary>
        readonly string TempPatchOpenDir = "FFVI_Explore OpenPatch";

        /// <summary>
        /// Set by the quit switch. It is checked only after the command-line actions finish, to
        /// close the window instead of entering interactive mode.
        /// </summary>
        bool _commandLineRequestedQuit = false;
        #endregion

        #region Initialization

        /// <summary>
        /// A relative file name, so the config is read from and written to the process's current
        /// directory.
        /// </summary>
        private const string ConfigPath = "ffvi.ncf";
        /// <summary>
        /// Settings loaded by InitConfig. It stays null while command-line actions run, which is
        /// why Window_Loaded and Window_Closed check the mode before using it.
        /// </summary>
        private FFVIConfigFormat _config;

        /// <summary>
        /// Arguments are parsed before anything else. The config is loaded here only in interactive
        /// mode; in command-line mode CommandLineDoneWork loads it later.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            var cmdArgsProcessed = ParseCommandLine();
            IsNotRunningCommandLine = !cmdArgsProcessed;

            if (IsNotRunningCommandLine)
            {
                InitConfig();
            }
        }

        private void InitConfig()
        {
            // Reads ffvi.ncf into typed settings and copies the output folder and naming option
            // into the bound properties. The remembered open file is applied separately, through
            // AttemptOpenFile.
            _config = ConfigFile.ReadConfig<FFVIConfigFormat>(ConfigPath);

            SelectedOutputPath = _config.OutputPath;
            IncludeArchiveNameInPath = _config.IncludeArchiveNameInPath;
        }

        #endregion

        #region Command Line Stuff

        /// <summary>
        /// Fills CommandLineActions from the parsed options and returns true when any action was
        /// queued. A parse error counts as an action so that the progress dialog can show it. A
        /// quit switch on its own returns false and leaves the window interactive, because quitting
        /// is honoured only after actions run.
        /// </summary>
        bool ParseCommandLine()
        {
            bool cmdArgsProcessed = false;

            var cmdLine = new CLOptions();
            var parser = new CommandLineParser(cmdLine);
            parser.Parse();

            if (parser.HasErrors)
            {
                cmdArgsProcessed = true;
                // Queued first so that CommandLineDoWork reports it and stops before it touches
                // any file.
                CommandLineActions.Add(new CommandLineAction(CommandLineActionType.Error, parser.UsageInfo.GetErrorsAsString(256)));
            }

            if (!string.IsNullOrEmpty(cmdLine.MainObbPath))
            {
                cmdArgsProcessed = true;
                CommandLineActions.Add(new CommandLineAction(CommandLineActionType.SetPath, cmdLine.MainObbPath));
            }

            if (cmdLine.ModdingMode)
            {
                cmdArgsProcessed = true;
                CommandLineActions.Add(new CommandLineAction(CommandLineActionType.ModdingMode, null));
            }

            if (cmdLine.Quit)
            {
                _commandLineRequestedQuit = true;
            }

            return cmdArgsProcessed;
        }

        /// <summary>
        /// Runs on the progress dialog's background worker. The path starts as the config's
        /// remembered open file, and a SetPath action overrides it. Each ModdingMode action backs
        /// up the archive at that path, extracts every entry into an obb folder beside it, and
        /// rewrites the original file as an empty archive. Any failure reports a message and
        /// returns, which skips the remaining actions.
        /// </summary>
        void CommandLineDoWork(object sender, DoWorkEventArgs e)
        {
            var cmdactions = e.Argument as IEnumerable<CommandLineAction>;
            
            // get totals
            int progressTotal = 0;
            // Each modding action is weighted 100 and other action types add nothing. With no
            // modding action the total stays 0, but it is then never divided by.
            foreach (var action in cmdactions)
            {
                switch (action.ActionType)
                {
                    case CommandLineActionType.ModdingMode:
                        progressTotal += 100;
                        break;
                }
            }
            
            var bw = sender as BackgroundWorker;
            int percentCompleted = 0;
            int percentCompletedCurrentAction = 0;

            // Get configuration/obb values
            var path = ConfigFile.ReadConfig<FFVIConfigFormat>(ConfigPath).OpenFile;
            // Loaded by the first modding action and reused by any later one.
            Obb archive = null;

            foreach (var action in cmdactions)
            {
                switch (action.ActionType)
                {
                    case CommandLineActionType.SetPath:
                        path = action.ActionParam;
                        break;
                    case CommandLineActionType.ModdingMode:
                        // With one modding action progressTotal is 100, so this gives (100 / 100)
                        // * 100 = 100 points for that action's extraction loop.
                        int progressPerAction = (100 / progressTotal) * 100;
                        // The archive is opened and validated once. Each check below reports
                        // through CommandLineReportError and abandons all remaining actions.
                        if (archive == null)
                        {
                            if (string.IsNullOrEmpty(path))
                            {
                                CommandLineReportError(bw, percentCompletedCurrentAction, "No specified main.obb to work with");
                                return;
                            }

                            if (File.Exists(path) == false)
                            {
                                CommandLineReportError(bw, percentCompletedCurrentAction, "Invalid main.obb path");
                                return;
                            }

                            try
                            {
                                archive = new Obb(path);
                            }
                            catch (Exception ex)
                            {
                                CommandLineReportError(bw, percentCompletedCurrentAction, ex.Message);
                                return;
                            }

                            if (archive.IsValid == false)
                            {
                                CommandLineReportError(bw, percentCompletedCurrentAction, string.Format("Failed to load {0}", path));
                                return;
                            }
                        }

                        // if the archive is empty, it has likely already been converted
                        if (archive.Entries.Count == 0)
                        {
                            CommandLineReportError(bw, percentCompletedCurrentAction, "main.obb is empty");
                            return;
                        }

                        // process "modding mode" since we have a main.obb to work with
                        var sourceDir = Path.GetDirectoryName(path);

                        // Picks the first unused backup name. For main.obb it tries
                        // main_backup.obb, then main_backup0.obb, main_backup1.obb and so on, so
                        // earlier backups are kept.
                        var backupCounter = 0;
                        var name = Path.GetFileNameWithoutExtension(path);
                        var backupName = name + "_backup.obb";
                        var backupPath = Path.Combine(sourceDir, backupName);
                        while (File.Exists(backupPath))
                        {
                            backupName = name + "_backup" + backupCounter + ".obb";
                            backupPath = Path.Combine(sourceDir, backupName);
                            backupCounter++;
                        }
                        // Moving rather than copying frees the original name for the emptied
                        // archive that is written at the end of this action.
                        File.Move(path, backupPath);

                        // recreate the original archive object with the new path
                        // this should point at the backup archive, now
                        archive = new Obb(backupPath);

                        var extractedPath = Path.Combine(sourceDir, "obb");
                        if (!Directory.Exists(extractedPath))
                        {
                            Directory.CreateDirectory(extractedPath);
                        }

                        // Progress scales within this action's share. With 4 entries and 100
                        // points it reports 25, 50, 75 and 100.
                        for (var i = 0; i < archive.Entries.Count; i++)
                        {
                            percentCompletedCurrentAction = (int)((float)(i + 1) / (float)archive.Entries.Count * progressPerAction);

                            bw.ReportProgress(percentCompletedCurrentAction, 
                                string.Format("Extracting file {0} of {1}", i + 1, archive.Entries.Count));

                            archive.Entries[i].SaveTo(extractedPath, false);
                        }

                        // Clearing the entries and serializing to the original path leaves an
                        // empty archive under that name, while the full data stays in the backup
                        // and the obb folder. A second run then stops at the empty-archive check
                        // above.
                        archive.Entries.Clear();
                        archive.Serialize(path);

                        // percentCompleted adds up finished actions, so a later error is reported
                        // at the progress already reached.
                        percentCompleted += progressPerAction;
                        percentCompletedCurrentAction = percentCompleted;
                        break;
                    case CommandLineActionType.Error:

                        // Shows the parser's message. Returning here skips every later action.
                        CommandLineReportError(bw, percentCompletedCurrentAction, action.ActionParam);
                        return;
                }


            }

            

            // ... we're done.   
        }

        /// <summary>
        /// Shows the message at the current percentage, holds the worker for three seconds so the
        /// message can be read, then reports 100 so the dialog completes.
        /// </summary>
        void CommandLineReportError(BackgroundWorker bw, int percent, string message)
        {
            bw.ReportProgress(percent, message);
            System.Threading.Thread.Sleep(3000);
            bw.ReportProgress(100);
        }

        /// <summary>
        /// Completion callback given to ProgressDialog.Execute. With the quit switch it closes the
        /// window, and Window_Closed then skips saving because the mode flag is still false.
        /// Otherwise it switches to interactive mode, loads the config and reopens the remembered
        /// archive.
        /// </summary>
        void CommandLineDoneWork()
        {
            if (_commandLineRequestedQuit)
            {
                Close();
                return;
            }

            IsNotRunningCommandLine = true;
            InitConfig();
            AttemptOpenFile(_config.OpenFile);
        }

        #endregion

        #region Window Events

        /// <summary>
        /// Interactive mode reopens the last archive. Command-line mode copies the queued actions
        /// into an array, passes it as the worker argument, and names CommandLineDoneWork as the
        /// completion callback.
        /// </summary>
        void Window_Loaded(object sender, EventArgs e)
        {
            if (IsNotRunningCommandLine)
            {
                AttemptOpenFile(_config.OpenFile);
            }
            else
            {
                var args = CommandLineActions.ToArray();

                ProgressDialog.Execute(this, CommandLineDoWork,
                               "Performing Actions", "{0}", args, true,
                               CommandLineDoneWork);
            }
        }

        /// <summary>
        /// Only interactive mode has a config to save. OutputPath and OpenFile were already written
        /// into it as they changed.
        /// </summary>
        void Window_Closed(object sender, EventArgs e)
        {
            if (IsNotRunningCommandLine)
            {
                _config.IncludeArchiveNameInPath = IncludeArchiveNameInPath;
                ConfigFile.WriteConfig<FFVIConfigFormat>(ConfigPath, _config);
            }
        }

        #region Main View Events

        /// <summary>
        /// Accepts only file drops, shown as a copy; any other data is refused.
        /// </summary>
        void Window_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        /// <summary>
        /// Each dropped file goes to AttemptOpenFile, so only existing .obb files load. Any other
        /// file clears the remembered open path without unloading the current archive. When several
        /// archives are dropped, each is loaded in turn.
        /// </summary>
        void Window_Drop(object sender, DragEventArgs e)
        {
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            foreach (var file in files)
            {
                AttemptOpenFile(file);
            }
        }

        #endregion
        #region Archive Tab Events

        void EntryListBox_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        /// <summary>
        /// With no archive open, a drop opens the files as a window drop would. With an archive
        /// open, each file is added to it, except the open archive file itself.
        /// </summary>
        void EntryListBox_Drop(object sender, DragEventArgs e)
        {
            if (Archive == null)
            {
                Window_Drop(sender, e);
            }
            else
            {
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];
                foreach (var file in files)
                {
                    if (file != _config.OpenFile)
                    {
                        Archive.AddFile(file);
                    }
                }
            }

            // Makes WPF re-evaluate the CanExecute handlers so the command states reflect the
            // changed archive.
            CommandManager.InvalidateRequerySuggested();

            // Marking the event handled stops it from bubbling to the window's Drop handler, which
            // would otherwise try to open the same files.
            e.Handled = true;
        }

        /// <summary>
        /// Refreshing re-runs the filter with the new checkbox state. The count is taken from the
        /// view, so it covers only visible entries.
        /// </summary>
        void ShowUnknownEntriesCheckBox_OnClick(object sender, RoutedEventArgs e)
        {
            if (ArchiveView != null)
            {
                ArchiveView.Refresh();
                ArchiveViewEntryCount = ArchiveView.Cast<object>().Count();
            }
        }

        /// <summary>
        /// Names that parse as hexadecimal, such as 1A2B3C4D, are treated as unknown entries and
        /// shown only while the checkbox is checked. A name such as field/map01.bin always passes.
        /// </summary>
        bool ListViewCollectionViewSource_OnFilter(object o)
        {
            uint unusedNameResult;
            var archiveEntry = o as ArchiveEntryBase;
            var toReturn = true;

            if (uint.TryParse(archiveEntry.Name, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out unusedNameResult))
            {
                toReturn = ShowUnknownEntriesCheckBox.IsChecked.Value;
            }

            return toReturn;
        }

        #endregion
        #region Patch Tab Events

        void PatchEntryListBox_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        /// <summary>
        /// A single .fep or .exe dropped on an empty patch is loaded as a patch; otherwise every
        /// dropped file becomes an entry. An entry's name is its path below the nearest ancestor
        /// folder named obb, with forward slashes, so C:\ff6\obb\field\map.bin becomes
        /// field/map.bin. A file with no obb ancestor is named by its file name alone.
        /// </summary>
        void PatchEntryListBox_Drop(object sender, DragEventArgs e)
        {
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];

            if (Patch.Entries.Count == 0
                && files.Length == 1
                && (Path.GetExtension(files[0]).ToLower() == ".fep" || Path.GetExtension(files[0]).ToLower() == ".exe"))
            {
                TryLoadPatch(files[0]);
            }
            else
            {
                foreach (var file in files)
                {
                    string obbPath = null;

                    var directory = file;
                    // Walks up one directory at a time. GetDirectoryName returns null at the root,
                    // which ends the loop when there is no obb folder.
                    do
                    {
                        directory = Path.GetDirectoryName(directory);
                        if (Path.GetFileName(directory) == "obb")
                        {
                            obbPath = directory;
                            break;
                        }
                    }
                    while (!string.IsNullOrEmpty(directory));

                    if (string.IsNullOrEmpty(obbPath))
                    {
                        Patch.AddFile(Path.GetFileName(file), file);
                    }
                    else
                    {
                        // Cutting at the obb folder leaves a leading separator, as in
                        // \field\map.bin. Trimming removes it before backslashes are turned into
                        // forward slashes.
                        var internalPath = file.Substring(obbPath.Length).Trim(new[] { '/', '\\' }).Replace('\\', '/');
                        Patch.AddFile(internalPath, file);
                    }
                }
            }

            // Adding files may change the count, so the mirror property and the command states are
            // refreshed here.
            PatchEntryCount = Patch.Entries.Count;
            CommandManager.InvalidateRequerySuggested();
            e.Handled = true;
        }

        #endregion
        #region Utility Tab Events

        #region GZip

        /// <summary>
        /// Besides setting the drop effect, highlights the labels that apply. A .gz file lights the
        /// gzip label and any other file lights the other label, so a mixed drop lights both.
        /// </summary>
        private void GZipGroupBox_DragEnter(object sender, DragEventArgs e)
        {
            var acceptable = e.Data.GetDataPresent(DataFormats.FileDrop);
            e.Effects = acceptable ? DragDropEffects.Copy : DragDropEffects.None;

            if (acceptable)
            {
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];

                var hasGZ = false;
                var hasNonGZ = false;

                foreach (var file in files)
                {
                    if (Path.GetExtension(file).ToLower() == ".gz")
                        hasGZ = true;
                    else
                        hasNonGZ = true;
                }

                if (hasGZ)
                {
                    EnboldenTextBlock(GzTextBlock, Brushes.Blue);
                }

                if (hasNonGZ)
                {
                    EnboldenTextBlock(NonGzTextBlock, Brushes.Blue);
                }
            }
        }

        /// <summary>
        /// Restores both labels to their normal weight and colour when the drag moves away.
        /// </summary>
        private void GZipGroupBox_DragLeave(object sender, DragEventArgs e)
        {
            UnboldenTextBlock(GzTextBlock, Brushes.SlateGray);
            UnboldenTextBlock(NonGzTextBlock, Brushes.SlateGray);
        }

        /// <summary>
        /// Clears the highlight first, then handles each file on its own; DoGZipDragDrop decides
        /// the direction per file.
        /// </summary>
        private void GZipGroupBox_Drop(object sender, DragEventArgs e)
        {
            UnboldenTextBlock(GzTextBlock, Brushes.SlateGray);
            UnboldenTextBlock(NonGzTextBlock, Brushes.SlateGray);

            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            foreach (var file in files)
            {
                DoGZipDragDrop(file);
            }

            e.Handled = true;
        }

        /// <summary>
        /// A .gz file is decompressed beside itself with the extension removed, e.g. data.bin.gz to
        /// data.bin. Any other file is compressed to its name plus .gz, e.g. data.bin to
        /// data.bin.gz. File.Create overwrites an existing destination.
        /// </summary>
        void DoGZipDragDrop(string file)
        {
            var ext = Path.GetExtension(file).ToLower();
            var idx = file.LastIndexOf(".gz", StringComparison.OrdinalIgnoreCase);
            var destPath = ext == ".gz" ? file.Remove(idx, ".gz".Length) : file + ".gz";

            if (ext == ".gz")
            {
                using (var fs = File.OpenRead(file))
                {
                    var magic = new byte[2]; fs.Read(magic, 0, 2);
                    // A .gz file whose first two bytes are not the gzip signature is rejected
                    // before any output file is created.
                    if (magic[0] != 0x1F || magic[1] != 0x8B)
                    {
                        MessageBox.Show(this, "File has the .gz extension, but it's contents don't appear to be a GZip file!", "File Format Error", MessageBoxButton.OK);
                        return;
                    }

                    // The gzip trailer stores the uncompressed length in the file's last four
                    // bytes. It is read as an Int32 to bound the copy, and the stream is rewound
                    // so decompression starts at the header.
                    var cbData = new byte[4]; fs.Seek(-4, SeekOrigin.End); fs.Read(cbData, 0, 4); fs.Seek(0, SeekOrigin.Begin);
                    int size = BitConverter.ToInt32(cbData, 0);

                    using (var outFs = File.Create(destPath))
                    {
                        using (var gz = new GZipInputStream(fs))
                        {
                            // automatically close this input stream when done
                            gz.IsStreamOwner = true;

                            gz.CopyStreamTo(outFs, size);
                        }
                    }
                }
            }
            else
            {
                using (var fs = File.OpenRead(file))
                {
                    using (var outFs = File.Create(destPath))
                    {
                        // The source file's length bounds the copy, so the whole file is
                        // compressed.
                        var length = new FileInfo(file).Length;
                        using (var gz = new GZipOutputStream(outFs))
                        {
                            // automatically close this output stream when done
                            gz.IsStreamOwner = true;

                            fs.CopyStreamTo(gz, length);
                        }
                    }
                }
            }
        }

        #endregion

        #region AKB

        /// <summary>
        /// Same highlighting as the gzip group, split between .akb files and all other files.
        /// </summary>
        private void AKBGroupBox_DragEnter(object sender, DragEventArgs e)
        {
            var acceptable = e.Data.GetDataPresent(DataFormats.FileDrop);
            e.Effects = acceptable ? DragDropEffects.Copy : DragDropEffects.None;

            if (acceptable)
            {
                var files = e.Data.GetData(DataFormats.FileDrop) as string[];

                var hasAKB = false;
                var hasNonAKB = false;

                foreach (var file in files)
                {
                    if (Path.GetExtension(file).ToLower() == ".akb")
                        hasAKB = true;
                    else
                        hasNonAKB = true;
                }

                if (hasAKB)
                {
                    EnboldenTextBlock(AkbTextBlock, Brushes.Blue);
                }

                if (hasNonAKB)
                {
                    EnboldenTextBlock(NonAkbTextBlock, Brushes.Blue);
                }
            }
        }

        private void AKBGroupBox_DragLeave(object sender, DragEventArgs e)
        {
            UnboldenTextBlock(AkbTextBlock, Brushes.SlateGray);
            UnboldenTextBlock(NonAkbTextBlock, Brushes.SlateGray);
        }

        /// <summary>
        /// Clears the highlight, then converts each dropped file on its own.
        /// </summary>
        private void AKBGroupBox_Drop(object sender, DragEventArgs e)
        {
            UnboldenTextBlock(AkbTextBlock, Brushes.SlateGray);
            UnboldenTextBlock(NonAkbTextBlock, Brushes.SlateGray);

            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            foreach (var file in files)
            {
                DoAKBDragDrop(file);
            }

            e.Handled = true;
        }

        /// <summary>
        /// A .akb file has its audio payload extracted beside it. Any other file is checked for an
        /// Ogg stream and wrapped in a new AKB header, written under the same name with the .akb
        /// extension. Both branches read the same FileStream, and the .akb branch always returns
        /// before the repackaging code.
        /// </summary>
        void DoAKBDragDrop(string file)
        {
            var ext = Path.GetExtension(file).ToLower();

            using (var fs = File.OpenRead(file))
            {
                if (ext == ".akb")
                {
                    using (var reader = new BinaryReader(fs))
                    {
                        var magic = reader.ReadBytes(4);
                        // The fourth signature byte may be a space or '2'; anything else is
                        // rejected before output is written.
                        if (magic[0] != 'A' || magic[1] != 'K' || magic[2] != 'B' || (magic[3] != ' ' && magic[3] != '2'))
                        {
                            MessageBox.Show(this, "File extension is .akb, but file contents do not appear to be a valid FFVI audio file!", "File Format Error", MessageBoxButton.OK);
                            return;
                        }

                        // the header size depends on the value following the magic
                        var unk1 = reader.ReadInt16();
                        // The header size follows the 16-bit value at offset 4: 0 gives 32 bytes,
                        // 1 gives 44, and 2 or 3 give 68. Any other value leaves it at 0.
                        int headerSize = 0;
                        switch (unk1)
                        {
                            case 0:
                                headerSize = 32;
                                break;
                            case 1:
                                headerSize = 44;
                                break;
                            case 2:
                            case 3:
                                headerSize = 68;
                                break;
                        }

                        // The payload starts after the header and two further blocks whose sizes
                        // are stored at offset 40 (16-bit) and offset 28 (32-bit). For a file
                        // written by the repackager below, that is 68 + 124 + 12 = 204.
                        fs.Seek(40, SeekOrigin.Begin);
                        var chunk1size = reader.ReadInt16();
                        fs.Seek(28, SeekOrigin.Begin);
                        var chunk2size = reader.ReadInt32();

                        var audioContentOffset = headerSize + chunk1size + chunk2size;

                        fs.Seek(12, SeekOrigin.Begin);
                        // The byte at offset 12 picks the output extension: 2 gives a headerless
                        // .vox, 5 gives .ogg, and anything else gives .wav. For example, bgm.akb
                        // with format 5 becomes bgm.ogg.
                        var audioFormat = reader.ReadByte();
                        var isHeaderless = false;

                        var destExt = ".wav";

                        switch (audioFormat)
                        {
                            case 2:
                                destExt = ".vox";
                                isHeaderless = true;
                                break;
                            case 5:
                                destExt = ".ogg";
                                break;
                        }

                        var outFilename = Path.ChangeExtension(file, destExt);
                        // Everything from the payload offset to the end of the file is copied
                        // unchanged.
                        fs.Seek(audioContentOffset, SeekOrigin.Begin);
                        using (var outFile = File.Create(outFilename))
                        {
                            fs.CopyStreamTo(outFile, fs.Length - audioContentOffset);
                        }

                        // A .vox payload carries no channel count or sample rate, so these are
                        // read from offsets 13 and 14 of the AKB header and written to a .txt file
                        // with the same base name.
                        if (isHeaderless)
                        {
                            // create a txt log with original audio header info
                            using (var logFileStream = File.Create(Path.ChangeExtension(file, ".txt")))
                            {
                                using (var writer = new StreamWriter(logFileStream))
                                {
                                    fs.Seek(13, SeekOrigin.Begin);
                                    var channels = reader.ReadByte();
                                    var sampleRate = reader.ReadUInt16();

                                    // Placeholder {1} receives the sample rate and {2} the channel
                                    // count, following the argument order below.
                                    writer.Write("The contents of {0} are \"headerless\", which means it doesn't contain important info required to properly preview the audio, such as sample rate and channel count.\r\nHere is the appropriate information as provided by the original .AKB file: \r\n\r\nChannels: {2}\r\nSample Rate: {1}",
                                        Path.GetFileName(outFilename),
                                        sampleRate,
                                        channels);
                                }
                            }
                        }

                        // Only format 5 can be packed back, because the branch below accepts
                        // nothing but Ogg input.
                        if (audioFormat != 5)
                        {
                            MessageBox.Show(this, "This output type isn't fully supported in this version of FFVI_Explore, so it will be unable to repackage this file.", "Unsuppported Content", MessageBoxButton.OK);
                        }

                        return;
                    }
                }

                // Reached only for non-.akb files. Reading the signature moves the stream, so
                // Position is reset before the Ogg pages are parsed.
                using (var audioSourceStream = fs)
                {
                    var magic = new byte[4]; audioSourceStream.Read(magic, 0, 4); audioSourceStream.Position = 0;
                    // The file must start with the Ogg capture pattern.
                    if (!(magic[0] == 'O' && magic[1] == 'g' && magic[2] == 'g' && magic[3] == 'S'))
                    {
                        MessageBox.Show(this, "This content type is unsupported for repackaging by this version of FFVI_Explore.");
                        return;
                    }

                    using (var reader = new BinaryReader(audioSourceStream))
                    {
                        // The last page's granule position gives the total sample count of a
                        // Vorbis stream, and the second page carries the comment header that holds
                        // the loop points.
                        var pages = reader.ReadOggPages();
                        var size = pages[pages.Length - 1].GranulePosition;
                        var comments = ReadOggComments(pages[1].HeaderData);

                        // A loop tag that is missing or does not parse becomes 0.
                        int loopBegin = ReadOggComment("LoopStart", comments);
                        int loopEnd = ReadOggComment("LoopEnd", comments);

                        // ReadOggPages has read through the stream, so it is rewound to copy the
                        // whole Ogg file as the payload.
                        fs.Seek(0, SeekOrigin.Begin);

                        var audioFormat = (byte)5;

                        using (var outFs = File.Create(Path.ChangeExtension(file, ".akb")))
                        {
                            using (var writer = new BinaryWriter(outFs))
                            {
                                // Writes the same four-byte signature the extractor above checks
                                // for, then the value 2, which the extractor maps to a 68-byte
                                // header.
                                writer.Write(new byte[] { 0x41, 0x4B, 0x42, 0x20 });

                                writer.Write((short)2);

                                var dataStart = (short)68;
                                writer.Write(dataStart);

                                // Remembers offset 8 so the final file length can be written there
                                // after the payload.
                                var pos = outFs.Position;
                                writer.Write(0); // placeholder for data length to be written later

                                // Format 5 goes at offset 12 and a channel count of 2 at offset
                                // 13, where the extractor reads them. The sample rate at offset 14
                                // is fixed at 44100 whatever the Ogg stream uses.
                                writer.Write(audioFormat);
                                writer.Write((byte)2);

                                var sampleRate = (ushort)44100;
                                writer.Write(sampleRate);

                                // The granule position, cut to 32 bits, goes at offset 16,
                                // followed by loop start and loop end at offsets 20 and 24.
                                writer.Write((int)size);

                                writer.Write(loopBegin);
                                writer.Write(loopEnd);

                                // Offset 28 holds 12, the second block size that the extractor
                                // adds to the payload offset.
                                writer.Write(audioFormat == 5 ? 12 : 16);

                                writer.Write(1f);

                                writer.Write(0);
                                // Offset 40 holds 0x7C (124), the first block size, which the
                                // extractor reads as a 16-bit value. With the 68-byte header and
                                // the 12 above, the payload offset works out to 204.
                                writer.Write((short)0x7C);
                                writer.Write((short)0x80);

                                writer.Write(1f);
                                writer.Write(1f);
                                writer.Write(1f);
                                writer.Write(1f);

                                writer.Write(0);
                                writer.Write(0);
                                writer.Write(0);
                                writer.Write(0);
                                writer.Write(0);
                                writer.Write(0);
                                writer.Write(0);
                                writer.Write(0);
                                writer.Write(0);

                                // Four 24-byte groups. With the fields around them the header
                                // comes to exactly 204 bytes: 44 up to this point after the
                                // shorts, 16 for the four floats, 36 for the nine zeros, 96 here,
                                // then 4 and 8.
                                for (var i = 0; i < 4; i++)
                                {
                                    writer.Write((byte)0x40);
                                    writer.Write((byte)0x40);
                                    writer.Write((short)0);
                                    writer.Write(0);
                                    writer.Write(0);
                                    writer.Write(0);
                                    writer.Write(0);
                                    writer.Write(0);
                                }

                                writer.Write((short)0);
                                writer.Write((short)0x8C);

                                writer.Write(0);
                                writer.Write(0);

                                if (audioFormat != 5)
                                {
                                    writer.Write(0);
                                }

                                // Copies the entire Ogg file, from its first byte, after the
                                // header.
                                audioSourceStream.CopyStreamTo(outFs, audioSourceStream.Length);

                                // done - write data size
                                var endPos = outFs.Position;
                                // Writes the total file length back into offset 8. For example, a
                                // 1,000,000-byte Ogg file gives 1,000,204.
                                outFs.Position = pos;
                                writer.Write((int)endPos);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parses a Vorbis comment header packet into strings. Index 0 is the vendor string, and
        /// the rest are the KEY=value comments in stored order. A wrong framing byte throws
        /// InvalidDataException.
        /// </summary>
        string[] ReadOggComments(byte[] headerData)
        {
            var comments = new List<string>();

            using (var ms = new MemoryStream(headerData))
            {
                using (var reader = new BinaryReader(ms))
                {
                    // skip the packet type byte and the "vorbis" signature
                    ms.Seek(7, SeekOrigin.Current);

                    comments.Add(reader.ReadIntPrefixedString()); // vendor string

                    // The comment count follows the vendor string, and each comment is
                    // length-prefixed in the same way as the vendor string.
                    var numHeaderItems = reader.ReadInt32();
                    for (var i = 0; i < numHeaderItems; i++)
                    {
                        comments.Add(reader.ReadIntPrefixedString());
                    }

                    if (reader.ReadByte() != 0x01)
                    {
                        throw new InvalidDataException("Invalid framing bit in vorbis comment header");
                    }
                }
            }

            return comments.ToArray();
        }

        /// <summary>
        /// Returns the integer after KEY= in the first comment that starts with the key.
        /// LoopStart=88200 returns 88200. LoopStart=abc returns 0 without searching further. A
        /// comment such as LoopStartX=5 is skipped. No match returns 0.
        /// </summary>
        int ReadOggComment(string preEquals, string[] allComments)
        {
            foreach (var comment in allComments)
            {
                if (comment.StartsWith(preEquals) && comment.Substring(preEquals.Length, 1) == "=")
                {
                    int val;
                    if (int.TryParse(comment.Substring(preEquals.Length + 1), out val))
                    {
                        return val;
                    }

                    return 0;
                }
            }

            return 0;
        }

        #endregion

        #endregion

        #endregion
        #region Command Binding Events

        #region Window Commands Bindings

        void CommandBinding_Open_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// The chosen file goes through AttemptOpenFile, so choosing anything but an existing .obb
        /// loads nothing and clears the remembered path.
        /// </summary>
        void CommandBinding_Open_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var dialog = new OpenFileDialog();
            
            if (dialog.ShowDialog().Value)
            {
                AttemptOpenFile(dialog.FileName);
            }
        }

        void CommandBinding_Save_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Archive != null;
        }

        /// <summary>
        /// Refuses to save when two entries share a name hash. A hex name such as 1A2B3C4D counts
        /// as the hash itself, and any other name is hashed with GetHash, so a file added under its
        /// real name can collide with the hash-named original. Only the first duplicate is
        /// reported. Otherwise the archive is serialized to the remembered path in the background
        /// and then reopened.
        /// </summary>
        void CommandBinding_Save_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            bool hasDuplicates = false;

            var hashes = new List<uint>();

            foreach (var entry in Archive.Entries)
            {
                uint hash;
                if (!uint.TryParse(entry.Name, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out hash))
                {
                    hash = entry.Name.GetHash();
                }

                if (hashes.Contains(hash))
                {
                    MessageBox.Show(this, "Duplicate filename hash found! This probably means you added a file without removing the original.", "Duplicate Filename Hash", MessageBoxButton.OK);
                    hasDuplicates = true;
                    break;
                }
                else
                {
                    hashes.Add(hash);
                }
            }

            if (!hasDuplicates)
            {
                // The serializer's progress fraction from 0 to 1 becomes a percentage, e.g. 0.25
                // reports 25, and its text becomes the status.
                ProgressDialog.Execute(this, (s, a) =>
                {
                    (a.Argument as ArchiveBase).Serialize(_config.OpenFile, (t, pc) =>
                    {
                        (s as BackgroundWorker).ReportProgress((int)(pc * 100f), t);
                    });
                },
                               "Saving OBB", "{0}", Archive, true);

                AttemptOpenFile(_config.OpenFile);
            }
        }

        void CommandBinding_CloseArchive_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Archive != null;
        }

        /// <summary>
        /// The filter is removed before the view is dropped because GetDefaultView returns one
        /// shared view per collection, and the filter would otherwise stay attached to that entry
        /// list.
        /// </summary>
        void CommandBinding_CloseArchive_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Archive = null;
            ArchiveView.Filter = null;
            ArchiveView = null;
            ArchiveViewEntryCount = 0;
            OpenArchivePath = string.Empty;
        }

        void CommandBinding_Delete_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Archive != null;
        }

        /// <summary>
        /// The selection is copied to an array first, since removing entries changes SelectedItems
        /// while it is being enumerated.
        /// </summary>
        void CommandBinding_Delete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var selected = EntryListBox.SelectedItems as IEnumerable<object>;
            var items = selected.ToArray();
            foreach (ArchiveEntryBase item in items)
            {
                Archive.Entries.Remove(item);
            }
        }

        /// <summary>
        /// When the parameter is not a list, CanExecute stays at its default of false.
        /// </summary>
        void CommandBinding_Extract_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            var iList = e.Parameter as IList;
            if (iList == null)
            {
                return;
            }

            e.CanExecute = iList.Count != 0;
        }

        /// <summary>
        /// Extracts the selected entries passed as the command parameter. A blank output path
        /// prompts for a folder first, and if the user cancels, nothing happens. The destination is
        /// read from the output text box; when IncludeArchiveNameInPath is set, the archive's base
        /// name is appended, e.g. out\main for main.obb.
        /// </summary>
        void CommandBinding_Extract_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            var selected = e.Parameter as IList;
            if (selected == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(SelectedOutputPath))
            {
                AskUserForOutputDirectory();
            }

            if (!string.IsNullOrWhiteSpace(SelectedOutputPath))
            {
                // Copied into a list on the UI thread, so the worker does not read the live
                // selection.
                var allItems = selected.Cast<ArchiveEntryBase>().ToList();
                var dirPath = OutputDirTextBox.Text;
                if (IncludeArchiveNameInPath)
                {
                    dirPath = Path.Combine(dirPath, Path.GetFileNameWithoutExtension(OpenArchivePath));
                }

                ProgressDialog.Execute(this, (s, a) =>
                {
                    var context = s as BackgroundWorker;
                    for (var i = 0; i < allItems.Count; i++)
                    {
                        var statusTextArgs = new object[] { (i + 1), allItems.Count };
                        // Each step reports its share of 100; with 3 items that is 33, 66 and 100.
                        // The pair (item number, total) fills the two placeholders of the status
                        // format.
                        var percentComplete = (int)((float)(i + 1) / (float)allItems.Count * 100f);
                        context.ReportProgress(percentComplete, statusTextArgs);

                        allItems[i].SaveTo(dirPath, true);
                    }
                },
                               "Please wait while the operation completes",
                               "Extracting file {0} of {1}", reportProgress: true);
            }
        }

        void CommandBinding_ExtractAll_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Archive != null;
        }

        /// <summary>
        /// Same flow as Extract but over every archive entry, including entries the unknown-entry
        /// filter hides.
        /// </summary>
        void CommandBinding_ExtractAll_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (Archive == null || Archive.Entries.Count == 0)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(SelectedOutputPath))
            {
                AskUserForOutputDirectory();
            }

            if (!string.IsNullOrWhiteSpace(SelectedOutputPath))
            {
                var allItems = Archive.Entries;
                var dirPath = OutputDirTextBox.Text;
                if (IncludeArchiveNameInPath)
                {
                    dirPath = Path.Combine(dirPath, Path.GetFileNameWithoutExtension(OpenArchivePath));
                }

                ProgressDialog.Execute(this, (s, a) =>
                {
                    var context = s as BackgroundWorker;
                    for (var i = 0; i < allItems.Count; i++)
                    {
                        var statusTextArgs = new object[] { (i + 1), allItems.Count };
                        var percentComplete = (int)((float)(i + 1) / (float)allItems.Count * 100f);
                        context.ReportProgress(percentComplete, statusTextArgs);

                        allItems[i].SaveTo(dirPath, true);
                    }
                },
                    "Please wait while the operation completes",
                    "Extracting file {0} of {1}", reportProgress: true);
            }
        }

        void CommandBinding_ModdingMode_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Archive != null && Archive.Entries.Count > 0;
        }

        /// <summary>
        /// Interactive form of the command-line modding action. After a warning, it checks that the
        /// open file is named main.obb and sits beside ff6.exe. It then moves the file to a fresh
        /// backup name, reopens the backup, extracts every entry into an obb folder beside it, and
        /// writes an empty archive back under the original name.
        /// </summary>
        void CommandBinding_ModdingMode_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (Archive == null || Archive.Entries.Count == 0)
            {
                return;
            }

            var confirmation = MessageBox.Show(this,
                "This will change your FFVI installation so that you can mod files without having to rebuild the main.obb file. This process will backup your main.obb file, but for safety's sake, it is recommended that you back it up yourself as well.\n\n" +
                "Make sure that the main.obb file you have open right now is unmodified, and in a FFVI installation directory (the same directory as ff6.exe) before you proceed.\n\n" +
                "Please note that if you want to distribute your mods later, you will still need to build a patch against the original main.obb file!\n\n" +
                "Are you sure you want to do this?", "Warning", MessageBoxButton.YesNo);

            if (confirmation == MessageBoxResult.No)
            {
                return;
            }

            var sourceDir = Path.GetDirectoryName(_config.OpenFile);
            // The name comparison ignores case; for example, C:\Games\FF6\MAIN.OBB passes only if
            // C:\Games\FF6\ff6.exe exists.
            if (File.Exists(Path.Combine(sourceDir, "ff6.exe")) == false || Path.GetFileName(_config.OpenFile).ToLower() != "main.obb")
            {
                MessageBox.Show(this, "It appears that you are not using a main.obb file from an installation of FFVI. Please make sure that the main.obb file you have open is in the same directory as ff6.exe", "Cannot Proceed", MessageBoxButton.OK);
                return;
            }

            // Same backup naming as the command-line path: main_backup.obb, then main_backup0.obb,
            // main_backup1.obb and so on.
            var backupCounter = 0;
            var name = Path.GetFileNameWithoutExtension(_config.OpenFile);
            var backupName = name + "_backup.obb";
            var backupPath = Path.Combine(sourceDir, backupName);
            while (File.Exists(backupPath))
            {
                backupName = name + "_backup" + backupCounter + ".obb";
                backupPath = Path.Combine(sourceDir, backupName);
                backupCounter++;
            }
            File.Move(_config.OpenFile, backupPath);
            // Captured before AttemptOpenFile, which replaces _config.OpenFile with the backup
            // path.
            var origFilename = _config.OpenFile;
            AttemptOpenFile(backupPath);

            var obbDir = Path.Combine(sourceDir, "obb");
            if (!Directory.Exists(obbDir))
            {
                Directory.CreateDirectory(obbDir);
            }

            var allItems = Archive.Entries;
            ProgressDialog.Execute(this, (s, a) =>
            {
                var context = s as BackgroundWorker;
                for (var i = 0; i < allItems.Count; i++)
                {
                    var statusTextArgs = new object[] { (i + 1), allItems.Count };
                    // Scaled to 99 rather than 100; with 2 entries it reports 49 and 99.
                    var percentComplete = (int)((float)(i + 1) / (float)allItems.Count * 99f);
                    context.ReportProgress(percentComplete, statusTextArgs);

                    allItems[i].SaveTo(obbDir, false);
                }

                // Archive is a dependency property owned by the UI thread, so clearing, saving and
                // reopening are passed back through the Dispatcher.
                Dispatcher.Invoke(new Action(() =>
                {
                    Archive.Entries.Clear();
                    Archive.Serialize(origFilename, null, 0.99f);
                    AttemptOpenFile(origFilename);
                    MessageBox.Show(this, "This FFVI Installation is now in modding mode - the main.obb file is now empty, and a backup has been made");
                }));
            },
                               "Please wait while the operation completes",
                               "Extracting file {0} of {1}", reportProgress: true);
        }

        #endregion
        #region Patch Commands Bindings

        void CommandBinding_NewPatch_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Replaces the patch only if CheckForSavePatch allows it; ClosePatch does the same.
        /// </summary>
        void CommandBinding_NewPatch_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (CheckForSavePatch())
            {
                Patch = new Patch();
                PatchEntryCount = 0;
            }
        }

        void CommandBinding_OpenPatch_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        void CommandBinding_OpenPatch_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (CheckForSavePatch())
            {
                var dlg = new OpenFileDialog();
                dlg.Filter = PatchOpenFilter;
                if (dlg.ShowDialog().Value)
                {
                    TryLoadPatch(dlg.FileName);
                }
            }
        }

        void CommandBinding_SavePatch_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Patch.Entries.Count > 0;
        }

        /// <summary>
        /// Saving clears IsDirty, so CheckForSavePatch does not prompt again until the patch
        /// changes.
        /// </summary>
        void CommandBinding_SavePatch_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var dlg = new SaveFileDialog();
            dlg.Filter = PatchSaveFilter;
            if (dlg.ShowDialog().Value)
            {
                Patch.Serialize(dlg.FileName);
                Patch.IsDirty = false;
            }
        }

        void CommandBinding_SaveSelfApplying_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Patch.Entries.Count > 0;
        }

        /// <summary>
        /// Serializes the patch to patch.fep in a temp folder and hands that file, with the chosen
        /// executable path, to PatchInstaller.Build. It then deletes the folder's files and the
        /// folder.
        /// </summary>
        void CommandBinding_SaveSelfApplying_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var dlg = new SaveFileDialog();
            dlg.Filter = SelfApplyingPatchFilter;
            if (dlg.ShowDialog().Value)
            {
                var tempDir = Path.Combine(Path.GetTempPath(), TempSelfApplyPatchDir);
                var tempPatchFile = Path.Combine(tempDir, "patch.fep");
                Patch.Serialize(tempPatchFile);
                Patch.IsDirty = false;
                PatchInstaller.Build(dlg.FileName, tempPatchFile);

                // cleanup temp files
                foreach (var tempFilePath in Directory.GetFiles(tempDir))
                {
                    if (File.Exists(tempFilePath))
                    {
                        File.Delete(tempFilePath);
                    }
                }
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir);
                }
            }
        }

        void CommandBinding_ClosePatch_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Patch.Entries.Count > 0;
        }

        void CommandBinding_ClosePatch_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (CheckForSavePatch())
            {
                Patch = new Patch();
                PatchEntryCount = 0;
            }
        }

        void CommandBinding_ApplyPatch_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = Archive != null && Patch.Entries.Count > 0;
        }

        /// <summary>
        /// The patch is applied to the in-memory archive first. Only if ApplyPatchToObb returns no
        /// log entries is the archive saved over the remembered path and reopened; otherwise
        /// nothing is written.
        /// </summary>
        void CommandBinding_ApplyPatch_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var result = MessageBox.Show(this, "Apply patch and save to main.obb?", "Apply and Save?", MessageBoxButton.YesNo);
            if (result == MessageBoxResult.Yes)
            {
                var logEntries = Patch.ApplyPatchToObb(Archive as Obb);

                if (logEntries.Count == 0)
                {
                    ProgressDialog.Execute(this, (s, a) =>
                    {
                        (a.Argument as ArchiveBase).Serialize(_config.OpenFile, (t, pc) =>
                        {
                            (s as BackgroundWorker).ReportProgress((int)(pc * 100f), t);
                        });
                    },
                               "Saving OBB", "{0}", Archive, true);

                    AttemptOpenFile(_config.OpenFile);
                }
            }
        }

        void CommandBinding_PatchDeleteEntry_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Finds the entry by name. The loop does not stop at a match, so with duplicate names it
        /// removes the last match, and only that one.
        /// </summary>
        void CommandBinding_PatchDeleteEntry_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var entryName = e.Parameter as string;
            PatchEntry entry = null;
            foreach (var patchEntry in Patch.Entries)
            {
                if (patchEntry.Name == entryName)
                {
                    entry = patchEntry;
                }
            }

            if (entry != null)
            {
                Patch.Entries.Remove(entry);
                Patch.IsDirty = true;
            }
        }

        void CommandBinding_SelectInternalPath_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Renames the PatchEntry passed as the parameter to the internal path chosen in the
        /// dialog. Cancelling leaves the name unchanged.
        /// </summary>
        void CommandBinding_SelectInternalPath_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var window = new InternalPathSelect() { Owner = this };

            if (window.ShowDialog().Value)
            {
                (e.Parameter as PatchEntry).Name = window.SelectedName;
            }
        }

        void CommandBinding_BrowseEntry_OnCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        /// <summary>
        /// Points every entry with the given name at the chosen file and marks the patch dirty.
        /// When no entry matches, nothing changes.
        /// </summary>
        void CommandBinding_BrowseEntry_OnExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var dlg = new OpenFileDialog();
            if (dlg.ShowDialog().Value)
            {
                var entryName = e.Parameter as string;
                foreach (var entry in Patch.Entries)
                {
                    if (entry.Name == entryName)
                    {
                        entry.Filename = dlg.FileName;
                        Patch.IsDirty = true;
                    }
                }
            }
        }

        #endregion
        #region Output Commands Bindings

        void CommandBinding_SelectOutputDir_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        void CommandBinding_SelectOutputDir_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            AskUserForOutputDirectory();
        }

        #endregion

        #endregion

        #region Helpers

        /// <summary>
        /// Returns true only when the user picks a non-blank folder that differs from the saved
        /// one. Cancelling returns false and leaves SelectedOutputPath as it was. The config copy
        /// updated here is what Window_Closed saves.
        /// </summary>
        bool AskUserForOutputDirectory()
        {
            var didChange = false;

            var output = AskUserForDirectory("Select your output directory");
            if (!string.IsNullOrWhiteSpace(output) && output != _config.OutputPath)
            {
                _config.OutputPath = output;
                didChange = true;
            }

            if (!string.IsNullOrWhiteSpace(output))
                SelectedOutputPath = output;

            return didChange;
        }

        /// <summary>
        /// Returns the chosen folder, or an empty string when the dialog is cancelled or closed
        /// without a result.
        /// </summary>
        string AskUserForDirectory(string message)
        {
            var folder = string.Empty;

            var dialog = new VistaFolderBrowserDialog { Description = message };
            var result = dialog.ShowDialog();
            if (result.HasValue && result.Value)
            {
                folder = dialog.SelectedPath;
            }

            return folder;
        }

        /// <summary>
        /// Decides whether the current patch may be discarded. An empty or unchanged patch passes
        /// at once. Otherwise Yes saves first (cancelling the save dialog aborts), No discards, and
        /// Cancel aborts. When it passes after the prompt, the temp folder used for loading patches
        /// is deleted.
        /// </summary>
        bool CheckForSavePatch()
        {
            if (Patch.Entries.Count == 0 || !Patch.IsDirty)
            {
                return true;
            }

            var result = MessageBox.Show(this, "Save Patch first?", "Changed Detected", MessageBoxButton.YesNoCancel);
            if (result == MessageBoxResult.Cancel)
            {
                return false;
            }

            if (result == MessageBoxResult.Yes)
            {
                var dlg = new SaveFileDialog();
                dlg.Filter = PatchSaveFilter;
                if (dlg.ShowDialog().Value)
                {
                    Patch.Serialize(dlg.FileName);
                    Patch.IsDirty = false;
                }
                else
                {
                    return false;
                }
            }

            var path = Path.Combine(Path.GetTempPath(), TempPatchOpenDir);
            if (Directory.Exists(path))
            {
                foreach (var file in Directory.GetFiles(path))
                {
                    File.Delete(file);
                }

                Directory.Delete(path);
            }

            return true;
        }

        /// <summary>
        /// Highlight helpers for the utility drop targets. DragEnter applies the bold colour, and
        /// DragLeave or Drop restores the normal one.
        /// </summary>
        void EnboldenTextBlock(TextBlock tb, Brush newColor)
        {
            tb.FontWeight = System.Windows.FontWeights.Bold;
            tb.Foreground = newColor;
        }

        void UnboldenTextBlock(TextBlock tb, Brush newColor)
        {
            tb.FontWeight = System.Windows.FontWeights.Normal;
            tb.Foreground = newColor;
        }

        #endregion

        /// <summary>
        /// Loads the path only if it is non-empty, ends in .obb (in any case) and exists, and then
        /// remembers it. Any other path clears the remembered file but leaves the loaded archive in
        /// place.
        /// </summary>
        void AttemptOpenFile(string path)
        {
            if (!string.IsNullOrEmpty(path) &&
                Path.GetExtension(path).ToLower() == ".obb" &&
                File.Exists(path))
            {
                OpenObb(path);
                _config.OpenFile = path;
            }
            else
            {
                _config.OpenFile = string.Empty;
            }
        }

        /// <summary>
        /// Runs on the UI thread, called through Dispatcher.Invoke from OpenObb. A null archive
        /// changes nothing.
        /// </summary>
        void PopulateControlsForLoadedArchive(ArchiveBase archive, string dataPath)
        {
            if (archive != null)
            {
                Archive = archive;
                ArchiveView = CollectionViewSource.GetDefaultView(Archive.Entries);
                ArchiveView.Filter = new Predicate<object>(ListViewCollectionViewSource_OnFilter);
                ArchiveViewEntryCount = ArchiveView.Cast<object>().Count();
                OpenArchivePath = dataPath;
            }
        }

        /// <summary>
        /// Parses the archive on a background worker and turns its 0 to 1 progress fraction into a
        /// rounded percentage, so 0.456 reports 46. It then hands the archive to the UI thread,
        /// because only that thread may set the bound properties.
        /// </summary>
        void OpenObb(string path)
        {
            ProgressDialog.Execute(this, (s, a) =>
            {
                var obb = new Obb(path, (t, pc) =>
                {
                    var context = s as BackgroundWorker;
                    context.ReportProgress((int)Math.Round(pc * 100), t);
                });

                Dispatcher.Invoke(new Action<ArchiveBase, string>(PopulateControlsForLoadedArchive), obb, path);
            },
                               "Loading OBB Archive", "{0}", reportProgress: true);
        }

        /// <summary>
        /// A .fep file is deserialized directly. An .exe is loaded for reflection only, and its
        /// manifest resource named patch.fep is deserialized; that is the same name
        /// SaveSelfApplying gives its temporary file. Any failure, including a missing resource,
        /// shows one error and keeps the current patch. Other extensions load nothing.
        /// </summary>
        void TryLoadPatch(string file)
        {
            var extension = Path.GetExtension(file).ToLower();
            if (extension == ".fep")
            {
                Patch = Patch.Deserialize(file, TempPatchOpenDir);
            }
            else if (extension == ".exe")
            {
                // try to find the patch and open it if it exists
                bool isInvalidFile = false;

                Stream patchStream = null;
                try
                {
                    // Loading from the bytes leaves the file itself unlocked, and reflection-only
                    // loading does not run the executable's code.
                    Assembly asm = Assembly.ReflectionOnlyLoad(File.ReadAllBytes(file));
                    if (asm != null)
                    {
                        patchStream = asm.GetManifestResourceStream("patch.fep");

                        if (patchStream != null)
                        {
                            using (patchStream)
                            {
                                Patch = Patch.Deserialize(patchStream, TempPatchOpenDir);
                            }
                        }
                        else
                        {
                            isInvalidFile = true;
                        }
                    }
                    else
                    {
                        isInvalidFile = true;
                    }
                }
                catch
                {
                    isInvalidFile = true;
                }
                finally
                {
                    if (patchStream != null) patchStream.Dispose();
                }

                if (isInvalidFile)
                {
                    MessageBox.Show(this, "This file does not appear to be an FFVI_Explore Patch File", "Error", MessageBoxButton.OK);
                }
            }

            // Refreshes the mirrored count whether or not a new patch was loaded.
            if (Patch != null)
            {
                PatchEntryCount = Patch.Entries.Count;
            }
        }

        /// <summary>
        /// Immutable pair of an action type and its text argument: the archive path for SetPath,
        /// the message for Error, and null for ModdingMode.
        /// </summary>
        private class CommandLineAction
        {
            internal readonly CommandLineActionType ActionType;
            internal readonly string ActionParam;

            internal CommandLineAction(CommandLineActionType type, string param)
            {
                ActionType = type;
                ActionParam = param;
            }
        }

        /// <summary>
        /// CommandLineDoWork handles these in queue order, and an Error stops all further
        /// processing.
        /// </summary>
        private enum CommandLineActionType
        {
            SetPath,
            ModdingMode,
            Error
        }
    }
}
