namespace BRANEREL.GamePanel.Backups;

/// <summary>分片上传的结构化结果。</summary>
/// <param name="Status">进度状态</param>
/// <param name="Done">是否已完成</param>
/// <param name="Received">已接收字节数</param>
/// <param name="Backup">完成后的备份记录</param>
/// <param name="Error">失败原因</param>
public sealed record UploadResult(int Status, bool Done, long Received, BackupRecord? Backup = null, string? Error = null);
