/*
 * The constructor notes which of the host and client files are new and opens both with autosave
 * off. Complete must run after all entries are bound. For each new file it copies values from the
 * legacy config, saves both files and re-enables autosave. It then backs up the legacy file if it
 * has a setting, and deletes it.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace RE4Ganados;

/// <summary>Splits one legacy config into host and client files. Files created
/// for the first time take their values from the legacy config, which is then
/// backed up (if it holds any settings) and deleted.</summary>
internal sealed class SplitConfig
{
    public readonly ConfigFile Host;
    public readonly ConfigFile Client;
    private readonly ConfigFile legacy;
    private readonly bool migrateHost;
    private readonly bool migrateClient;

    public SplitConfig(ConfigFile legacy, string directory, string stem)
    {
        this.legacy = legacy;
        legacy.SaveOnConfigSet = false;
        string hostPath = Path.Combine(directory, stem + ".host.cfg");
        string clientPath = Path.Combine(directory, stem + ".client.cfg");
        // Existence is checked before the files are opened, recording whether each is new.
        migrateHost = !File.Exists(hostPath);
        migrateClient = !File.Exists(clientPath);
        Host = new ConfigFile(hostPath, false);
        Client = new ConfigFile(clientPath, false);
        Host.SaveOnConfigSet = Client.SaveOnConfigSet = false;
    }

    public void Complete()
    {
        if (File.Exists(legacy.ConfigFilePath))
        {
            (ConfigFile file, bool migrate)[] legacyTargets = [(Host, migrateHost), (Client, migrateClient)];
            foreach (var (file, migrate) in legacyTargets)
                if (migrate) foreach (var entry in file.Select(kv => kv.Value).ToArray())
                    entry.SetSerializedValue(legacy.Bind(entry.Definition, entry.GetSerializedValue(),
                        entry.Description).Value);
        }
        Host.Save();
        Client.Save();
        Host.SaveOnConfigSet = Client.SaveOnConfigSet = true;
        if (File.Exists(legacy.ConfigFilePath))
        {
            // A setting is a non-comment line containing '='; a legacy file with none is deleted
            // without backup.
            if (File.ReadAllText(legacy.ConfigFilePath).Split('\n').Any(line => !line.TrimStart().StartsWith("#") && line.Contains("=")))
            {
                // Backups go beside the config folder, named with a millisecond UTC stamp.
                string backups = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(legacy.ConfigFilePath)!)!,
                    "RE4ConfigBackups");
                Directory.CreateDirectory(backups);
                File.Copy(legacy.ConfigFilePath, Path.Combine(backups,
                    Path.GetFileName(legacy.ConfigFilePath) + "." + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff") + ".legacy"), false);
            }
            File.Delete(legacy.ConfigFilePath);
        }
    }
}
