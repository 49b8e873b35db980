/*
 * Runs two-way sync between an external task provider and local tagged to-do items, using a
 * persisted map from local id to external id plus a snapshot of the last agreed title, due time
 * and completion. ScanLocal is a cheap check that stamps when a mapped item first changed locally,
 * and SyncOnceAsync does the real work. SyncOnceAsync pulls every remote task, then processes
 * mapped pairs field by field, then imports or relinks unmapped remote tasks, then creates remote
 * tasks for new local ones. The LocalChangedMs stamp written by ScanLocal is what decides
 * conflicts in the next sync, so ScanLocal should run between a local edit and the sync. SelfTest
 * drives the whole flow against in-memory fakes.
 */
using System.Text;
using VelteRix.Prototype.Storage;
using VelteRix.Prototype.UI.Notes;

/// <summary>外部任务服务⇄本地带标签待办的双向同步。
/// 要回写所以要记住两边的对应关系（映射）。
/// 两边都改了同一字段时，后写的赢，并记日志。</summary>
namespace VelteRix.Prototype.Services.ExternalTodo
{
    /// <summary>
    /// Not reentrant: _running makes a second concurrent SyncOnceAsync return null instead of
    /// overlapping.
    /// </summary>
    internal sealed class ExternalTodoSync
    {
        /// <summary>
        /// Supplies the remote tasks, the tag that marks local items as belonging to this provider,
        /// and the display and log names.
        /// </summary>
        private readonly IExternalTodoProvider _p;
        private readonly ILocalTodoStore _store;
        /// <summary>
        /// Holds the mapping snapshot; only SyncOnceAsync and ScanLocal load and save it.
        /// </summary>
        private readonly IExtMapStore _maps;
        /// <summary>
        /// Clock in Unix milliseconds, injectable so tests can order local edits against remote
        /// UpdatedAtMs values.
        /// </summary>
        private readonly Func<long> _nowMs;
        /// <summary>
        /// Set for the whole SyncOnceAsync call and cleared in its finally block.
        /// </summary>
        private bool _running;

        public ExternalTodoSync(IExternalTodoProvider p, ILocalTodoStore store, IExtMapStore maps, Func<long>? nowMs = null)
        {
            _p = p; _store = store; _maps = maps;
            // Defaults to the real UTC clock when no test clock is given.
            _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }

        /// <summary>
        /// Set only on a successful round, in local time.
        /// </summary>
        public DateTime? LastSyncAt { get; private set; }
        /// <summary>
        /// Holds only an exception type name, and is cleared by the next successful round.
        /// </summary>
        public string? LastError { get; private set; }

        // 相差不到一分钟即视为相同
        private static bool SameDue(DateTime? a, DateTime? b)
            => a.HasValue == b.HasValue && (!a.HasValue || Math.Abs((a!.Value - b!.Value).TotalMinutes) < 1);

        /// <summary>
        /// Compares the local item with the mapped snapshot and returns one flag per field that
        /// differs. A null local title counts as empty, so it matches a snapshot title of "".
        /// </summary>
        private ExtField LocalDiff(TileCustomItem it, ExtMapEntry e)
        {
            var f = ExtField.None;
            if ((it.Title ?? "") != e.Title) f |= ExtField.Title;
            if (!SameDue(it.ReminderTime, e.Due)) f |= ExtField.Due;
            if (it.IsCompleted != e.Completed) f |= ExtField.Completed;
            return f;
        }

        /// <summary>
        /// Takes the remote due time already converted by LocalDueOf, so an all-day task is
        /// compared at its 09:00 local form rather than its raw value.
        /// </summary>
        private static ExtField RemoteDiff(ExtTask r, ExtMapEntry e, DateTime? remoteLocalDue)
        {
            var f = ExtField.None;
            if (r.Title != e.Title) f |= ExtField.Title;
            if (!SameDue(remoteLocalDue, e.Due)) f |= ExtField.Due;
            if (r.Completed != e.Completed) f |= ExtField.Completed;
            return f;
        }

        /// <summary>
        /// All-day tasks become 09:00 on their date: a due of day+2 at any time gives day+2 09:00.
        /// Timed dues pass through unchanged, and a missing due stays null.
        /// </summary>
        internal static DateTime? LocalDueOf(ExtTask r)
            => r.Due is { } d ? (r.AllDay ? d.Date.AddHours(9) : d) : (DateTime?)null;

        /// <summary>扫描整条映射有没有本地改动（出箱标记用）。只标记，真正推送在同步里做。</summary>
        public bool ScanLocal()
        {
            var map = _maps.Load();
            // Before the first sync there is no trusted snapshot, so nothing is reported as
            // changed.
            if (!map.FirstSyncDone) return false;
            var any = false;
            var dirty = false;
            var nowMs = _nowMs();
            // Reports work when a mapped local item is gone or differs from its snapshot.
            foreach (var (localId, e) in map.Items)
            {
                var it = _store.Find(localId);
                if (it == null) { any = true; continue; } // 本地删了，下一轮解除对应
                var d = LocalDiff(it, e);
                if (d == ExtField.None) continue;
                any = true;
                // Stamps only once: a second scan after more edits keeps the earlier time, and
                // SyncOnceAsync resets it to 0.
                if (e.LocalChangedMs == 0) { e.LocalChangedMs = nowMs; dirty = true; }
            }
            // 本地新建的带标签任务（id 不在映射里）
            if (!any && _store.All().Any(i => IsPushableNew(i, map))) any = true;
            // Saves only when a stamp was written; a scan that finds only deletions or new items
            // leaves the map file untouched.
            if (dirty) _maps.Save(map);
            return any;
        }

        // 出箱资格：带这个标签、不在映射里、不是事件、未完成、不重复、标题不空
        private bool IsPushableNew(TileCustomItem i, ExtMap map)
            => i.Tag == _p.Tag && !map.Items.ContainsKey(i.Id)
               && !i.IsEvent() && !i.IsCompleted && string.IsNullOrEmpty(i.RepeatRule) && !string.IsNullOrWhiteSpace(i.Title);

        /// <summary>
        /// Returns null when already running or when the provider is disconnected. Otherwise it
        /// returns counters for the round. Cancellation and other failures propagate to the caller.
        /// </summary>
        public async Task<ExtSyncResult?> SyncOnceAsync(CancellationToken ct)
        {
            // The check and set of _running are not atomic, so this guard covers overlapping calls
            // on one context, such as a timer firing during an await.
            if (_running || !_p.Connected) return null;
            _running = true;
            var res = new ExtSyncResult();
            try
            {
                var remote = await _p.PullAsync(ct);
                res.Pulled = remote.Count;
                var map = _maps.Load();
                var first = !map.FirstSyncDone;
                res.FirstSync = first;
                // If the pull returns a duplicate id, the last task with that id wins.
                var byExt = new Dictionary<string, ExtTask>();
                foreach (var r in remote) byExt[r.Id] = r;
                // Captured before any stage changes the map, so it lists the external ids that
                // were mapped at the start of the round.
                var mappedExt = new HashSet<string>(map.Items.Values.Select(v => v.ExtId));

                // 防呆：一轮要改超过 20 条先备份
                var risk = remote.Count(r => !mappedExt.Contains(r.Id) && !r.Completed)
                    + map.Items.Count(kv => byExt.TryGetValue(kv.Value.ExtId, out var r2) && r2.UpdatedAtMs > kv.Value.RemoteUpdatedMs);
                // The risk count is new incomplete remote tasks plus mapped tasks whose remote
                // stamp moved past the recorded one. With 21 new remote tasks the count is 21,
                // which is over 20, so a backup is taken before anything is written.
                if (risk > 20) _store.Backup();

                // —— 映射内逐条同步 ——
                foreach (var (localId, e) in map.Items.ToList())
                {
                    // Iterates a copy because entries are removed inside the loop.
                    ct.ThrowIfCancellationRequested();
                    var local = _store.Find(localId);
                    if (local == null)
                    {
                        // Only the link is dropped: the remote task is left as is, and the user is
                        // told it still exists there.
                        map.Items.Remove(localId);
                        res.LocalDeletedUnlinked++;
                        _store.Notify("已从天才猫删除，" + _p.Name + "里还在");
                        continue;
                    }
                    if (!byExt.TryGetValue(e.ExtId, out var rr))
                    {
                        // 拉回来的列表里没有，单独查一次确认是否已删
                        rr = await _p.GetAsync(e.ExtId, ct);
                        // The pull can omit a task that still exists, so deletion is confirmed
                        // with a direct lookup before the local item is deleted.
                        if (rr == null) { _store.Delete(localId); map.Items.Remove(localId); res.RemoteDeleted++; continue; }
                    }
                    var remoteDue = LocalDueOf(rr);
                    var locDiff = LocalDiff(local, e);
                    // Remote changes count only when the remote stamp is newer than the recorded
                    // one. This keeps the remote side's echo of our own earlier push from looking
                    // like a fresh edit.
                    var remDiff = rr.UpdatedAtMs > e.RemoteUpdatedMs ? RemoteDiff(rr, e, remoteDue) : ExtField.None;

                    var repeating = !string.IsNullOrEmpty(local.RepeatRule);
                    // 首次：不认本地改动，以远端为准
                    if (first) locDiff = ExtField.None;

                    var toLocal = ExtField.None;
                    var toRemote = ExtField.None;
                    foreach (var f in new[] { ExtField.Title, ExtField.Due, ExtField.Completed })
                    {
                        // Per field: a change on one side only flows to the other side, and a
                        // change on both sides is a conflict.
                        var l = locDiff.HasFlag(f);
                        var r = remDiff.HasFlag(f);
                        if (r && !l) toLocal |= f;
                        else if (l && !r) toRemote |= f;
                        else if (l && r)
                        {
                            // 冲突：后写的赢，记日志
                            var localAt = e.LocalChangedMs > 0 ? e.LocalChangedMs : _nowMs();
                            // If no scan stamped the local change, the current time is used, so
                            // the local side wins unless the remote stamp is later than now. In
                            // the self-test, a local stamp of 1 loses to a remote stamp near 1000,
                            // and a local stamp of 10,000,000 wins.
                            if (rr.UpdatedAtMs > localAt) toLocal |= f; else toRemote |= f;
                            res.Conflicts++;
                            NoteStore.Log($"ext conflict {_p.Key} field={f} winner={(rr.UpdatedAtMs > localAt ? "remote" : "local")}");
                        }
                    }
                    // Cleared after the merge, so conflicts are still counted and remote changes
                    // still apply. The snapshot below then takes the local values, so the skipped
                    // local edit is not reported again.
                    if (repeating) toRemote = ExtField.None; // 重复的不推

                    if (toLocal != ExtField.None)
                    {
                        if (toLocal.HasFlag(ExtField.Title)) local.Title = rr.Title;
                        if (toLocal.HasFlag(ExtField.Due))
                        {
                            local.ReminderTime = remoteDue;
                            // All-day dues get no reminder. LastRemindedAt is cleared so the new
                            // time can fire.
                            local.ReminderEnabled = remoteDue.HasValue && !rr.AllDay;
                            local.LastRemindedAt = null;
                        }
                        if (toLocal.HasFlag(ExtField.Completed))
                        {
                            local.IsCompleted = rr.Completed;
                            // Uses the remote completion time if there is one, otherwise the
                            // current local time; unchecking clears it.
                            local.CompletedAt = rr.Completed ? (rr.CompletedAt ?? DateTime.Now) : null;
                        }
                        _store.Save(local);
                        res.AppliedRemote++;
                    }
                    // Never moves the recorded stamp backwards, even if GetAsync or the pull
                    // returns an older one.
                    var remoteUpdated = Math.Max(e.RemoteUpdatedMs, rr.UpdatedAtMs);
                    if (toRemote != ExtField.None)
                    {
                        // Sends every field, but the toRemote mask tells the provider which ones
                        // to apply. AllDay is always false because local items hold a concrete
                        // time.
                        var back = new ExtTask { Id = e.ExtId, Title = local.Title ?? "", Due = local.ReminderTime, AllDay = false, Completed = local.IsCompleted, CompletedAt = local.CompletedAt };
                        var after = await _p.UpdateAsync(back, toRemote, ct);
                        // Records the stamp returned by our own update, so the next round does not
                        // treat it as a remote change.
                        remoteUpdated = Math.Max(remoteUpdated, after.UpdatedAtMs);
                        res.Pushed++;
                    }
                    // 映射永远记核实过的远端版本
                    e.Title = local.Title ?? ""; e.Due = local.ReminderTime; e.Completed = local.IsCompleted;
                    // Clearing LocalChangedMs pairs with ScanLocal's stamp-once rule: the next
                    // local edit gets a fresh stamp.
                    e.RemoteUpdatedMs = remoteUpdated; e.LocalChangedMs = 0;
                }

                // —— 远端新建（已完成的不导入）——
                foreach (var r in remote)
                {
                    // Also checks the live map, which covers external ids linked or imported
                    // earlier in this loop.
                    if (mappedExt.Contains(r.Id) || map.Items.Values.Any(v => v.ExtId == r.Id)) continue;
                    if (r.Completed) { res.Skipped++; continue; }
                    var due = LocalDueOf(r);
                    // 认回已有条目：带这个标签、不在当前映射里、标题和时间都一致
                    var existing = _store.All().FirstOrDefault(i => i.Tag == _p.Tag && !map.Items.ContainsKey(i.Id)
                        && (i.Title ?? "") == r.Title && SameDue(i.ReminderTime, due));
                    // Relinking after a lost map avoids duplicates. It needs the same tag, an item
                    // not already mapped, an equal title, and dues within a minute of each other.
                    if (existing != null)
                    {
                        map.Items[existing.Id] = new ExtMapEntry { ExtId = r.Id, Title = r.Title, Due = due, Completed = r.Completed, RemoteUpdatedMs = r.UpdatedAtMs };
                        res.Linked++;
                        continue;
                    }
                    // The store creates the item. The snapshot records what the store actually
                    // set, so the next LocalDiff starts from zero.
                    var it = _store.Add(r, _p.Tag);
                    map.Items[it.Id] = new ExtMapEntry { ExtId = r.Id, Title = it.Title ?? "", Due = it.ReminderTime, Completed = it.IsCompleted, RemoteUpdatedMs = r.UpdatedAtMs };
                    res.Imported++;
                }

                // —— 本地新建推出去（首次只拉不推）——
                if (!first)
                {
                    // Materialized first because adding entries to the map changes what
                    // IsPushableNew would return.
                    foreach (var i in _store.All().Where(i => IsPushableNew(i, map)).ToList())
                    {
                        ct.ThrowIfCancellationRequested();
                        // New remote tasks carry only title and due; pushable items are never
                        // completed, which is why the snapshot records Completed as false.
                        var c = await _p.CreateAsync(new ExtTask { Title = i.Title ?? "", Due = i.ReminderTime }, ct);
                        map.Items[i.Id] = new ExtMapEntry { ExtId = c.Id, Title = i.Title ?? "", Due = i.ReminderTime, Completed = false, RemoteUpdatedMs = c.UpdatedAtMs };
                        res.Created++;
                    }
                }

                // Saved only after every stage finishes. On an exception the loaded map is not
                // written back, even if the store or the remote side was already changed.
                map.FirstSyncDone = true;
                _maps.Save(map);
                LastSyncAt = DateTime.Now; LastError = null;
                NoteStore.Log("ext sync " + _p.Key + " " + res);
                return res;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                LastError = ex.GetType().Name; // 不留文案，日志只记类型名
                NoteStore.Log("ext sync " + _p.Key + " failed " + ex.GetType().Name);
                // Rethrown after recording, so callers still see the failure; cancellation skips
                // this block and leaves LastError unchanged.
                throw;
            }
            finally { _running = false; }
        }

        // —— 自检：用假的 provider+store 跑同步逻辑，不碰外部服务也不碰用户数据 ——
        internal static string SelfTest()
        {
            var sb = new StringBuilder(); var pass = 0; var total = 0;
            // Counts checks and writes one PASS or FAIL line for each; the detail text is appended
            // only when it is non-empty.
            void p(string label, bool ok, string detail = "")
            { total++; if (ok) pass++; sb.Append(ok ? "PASS " : "FAIL ").Append(label); if (detail.Length > 0) sb.Append(" → ").Append(detail); sb.AppendLine(); }
            try
            {
                // Fakes keep all state in memory. Later steps depend on the state left by earlier
                // ones, so the order of the numbered steps matters.
                var prov = new FakeProvider();
                var store = new FakeStore();
                var maps = new MemoryExtMapStore();
                // The test clock starts at 5000 so local stamps can be placed above or below the
                // fake provider's UpdatedAtMs values.
                long clk = 5000; // 测试自己的时钟
                var sync = new ExternalTodoSync(prov, store, maps, () => clk);
                var ct = CancellationToken.None;
                var tomorrow = DateTime.Today.AddDays(1).AddHours(9);

                // 预置：远端三条（普通、已完成、全天），本地一条带标签的待办
                prov.Remote["a"] = new ExtTask { Id = "a", Title = "远端甲", Due = tomorrow, UpdatedAtMs = 100 };
                prov.Remote["b"] = new ExtTask { Id = "b", Title = "远端乙（已完成）", Completed = true, UpdatedAtMs = 100 };
                prov.Remote["c"] = new ExtTask { Id = "c", Title = "全天任务", Due = DateTime.Today.AddDays(2), AllDay = true, UpdatedAtMs = 100 };
                var localOld = new TileCustomItem { Title = "本地早就有的", Tag = "飞书" };
                store.Items.Add(localOld);

                // 1) 首次：只拉不推
                var r1 = sync.SyncOnceAsync(ct).GetAwaiter().GetResult();
                // On the first round the existing tagged local item is neither created remotely
                // nor pushed.
                p("首次：只拉不推", r1!.FirstSync && r1.Created == 0 && r1.Pushed == 0 && !prov.Calls.Any(c => c.StartsWith("create")), r1.ToString());
                p("远端新建出现在本地（已完成的不导）", store.Items.Any(i => i.Title == "远端甲" && i.Tag == "飞书") && !store.Items.Any(i => i.Title.StartsWith("远端乙")), "本地 " + store.Items.Count + " 条");
                var all = store.Items.First(i => i.Title == "全天任务");
                // Checks LocalDueOf through the fake store's Add: the all-day task lands at 09:00
                // on its day, with reminders off.
                p("全天任务 → 当天 09:00、不开提醒", all.ReminderTime == DateTime.Today.AddDays(2).AddHours(9) && !all.ReminderEnabled);

                // 2) 第二次：带标签的本地任务推出去
                prov.Calls.Clear();
                var r2 = sync.SyncOnceAsync(ct).GetAwaiter().GetResult();
                p("分类=飞书 的本地新建 → 创建到远端（第二次起）", r2!.Created == 1 && prov.Remote.Values.Any(x => x.Title == "本地早就有的"), r2.ToString());

                // 3) 本地改完成 → 推上去
                var a = store.Items.First(i => i.Title == "远端甲");
                a.IsCompleted = true; a.CompletedAt = DateTime.Now;
                // The clock moves forward so the stamp that ScanLocal writes is nonzero.
                clk += 1000;
                p("扫描发现本地改动", sync.ScanLocal());
                prov.Calls.Clear();
                var r4 = sync.SyncOnceAsync(ct).GetAwaiter().GetResult();
                p("本地完成 → 推上去", prov.Remote["a"].Completed && prov.Calls.Any(c => c.StartsWith("update a") && c.Contains("Completed")), r4!.ToString());

                // 4) 只改远端 → 本地跟着改
                prov.RemoteEdit("c", t => t.Title = "全天任务（远端改名）");
                var r5 = sync.SyncOnceAsync(ct).GetAwaiter().GetResult();
                p("只有远端改 → 本地跟着改", all.Title == "全天任务（远端改名）" && r5!.AppliedRemote == 1, r5!.ToString());

                // 5) 冲突：远端后改 → 远端赢；本地后改 → 本地赢
                all.Title = "本地改的A"; clk = 1; sync.ScanLocal();
                // This edit raises the remote stamp above the local stamp of 1, so the remote side
                // must win.
                prov.RemoteEdit("c", t => t.Title = "远端改的A");
                var r6 = sync.SyncOnceAsync(ct).GetAwaiter().GetResult();
                p("两边都改：远端后改 → 远端赢", all.Title == "远端改的A" && r6!.Conflicts == 1, r6!.ToString());
                prov.RemoteEdit("c", t => t.Title = "远端改的B");
                // A clock of 10,000,000 is above any fake remote stamp, so the local side must win
                // and its title must be pushed.
                all.Title = "本地改的B"; clk = 10_000_000; sync.ScanLocal();
                var r7 = sync.SyncOnceAsync(ct).GetAwaiter().GetResult();
                p("两边都改：本地后改 → 本地赢", all.Title == "本地改的B" && prov.Remote["c"].Title == "本地改的B" && r7!.Conflicts == 1, r7!.ToString());

                // 6) 远端删除 → 本地进回收站
                var cId = all.Id;
                // Removed from the fake, so both the pull and GetAsync miss it, which is the
                // confirmed-deletion path.
                prov.Remote.Remove("c");
                var r8 = sync.SyncOnceAsync(ct).GetAwaiter().GetResult();
                p("远端删除 → 本地进回收站", store.Deleted.Contains(cId) && r8!.RemoteDeleted == 1, r8!.ToString());

                // 7) 本地删掉映射条目 → 远端还在、解除对应、提示一句
                var aId = a.Id;
                // Removing the item straight from the list simulates a local deletion that
                // bypasses Delete.
                store.Items.RemoveAll(i => i.Id == aId);
                var remBefore = prov.Remote.Count;
                var r9 = sync.SyncOnceAsync(ct).GetAwaiter().GetResult();
                p("本地删除 → 远端还在、解除对应、提示一句", prov.Remote.ContainsKey("a") && prov.Remote.Count == remBefore && r9!.LocalDeletedUnlinked == 1 && store.Notes.Any(n => n.Contains("还在")), r9!.ToString());

                // 8) 重复事项的本地改动不推送
                var dup = store.Items.First(i => i.Title == "本地早就有的");
                // The title edit is a local-only change on a repeating item, so it must not reach
                // the remote side.
                dup.RepeatRule = "daily"; dup.Title = "重复事项改了名";
                clk += 1000; sync.ScanLocal();
                prov.Calls.Clear();
                sync.SyncOnceAsync(ct).GetAwaiter().GetResult();
                p("重复事项不推", !prov.Calls.Any(c => c.StartsWith("update")), string.Join(";", prov.Calls));

                // 9) 防呆：一轮要改超过 20 条先备份（凭要改判，不凭全量）
                for (var i = 0; i < 21; i++) prov.Remote["n" + i] = new ExtTask { Id = "n" + i, Title = "批量" + i, UpdatedAtMs = ++prov.Clock };
                // Every new task gets a distinct rising stamp, and all 21 are unmapped and
                // incomplete, so the risk count exceeds 20.
                sync.SyncOnceAsync(ct).GetAwaiter().GetResult();
                p("一次改本地超过 20 条 → 先备份", store.Backups == 1, "backups=" + store.Backups);

                // 10) 没改动就什么都不做
                prov.Calls.Clear();
                var r11 = sync.SyncOnceAsync(ct).GetAwaiter().GetResult();
                // After the previous rounds the state is settled, so every counter that would mean
                // work must be zero.
                p("没改动 → 什么都不做", r11!.Pushed == 0 && r11.AppliedRemote == 0 && r11.Created == 0 && r11.Imported == 0, r11.ToString());
            }
            catch (Exception ex) { p("异常", false, ex.GetType().Name + " " + ex.Message); }

            // —— 重连：映射丢了，本地已有标题和时间都一致的带标签任务，必须认回、不重复 ——
            try
            {
                var prov3 = new FakeProvider();
                var store3 = new FakeStore();
                // A fresh map store means FirstSyncDone is false, as after reconnecting with a
                // lost map.
                var sync3 = new ExternalTodoSync(prov3, store3, new MemoryExtMapStore(), () => 5000);
                var due3 = DateTime.Today.AddDays(1).AddHours(9);
                prov3.Remote["x"] = new ExtTask { Id = "x", Title = "旧的飞书任务", Due = due3, UpdatedAtMs = 100 };
                store3.Items.Add(new TileCustomItem { Title = "旧的飞书任务", Tag = "飞书", ReminderTime = due3, ReminderEnabled = true });
                // The first round must link the matching local item; the second round must not
                // push it as new because it is now mapped.
                var n1 = sync3.SyncOnceAsync(CancellationToken.None).GetAwaiter().GetResult();
                var n2 = sync3.SyncOnceAsync(CancellationToken.None).GetAwaiter().GetResult();
                p("重连：认回已有条目，不重复", n1!.Linked == 1 && n1.Imported == 0 && store3.Items.Count == 1 && n2!.Created == 0 && prov3.Remote.Count == 1, n1 + " / " + n2);
            }
            catch (Exception ex) { p("重连 异常", false, ex.GetType().Name + " " + ex.Message); }

            // Final summary line: passed over total, with ALL PASS only when every check passed.
            sb.AppendLine($"RESULT {pass}/{total} {(pass == total ? "ALL PASS" : "FAILED")}");
            return sb.ToString();
        }

        /// <summary>
        /// In-memory provider that logs each call as a string so the tests can assert what was
        /// sent.
        /// </summary>
        private sealed class FakeProvider : IExternalTodoProvider
        {
            public readonly Dictionary<string, ExtTask> Remote = new();
            public readonly List<string> Calls = new();
            public long Clock = 1000;
            private int _n;
            public string Key => "fake"; public string Name => "飞书"; public string Tag => "飞书";
            public bool Connected => true;
            /// <summary>
            /// Every return is a copy, so the sync's own objects never alias the stored remote
            /// state; only UpdateAsync and RemoteEdit change it.
            /// </summary>
            private static ExtTask Copy(ExtTask t) => new() { Id = t.Id, Title = t.Title, Due = t.Due, AllDay = t.AllDay, Completed = t.Completed, CompletedAt = t.CompletedAt, UpdatedAtMs = t.UpdatedAtMs };
            public Task<List<ExtTask>> PullAsync(CancellationToken ct) { Calls.Add("pull"); return Task.FromResult(Remote.Values.Select(Copy).ToList()); }
            public Task<ExtTask?> GetAsync(string id, CancellationToken ct) { Calls.Add("get " + id); return Task.FromResult(Remote.TryGetValue(id, out var t) ? Copy(t) : null); }
            public Task<ExtTask> CreateAsync(ExtTask t, CancellationToken ct)
            {
                // Ids are "r" plus 100 more than the create count, so the first is r101. The
                // shared Clock gives each create a stamp above every earlier one.
                var n = Copy(t); n.Id = "r" + (++_n + 100); n.UpdatedAtMs = ++Clock; Remote[n.Id] = n;
                Calls.Add("create " + n.Title); return Task.FromResult(Copy(n));
            }
            public Task<ExtTask> UpdateAsync(ExtTask t, ExtField fields, CancellationToken ct)
            {
                // The dictionary indexer throws KeyNotFoundException for an unknown id.
                var r = Remote[t.Id];
                if (fields.HasFlag(ExtField.Title)) r.Title = t.Title;
                if (fields.HasFlag(ExtField.Due)) r.Due = t.Due;
                if (fields.HasFlag(ExtField.Completed)) r.Completed = t.Completed;
                r.UpdatedAtMs = ++Clock;
                Calls.Add("update " + t.Id + " " + fields);
                return Task.FromResult(Copy(r));
            }
            /// <summary>
            /// Bumps the stamp the way a real remote edit would, so the next sync sees the task as
            /// changed.
            /// </summary>
            public void RemoteEdit(string id, Action<ExtTask> f) { f(Remote[id]); Remote[id].UpdatedAtMs = ++Clock; }
        }

        /// <summary>
        /// In-memory store returning live item references, so the tests can edit items directly.
        /// </summary>
        private sealed class FakeStore : ILocalTodoStore
        {
            public readonly List<TileCustomItem> Items = new();
            public readonly List<string> Deleted = new();
            public readonly List<string> Notes = new();
            public int Backups;
            public IEnumerable<TileCustomItem> All() => Items;
            public TileCustomItem? Find(string id) => Items.FirstOrDefault(i => i.Id == id);
            public TileCustomItem Add(ExtTask r, string tag)
            {
                // Mirrors the sync's own handling of dues and reminders, so imported items match
                // the snapshot made from them.
                var due = LocalDueOf(r);
                var it = new TileCustomItem { Title = r.Title, Tag = tag, ReminderTime = due, ReminderEnabled = due.HasValue && !r.AllDay, IsCompleted = r.Completed };
                Items.Add(it); return it;
            }
            /// <summary>
            /// A no-op, because callers already changed the shared instance.
            /// </summary>
            public void Save(TileCustomItem it) { }
            /// <summary>
            /// Records the id so the tests can assert the deletion even after the item is gone from
            /// Items.
            /// </summary>
            public void Delete(string id) { Deleted.Add(id); Items.RemoveAll(i => i.Id == id); }
            public void Backup() => Backups++;
            public void Notify(string text) => Notes.Add(text);
        }
    }
}
