using System.Diagnostics;

// Plays the resource through stubs/Host as a person would: commands in, printed lines out.
static class Host
{
    static readonly string Resource = Path.Combine(FindRoot(), "src", "TelleRen-VendingMachines");

    static string FindRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "src", "TelleRen-VendingMachines"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    // clientSettings: replacements made in the client's copy of the resource's files only.
    public static string Play(string commands, params (string from, string to)[] clientSettings)
    {
        // Without settings the client shares the server's folder. With them it gets a temporary
        // copy, so the server keeps reading the original values, which is how the key-mismatch
        // test works.
        string client = Resource;
        if (clientSettings.Length > 0)
        {
            client = Directory.CreateTempSubdirectory("vending").FullName;
            Directory.CreateDirectory(Path.Combine(client, "Client"));
            foreach (string file in new[] { "settings.ini", "Vending.json", "Client/target.lua" })
            {
                string text = File.ReadAllText(Path.Combine(Resource, file));
                // A plain text replace, so every occurrence changes, in the order the pairs are
                // given.
                foreach (var (from, to) in clientSettings) text = text.Replace(from, to);
                File.WriteAllText(Path.Combine(client, file), text);
            }
        }
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "Host.dll"), Resource, client }) start.ArgumentList.Add(arg);
        using var host = Process.Start(start);
        // Every "; " becomes a new command line, so a JSON argument must not contain "; ".
        host.StandardInput.Write(commands.Replace("; ", "\n") + "\n");
        // Closing stdin ends the host's read loop, so the process exits.
        host.StandardInput.Close();
        // Read to the end before waiting, so a full output pipe cannot stall the child.
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return output;
    }

    // What was printed after the echo of the given command.
    public static string After(this string output, string command) => output.Substring(output.IndexOf($"> {command}"));
}
