/*
 * Routes quick-key card actions to the shared hotkey manager, which holds the item list, the saved
 * config and the hotkey registrations. Every method works synchronously and returns an already
 * completed task, so awaiting it adds no delay.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace VelteRix.Prototype.Services
{
    /// <summary>
    /// 快捷操作中心卡片用的入口：按槽位名运行、运行 / 改存 / 删除某一项。
    /// 数据和热键都在 <see cref="PrireNorHotKeyManager"/> 里，这里只做转接。
    /// </summary>
    public sealed class QuickKeyManager
    {
        /// <summary>
        /// The private constructor keeps this the only instance.
        /// </summary>
        public static QuickKeyManager Instance { get; } = new();

        private QuickKeyManager() { }

        /// <summary>按槽位名运行，和按下热键一样。先按 KeyLabel 找；找不到而名字是 Alt+N，就运行固定位 N。</summary>
        public Task TriggerSlotAsync(string slotLabel)
        {
            // Spaces are stripped on both sides and the comparison ignores case, so "Alt + 3" and
            // "alt+3" match the same label.
            string label = (slotLabel ?? "").Replace(" ", "");
            var item = PrireNorHotKeyManager.Items.FirstOrDefault(x => string.Equals((x.KeyLabel ?? "").Replace(" ", ""), label, StringComparison.OrdinalIgnoreCase));
            // Fallback by position: "Alt+12" looks up position 12. A suffix that is not an
            // integer, such as "Alt+Q", skips the fallback and nothing runs.
            if (item == null && label.StartsWith("Alt+", StringComparison.OrdinalIgnoreCase) && int.TryParse(label.Substring(4), out int position))
                item = PrireNorHotKeyManager.Items.FirstOrDefault(x => x.Position == position);
            if (item != null) PrireNorHotKeyManager.ExecuteQuickKey(item);
            return Task.CompletedTask;
        }

        public Task ExecuteAsync(QuickKeyItem item)
        {
            PrireNorHotKeyManager.ExecuteQuickKey(item);
            return Task.CompletedTask;
        }

        /// <summary>
        /// 卡片上直接改过的项写回配置并重新注册热键。本地目标（应用 / 文件夹 / 文件）和带 folder://
        /// 前缀的按路径重定类型，网址、命令、网站直达的类型由它们的编辑器定，不动；名字空着就用文件名。
        /// </summary>
        public Task UpdateItemAsync(QuickKeyItem item)
        {
            // Empty counts as local, so a newly filled blank slot gets its type worked out from
            // the path.
            bool localKind = item.TargetType is QuickKeyTargetType.Application or QuickKeyTargetType.Folder or QuickKeyTargetType.File or QuickKeyTargetType.Empty;
            if (localKind || (item.TargetPath ?? "").StartsWith("folder://", StringComparison.OrdinalIgnoreCase))
                (item.TargetPath, item.TargetType) = PrireNorHotKeyManager.ParseQuickTarget(item.TargetPath ?? "");
            if (string.IsNullOrWhiteSpace(item.DisplayName))
                item.DisplayName = System.IO.Path.GetFileNameWithoutExtension(item.TargetPath);
            // Saving an item from the card always turns it on.
            item.Enabled = true;
            // The config is saved before the hotkeys are registered again, so the edit is already
            // written if registration then fails.
            PrireNorHotKeyManager.SaveConfig();
            PrireNorHotKeyManager.RegisterAllHotKeys();
            return Task.CompletedTask;
        }

        /// <summary>删掉一项（Id 即 Position）：游离项移除，固定位清空。</summary>
        public Task UnregisterAsync(int id)
        {
            PrireNorHotKeyManager.ClearSlot(id);
            return Task.CompletedTask;
        }
    }
}
