namespace VelteRix.Prototype;

/// <summary>文件夹工具。</summary>
internal static class FileSystemHelper
{
    /// <summary>把 source 整棵树复制进 target（不存在就建），同名文件覆盖。</summary>
    public static void CopyDirectory(DirectoryInfo source, DirectoryInfo target)
    {
        Directory.CreateDirectory(target.FullName);
        foreach (var file in source.GetFiles())
            file.CopyTo(Path.Combine(target.FullName, file.Name), true);
        foreach (var dir in source.GetDirectories())
            CopyDirectory(dir, new DirectoryInfo(Path.Combine(target.FullName, dir.Name)));
    }
}
