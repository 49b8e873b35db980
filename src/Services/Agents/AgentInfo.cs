using System;

namespace VelteRix.Prototype.Services.Agents;

/// <summary>对外唯一读口，UI 只读这个，不碰内部引擎。
/// Key agent 身份·App 显示名·Sub 子标签·State 状态·Since 状态起始时间·WorkStart 干活起算点·Hwnd 窗口句柄·ExePath 可执行文件路径·Ask
/// 顺手带出来的都是好的：点击不用再扫一遍进程。 Hwnd 保留。</summary>
internal sealed record AgentInfo(string Key, string App, string Sub, AgentState State, DateTime Since, DateTime? WorkStart, IntPtr Hwnd, string ExePath, string Ask);
