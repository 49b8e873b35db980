/*
 * Static hub through which the nest and the tiles talk: it raises events for list changes, reveal
 * requests and hide requests. It also computes which tiles belong in the nest. RequestReveal tells
 * the caller whether anyone handled the request.
 */
using VelteRix.Prototype.Services.Promo; // 宣传版分镜：PromoData.DemoBoxList 非空时覆盖盒子列表

namespace VelteRix.Prototype.UI.Nest;

/// <summary>巢的盒子列表及相关事件。</summary>
internal static class NestBoxes
{
    public static event Action? Changed;
    public static void Raise() => Changed?.Invoke();

    /// <summary>请求巢显现指定便签的事件。</summary>
    public static event Action<TileWindow>? RevealRequested;

    /// <summary>转发一次 RevealRequested。
    /// false = 没有订阅方，调用方需自行处理。</summary>
    public static bool RequestReveal(TileWindow tile)
    {
        // Copying the delegate to a local means an unsubscribe between the null check and the call
        // cannot cause a null invoke.
        var handlers = RevealRequested;
        if (handlers is null) return false;
        handlers.Invoke(tile);
        return true;
    }

    /// <summary>请求巢隐藏自己。</summary>
    public static event Action? NestShouldHide;
    public static void RaiseNestShouldHide() => NestShouldHide?.Invoke();

    /// <summary>现在装得进巢的便签——宣传版分镜的指定便签列表优先，
    /// 否则按当前工作区重算。</summary>
    public static List<TileWindow> All()
    {
        // The demo list is returned as the same instance, not a copy.
        if (PromoDemo.InScope && PromoData.DemoBoxList is { } demoBoxes)
            return demoBoxes;
        var mgr = WorkspaceManager.Current;
        // Without a current workspace this returns a new empty list. Otherwise every tile not in
        // the nest gets NestOrder key 0, so only its title, compared in the current culture,
        // orders it.
        if (mgr == null) return new List<TileWindow>();
        // 已入巢的便签在前，按巢内顺序；其余按标题。
        return mgr.Tiles.Where(t => t.CanLiveInNest)
            .OrderBy(t => t.Config.InNest ? 0 : 1)
            .ThenBy(t => t.Config.InNest ? t.Config.NestOrder : 0)
            .ThenBy(t => t.Config.Title, StringComparer.CurrentCulture)
            .ToList();
    }
}
