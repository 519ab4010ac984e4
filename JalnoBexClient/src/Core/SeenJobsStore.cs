namespace JalnoBex.Client.Core;

/// <summary>
/// The ids of printed jobs and documents, in seen-jobs.txt in the data folder. Each id is written
/// as it is added, so a crash after a print still stops a second copy. An id is kept for
/// <see cref="Retention" />: after that its job is too old to be accepted again.
/// </summary>
public sealed class SeenJobsStore : ISeenJobs
{
    /// <summary>The longest age ClientSettings.MaxJobAgeHours allows.</summary>
    public static readonly TimeSpan Retention = TimeSpan.FromHours(8760);

    private readonly string _path;
    private readonly Lock _gate = new();
    private readonly Dictionary<Guid, DateTimeOffset> _seen = new();

    public SeenJobsStore(string directory)
    {
        _path = Path.Combine(directory, "seen-jobs.txt");
        DateTimeOffset cutoff = DateTimeOffset.UtcNow - Retention;
        bool dropped = false;
        try
        {
            if (File.Exists(_path))
                foreach (string line in File.ReadAllLines(_path))
                {
                    string[] parts = line.Split('\t');
                    if (parts.Length == 2 && Guid.TryParse(parts[0], out Guid id) && long.TryParse(parts[1], out long at)
                        && DateTimeOffset.FromUnixTimeSeconds(at) >= cutoff)
                        _seen[id] = DateTimeOffset.FromUnixTimeSeconds(at);
                    else
                        dropped = true;
                }
            // Expired or unreadable lines are left out by writing the file again.
            if (dropped)
                File.WriteAllLines(_path, _seen.Select(s => Line(s.Key, s.Value)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public bool HasSeen(Guid id)
    {
        using (_gate.EnterScope())
            return _seen.ContainsKey(id);
    }

    public void Add(Guid id)
    {
        using (_gate.EnterScope())
        {
            if (_seen.ContainsKey(id))
                return;
            DateTimeOffset now = DateTimeOffset.UtcNow;
            _seen[id] = now;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.AppendAllText(_path, Line(id, now) + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Still remembered for this session; Add runs right after a print and must not fail it.
            }
        }
    }

    private static string Line(Guid id, DateTimeOffset at) => id.ToString("D") + "\t" + at.ToUnixTimeSeconds();
}
