namespace BRANEREL.GamePanel.Backups;

/// <summary>Résultat d'un envoi par morceaux.</summary>
/// <param name="Status">Code de statut HTTP de la réponse</param>
/// <param name="Done">Envoi terminé</param>
/// <param name="Received">Octets déjà reçus</param>
/// <param name="Backup">La sauvegarde créée, une fois l'envoi terminé</param>
/// <param name="Error">Raison de l'échec</param>
public sealed record UploadResult(int Status, bool Done, long Received, BackupRecord? Backup = null, string? Error = null);
