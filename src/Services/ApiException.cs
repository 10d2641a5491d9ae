namespace ObneTix.App.Services;

/// <summary>A failed call whose Message is short Chinese text that the UI shows as it is.</summary>
public sealed class ApiException(string message, Exception? inner = null) : Exception(message, inner);
