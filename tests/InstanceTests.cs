/*
 * These tests cover InstanceManager over a fresh temporary folder for each test. A created
 * instance's id joins the name (spaces turned to underscores), the version and the trimmed,
 * lowercased loader, and repeated names get a number after the name. Folders the manager did not
 * create are read from their folder names, and touching an instance moves it to the top of the
 * list.
 */
using AlvaLia.App.Services;

namespace AlvaLia.Tests;

public sealed class InstanceTests
{
    [Fact]
    public void InstancesAreCreatedListedAndDeleted()
    {
        var manager = new InstanceManager(TestHome.NewFolder());
        // " Forge " is trimmed and lowercased. The space in the name becomes an underscore in the
        // id, but Name keeps it.
        var created = manager.CreateInstance("My Pack", "1.20.1", " Forge ");

        Assert.Equal("My_Pack-1.20.1-forge", created.Id);
        var listed = Assert.Single(manager.GetInstances());
        Assert.Equal(("My Pack", "1.20.1", "forge", true), (listed.Name, listed.Version, listed.Loader, listed.IsInstalled));

        // Deletion is by folder path, not by id.
        manager.DeleteInstance(created.FolderPath);
        Assert.Empty(manager.GetInstances());
    }

    [Fact]
    public void CreatingTheSameNameTakesTheFirstFreeNumber()
    {
        var manager = new InstanceManager(TestHome.NewFolder());
        manager.CreateInstance("My Pack", "1.20.1", "forge");
        manager.CreateInstance("My Pack", "1.20.1", "forge");
        var third = manager.CreateInstance("My Pack", "1.20.1", "forge");

        // The third of three same-named packs gets the number 2 inserted after the name.
        Assert.Equal("My_Pack-2-1.20.1-forge", third.Id);
        // A name of only slashes leaves nothing usable, so "custom" takes its place in the id.
        Assert.Equal("custom-1.21-vanilla", manager.CreateInstance("///", "1.21", "vanilla").Id);
    }

    [Fact]
    public void FolderWithoutInstanceJsonIsReadFromItsName()
    {
        var root = TestHome.NewFolder();
        Directory.CreateDirectory(Path.Combine(root, "1.21.1-fabric", "mods"));
        File.WriteAllBytes(Path.Combine(root, "1.21.1-fabric", "mods", "a.jar"), [1]);
        Directory.CreateDirectory(Path.Combine(root, "plain"));
        Directory.CreateDirectory(Path.Combine(root, "1.21.1-"));

        var instances = new InstanceManager(root).GetInstances().ToDictionary(x => x.Id);

        var fabric = instances["1.21.1-fabric"];
        // "1.21.1-fabric" splits at the dash into version and loader, and the display name becomes
        // "1.21.1 (Fabric)". ModsCount counts the one file in mods.
        Assert.Equal(("1.21.1 (Fabric)", "1.21.1", "fabric", 1, true), (fabric.Name, fabric.Version, fabric.Loader, fabric.ModsCount, fabric.IsInstalled));
        var plain = instances["plain"];
        // With no dash, the whole folder name is used as the version, the loader defaults to
        // vanilla, and the instance counts as not installed.
        Assert.Equal(("plain", "vanilla", false), (plain.Version, plain.Loader, plain.IsInstalled));
        // A name ending with the dash has no loader part and is read as a plain folder.
        Assert.Equal("vanilla", instances["1.21.1-"].Loader);
    }

    [Fact]
    public void TouchingAnInstanceMovesItFirst()
    {
        var manager = new InstanceManager(TestHome.NewFolder());
        var older = manager.CreateInstance("Old", "1.20.1", "fabric");
        manager.CreateInstance("New", "1.20.1", "fabric");

        // Touching the older instance puts it ahead of the one created after it.
        manager.TouchInstance(older.FolderPath);

        Assert.Equal("Old", manager.GetInstances()[0].Name);
    }
}
