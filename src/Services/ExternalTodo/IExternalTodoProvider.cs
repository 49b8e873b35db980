/*
 * Declares the three seams that a sync between local to-dos and an external task service works
 * through. They are the remote provider, which pulls, reads, creates and updates ExtTask values;
 * the local store of TileCustomItem entries; and the persistence of the ExtMap that links the two.
 */
using VelteRix.Prototype.Storage;

namespace VelteRix.Prototype.Services.ExternalTodo;

/// <summary>一个外部待办服务（飞书……）。Key 用于映射文件名和日志，Tag 是本地待办上的分类名。</summary>
internal interface IExternalTodoProvider
{
    /// <summary>
    /// Key and Tag are separate members, so the file and log name can differ from the category name
    /// users see.
    /// </summary>
    string Key { get; }
    string Name { get; }
    string Tag { get; }
    bool Connected { get; }
    /// <summary>拉回"我负责的"全部未完成任务，外加最近完成的。</summary>
    Task<List<ExtTask>> PullAsync(CancellationToken ct);
    /// <summary>单查一条；远端真的没有了返回 null。</summary>
    Task<ExtTask?> GetAsync(string id, CancellationToken ct);
    Task<ExtTask> CreateAsync(ExtTask t, CancellationToken ct);
    /// <summary>只改 fields 里的字段，返回改完后的远端任务（带新的 UpdatedAtMs）。</summary>
    Task<ExtTask> UpdateAsync(ExtTask t, ExtField fields, CancellationToken ct);
}

/// <summary>同步看到的本地待办。</summary>
internal interface ILocalTodoStore
{
    IEnumerable<TileCustomItem> All();
    TileCustomItem? Find(string id);
    /// <summary>把一条远端任务建成本地待办，分类 = tag。</summary>
    TileCustomItem Add(ExtTask r, string tag);
    void Save(TileCustomItem it);
    void Delete(string id);
    /// <summary>一轮要改很多条之前先备份本地状态。</summary>
    void Backup();
    /// <summary>给用户的一句提示。</summary>
    void Notify(string text);
}

/// <summary>本地待办 ⇄ 远端任务的映射表存哪儿（文件 / 内存）。</summary>
internal interface IExtMapStore
{
    ExtMap Load();
    void Save(ExtMap m);
}
