namespace BRANEREL.GamePanel.Backups;

/// <summary>一个备份记录。</summary>
/// <param name="Id">主键</param>
/// <param name="FileName">压缩包文件名</param>
/// <param name="InstanceId">归属实例 id，可为空</param>
/// <param name="InstanceName">归属实例名</param>
/// <param name="Kind">备份类型</param>
/// <param name="Label">用户备注</param>
/// <param name="Map">地图</param>
/// <param name="CreatedAt">创建时间</param>
/// <param name="SizeBytes">压缩包大小（字节）</param>
/// <param name="Categories">分类统计</param>
public sealed record BackupRecord(
    long Id,
    string FileName,
    long? InstanceId,
    string InstanceName,
    string Kind,
    string Label,
    string Map,
    DateTime CreatedAt,
    long SizeBytes,
    IReadOnlyDictionary<string, CategoryStats> Categories);
