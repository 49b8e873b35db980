namespace VelteRix.Prototype.Services.Transfer;

/// <summary>A file offered to the phone: Id is its download id, SizeBytes is read when it is added and sent as Content-Length.</summary>
public sealed record SharedFileInfo(int Id, string FilePath, string DisplayName, long SizeBytes);
