using System;
using Microsoft.Data.Sqlite;

namespace VelteRix.Prototype.Services
{
    /// <summary>
    /// Janitor 沉淀归档记录的数据库持久化日志
    /// </summary>
    public record JanitorAuditRecord(
        string OriginalPath,
        string NewPath,
        string FileName,
        long SizeBytes,
        string RuleName,
        string Action,
        DateTime Timestamp
    );
}
