using System.Collections.Concurrent;
using Newtonsoft.Json;

namespace openHistorian.WebUI.Controllers;

internal static class ExportProfileFileStore
{
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> s_locks = new();

    /// <summary>
    /// One semaphore per exact directory string, created on first use and kept for the process
    /// lifetime, so every read and mutation of the same folder runs one at a time.
    /// </summary>
    private static SemaphoreSlim Gate(string path) =>
        s_locks.GetOrAdd(path, _ => new SemaphoreSlim(1, 1));

    private static string SanitizeFileName(string profileName)
    {
        // Null, empty and whitespace-only names all map to "Unnamed.json".
        if (string.IsNullOrWhiteSpace(profileName))
            return "Unnamed";

        // Replace illegal filename characters with underscore
        foreach (char c in Path.GetInvalidFileNameChars())
            profileName = profileName.Replace(c, '_');

        // Cap filename length (avoid issues with extremely long names)
        const int maxLen = 150; // leave room for extension and path
        profileName = profileName.Trim();
        // Trimming happens before the cap. A 200-character name becomes 150 characters plus
        // ".json".
        return profileName.Length > maxLen ? profileName.Substring(0, maxLen) : profileName;
    }

    private static string GetProfileFilePath(string directory, ExportProfile profile)
    {
        // Use Name as filename; sanitize to be safe
        string fileName = SanitizeFileName(profile.Name) + ".json";
        return Path.Combine(directory, fileName);
    }

    public static async Task<List<ExportProfile>> ReadProfilesAsync(string directoryPath, CancellationToken cancellationToken)
    {
        var gate = Gate(directoryPath);
        // A cancelled wait throws before the try, so Release is only reached once the gate was
        // actually taken.
        await gate.WaitAsync(cancellationToken);
        try
        {
            if (!Directory.Exists(directoryPath))
                return [];

            var profiles = new List<ExportProfile>();

            // Enumerate all JSON files in the directory (top-level only)
            foreach (var file in Directory.EnumerateFiles(directoryPath, "*.json", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    string? json = await File.ReadAllTextAsync(file, cancellationToken);
                    // Empty files are skipped rather than counted as unreadable.
                    if (string.IsNullOrEmpty(json))
                        continue;

                    var profile = JsonConvert.DeserializeObject<ExportProfile>(json);

                    if (profile != null)
                        profiles.Add(profile);
                }
                catch
                {
                    // Ignore malformed or unreadable files
                }
            }

            return profiles;
        }
        catch
        {
            // Any failure outside the per-file handler yields an empty list instead of throwing.
            return [];
        }
        finally
        {
            gate.Release();
        }
    }

    // Reads, passes the list to mutateFunc which may add/remove/modify items, then writes
    // each profile to its own file named after the profile (filename sanitized).
    public static async Task<TResult> MutateAsync<T, TResult>(string directoryPath, CancellationToken cancellationToken, Func<List<ExportProfile>, TResult> mutateFunc)
    {
        var gate = Gate(directoryPath);
        await gate.WaitAsync(cancellationToken);
        try
        {
            // Creates the folder if it is missing, so the first mutation also works on a fresh
            // folder.
            Directory.CreateDirectory(directoryPath);

            // First, load current files into memory so we can detect removals/renames
            var oldIdToFile = new Dictionary<string, string>(); // filename by ID
            var items = new List<ExportProfile>();

            foreach (var file in Directory.EnumerateFiles(directoryPath, "*.json", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    string? json = await File.ReadAllTextAsync(file, cancellationToken);
                    var profile = JsonConvert.DeserializeObject<ExportProfile>(json);

                    // Files without an ID are neither passed to the mutation nor tracked. They are
                    // never deleted here unless a profile's target name overwrites them.
                    if (profile is null || string.IsNullOrWhiteSpace(profile.ID))
                        continue;

                    items.Add(profile);
                    // Keyed by ID, so if two files share an ID the later enumerated file wins the
                    // mapping, while both profiles remain in items.
                    oldIdToFile[profile.ID] = file;
                }
                catch
                {
                    // Ignore malformed/unreadable file
                }
            }

            // Apply the mutation
            var result = mutateFunc(items);

            // Track which files we will keep/write so we can delete stale ones not referenced
            var filesToKeep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // For each profile, compute target file path based on its (possibly changed) Name,
            // then write via a .tmp file that is copied over the target and deleted
            foreach (var profile in items)
            {
                // The mutation has already run under the lock. If it throws, nothing is written or
                // deleted. Each profile is written to the sanitized form of its current Name, so a
                // rename produces a new file here and the old one is handled below.
                string targetFile = GetProfileFilePath(directoryPath, profile);

                // A file name that another profile took in this pass gets the ID added, so neither
                // profile overwrites the other.
                if (!filesToKeep.Add(targetFile))
                    filesToKeep.Add(targetFile = Path.Combine(directoryPath, SanitizeFileName($"{profile.Name} ({profile.ID})") + ".json"));

                string tmpFile = targetFile + ".tmp";

                string json = JsonConvert.SerializeObject(profile, Formatting.Indented);
                await File.WriteAllTextAsync(tmpFile, json, cancellationToken);

                // The full JSON is first written to the .tmp file and then copied over the target
                // with overwrite. If the write fails or is cancelled, the existing target file is
                // left as it was.
                File.Copy(tmpFile, targetFile, true);

                File.Delete(tmpFile);
            }

            // Remove files that corresponded to profiles which no longer exist, or were renamed/moved.
            // Strategy: any old file that isn't one of the target filenames gets deleted.
            foreach (var kv in oldIdToFile)
            {
                string id = kv.Key;
                string oldFile = kv.Value;

                // Does this profile still exist? If not, delete old file.
                bool stillExists = items.Any(p => p.ID == id);

                if (!stillExists)
                {
                    if (File.Exists(oldFile))
                        File.Delete(oldFile);

                    continue;
                }

                // Profile exists; ensure old file is not stale. If the old file path differs from
                // the new target path and isn't marked to keep, delete it.
                // Find the profile and compute its new target path
                var updated = items.First(p => p.ID == id);
                string newFile = GetProfileFilePath(directoryPath, updated);

                // Both paths come from Path.Combine on the same directory, so only the file name
                // part can differ. The old file stays when another profile's new name now maps to
                // it, since that file was just rewritten.
                if (!string.Equals(oldFile, newFile, StringComparison.OrdinalIgnoreCase))
                {
                    // If old file isn't in filesToKeep (i.e., not one of our new/updated outputs), delete
                    if (File.Exists(oldFile) && !filesToKeep.Contains(oldFile))
                        File.Delete(oldFile);
                }
            }

            return result;
        }
        finally
        {
            gate.Release();
        }
    }
}
