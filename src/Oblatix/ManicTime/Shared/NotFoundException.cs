namespace Oblatix.ManicTime.Shared;

/// <summary>
/// Something asked for does not exist; the pipeline answers it with 404.
/// </summary>
public class NotFoundException(string message) : Exception(message);

/// <summary>
/// A request that its checks refuse; the pipeline answers it with 400.
/// </summary>
public class OperationValidationException(string message) : Exception(message);
