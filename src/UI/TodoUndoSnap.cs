/*
 * Plain data holders: the toast keeps the finished item's id, title and undo deadline, and carries
 * the snapshot whose reminder flag and per-step done state and time are restored.
 */
using System;
using System.Collections.Generic;
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.UI;

/// <summary>勾掉一条待办前的快照：提醒开关与每个步骤的完成状态，撤销时原样写回。</summary>
internal sealed class TodoUndoSnap
{
    public string Id = "";
    public bool ReminderEnabled;
    public List<(TodoStepItem Step, bool Done, DateTime? At)> Steps = new();
}

/// <summary>小组件底部「已完成 · 撤销」提示：Until 之前可撤销。</summary>
internal sealed class TodoToastState
{
    public string Id = "";
    public string Title = "";
    public DateTime Until;
    public TodoUndoSnap? Snap;
}
