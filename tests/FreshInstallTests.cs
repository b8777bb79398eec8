/*
 * Tests fresh installs in two ways. One runs the built program with a HOME of its own and reads
 * its exit code, stderr or status file; the other calls FreshInstall.Verify directly on folders
 * built by Tree. The runs show the program refuses a staged overlay that fails its checksum. They
 * also show it refuses to install when a destination folder, an unfinished-install marker or an
 * uninstall registry entry is already present. The Verify tests show which files, directories and
 * links an installation may hold.
 */
using System.IO;
using Xunit;

public class FreshInstallTests {
    [Fact]
    public void CheckStagedRefusesAnOverlayThatIsNotTheRelease() {
        // root is an empty folder and the overlay holds plain text, so its checksum cannot be the
        // release's.
        string root = Temp.Folder(), overlay = Path.Combine(Temp.Folder(), "overlay.zip");
        File.WriteAllText(overlay, "not the release's overlay");
        string error;
        // Exit code 1, with the reason on stderr.
        Assert.Equal(1, Exe.Run(Temp.Folder(), out error, "--check-staged", root, "--overlay", overlay));
        Assert.Contains("The Cloudflare update did not pass its checksum.", error);
    }

    [Theory]
    [InlineData("folder", "The installation folder already exists: ")]
    [InlineData("held", "An earlier fresh installation did not finish.")]
    [InlineData("uninstall key", "Layered Human is already installed.")]
    public void OnlyFreshInstallationsAreMade(string present, string message) {
        string home = Temp.Folder(), status = Path.Combine(home, "status");
        // Built under HOME; Exe.Start removes XDG_DATA_HOME from the program's environment.
        string destination = Path.Combine(home, ".local", "share", "Programs", "Layered Human");
        if (present == "folder") Directory.CreateDirectory(destination);
        // Only the marker file sets this case apart from the "folder" case, whose folder is empty.
        if (present == "held") { Directory.CreateDirectory(destination); File.WriteAllText(Path.Combine(destination, "LayeredHuman.exe.installing"), ""); }
        if (present == "uninstall key") {
            // Mono keeps the current user's registry as files under HOME.
            string key = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "{bf742270-7363-48e6-81d2-b588178d84a6}_is1");
            Directory.CreateDirectory(key);
            // A DisplayName value in Mono's registry file format under the uninstall key.
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"DisplayName\" type=\"string\">Layered Human</value></values>");
        }
        string error;
        Assert.Equal(1, Exe.Run(home, out error, "--status", status));
        // The status text is "failed|" then the message; StartsWith lets the folder path follow
        // the first message.
        Assert.StartsWith("failed|" + message, File.ReadAllText(status));
    }

    private static string Tree(params string[] files) {
        // Each file's content is its own relative path, and parent folders are made first; with no
        // names the folder stays empty.
        string root = Temp.Folder();
        foreach (string name in files) {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, name)));
            File.WriteAllText(Path.Combine(root, name), name);
        }
        return root;
    }

    [Fact]
    public void VerifyRefusesWhatTheInventoryDoesNotHold() {
        var file = Assert.Throws<Problem>(() => FreshInstall.Verify(Tree("stray.dll"), "inventory.tsv", true, false));
        Assert.Equal("Unexpected file in the installation: stray.dll", file.Message);
        // This case uses base-inventory.tsv and reports the directory itself, not the file inside
        // it.
        var directory = Assert.Throws<Problem>(() => FreshInstall.Verify(Tree("extra/stray.dll"), "base-inventory.tsv", true, false));
        Assert.Equal("Unexpected directory in the installation: extra", directory.Message);
    }

    [Fact]
    public void VerifyRefusesLinks() {
        string root = Tree(), linked = Path.Combine(Temp.Folder(), "linked");
        // A symbolic link inside the installation is refused.
        Exe.Tool("ln", "-s \"" + Temp.Folder() + "\" \"" + Path.Combine(root, "link") + "\"");
        Assert.Equal("Unexpected link in the installation.", Assert.Throws<Problem>(() => FreshInstall.Verify(root, "inventory.tsv", true, false)).Message);
        // Here the installation root is itself reached through a link, which gets its own message.
        Exe.Tool("ln", "-s \"" + root + "\" \"" + linked + "\"");
        Assert.Equal("The installation path contains a link. Choose a normal local folder.", Assert.Throws<Problem>(() => FreshInstall.Verify(linked, "inventory.tsv", true, false)).Message);
    }

    [Fact]
    public void UninstallerAndLicencesAreAllowedOnlyOnceInstalled() {
        string root = Tree("LayeredHuman-Windows-update.json", "unins000.exe", "unins000.dat", "LICENSE.txt", "THIRD_PARTY_LICENSES.md");
        // With the third argument true, the uninstaller pair and the two licence files pass.
        FreshInstall.Verify(root, "inventory.tsv", true, false);
        // With it false, the same tree is refused at its first such file.
        var error = Assert.Throws<Problem>(() => FreshInstall.Verify(root, "inventory.tsv", false, false));
        Assert.StartsWith("Unexpected file in the installation: ", error.Message);
        // The update JSON passes in both cases.
        FreshInstall.Verify(Tree("LayeredHuman-Windows-update.json"), "inventory.tsv", false, false);
    }
}
