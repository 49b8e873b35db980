using System.Text.Json.Serialization;

namespace VelteRix.Prototype.Services
{
    /// <summary>快捷键启动目标的种类（按数值存进 prirenor_quickkeys.json）。</summary>
    public enum QuickKeyTargetType
    {
        Application,
        Folder,
        Url,
        Command,
        BrowserWebsite,
        File,
        Empty
    }

    /// <summary>快捷键槽位的当前状态（RefreshKeyStatus / RegisterAllHotKeys 计算得出）。</summary>
    public enum QuickKeyStatus
    {
        Normal,
        Unassigned,
        Conflicted,
        TargetMissing,
        RegisterFailed
    }

    /// <summary>
    /// 一个快捷键槽位：固定位 Alt+1..9 的 Position 为 1..9，游离项为 -1、-2…；
    /// QuickDirectSlot 为闪切栏位（0 = 未绑定）。整表序列化到 prirenor_quickkeys.json。
    /// </summary>
    public class QuickKeyItem
    {
        public int Position { get; set; }
        public string KeyLabel { get; set; } = "";
        public uint Modifiers { get; set; }
        public uint VirtualKey { get; set; }
        public string DisplayName { get; set; } = "";
        public string TargetPath { get; set; } = "";
        public QuickKeyTargetType TargetType { get; set; }
        public string CustomArgs { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public int QuickDirectSlot { get; set; }

        // ---- 网站直达（BrowserWebsite）----
        public string BrowserProfile { get; set; } = "";
        public string WebsiteUrl { get; set; } = "";
        public bool IgnoreMissingProfile { get; set; }
        public bool EnableCdp { get; set; }
        public int CdpPort { get; set; } = 9222;
        public string CdpUserDataDir { get; set; } = "";

        // ---- 运行时状态（注册热键时重算，不存盘）----
        [JsonIgnore] public int HotkeyId { get; set; }
        [JsonIgnore] public QuickKeyStatus Status { get; set; }
        [JsonIgnore] public string StatusMessage { get; set; } = "";

        /// <summary>槽位标识：各项的 Position 互不相同，即以 Position 作 Id。</summary>
        [JsonIgnore] public int Id => Position;

        /// <summary>启动参数的另一个叫法，与 CustomArgs 同一个值。</summary>
        [JsonIgnore]
        public string TargetArguments
        {
            get => CustomArgs;
            set => CustomArgs = value;
        }
    }
}
