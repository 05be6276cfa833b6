namespace Oblatix.ManicTime.Shared.ExceptionHandling;

/// <summary>
/// The current user may not do the operation; the web layer answers it with 403.
/// </summary>
public class OperationNotAuthorizedException(string operation) : Exception("Not authorized: " + operation);
