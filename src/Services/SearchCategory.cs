namespace VelteRix.Prototype.Services;

/// <summary>快速搜索的 7 个分类：全部 / 文档 / 目录 / 图片 / 程序 / 压缩包 / 影音。</summary>
public enum SearchCategory
{
    All,
    Document,
    Folder,
    Image,
    Program,
    Archive,
    Media
}
