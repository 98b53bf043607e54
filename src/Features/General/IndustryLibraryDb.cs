/*
 * Finds and reads the bill-of-quantities libraries. It works out where the index file, the
 * combined database and the per-library files live, loads the library list once, and runs
 * read-only SQLite queries for categories, items and searches. Each query first calls EnsureInit,
 * which sets up the native SQLite provider under a lock; Open then decrypts an encrypted file into
 * a temp copy that is deleted when the connection is disposed. The library list is cached in
 * _index: it comes from index.json when that yields entries, and from the combined database
 * otherwise. OpenForLibrary and Search prefer a library's own file over the combined database when
 * the cached entry is marked downloaded.
 */
using System.Data.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;

namespace CadQuantityTakeoffToolbox.Features.General
{
    public static class IndustryLibraryDb
    {
        public const string DbFileName = "行业清单库.db";
        public const string IndexFileName = "index.json";
        /// <summary>
        /// Search resets this to 0 on every call, even before its early return for blank input. It
        /// then adds one for each library that is not on disk but whose name or book name matches
        /// the keyword, so a caller should read it right after Search.
        /// </summary>
        public static int LastUndownloadedLibHits { get; private set; } = 0;
        /// <summary>
        /// DownloadUrl appends the escaped file name directly to this prefix, so the prefix must
        /// end with a slash.
        /// </summary>
        public const string LibsBaseUrl = "http://libs.example/libs/";

        /// <summary>
        /// Sync serializes EnsureInit; once _initialized is true, later calls return without taking
        /// any further action.
        /// </summary>
        private static readonly object Sync = new object();
        private static bool _initialized;

        // index.json 内部 DTO（内存格式，snake_case 字段名与 index.json 一致）
        private sealed class IndexWrapper
        {
            /// <summary>
            /// If the top-level object has no libraries key, this stays null, and LoadIndex checks
            /// for that before iterating.
            /// </summary>
            [JsonProperty("libraries")] public List<IndexEntry> libraries;
        }
        private sealed class IndexEntry
        {
            /// <summary>
            /// Missing string keys deserialize as null, which LoadIndex maps to an empty string;
            /// missing numeric keys stay 0.
            /// </summary>
            [JsonProperty("id")]         public string id;
            [JsonProperty("name")]       public string name;
            [JsonProperty("province")]   public string province;
            [JsonProperty("industry")] public string industry;
            [JsonProperty("book_name")] public string book_name;
            [JsonProperty("file")]       public string file;
            [JsonProperty("sha256")]     public string sha256;
            [JsonProperty("categories")] public long   categories;
            [JsonProperty("items")]      public long   items;
            [JsonProperty("size")]       public long   size;
        }

        /// <summary>
        /// This is the Win32 call that adds a folder to the process DLL search path. EnsureInit
        /// calls it before the SQLite provider loads its native library, so a native DLL placed
        /// next to the host can be found.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDllDirectory(string lpPathName);

        /// <summary>下载缓存目录：%AppData%\CadQto\清单库</summary>
        public static string CacheDir
        {
            get
            {
                // The path is rebuilt on every read, and no folder is created here. A write into
                // it, such as the parse log in LoadIndex, is wrapped in a try block.
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "CadQto", "清单库");
            }
        }

        /// <summary>安装包随附的清单库目录，与本程序集同级的 清单库；若不存在，则回退到宿主目录/清单库</summary>
        public static string BundleLibDir
        {
            get
            {
                // 优先：本程序集自己的目录
                try
                {
                    // Location can be empty for an assembly loaded without a file. The try block
                    // absorbs any path error this causes, and the code then falls back to the host
                    // directory.
                    string asmDir = Path.Combine(Path.GetDirectoryName(typeof(IndustryLibraryDb).Assembly.Location) ?? "", "清单库");
                    if (Directory.Exists(asmDir)) return asmDir;
                }
                catch { }

                // 回退：宿主目录
                string hostDir = Path.Combine(ResolveHostDir() ?? "", "清单库");
                // An empty string means there is no bundled folder; LocalFilePath tests for this
                // before combining the path.
                return Directory.Exists(hostDir) ? hostDir : "";
            }
        }

        /// <summary>
        /// Works through three sources in turn: a loaded assembly named CadQuantityTakeoffToolbox
        /// that has a non-empty Location, then a walk upward from this assembly's folder looking
        /// for index.json or the host DLL, and finally the AppDomain base directory. Exceptions in
        /// either of the first two steps are swallowed, and the search moves on to the next step.
        /// </summary>
        public static string ResolveHostDir()
        {
            try
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (string.Equals(asm.GetName().Name, "CadQuantityTakeoffToolbox", StringComparison.OrdinalIgnoreCase))
                    {
                        string location = asm.Location;
                        if (!string.IsNullOrEmpty(location))
                            return Path.GetDirectoryName(location) ?? "";
                    }
                }
            }
            catch { }

            try
            {
                string dir = Path.GetDirectoryName(typeof(IndustryLibraryDb).Assembly.Location);
                // This checks at most eight folders: this assembly's own folder (i = 0) and up to
                // seven ancestors. The loop stops early once GetDirectoryName returns null at the
                // root. For example, with the assembly in C:\A\B\plugin, it checks plugin, B, A
                // and C:\, then stops.
                for (int i = 0; i < 8 && !string.IsNullOrEmpty(dir); i++, dir = Path.GetDirectoryName(dir))
                {
                    if (File.Exists(Path.Combine(dir, IndexFileName)) ||
                        File.Exists(Path.Combine(dir, "CadQuantityTakeoffToolbox.dll")))
                        return dir;
                }
            }
            catch { }

            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// 返回清单库文件的实际路径。优先级：
        /// 1. AppData 下载缓存目录（用户手动下载/已部署）
        /// 2. 安装包随附目录 BundleLibDir（首次启动可用）
        /// 3. 返回缓存目录路径（即使文件不存在）
        /// </summary>
        public static string LocalFilePath(string fileName)
        {
            // 1. AppData
            string p = Path.Combine(CacheDir, fileName);
            // A copy in the AppData cache wins over the bundled one, so a downloaded file shadows
            // the installed file of the same name.
            if (File.Exists(p)) return p;

            // 2. 随附目录
            string bundle = BundleLibDir;
            if (!string.IsNullOrEmpty(bundle))
            {
                string bundlePath = Path.Combine(bundle, fileName);
                if (File.Exists(bundlePath)) return bundlePath;
            }

            // When neither copy exists, the cache path is still returned. Callers therefore get a
            // path for which File.Exists is false, rather than null.
            return p;
        }

        private static string _dbPath = "";

        public static string DbPath
        {
            get
            {
                // An empty string marks "not yet resolved". The path is resolved once and then
                // kept, even if the file appears somewhere else later.
                if (_dbPath.Length == 0) _dbPath = ResolveDbPath();
                return _dbPath;
            }
        }

        /// <summary>
        /// Looks for the combined database in the executing assembly's folder, then the AppDomain
        /// base directory, then the host directory, and the first existing copy wins. If none
        /// exists, the base-directory path is returned anyway, so DbPath can name a missing file,
        /// and callers check File.Exists before opening it.
        /// </summary>
        public static string ResolveDbPath()
        {
            List<string> dirs = new List<string>();

            try
            {
                string asmPath = Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(asmPath))
                    dirs.Add(Path.GetDirectoryName(asmPath) ?? "");
            }
            catch { }

            dirs.Add(AppDomain.CurrentDomain.BaseDirectory);

            string hostDir = ResolveHostDir();
            if (!string.IsNullOrEmpty(hostDir))
                dirs.Add(hostDir);

            foreach (string dir in dirs)
            {
                // The assembly entry is an empty string when GetDirectoryName returned null, and
                // it is skipped here.
                if (string.IsNullOrEmpty(dir)) continue;
                string p = Path.Combine(dir, DbFileName);
                if (File.Exists(p)) return p;
            }

            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DbFileName);
        }

        /// <summary>
        /// Initialization runs once for all threads. The search path is the host directory, or the
        /// database's folder when no host directory is found. SetDllDirectory runs first because
        /// Batteries_V2.Init loads the native SQLite library. It is only called on Windows, since
        /// kernel32 exists only there. If Init throws, _initialized stays false and the next call
        /// tries again.
        /// </summary>
        public static void EnsureInit()
        {
            lock (Sync)
            {
                if (_initialized) return;
                string hostDir = ResolveHostDir();
                string searchPath = !string.IsNullOrEmpty(hostDir)
                    ? hostDir
                    : Path.GetDirectoryName(DbPath);
                if (!string.IsNullOrEmpty(searchPath) && Environment.OSVersion.Platform == PlatformID.Win32NT) // kernel32 只在 Windows 上有
                    SetDllDirectory(searchPath);
                SQLitePCL.Batteries_V2.Init();
                _initialized = true;
            }
        }

        /// <summary>
        /// Returns null when libraries are usable, and a user-facing message otherwise. An existing
        /// index.json is enough on its own. Without it, the combined database must open and answer
        /// a query. Any exception from initialization, decryption or the query becomes a message
        /// that includes the exception text.
        /// </summary>
        public static string CheckAvailable()
        {
            try
            {
                EnsureInit();
                if (File.Exists(IndexPath())) return null;
                if (File.Exists(DbPath))
                {
                    // The count is discarded. The query only proves that the file opens,
                    // decrypting through Open if needed, and that it has a libraries table.
                    using (SqliteConnection c = Open(DbPath)) { using (SqliteCommand cmd = c.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*) FROM libraries"; cmd.ExecuteScalar(); return null; } }
                }
                return "未找到清单库索引文件（" + IndexFileName + "）。\n请确认插件安装完整，或重新安装。";
            }
            catch (Exception ex) { return "数据库打开失败: " + ex.Message; }
        }

        /// <summary>index.json 路径：优先与本程序集同级，回退到宿主目录</summary>
        public static string IndexPath()
        {
            try
            {
                // This follows the same order as BundleLibDir. The host-directory path is returned
                // even when no file exists there.
                string asmDir = Path.Combine(Path.GetDirectoryName(typeof(IndustryLibraryDb).Assembly.Location) ?? "", IndexFileName);
                if (File.Exists(asmDir)) return asmDir;
            }
            catch { }
            return Path.Combine(ResolveHostDir() ?? "", IndexFileName);
        }

        /// <summary>
        /// This cache is shared by every query and is null until LoadIndex first runs. Only
        /// LoadIndex assigns it, and only once, so later calls return the same list.
        /// RefreshDownloadState changes just the IsDownloaded flags of its entries. No lock guards
        /// it.
        /// </summary>
        private static List<LibraryInfo> _index;

        /// <summary>
        /// 加载 index.json，若不存在则从 .db 文件逐库查询
        /// </summary>
        public static List<LibraryInfo> LoadIndex()
        {
            // An empty result is cached as well, so an index that was missing at the first call
            // keeps returning an empty list afterward.
            if (_index != null) return _index;
            EnsureInit();

            var list = new List<LibraryInfo>();

            // 方案1: 读取 index.json
            string idx = IndexPath();
            if (File.Exists(idx))
            {
                try
                {
                    string json = File.ReadAllText(idx);
                    var wrapper = JsonConvert.DeserializeObject<IndexWrapper>(json);
                    if (wrapper?.libraries != null)
                    {
                        foreach (var e in wrapper.libraries)
                        {
                            // IsDownloaded is fixed at load time, and it counts a file found in
                            // either the cache or the bundle folder. An entry with a null file is
                            // marked not downloaded.
                            list.Add(new LibraryInfo
                            {
                                Id          = e.id ?? "",
                                Name        = e.name ?? "",
                                Province    = e.province ?? "",
                                Industry    = e.industry ?? "",
                                BookName    = e.book_name ?? "",
                                ItemCount   = e.items,
                                CategoryCount = e.categories,
                                File        = e.file ?? "",
                                Size        = e.size,
                                Sha256      = e.sha256 ?? "",
                                IsDownloaded = e.file != null && File.Exists(LocalFilePath(e.file))
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Read or parse failures are appended to a log in the cache folder and
                    // otherwise swallowed. Entries added before the failure are kept; only a
                    // completely empty list triggers the database fallback below.
                    try
                    {
                        string logPath = System.IO.Path.Combine(CacheDir, "cadqto_index.log");
                        System.IO.File.AppendAllText(logPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] LoadIndex 解析失败: {ex}\n");
                    }
                    catch { }
                }
            }

            // 方案2: 从 .db 内置表逐库查询（index.json 不存在时）
            if (list.Count == 0 && File.Exists(DbPath))
            {
                list = LoadLibrariesFromFullDb();
            }

            _index = list;
            return list;
        }

        /// <summary>
        /// 构建某个库文件的完整远程下载 URL
        /// </summary>
        public static string DownloadUrl(string fileName)
        {
            // EscapeDataString percent-encodes the UTF-8 bytes of the name. For example, "a b.db"
            // becomes "a%20b.db", and Chinese characters become %XX sequences.
            return LibsBaseUrl + Uri.EscapeDataString(fileName);
        }

        /// <summary>
        /// 判断某个清单库是否已下载到本地
        /// </summary>
        public static bool IsDownloaded(string libraryId)
        {
            // This is a linear, case-sensitive match on Id. An unknown id gives false.
            var info = LoadIndex().FirstOrDefault(x => x.Id == libraryId);
            return info != null && info.IsDownloaded;
        }

        /// <summary>
        /// 加载清单库列表（返回 index.json 的缓存结果）
        /// </summary>
        public static List<LibraryInfo> LoadLibraries()
        {
            return LoadIndex();
        }

        /// <summary>
        /// Builds the list from the combined database. A correlated subquery counts the items for
        /// each library, and the rows are ordered by province, industry and name. Every entry is
        /// marked downloaded because its rows are in this file. File, Size, Sha256 and
        /// CategoryCount are not set here.
        /// </summary>
        private static List<LibraryInfo> LoadLibrariesFromFullDb()
        {
            var list = new List<LibraryInfo>();
            // 本地 .db 用 Open() 打开（自动解密）
            using (SqliteConnection conn = Open(DbPath))
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT l.id, l.name, l.province, l.industry, l.book_name,
                                       (SELECT COUNT(*) FROM items i WHERE i.library_id = l.id) AS cnt
                                FROM libraries l ORDER BY l.province, l.industry, l.name";
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                        list.Add(new LibraryInfo
                        {
                            Id = r.GetString(0), Name = r.GetString(1),
                            Province   = r.IsDBNull(2) ? "" : r.GetString(2),
                            Industry   = r.IsDBNull(3) ? "" : r.GetString(3),
                            BookName   = r.IsDBNull(4) ? "" : r.GetString(4),
                            ItemCount   = r.GetInt64(5),
                            IsDownloaded = true
                        });
                    return list;
                }
            }
        }

        /// <summary>
        /// Uses the library's own file when the cached entry says it is downloaded and the file
        /// still exists; otherwise it uses the combined database. The callers' SQL filters by
        /// library_id either way, so the same query works against both files.
        /// </summary>
        private static SqliteConnection OpenForLibrary(string libraryId)
        {
            EnsureInit();
            List<LibraryInfo> idx = LoadIndex();
            LibraryInfo info = idx.FirstOrDefault(x => x.Id == libraryId);
            if (info != null && info.IsDownloaded && File.Exists(LocalFilePath(info.File)))
                return Open(LocalFilePath(info.File));
            return Open(DbPath);
        }

        private static SqliteConnection Open(string dbPath)
        {
            EnsureInit();
            // The whole file is decrypted in memory and written to a uniquely named temp file,
            // because SQLite needs a plain file to open.
            string path = dbPath;
            string tempFile = null;

            if (LibCrypto.IsEncrypted(dbPath))
            {
                byte[] plain = LibCrypto.DecryptFile(dbPath);
                tempFile = Path.Combine(Path.GetTempPath(), $"cadqto_{Guid.NewGuid():N}.db");
                File.WriteAllBytes(tempFile, plain);
                path = tempFile;
            }

            // Pooling is off so that disposing the connection really closes the file handle; that
            // lets the Disposed handler delete the temp copy. The read-only mode leaves the
            // library files unchanged.
            var conn = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            }.ToString());
            conn.Open();

            // 连接关闭后清理临时解密文件
            if (tempFile != null)
                conn.Disposed += (s, e) => { try { File.Delete(tempFile); } catch { } };

            // Ownership passes to the caller. The caller's using block disposes the connection,
            // and that triggers the temp-file deletion; a failed delete is ignored.
            return conn;
        }

        /// <summary>
        /// Returns a flat list of category rows, with ParentId empty for a NULL parent. Casting
        /// sort_order to REAL sorts numbers stored as text by value, so 2 comes before 10 instead
        /// of after it, and ties are ordered by name.
        /// </summary>
        public static List<CategoryNode> LoadCategories(string libraryId)
        {
            EnsureInit();
            var list = new List<CategoryNode>();
            using (SqliteConnection conn = OpenForLibrary(libraryId))
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT id, parent_id, name, section_number, node_level, sort_order
                                FROM categories WHERE library_id = $lid
                                ORDER BY CAST(sort_order AS REAL), name";
                cmd.Parameters.Add(new SqliteParameter("$lid", libraryId));
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                        list.Add(new CategoryNode
                        {
                            Id = r.GetString(0),
                            ParentId = r.IsDBNull(1) ? "" : r.GetString(1),
                            Name = r.IsDBNull(2) ? "" : r.GetString(2),
                            SectionNumber = r.IsDBNull(3) ? "" : r.GetString(3),
                            NodeLevel = r.IsDBNull(4) ? 0 : r.GetInt32(4),
                            SortOrder = r.IsDBNull(5) ? 0 : r.GetDouble(5)
                        });
                    return list;
                }
            }
        }

        /// <summary>
        /// The library's name, province and industry from the cached index are passed in as
        /// constant SELECT columns, so every row carries them at columns 13–15. Rows are ordered by
        /// project code, and the limit defaults to 1000.
        /// </summary>
        public static List<BillItem> QueryItemsByCategory(string libraryId, string categoryId, int limit = 1000)
        {
            EnsureInit();
            var list = new List<BillItem>();
            using (SqliteConnection conn = OpenForLibrary(libraryId))
            using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"SELECT i.id, i.library_id, i.category_id, i.project_code, i.project_name,
                                       i.project_feature, i.unit, i.work_desc, i.calculation_rule, i.section_number,
                                       i.factor, i.factor_type, i.factor_source,
                                       $lname, $prov, $ind
                                FROM items i
                                WHERE i.library_id = $lid AND i.category_id = $cid
                                ORDER BY i.project_code LIMIT $lim";
                cmd.Parameters.Add(new SqliteParameter("$lid", libraryId));
                cmd.Parameters.Add(new SqliteParameter("$cid", categoryId));
                cmd.Parameters.Add(new SqliteParameter("$lim", limit));
                // An id missing from the index yields empty strings for these three columns.
                LibraryInfo lib = LoadIndex().FirstOrDefault(x => x.Id == libraryId);
                cmd.Parameters.Add(new SqliteParameter("$lname", lib?.Name ?? ""));
                cmd.Parameters.Add(new SqliteParameter("$prov", lib?.Province ?? ""));
                cmd.Parameters.Add(new SqliteParameter("$ind", lib?.Industry ?? ""));
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                        list.Add(new BillItem
                        {
                            Id = Get(r, 0), LibraryId = Get(r, 1), CategoryId = Get(r, 2),
                            ProjectCode = Get(r, 3), ProjectName = Get(r, 4), ProjectFeature = Get(r, 5),
                            Unit = Get(r, 6), WorkDesc = Get(r, 7), CalculationRule = Get(r, 8),
                            SectionNumber = Get(r, 9), Factor = Get(r, 10), FactorType = Get(r, 11), FactorSource = Get(r, 12),
                            LibraryName = Get(r, 13), Province = Get(r, 14), Industry = Get(r, 15)
                        });
                    return list;
                }
            }
        }

        /// <summary>
        /// Walks the target libraries in index order, sharing one row budget of size limit across
        /// them. Libraries not on disk are skipped and only counted. A library that fails to open
        /// or query is skipped, and rows added before the failure stay in the list.
        /// </summary>
        public static List<BillItem> Search(string libraryId, string code, string keyword, int limit = 300)
        {
            EnsureInit();
            var list = new List<BillItem>();
            LastUndownloadedLibHits = 0;
            if (string.IsNullOrWhiteSpace(code) && string.IsNullOrWhiteSpace(keyword)) return list;

            List<LibraryInfo> idx = LoadIndex();
            string kw = (keyword ?? "").Trim();
            string kwLower = kw.ToLowerInvariant();

            // 收集要搜索的库列表
            List<LibraryInfo> targets = string.IsNullOrWhiteSpace(libraryId)
                ? idx
                : idx.Where(x => x.Id == libraryId).ToList();

            int remaining = limit;
            foreach (LibraryInfo lib in targets)
            {
                if (remaining <= 0) break;

                // 库名或专业册名命中 → 该库全部项目都匹配
                bool libNameMatch = !string.IsNullOrEmpty(kw)
                    && (lib.Name.ToLowerInvariant().Contains(kwLower)
                        || lib.BookName.ToLowerInvariant().Contains(kwLower));

                // 未下载的库：库名命中时计数，有结果时由 UI 提示
                string libPath = string.IsNullOrEmpty(lib.File) ? DbPath : LocalFilePath(lib.File);
                if (!lib.IsDownloaded || !File.Exists(libPath))
                {
                    if (libNameMatch) LastUndownloadedLibHits++;
                    continue;
                }

                try
                {
                    // Search opens the downloaded library file, or the combined database for a
                    // library that was loaded from it without a file of its own.
                    using (SqliteConnection conn = Open(libPath))
                    using (SqliteCommand cmd = conn.CreateCommand())
                    {
                        var conditions = new List<string> { "library_id = $lid" };
                        var pars = new List<SqliteParameter> { new SqliteParameter("$lid", lib.Id) };

                        // A code takes precedence and must match the trimmed value exactly; the
                        // keyword then filters nothing, although libNameMatch still caps the rows.
                        // In the keyword branch, % and _ typed by the user act as LIKE wildcards.
                        if (!string.IsNullOrWhiteSpace(code))
                        {
                            conditions.Add("project_code = $code");
                            pars.Add(new SqliteParameter("$code", code.Trim()));
                        }
                        else if (!libNameMatch)
                        {
                            conditions.Add("project_name LIKE $kw");
                            pars.Add(new SqliteParameter("$kw", "%" + kw + "%"));
                        }
                        // else: libNameMatch → 不按关键词过滤

                        cmd.CommandText = $@"SELECT id, library_id, category_id, project_code, project_name,
                                               project_feature, unit, work_desc, calculation_rule, section_number,
                                               factor, factor_type, factor_source
                                        FROM items WHERE {string.Join(" AND ", conditions)}
                                        ORDER BY project_code LIMIT $lim";

                        // For example, with limit 300, a first library whose name matches returns
                        // at most 50 rows, leaving 250. The next library, with no name match, can
                        // then return up to 250.
                        int libLimit = libNameMatch ? Math.Min(remaining, 50) : remaining;
                        pars.Add(new SqliteParameter("$lim", libLimit));
                        cmd.Parameters.AddRange(pars);

                        using (SqliteDataReader r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                list.Add(new BillItem
                                {
                                    Id = Get(r, 0), LibraryId = Get(r, 1), CategoryId = Get(r, 2),
                                    ProjectCode = Get(r, 3), ProjectName = Get(r, 4), ProjectFeature = Get(r, 5),
                                    Unit = Get(r, 6), WorkDesc = Get(r, 7), CalculationRule = Get(r, 8),
                                    SectionNumber = Get(r, 9), Factor = Get(r, 10), FactorType = Get(r, 11), FactorSource = Get(r, 12),
                                    LibraryName = lib.Name, Province = lib.Province, Industry = lib.Industry
                                });
                                // The SQL LIMIT already bounds each query, and this check stops
                                // reading as soon as the shared total reaches limit.
                                if (list.Count >= limit) break;
                            }
                            // The budget is recomputed from the running total, so the loop exits
                            // at the top once it reaches zero.
                            remaining = limit - list.Count;
                        }
                    }
                }
                catch { /* skip corrupted db */ }
            }

            return list;
        }

        /// <summary>
        /// 重新检测已下载状态（防止缓存索引与 AppData 实际文件不同步）
        /// </summary>
        public static void RefreshDownloadState()
        {
            // This does nothing before the index is loaded. Unlike LoadIndex, it requires a
            // non-empty File, so entries without a file name are marked not downloaded.
            if (_index == null) return;
            foreach (LibraryInfo lib in _index)
                lib.IsDownloaded = !string.IsNullOrEmpty(lib.File) && File.Exists(LocalFilePath(lib.File));
        }

        /// <summary>
        /// Turns NULL into an empty string so that BillItem fields are never null from this path.
        /// </summary>
        private static string Get(SqliteDataReader reader, int i)
        {
            return reader.IsDBNull(i) ? "" : reader.GetString(i);
        }
    }
}
