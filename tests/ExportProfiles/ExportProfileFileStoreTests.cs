/*
 * Drives ExportProfileFileStore against a fresh temporary folder. MutateAsync hands the stored
 * profiles to a change and persists the result, and ReadProfilesAsync reads them back. The tests
 * check the file names after each change and show that an unreadable file is skipped but left in
 * place.
 */
using openHistorian.WebUI.Controllers;

namespace Tests.ExportProfiles;

public class ExportProfileFileStoreTests : IDisposable
{
    /// <summary>
    /// xUnit constructs the class once per test, so each test gets its own folder, and Dispose
    /// deletes that folder with its contents.
    /// </summary>
    private readonly string m_folder = Path.Combine(Path.GetTempPath(), "profiles-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(m_folder))
            Directory.Delete(m_folder, true);
    }

    private Task<int> Mutate(Action<List<ExportProfile>> change) =>
        ExportProfileFileStore.MutateAsync<ExportProfile, int>(m_folder, CancellationToken.None, items => { change(items); return items.Count; });

    private string[] Files() => Directory.GetFiles(m_folder).Select(Path.GetFileName).Order().ToArray()!;

    [Fact]
    public async Task ProfilesAreAddedRenamedAndDeleted()
    {
        // The slash in "Daily/MW" becomes an underscore in the file name.
        await Mutate(items => items.AddRange([new ExportProfile { ID = "1", Name = "Daily/MW" }, new ExportProfile { ID = "2", Name = "Weekly" }]));
        Assert.Equal(["Daily_MW.json", "Weekly.json"], Files());

        // After a rename only the new name's file exists.
        await Mutate(items => items.Single(p => p.ID == "1").Name = "Hourly");
        Assert.Equal(["Hourly.json", "Weekly.json"], Files());

        await Mutate(items => items.RemoveAll(p => p.ID == "2"));
        Assert.Equal(["Hourly.json"], Files());

        List<ExportProfile> read = await ExportProfileFileStore.ReadProfilesAsync(m_folder, CancellationToken.None);
        Assert.Equal(("1", "Hourly"), (read.Single().ID, read.Single().Name));

        // Both profiles named Hourly are read back as separate entries.
        await Mutate(items => items.Add(new ExportProfile { ID = "3", Name = "Hourly" }));
        read = await ExportProfileFileStore.ReadProfilesAsync(m_folder, CancellationToken.None);
        Assert.Equal(["1", "3"], read.Select(p => p.ID).Order());
    }

    [Fact]
    public async Task MalformedFilesAreSkipped()
    {
        await Mutate(items => items.Add(new ExportProfile { ID = "1", Name = "Good" }));
        await File.WriteAllTextAsync(Path.Combine(m_folder, "Broken.json"), "{ not json");

        List<ExportProfile> read = await ExportProfileFileStore.ReadProfilesAsync(m_folder, CancellationToken.None);
        Assert.Equal("Good", read.Single().Name);
        // The no-op change sees one profile, so Broken.json is not loaded, and the write that
        // follows does not delete it.
        Assert.Equal(1, await Mutate(_ => { }));
        Assert.Contains("Broken.json", Files());
    }
}
