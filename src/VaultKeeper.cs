/*
 * Shared helpers: a size formatter, a static holder for services set at startup, and a JSON store
 * for the list of container specs. Load and Save take the path as an argument, so the caller
 * chooses between DefaultPath and AppServices.ConfigPath.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using VaultKeeper.Engine;

namespace VaultKeeper
{
    // 统一的大小显示（"1.5 GB"）：引擎、自检和各窗口共用这一份。
    public static class Format
    {
        private const double GB = 1024.0 * 1024.0 * 1024.0;
        private const long MB = 1048576L;

        /// <summary>
        /// Units are tested largest first, so each value gets the biggest unit it reaches, with one
        /// decimal. For example, 1610612736 bytes divided by 1073741824 gives "1.5 GB". Zero and
        /// negative values fall through to plain bytes, such as "-5 B".
        /// </summary>
        public static string Size(long bytes)
        {
            if (bytes >= 1099511627776L)
            {
                double tb = bytes / 1099511627776.0;
                return tb.ToString("0.0", CultureInfo.InvariantCulture) + " TB";
            }
            if (bytes >= 1073741824L)
            {
                double gb = bytes / GB;
                return gb.ToString("0.0", CultureInfo.InvariantCulture) + " GB";
            }
            if (bytes >= MB)
            {
                double mb = (double)bytes / MB;
                return mb.ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            }
            if (bytes >= 1024L)
            {
                double kb = bytes / 1024.0;
                return kb.ToString("0.0", CultureInfo.InvariantCulture) + " KB";
            }
            return bytes.ToString(CultureInfo.InvariantCulture) + " B";
        }
    }

    // 程序启动时放进来的共享服务（见 Program.Main）。
    public static class AppServices
    {
        public static IVaultEngine Engine { get; set; }
        public static IShortcutInstaller Shortcuts { get; set; }
        public static string ConfigPath { get; set; }
    }

    // 保险箱配置：UTF-8 JSON（不含口令）。
    public static class ConfigStore
    {
        // %APPDATA%\VaultKeeper\vaults.json
        public static string DefaultPath
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(Path.Combine(appData, "VaultKeeper"), "vaults.json");
            }
        }

        // 没有配置文件时返回空列表。
        public static List<ContainerSpec> Load(string path)
        {
            if (!File.Exists(path)) return new List<ContainerSpec>();
            string json = File.ReadAllText(path, Encoding.UTF8);
            // Malformed JSON throws from Deserialize and is not caught here.
            List<ContainerSpec> specs = new JavaScriptSerializer().Deserialize<List<ContainerSpec>>(json);
            // A file holding JSON null deserializes to null, so callers still get an empty list.
            return specs ?? new List<ContainerSpec>();
        }

        public static void Save(string path, List<ContainerSpec> specs)
        {
            string dir = Path.GetDirectoryName(path);
            // A bare file name has an empty directory part, so no folder is created and the file
            // is written relative to the current directory.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Overwrites any existing file, and UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(specs), new UTF8Encoding(false));
        }
    }
}
