/*
 * Finds the program's install directory through the registry and reads Config\Power.ini with the
 * windows-1251 encoding. The file's lines are split into database records, each of which starts at
 * a line beginning "[{". proceed_base_record fills a DBInfo from each record and loads that
 * database's settings text from the Databases folder. Only records with a supported CLSID are
 * returned. The static configDir, ini_file_path and cached ini lines are shared with the instance
 * methods, which rewrite Power.ini through IniFile and then reload the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.IO;
using System.Text.RegularExpressions;

using PowerCommon;
    
namespace PowerHttpServer {
    public class DBInfo {

        /// <summary>
        /// An index of -1 means the matching ini line has not been found. proceed_base_record
        /// replaces it with the line's position in the cached file.
        /// </summary>
        public DBInfo() {
            this.id = "";
            this.lastLogin = "Administrator";
            this.Name = "БД без имени";
            this.lastPass = "";
            this.settings = "";
            this.clsid = "";

            this.lastLogin_str_index = -1;
            this._Name_str_index = -1;
            this.Pass_str_index = -1;

        }

        /// <summary>
        /// Reads the default value of HKCR\CLSID\&lt;CLSID&gt;\ProgId. The CLSID must be registered
        /// with a ProgId subkey, since no step checks for a missing key.
        /// </summary>
        public static string get_com_object_name_by_CLSID(string CLSID) {
            RegistryKey mainKey = Registry.ClassesRoot.OpenSubKey("CLSID");
            RegistryKey cls_k = mainKey.OpenSubKey(CLSID);
            RegistryKey progId_k = cls_k.OpenSubKey("ProgId");
            string progId = progId_k.GetValue("").ToString();

            return progId;
        }

        public static object get_com_object_by_CLSID(string CLSID) {
            // new Guid throws on a malformed string, and the COM class is created without a cast
            // to any interface.
            return Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid(CLSID)));
        }

        
        /// <summary>
        /// These indexes are keys from get_bases_records, so they point into the cached ini lines.
        /// </summary>
        private int _lastLogin_str_index;
        public int lastLogin_str_index {
            get { return _lastLogin_str_index; }
            set { _lastLogin_str_index = value; }
        }

        public int Name_str_index {
            get { return this._Name_str_index; }
        }

        public static string ini_file_path { get; set; }
        /// <summary>
        /// Holds the lines read from Power.ini. Save_in_ini and Remove_in_ini parse this cache
        /// rather than the file, and then replace it with a fresh read.
        /// </summary>
        private static List<string> _ini_source;
        public static List<string> ini_source {
            get { return _ini_source; }
        }

        private string _id;
        public string id {
            get { return this._id; }
            set { this._id = value; }
        }
        private string _name;

        public string Name {
            get { return _name; }
            set { _name = value; }
        }

        private string _lastLogin;

        public string lastLogin {
            get { return _lastLogin; }
            set { _lastLogin = value; }
        }

        private string _lastPass;
        public string lastPass {
            get { return this._lastPass; }
            set { this._lastPass = value; }
        }

        private string _settings;
        public string settings {
            get { return this._settings; }
            set { this._settings = value; }
        }

        private string _clsid;
        public string clsid {
            get { return this._clsid; }
            set { this._clsid = value; }
        }

        protected int _Name_str_index;
        private int Pass_str_index;
        private static string configDir;
        /// <summary>
        /// Returns an empty array after showing a message on any failure, or when no entry has a
        /// supported CLSID. It also sets configDir and ini_file_path, which Save_Settings, Save_in_ini and
        /// Remove_in_ini read, so it has to run first.
        /// </summary>
        public static DBInfo[] enumAvalDBs() {

            List<DBInfo> infos = new List<DBInfo>();

            string toolspath = get_install_dir_path();
            if (string.Equals(toolspath, "") || !Directory.Exists(toolspath)) {
                MessageBox.Show("Путь директории инсталяции программы \"Энергоресурсы\" не получен \n или директории не существует.",
                    "Ошибка!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return new DBInfo[0];
            }
            configDir = toolspath + "Config\\";
            if(!Directory.Exists(configDir)) {
                MessageBox.Show("Не найдена директория Config программы \"Энергоресурсы\"!",
                    "Ошибка!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return new DBInfo[0];
            }

            string f_name=configDir+"Power.ini";
            if(!File.Exists(f_name)) {
                MessageBox.Show("Не найден файл Power.ini!",
                    "Ошибка!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return new DBInfo[0];
            }
            ini_file_path = f_name;
            List<string> ini_source = open_file_as_text(f_name);
            _ini_source = ini_source;

            if(ini_source==null) {
                MessageBox.Show("Ошибка при чтении файла Power.ini!",
                    "Ошибка!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return new DBInfo[0];
            }
            List<SortedList<int, string>> bases = get_bases_records(ini_source);
            if(bases==null) {
                MessageBox.Show("Ошибка при обработке записей о базах данных!",
                    "Ошибка!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return new DBInfo[0];
            }
            for(int i=0; i<bases.Count; i++) {
                SortedList<int, string> base_rec = bases[i];
                DBInfo rec = new DBInfo();
                proceed_base_record(base_rec, ref rec, configDir);
                // Only entries whose CLSID is in ExtDBClsId are listed; an entry with an empty or
                // malformed CLSID is skipped.
                Guid rec_clsid;
                // The same DBInfo is added only once per record, so two records with the same id
                // give two entries.
                if(Guid.TryParse(rec.clsid, out rec_clsid) && Enumerable.Contains(MSSQLDrvDotNet.StorageNet.ExtDBClsId,rec_clsid)) infos.Add(rec);
                }
            if(infos.Count==0) return new DBInfo[0];
            DBInfo[] mass =new DBInfo[infos.Count];
            for(int i=0 ; i<infos.Count ;i++) {
                mass[i]=infos[i];
                }
            return mass;        
            }

        private static List<string> open_file_as_text(string file_path) {
            // A missing file yields an empty list instead of null.
            if(!File.Exists(file_path)) return new List<string>();
            
            string[] mass =File.ReadAllLines( file_path , 
                Encoding.GetEncoding("windows-1251"));
            List<string> source =new List<string>();
            source.InsertRange(0,mass);
            return source;
            }

        private static List<SortedList<int, string>> get_bases_records(List<string> source ) {
            if(source == null) return new List<SortedList<int, string>>();
            List<SortedList<int, string>> bases = new List<SortedList<int, string>>();
            int i=0;
            while(i<source.Count) {
                string s = source[i];
                if(Regex.Match(s, @"^\[\{").Success) {
                    SortedList<int, string> base_rec = new SortedList<int, string>();
                    base_rec.Add(i, s);
                    i++; s = source[i];
                    // A record ends only at a line that begins with "{" or "[{". Lines of any
                    // other section that follows are gathered into the record too.
                    while(!Regex.Match(s, @"^(\[)?\{").Success) {
                        if(!string.Equals(s, "")) base_rec.Add(i, s);
                        i++;
                        if(i > source.Count-1){
                            break;
                            }
                        s = source[i];
                    }
                    bases.Add(base_rec);
                    // Stepping back lets the outer i++ land on the line that ended the record, so
                    // a following "[{" header is examined again.
                    i--;
                }
                i++;
            }
            return bases;
        }

        /// <summary>
        /// Lines are tested in this order: header, Name_Database, CLSID, LAST_USER_LOGIN,
        /// LAST_USER_PASS. Matching ignores case. A later line with the same key overwrites an
        /// earlier one, and lines that match nothing are ignored.
        /// </summary>
        private static void proceed_base_record(SortedList<int, string> br, ref DBInfo rec, string confDir) {

            for(int i=0 ; i<br.Count; i++) {
                string s =br.Values[i];
                Match match = Regex.Match(s, @"(^\[\{)(?<base>(.+))(\}\]$)", RegexOptions.IgnoreCase);
                
                if(match.Success) {
                    // The header regex removes the "[{" and "}]" around the id, so the braces are
                    // put back here. A header "[{X}]" gives the id "{X}", which is also the name
                    // of the settings file.
                    rec.id = "{"+match.Groups["base"].ToString()+"}";
                    rec.settings = open_file_as_string(confDir+"\\Databases\\" +rec.id);

                    }
                else {
                    match = Regex.Match(s, @"(\bName_Database=)(?<name>(.*$))",RegexOptions.IgnoreCase);
                    if(match.Success){

                        rec.Name = match.Groups["name"].ToString();
                        rec._Name_str_index = br.Keys[i];
                        }
                    else {
                        match = Regex.Match(s, @"(\bCLSID=)(?<CLSID>(.*$))",  RegexOptions.IgnoreCase);
                        if(match.Success) {
                            string cls = match.Groups["CLSID"].ToString();
                            // Only the CLSID value is trimmed, because Guid.TryParse in
                            // enumAvalDBs has to parse it. Name and login values are kept with
                            // their spaces.
                            cls=Regex.Replace(cls , @"(^\s+)|(\s+$)","");
                            rec.clsid = cls;
                            }
                        else {
                            match = Regex.Match(s, @"(\bLAST_USER_LOGIN=)(?<lul>(.*$))", RegexOptions.IgnoreCase);
                            if(match.Success) {
                                rec.lastLogin = match.Groups["lul"].ToString();
                                rec.lastLogin_str_index=br.Keys[i];
                                }
                            else {
                                match = Regex.Match(s, @"(\bLAST_USER_PASS=)(?<lPass>(.*$))", RegexOptions.IgnoreCase);
                                if(match.Success) {
                                    rec.lastPass = match.Groups["lPass"].ToString();
                                    }
                                }
                            }
                        }
                    }
                
                }
            }

        private static string open_file_as_string(string  file_path) {
            // A database without a settings file gets empty settings.
            if(!File.Exists(file_path)) return "";
            string f;
            
            f=File.ReadAllText( file_path , 
                Encoding.GetEncoding("windows-1251"));

            return f;
            }

        public static string get_install_dir_path() {
            // Returns "" when the key is absent, and enumAvalDBs treats that as a failure.
            RegistryKey power_key = Registry.LocalMachine.OpenSubKey("Software\\НТЦ Zendevio\\Энергоресурсы");
            
            string toolspath="";
            if(power_key!=null) {
                toolspath = power_key.GetValue("InstallDir").ToString();
                // A trailing separator is added so paths can be appended. "C:\Tools" becomes
                // "C:\Tools\", while "C:\Tools/" is left unchanged.
                if(!Regex.Match(toolspath,@"[\\\/]$").Success) toolspath+="\\";
                power_key.Close();
                }
            return toolspath;
            }

        /// <summary>
        /// Writes settings to the file named by id. Any exception, including a missing configDir or
        /// id, becomes a false result.
        /// </summary>
        public Boolean Save_Settings() {
            try {
                if(!Directory.Exists(configDir+"\\DATABASES\\")) Directory.CreateDirectory(configDir+"\\DATABASES\\");
                File.WriteAllText(configDir+"\\DATABASES\\"+id , settings ,Encoding.GetEncoding("windows-1251"));
                }
            catch {
                return false;
                }
            return true;
            }

        /// <summary>
        /// Power.ini is rebuilt from the cached lines joined with CRLF, so edits made to the file
        /// since the last read are overwritten.
        /// </summary>
        public Boolean Save_in_ini() {
            if(ini_source==null || string.IsNullOrEmpty(ini_file_path) || string.IsNullOrEmpty(clsid)) return false;
            IniFile iniFile = new IniFile();
            iniFile.Load(string.Join("\r\n",ini_source.ToArray()));
            // Format "B" produces the braced form, which matches the "[{...}]" headers that
            // proceed_base_record reads back.
            if(string.IsNullOrEmpty(id)) id = Guid.NewGuid().ToString("B");

            // A missing section means a new database. Its settings file is written first, and if
            // that fails the ini file is left untouched.
            IniFile.IniSection ini_baseSect = iniFile.GetSection(id);
            if(ini_baseSect == null) {
                if(!Save_Settings()) return false;
                ini_baseSect = iniFile.GetSection("Databases");
                // The id is added as a key of the Databases section, unless it is already there.
                IniFile.IniSection.IniKey key = ini_baseSect.GetKey(id) ?? ini_baseSect.AddKey(id);

                ini_baseSect = iniFile.AddSection(id);
                key = ini_baseSect.AddKey("Name_Database");
                key.Value = Name;
                key = ini_baseSect.AddKey("CLSID");
                key.Value = clsid;
                key = ini_baseSect.AddKey("LAST_USER_LOGIN");
                key.Value = lastLogin;

                }
            else {
                // For an existing database only the name and login are updated. The CLSID and the
                // settings file are not rewritten, and no password is stored in either branch.
                IniFile.IniSection.IniKey key = ini_baseSect.GetKey("Name_Database")?? ini_baseSect.AddKey("Name_Database");
                key.Value = Name;
                key = ini_baseSect.GetKey("LAST_USER_LOGIN") ?? ini_baseSect.AddKey("LAST_USER_LOGIN");
                key.Value = lastLogin;
                }
            
            iniFile.Save(ini_file_path); 
            // The cache is reloaded so the next save or remove starts from what was just written.
            _ini_source = open_file_as_text(ini_file_path);
            return true;
            }

        /// <summary>
        /// An empty id or a missing section returns false before anything is changed on disk.
        /// </summary>
        public Boolean Remove_in_ini() {
            if(ini_source==null || string.IsNullOrEmpty(ini_file_path) || string.IsNullOrEmpty(clsid)) return false;
            IniFile iniFile = new IniFile();
            iniFile.Load(string.Join("\r\n" , ini_source.ToArray()));
            if(string.IsNullOrEmpty(id)) return false;
            
            IniFile.IniSection ini_baseSect =iniFile.GetSection(id);
            if(ini_baseSect==null) return false;
            iniFile.RemoveSection( ini_baseSect);

            ini_baseSect = iniFile.GetSection("Databases");
            IniFile.IniSection.IniKey key = ini_baseSect.GetKey(id);
            if(key!=null) ini_baseSect.RemoveKey(key);
            // File.Delete does not throw when the file is already gone, so a database without
            // settings can still be removed.
            File.Delete(configDir+"\\DATABASES\\"+id);
            iniFile.Save(ini_file_path);
            _ini_source = open_file_as_text(ini_file_path);

            return true;
            }

        public override string ToString() {
            // The object's text is its database name, which may be null before a name is set.
            return _name;
            }

        public static IPowerDataStorage Connect2DBObj(string clsid) {
            // Returns null either after the error message, when creation fails, or silently, when
            // the created object does not implement IPowerDataStorage.
            try { return Activator.CreateInstance( Type.GetTypeFromCLSID(new Guid(clsid))) as IPowerDataStorage;}
            catch {
                MessageBox.Show("Ошибка при создании COM объекта!" , "Ошибка!",MessageBoxButtons.OK ,MessageBoxIcon.Error );
                return null;}
        }
    }
}
