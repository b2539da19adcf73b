using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Common;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// Lets the user pick a file of one kind by touch: it lists the drives, then the folders and the
    /// files of that kind in the folder opened. When a default file name is given, a drive that has
    /// such a file at its top is opened first and the file preselected. Finish answers the full
    /// path of the picked file; Cancel, the closing time or the display clearing its overlays
    /// answer null. The callback is called once.
    /// </summary>
    public class FilePickerOverlayVM : AbstractStandardDeviceOverlayVM
    {
        private readonly FilePickerTypes mType;
        private readonly bool mIncludeRemovableDrives;
        private readonly string mDefaultFileName;
        private Action<string> mCallback;
        private string mCurrentDirectory;
        private Entry mSelectedFile;

        /// <summary>A drive, folder or file in the list.</summary>
        public class Entry
        {
            public Entry(string name, string fullPath, bool isDirectory)
            {
                Name = name;
                FullPath = fullPath;
                IsDirectory = isDirectory;
            }

            public string Name { get; }

            public string FullPath { get; }

            public bool IsDirectory { get; }

            public override string ToString() => Name;
        }

        //---------------------------------------------------------------------------------------------
        /// <param name="title">What the user is asked to pick.</param>
        /// <param name="type">The kind of file listed.</param>
        /// <param name="includeRemovableDrives">Whether removable drives (USB sticks) are listed besides the fixed ones.</param>
        /// <param name="callback">Receives the picked file's full path, or null.</param>
        /// <param name="info">The display the picker is shown on.</param>
        /// <param name="defaultFileName">The file looked for at the top of the drives to preselect; null for none.</param>
        public FilePickerOverlayVM(string title, FilePickerTypes type, bool includeRemovableDrives, Action<string> callback,
            IDisplayManagerInfo info, string defaultFileName = null)
            : base(title, info)
        {
            mType = type;
            mIncludeRemovableDrives = includeRemovableDrives;
            mCallback = callback;
            mDefaultFileName = defaultFileName;
            Entries = new ObservableCollection<Entry>();

            OpenCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => !IsFinished && x is Entry,
                ExecuteDelegate = x => Open(x as Entry)
            };
            UpCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => !IsFinished && CurrentDirectory != null,
                ExecuteDelegate = x => GoUp()
            };
        }

        /// <summary>The folder listed; null while the drives are listed.</summary>
        public string CurrentDirectory
        {
            get => mCurrentDirectory;
            private set
            {
                mCurrentDirectory = value;
                OnPropertyChanged(nameof(CurrentDirectory));
            }
        }

        /// <summary>The drives, or the folders and files of the current folder.</summary>
        public ObservableCollection<Entry> Entries { get; }

        /// <summary>The file picked; null until one is.</summary>
        public Entry SelectedFile
        {
            get => mSelectedFile;
            private set
            {
                mSelectedFile = value;
                OnPropertyChanged(nameof(SelectedFile));
                ThreadHelper.RefreshCommandCanExecute();
            }
        }

        /// <summary>Opens the folder or drive given as parameter, or picks the file.</summary>
        public ICommand OpenCommand { get; }

        /// <summary>Lists the parent folder (or the drives).</summary>
        public ICommand UpCommand { get; }

        //---------------------------------------------------------------------------------------------
        /// <summary>Lists the drives, or opens the drive holding the default file.</summary>
        public override void Activate()
        {
            base.Activate();
            string defaultFile = FindDefaultFile();
            if (defaultFile != null)
            {
                ShowDirectory(Path.GetDirectoryName(defaultFile));
                SelectedFile = Entries.FirstOrDefault(e => !e.IsDirectory && string.Equals(e.FullPath, defaultFile, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                ShowDrives();
            }
        }

        //---------------------------------------------------------------------------------------------
        protected override bool FinishCommandCanExecute()
        {
            return SelectedFile != null;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Answers the picked file.</summary>
        protected override void FinishCommandExecute()
        {
            Entry file = SelectedFile;
            if (file == null)
            {
                return;
            }
            Log.Write($"{UserInstructions}: picked {file.FullPath}");
            Action<string> callback = Interlocked.Exchange(ref mCallback, null);
            HardCancel(OverlayFinishTypes.OperationCompleted);
            callback?.Invoke(file.FullPath);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A picker that closes without a picked file answers null.</summary>
        protected override void OnFinished()
        {
            base.OnFinished();
            Interlocked.Exchange(ref mCallback, null)?.Invoke(null);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The root folders of the drives listed, removable drives first.</summary>
        protected virtual IEnumerable<string> GetDriveRoots()
        {
            return DriveInfo.GetDrives()
                .Where(d => d.IsReady && (d.DriveType == DriveType.Fixed || (mIncludeRemovableDrives && d.DriveType == DriveType.Removable)))
                .OrderBy(d => d.DriveType == DriveType.Removable ? 0 : 1)
                .Select(d => d.RootDirectory.FullName)
                .ToList();
        }

        //---------------------------------------------------------------------------------------------
        private void Open(Entry entry)
        {
            if (entry == null)
            {
                return;
            }
            if (entry.IsDirectory)
            {
                ShowDirectory(entry.FullPath);
            }
            else
            {
                SelectedFile = entry;
            }
        }

        //---------------------------------------------------------------------------------------------
        private void GoUp()
        {
            string parent = CurrentDirectory == null ? null : Directory.GetParent(CurrentDirectory)?.FullName;
            if (parent == null)
            {
                ShowDrives();
            }
            else
            {
                ShowDirectory(parent);
            }
        }

        //---------------------------------------------------------------------------------------------
        private void ShowDrives()
        {
            SelectedFile = null;
            CurrentDirectory = null;
            Fill(GetDriveRoots().Select(root => new Entry(root, root, true)).ToList());
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Lists the visible folders, then the files of the kind, each by name.</summary>
        private void ShowDirectory(string directory)
        {
            var entries = new List<Entry>();
            try
            {
                var folder = new DirectoryInfo(directory);
                entries.AddRange(folder.GetDirectories()
                    .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                    .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(d => new Entry(d.Name, d.FullName, true)));
                entries.AddRange(folder.GetFiles(mType.GetSearchPattern())
                    .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(f => new Entry(f.Name, f.FullName, false)));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
            {
                Log.Write(Log.Type.Warning, $"Cannot list {directory}: {ex.Message}");
            }
            SelectedFile = null;
            CurrentDirectory = directory;
            Fill(entries);
        }

        //---------------------------------------------------------------------------------------------
        private void Fill(List<Entry> entries)
        {
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                Entries.Clear();
                foreach (Entry entry in entries)
                {
                    Entries.Add(entry);
                }
            });
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The default file at the top of a listed drive; null when none has it.</summary>
        private string FindDefaultFile()
        {
            if (string.IsNullOrEmpty(mDefaultFileName))
            {
                return null;
            }
            foreach (string root in GetDriveRoots())
            {
                try
                {
                    string candidate = Path.Combine(root, mDefaultFileName);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException)
                {
                    Log.Write(Log.Type.Warning, $"Cannot look in {root}: {ex.Message}");
                }
            }
            return null;
        }
    }
}
