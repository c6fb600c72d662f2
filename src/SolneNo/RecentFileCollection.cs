/*
 * Keeps an in-memory list of recent documents read from a Recent folder under the roaming
 * application-data directory, and keeps it current with a FileSystemWatcher. DocItem captures one
 * file's name, owner and times, and resolves .lnk shortcuts to their target path. An item whose
 * metadata can't be read gets a null Path and is left out. Init must run first: it builds the
 * folder path, creates the folder, loads the list newest first, and then starts watching. Each
 * created or changed event builds a fresh DocItem, and Update adds it or replaces the entry with
 * the same target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolneNo
{
    /// <summary>
    /// Orders by LastModified ascending; callers sort with (x, y) =&gt; y.CompareTo(x) to get
    /// newest first.
    /// </summary>
    public class DocItem : IComparable
    {
        /// <summary>
        /// A path that does not exist leaves every field at its default, so Path is null and the
        /// item is skipped by GetRecentFiles and Update.
        /// </summary>
        public DocItem(String filePath)
        {
            if (File.Exists(filePath))
            {
                path = filePath;
                Update();
            }
        }
        /// <summary>
        /// Sets every field directly without reading the file system.
        /// </summary>
        public DocItem(String name, String path, String origpath, String user, String extension, DateTime created, DateTime lastModified)
        {
            this.name = name;
            this.path = path;
            this.originalPath = origpath;
            this.user = user;
            this.extension = extension;
            this.created = created;
            this.lastModified = lastModified;
        }

        public void Update()
        {
            var filePath = Path;
            try
            {
                name = System.IO.Path.GetFileNameWithoutExtension(filePath);
                path = System.IO.Path.GetFullPath(filePath);
                // For a .lnk file this is the shortcut target; otherwise it is the path itself.
                // ResolveLink returns "" if the shortcut can't be read. The extension comes from
                // the target, so "report.docx.lnk" reports ".docx".
                originalPath = ShellUtil.ResolveLink(filePath);
                user = System.IO.File.GetAccessControl(filePath).GetOwner(typeof(System.Security.Principal.NTAccount)).ToString();
                extension = System.IO.Path.GetExtension(OriginalPath);
                created = System.IO.File.GetCreationTime(filePath);
                // Both times come from the shortcut file itself, not its target, so ordering
                // follows when the shortcut was last written.
                lastModified = System.IO.File.GetLastWriteTime(filePath);
            }
            catch (Exception e)
            {
                // 다 읽지 못한 항목은 Path 를 비워 목록에 넣지 않게 한다 (없는 파일과 같다).
                path = null;
            }
        }

        private String name;
        public String Name
        {
            get
            {
                return name;
            }
        }

        private String path;
        public String Path
        {
            get
            {
                return path;
            }
        }

        private String user;
        public String User
        {
            get
            {
                return user;
            }
        }

        private String extension;
        public String Extension
        {
            get
            {
                return extension;
            }
        }

        private DateTime created;
        public DateTime Created
        {
            get
            {
                return created;
            }
        }

        private DateTime lastModified;
        public DateTime LastModified
        {
            get
            {
                return lastModified;
            }
        }

        private String originalPath;
        public String OriginalPath
        {
            get
            {
                return originalPath;
            }
        }

        /// <summary>
        /// A null argument sorts before this item; a non-DocItem argument throws.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj == null) return 1;
            DocItem item = obj as DocItem;
            if (item != null)
                return LastModified.CompareTo(item.LastModified);
            else
                throw new ArgumentException();
        }

        /// <summary>
        /// 두 파일이 동일한지 확인.
        /// </summary>
        public bool AreEqual(DocItem target)
        {
            // Two items are equal when their resolved targets match with an ordinal,
            // case-sensitive comparison; an item with a null target never equals anything.
            return this.OriginalPath != null && this.OriginalPath.Equals(target.OriginalPath);
        }
    }
    
    /// <summary>
    /// pulls .lnk files in the recent documents folder and watches it for changes.
    /// </summary>
    public class RecentFileCollection
    {
        /// <summary>
        /// Raised only from Update, on whatever thread called it.
        /// </summary>
        public event UpdateCallback OnUpdate;

        /// <summary>
        /// Returns the live list, so callers see later additions and replacements.
        /// </summary>
        public List<DocItem> Files
        {
            get {
                return this.filesList;
            }
        }

        /// <summary>
        /// Collects distinct calendar days and sorts them in descending order; the fixed-width
        /// year-month-day format makes string order match date order.
        /// </summary>
        public List<String> Dates
        {
            get
            {
                var result = new List<String>();

                foreach (var file in Files)
                {
                    var date = file.LastModified.ToString("yyyy-MM-dd");
                    if (!result.Contains(date))
                    {
                        result.Add(date);
                    }
                }
                result.Sort((x, y) => y.CompareTo(x));
                return result;
            }
        }

        /// <summary>
        /// Both dates are formatted to year-month-day so that the time of day is ignored; the
        /// result is sorted newest first.
        /// </summary>
        public List<DocItem> FilesByDate(DateTime date)
        {
            var result = Files.Where((x) => {
                return x.LastModified.ToString("yyyy-MM-dd").Equals(date.ToString("yyyy-MM-dd"));
            }).ToList();
            result.Sort((x, y) => y.CompareTo(x));
            return result;
        }

        /// <summary>
        /// Uses the same day match as FilesByDate but only counts the items, without sorting.
        /// </summary>
        public int FilesCountByDate(DateTime date)
        {
            return Files.Where((x) => {
                return x.LastModified.ToString("yyyy-MM-dd").Equals(date.ToString("yyyy-MM-dd"));
            }).Count();
        }

        /// <summary>
        /// Matches on year and month, so the same month in different years stays separate.
        /// </summary>
        public List<DocItem> FilesByMonth(DateTime date)
        {
            var result = Files.Where((x) => {
                return x.LastModified.ToString("yyyy-MM").Equals(date.ToString("yyyy-MM"));
            }).ToList();
            result.Sort((x, y) => y.CompareTo(x));
            return result;
        }

        /// <summary>
        /// Spaces are removed and both sides lowercased: the keyword "My Plan" becomes "myplan" and
        /// matches a name "myplan draft" via "myplandraft". Results keep the order of Files.
        /// </summary>
        public List<DocItem> FilesByKeyword(string keyword)
        {
            var keyword_rev = keyword.Replace(" ", "").ToLower();

            var result = Files.Where((x) => {
                return x.Name.Replace(" ", "").ToLower().Contains(keyword_rev);
            }).ToList();
            return result;
        }

        /// <summary>
        /// These are relative until Init combines them with the roaming application-data folder.
        /// </summary>
        String AppDataPath = "TALRETEC\\Office\\";
        String RecentPath = "TALRETEC\\Office\\Recent";
        String DBFilePath = "TALRETEC\\Office\\recent.db";

        string TargetPath = "";
        List<DocItem> filesList = new List<DocItem>();
        /// <summary>
        /// Created with the object but raises events only after Init sets its path and enables it.
        /// </summary>
        FileSystemWatcher watcher = new FileSystemWatcher();

        /// <summary>
        /// pull recent files.
        /// </summary>
        public void Init(bool collective = false)
        {
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            this.AppDataPath = System.IO.Path.Combine(appDataPath, this.AppDataPath);
            this.TargetPath = System.IO.Path.Combine(appDataPath, this.RecentPath);
            // Creating the folder first keeps Directory.GetFiles and watcher.Path from failing on
            // a first run.
            if (!System.IO.Directory.Exists(TargetPath))
            {
                System.IO.Directory.CreateDirectory(TargetPath);
            }
            // The list is loaded before events are enabled, and only Created and Changed are
            // handled, so deleted or renamed files keep their entries.
            filesList = this.GetRecentFiles(TargetPath);
            watcher.Path = TargetPath;
            watcher.Created += OnFileEvent;
            watcher.Changed += OnFileEvent;
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// 갱신된 내용을 반영한다.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="e"></param>
        public void Update(DocItem item, FileSystemEventArgs e)
        {
            // A null Path marks a file that vanished or could not be read, so it is ignored.
            if (item.Path == null)  // 사라졌거나 읽지 못한 파일
            {
                return;
            }
            // Matching is by resolved target, so two shortcuts pointing at the same document share
            // one entry.
            var relevant = this.GetRelevant(item);
            var change = false;
            if (relevant == null)
            {
                Console.WriteLine("adding: " + item.Name + " (" + item.LastModified.ToString() + ")");
                this.filesList.Add(item);
                change = true;
            }
            else
            {
                // Only a change of calendar day counts: an entry written at 09:00 and again at
                // 15:00 on the same day is replaced without raising OnUpdate, while a write on a
                // later day raises it.
                if (!relevant.LastModified.ToString("yyyy-MM-dd").Equals(item.LastModified.ToString("yyyy-MM-dd")))
                {
                    change = true;
                }
                Console.WriteLine("updating: " + item.Name + " (" + item.LastModified.ToString() + ")");
                var index = filesList.IndexOf(relevant);
                if (index != -1)
                {
                    this.filesList[index] = item;
                }
            }

            if (change && OnUpdate != null)
            {
                OnUpdate(item, e);
            }
        }

        /// <summary>
        /// 폴더 파일 변경시 갱신.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void OnFileEvent(object sender, FileSystemEventArgs args)
        {
            // The watcher raises this on a thread-pool thread, so Update and any OnUpdate handler
            // run there.
            Console.WriteLine("file event fired");
            var filePath = args.FullPath;
            // A fresh DocItem is read from disk; if the file is already gone or locked, its Path
            // is null and Update ignores it.
            Update(new DocItem(filePath), args);
        }

        /// <summary>
        /// 기존에 있는 파일인지 검사.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private DocItem GetRelevant(DocItem item)
        {
            // Returns the first entry in list order whose target matches, or null.
            var result = filesList
                .Where((x) => x.AreEqual(item))
                .FirstOrDefault();
            return result;
        }

        /// <summary>
        /// 최근 문서 목록 가져오기.
        /// </summary>
        /// <returns></returns>
        private List<DocItem> GetRecentFiles(string path, bool collective = false, bool unsorted = false)
        {
            var result = new List<DocItem>();
            Console.WriteLine("reading " + path);
            // Directory.GetFiles lists only top-level files of the folder.
            var files = Directory.GetFiles(path);
            foreach (string file in files) {
                // Names ending in ".folder.lnk" are skipped, and so are items whose metadata could
                // not be read.
                if (!file.EndsWith(".folder.lnk")) {
                    var item = new DocItem(file);
                    if (item.Path != null) {
                        result.Add(item);
                    }
                }
            }
            // Sorted newest first unless the caller asks for an unsorted list.
            if (!unsorted) {
                result.Sort((x, y) => y.CompareTo(x));
            }
            return result;
        }
    }
}
