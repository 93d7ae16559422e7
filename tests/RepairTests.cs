/*
 * Tests the Repair program's stale-check exit codes and, directly, its path checks, migration
 * preparation and pointer rewrite. Prepare builds an auth and a data subfolder and returns a
 * migration whose tree check passed right after copying; the tests then change the source and
 * expect Stop.
 */
using System.IO;
using System.Text;
using Xunit;

public class RepairTests
{
    [Fact]
    public void StaleCheckWithoutRecordsAnswers3AndAWrongArgumentCount4()
    {
        string home = Programs.Temp();
        // A fresh HOME holds no records, giving 3; an extra argument gives 4.
        Assert.Equal(3, Programs.Run("Repair", "stale-check", home).Code);
        Assert.Equal(4, Programs.Run("Repair", "stale-check extra", home).Code);
    }

    [Fact]
    public void ContainsAndOverlapsStopAtTheSeparator()
    {
        // Containment ignores case and a trailing separator but needs a separator after the
        // parent, so C:\AB is not in C:\A; Contains is one-way, while Overlaps holds in either
        // order.
        Assert.True(Repair.Contains(@"C:\A", @"C:\A\B"));
        Assert.True(Repair.Contains(@"C:\A\", @"c:\a\b"));
        Assert.False(Repair.Contains(@"C:\A", @"C:\AB"));
        Assert.False(Repair.Contains(@"C:\A\B", @"C:\A"));
        Assert.True((bool)Programs.Call(typeof(Repair), "Overlaps", @"C:\A\B", @"C:\A"));
        Assert.False((bool)Programs.Call(typeof(Repair), "Overlaps", @"C:\AB", @"C:\A"));
    }

    // The data folder is the old program folder, so the whole folder is backed up and copied.
    static Repair.Migration Prepare(out string directory)
    {
        string temp = Programs.Temp();
        directory = Path.Combine(temp, "program");
        Directory.CreateDirectory(Path.Combine(directory, "auth"));
        Directory.CreateDirectory(Path.Combine(directory, "data"));
        File.WriteAllText(Path.Combine(directory, "auth", "secure-state.bin"), "state");
        File.WriteAllText(Path.Combine(directory, "data", "notes.txt"), "notes");
        var data = new Repair.DataLocation { Configuration = Path.Combine(temp, "config"), Root = temp, Directory = directory };
        var migration = Repair.PrepareMigration(data, directory, Path.Combine(temp, "work"), delegate { });
        Repair.AssertOriginalTree(migration);
        return migration;
    }

    [Fact]
    public void MigrationCopiesTheDataAndCatchesAChangedAddedOrRemovedFile()
    {
        string directory;
        var migration = Prepare(out directory);
        // Copies land under the migration root in the Profile folder, keeping the subfolder
        // layout.
        Assert.Equal("notes", File.ReadAllText(Path.Combine(migration.Root, Repair.Profile, "data", "notes.txt")));
        Assert.Equal("state", File.ReadAllText(Path.Combine(migration.Root, Repair.Profile, "auth", "secure-state.bin")));
        // Changing, adding or deleting a source file after preparation each make
        // AssertOriginalTree throw Stop.
        File.WriteAllText(Path.Combine(directory, "data", "notes.txt"), "changed");
        Assert.Throws<Repair.Stop>(() => Repair.AssertOriginalTree(migration));

        migration = Prepare(out directory);
        File.WriteAllText(Path.Combine(directory, "data", "added.txt"), "");
        Assert.Throws<Repair.Stop>(() => Repair.AssertOriginalTree(migration));

        migration = Prepare(out directory);
        File.Delete(Path.Combine(directory, "data", "notes.txt"));
        Assert.Throws<Repair.Stop>(() => Repair.AssertOriginalTree(migration));
    }

    [Fact]
    public void SetDataLocationRepointsOnlyAnUnchangedPointer()
    {
        string temp = Programs.Temp(), configuration = Path.Combine(temp, "config"), work = Path.Combine(temp, "work");
        string pointer = Path.Combine(configuration, Repair.Pointer);
        Directory.CreateDirectory(configuration); Directory.CreateDirectory(work);
        // The pointer file holds the old root and CRLF; OriginalPointer keeps its exact bytes for
        // comparison.
        byte[] original = Encoding.UTF8.GetBytes(@"D:\Old" + "\r\n");
        File.WriteAllBytes(pointer, original);
        var data = new Repair.DataLocation { Configuration = configuration, Root = @"D:\Old", Directory = @"D:\Old\" + Repair.Profile, OriginalPointer = original };

        File.WriteAllText(pointer, @"E:\Other");
        // The pointer no longer matches OriginalPointer, so SetDataLocation stops and leaves the
        // file as it found it.
        Assert.Throws<Repair.Stop>(() => Repair.SetDataLocation(data, @"C:\New", work));
        Assert.Equal(@"E:\Other", File.ReadAllText(pointer));

        File.WriteAllBytes(pointer, original);
        // With the pointer unchanged it is rewritten to the new root plus CRLF, and the old bytes
        // are saved as they were in the work folder.
        Repair.SetDataLocation(data, @"C:\New", work);
        Assert.Equal(@"C:\New" + "\r\n", File.ReadAllText(pointer));
        Assert.Equal(original, File.ReadAllBytes(Path.Combine(work, "原资料位置.txt")));
    }
}
