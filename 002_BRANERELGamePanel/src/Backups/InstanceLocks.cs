namespace BRANEREL.GamePanel.Backups;

/// <summary>
/// Les sauvegardes et les restaurations modifient les fichiers d'un serveur :
/// à ne pas lancer deux fois en même temps sur la même instance.
///
/// Un seul fauteuil par serveur, pris pour le temps d'une opération seulement.
/// </summary>
public sealed class InstanceLocks {
    private readonly object _gate = new();
    /// <summary>
    /// A key is present only while an operation holds that instance. The value is the reason given
    /// by the holder.
    /// </summary>
    private readonly Dictionary<long, string> _held = [];

    /// <summary>Prend la place de ce serveur. Faux, avec pourquoi, si c'est déjà pris.</summary>
    public bool TryAcquire(long instanceId, string reason, out string? currentReason) {
        lock (_gate) {
            // When the slot is refused, currentReason carries the holder's reason, ready to show
            // to the user.
            if (_held.TryGetValue(instanceId, out currentReason))
                return false;

            _held[instanceId] = reason;
            currentReason = null;

            return true;
        }
    }

    /// <summary>
    /// This removes the entry whoever took it, so callers must release only a slot they acquired,
    /// and only once.
    /// </summary>
    public void Release(long instanceId) {
        lock (_gate) _held.Remove(instanceId);
    }

    /// <summary>Pour quoi ce serveur est pris en ce moment, ou rien.</summary>
    public string? Reason(long instanceId) {
        lock (_gate) return _held.GetValueOrDefault(instanceId);
    }

    /// <summary>Vrai s'il y a une sauvegarde ou une restauration en cours, sur n'importe quel serveur.</summary>
    public bool Any() {
        lock (_gate) return _held.Count > 0;
    }
}
