namespace BRANEREL.GamePanel.Backups;

/// <summary>恢复快照结果。</summary>
/// <param name="FilesByCategory">各分类恢复的文件数量映射</param>
public sealed record RestoreStats(IReadOnlyDictionary<string, int> FilesByCategory);
