/*
 * Exception type that carries only a message, used for update failures.
 */
namespace BRANEREL.GamePanel.Updates;

public sealed class UpdateException(string message) : Exception(message);
