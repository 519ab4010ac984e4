namespace JalnoBex.Core;

/// <summary>Told which source's key verified a printed job (see <see cref="Signer"/>).</summary>
public interface IVerifiedKeySink
{
    void KeyVerified(string sourceIdentity, string? machinePin, string kind);
}
