namespace JalnoBex.Core
{
    /// <summary>
    /// Looks up key bytes by tenant, environment and key id.
    /// </summary>
    public interface ISourceKeys
    {
        byte[]? Find(string tenantId, string environment, string keyId);
    }
}
