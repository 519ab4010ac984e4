namespace App.Watermark;

/// <summary>
/// A package or watermark that cannot be accepted. The message is shown to the user as it is.
/// </summary>
public class WatermarkException(string message, Exception? inner) : Exception(message, inner);
