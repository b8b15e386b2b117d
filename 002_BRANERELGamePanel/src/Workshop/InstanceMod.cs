namespace BRANEREL.GamePanel.Workshop;

/// <summary>
/// Assignment of a mod to an instance.
/// </summary>
/// <param name="InstanceId">Instance identifier.</param>
/// <param name="ModId">Mod identifier.</param>
/// <param name="LoadOrder">Sort order.</param>
/// <param name="ServerOnly">If true, the mod is server-side only.</param>
/// <param name="DeployedUpdated">Unix-seconds timestamp of the mod version last copied into this instance (0 = never).</param>
public sealed record InstanceMod(
	long InstanceId,
	long ModId,
	int LoadOrder,
	bool ServerOnly,
	long DeployedUpdated
);
