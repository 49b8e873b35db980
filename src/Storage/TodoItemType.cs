namespace VelteRix.Prototype.Storage;

/// <summary>
/// 收纳项 / 待办的种类（TileCustomItem.ItemType，按数值存盘）。0 = 普通待办，未写 ItemType 的旧条目即为普通。
/// </summary>
public enum TodoItemType
{
    Normal,
    Countdown,
    Anniversary,
    Holiday,
    Daily,
    TimeTip
}
