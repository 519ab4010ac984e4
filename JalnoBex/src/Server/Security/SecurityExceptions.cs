namespace JalnoBex.Server.Security;

/// <summary>The pairing store cannot be read, written or locked, or holds too many codes.</summary>
public sealed class PairingStoreException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>appsettings.json cannot be read or rewritten, so an API key change cannot be made durable.</summary>
public sealed class ConfigNotWritableException(string message, Exception? inner = null) : Exception(message, inner);
