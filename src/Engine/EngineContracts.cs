using System.Collections.Generic;

namespace VaultKeeper.Engine
{
    // 引擎向界面（或自检）汇报的回调：日志、错误、进度。
    public interface IEngineSink
    {
        void Log(string text);
        void Error(string text);
        void Progress(string phase, int percent, string detail);
    }

    // 迁移引擎：界面只通过这个接口调用（见 VaultEngine「IVaultEngine 成员」）。
    public interface IVaultEngine
    {
        bool IsVeraCryptInstalled { get; }
        string VeraCryptDir { get; }
        List<ScanItem> Scan(string path, IEngineSink sink);
        long GetFreeBytes(string driveOrPath);
        bool Migrate(ContainerSpec spec, string password, IEngineSink sink);
        char Mount(ContainerSpec spec, string password, IEngineSink sink);
        bool VerifyOnly(ContainerSpec spec, string password, IEngineSink sink);
        void UnmountAll(IEngineSink sink);
    }

    // 一键开关安装器（计划任务 + 桌面快捷方式）。
    public interface IShortcutInstaller
    {
        bool Install(string exePath, string configPath, IEngineSink sink);
        bool InstallNamed(string exePath, string configPath, string shortcutName, IEngineSink sink);
    }

    /// <summary>
    /// One entry of a scan: a file, or a folder whose Bytes and Files cover its whole subtree.
    /// </summary>
    public class ScanItem
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public bool IsDir { get; set; }
        public long Bytes { get; set; }
        public int Files { get; set; }
    }

    /// <summary>
    /// One planned container. It is saved to the config as JSON (JavaScriptSerializer), so every
    /// member is a public read/write property. The password is never part of it.
    /// </summary>
    public class ContainerSpec
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string ContainerPath { get; set; }
        public long SizeBytes { get; set; }
        // 容器内的目标文件夹（相对路径）。
        public string DestFolder { get; set; }
        public List<string> Sources { get; set; }
        public bool DeleteSource { get; set; }
    }
}
