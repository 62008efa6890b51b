/*
 * Keeps campaign progress in a JSON file under Application.persistentDataPath: completed level
 * names, the last completed level and two seen-once flags. All state lives in one static SaveData
 * that EnsureLoaded loads on first access. It tries the main file, then the backup, and otherwise
 * starts fresh, imports completions from older PlayerPrefs keys and saves at once. Every setter
 * changes the cached data and calls Save. Save writes a temporary file and swaps it in, keeping
 * the previous file as a backup. Level lists are kept sorted by level number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class OrbitalShiftSaveManager
{
    /// <summary>
    /// Written on every save and onto every loaded file; nothing in the load path branches on the
    /// stored value.
    /// </summary>
    private const int CurrentVersion = 2;
    private const string SaveFileName = "orbitalshift_save.json";
    private const string BackupFileName = SaveFileName + ".bak";
    /// <summary>
    /// Prefix of the PlayerPrefs int keys read during migration; the scene name follows it.
    /// </summary>
    private const string LegacyCompletionPrefix = "OrbitalShift.LevelCompleted.";

    [Serializable]
    private sealed class SaveData
    {
        public int version = CurrentVersion;
        public List<string> completedLevels = new List<string>();
        public string lastCompletedLevel = string.Empty;
        public bool hasSeenFirstLaunchBriefing;
        public bool hasSeenCampaignEnding;
    }

    /// <summary>
    /// Cached save; null until EnsureLoaded runs, and again after Reload clears it.
    /// </summary>
    private static SaveData data;
    /// <summary>
    /// Set before loading begins, so the Save call inside EnsureLoaded does not start the load a
    /// second time.
    /// </summary>
    private static bool loaded;

    public static string SavePath => Path.Combine(Application.persistentDataPath, SaveFileName);

    public static bool IsLevelCompleted(string sceneName)
    {
        EnsureLoaded();
        // This lookup is case-sensitive, while SanitizeData removes duplicates ignoring case.
        return !string.IsNullOrEmpty(sceneName) && data.completedLevels.Contains(sceneName);
    }

    public static bool HasSeenFirstLaunchBriefing
    {
        get
        {
            EnsureLoaded();
            return data.hasSeenFirstLaunchBriefing;
        }
    }

    public static bool HasSeenCampaignEnding
    {
        get
        {
            EnsureLoaded();
            return data.hasSeenCampaignEnding;
        }
    }

    public static void MarkFirstLaunchBriefingSeen()
    {
        EnsureLoaded();
        // Returns early when the flag is already set, so repeated calls do not rewrite the file;
        // MarkCampaignEndingSeen works the same way.
        if (data.hasSeenFirstLaunchBriefing)
        {
            return;
        }
        data.hasSeenFirstLaunchBriefing = true;
        Save();
    }

    public static void MarkCampaignEndingSeen()
    {
        EnsureLoaded();
        if (data.hasSeenCampaignEnding)
        {
            return;
        }
        data.hasSeenCampaignEnding = true;
        Save();
    }

    public static string LastCompletedLevel
    {
        get
        {
            EnsureLoaded();
            return data.lastCompletedLevel;
        }
    }

    public static IReadOnlyList<string> CompletedLevels
    {
        get
        {
            EnsureLoaded();
            // AsReadOnly wraps the live list, so callers see later additions but cannot modify it.
            return data.completedLevels.AsReadOnly();
        }
    }

    /// <summary>
    /// Marks a level complete and writes the save immediately.
    /// </summary>
    public static bool MarkLevelCompleted(string sceneName)
    {
        if (string.IsNullOrEmpty(sceneName))
        {
            return false;
        }

        EnsureLoaded();
        // Example: marking Level_3 twice returns true, then false. Both calls still re-sort, set
        // lastCompletedLevel to Level_3 and rewrite the file.
        bool wasNew = false;
        if (!data.completedLevels.Contains(sceneName))
        {
            data.completedLevels.Add(sceneName);
            wasNew = true;
        }

        data.completedLevels.Sort(CompareLevelNames);
        data.lastCompletedLevel = sceneName;
        Save();
        return wasNew;
    }

    public static void Save()
    {
        EnsureLoaded();

        try
        {
            data.version = CurrentVersion;
            string directory = Application.persistentDataPath;
            Directory.CreateDirectory(directory);

            string json = JsonUtility.ToJson(data, true);
            string tempPath = SavePath + ".tmp";
            string backupPath = Path.Combine(directory, BackupFileName);

            // The new content is fully written to a temporary file first, so a failed write leaves
            // the existing save untouched.
            File.WriteAllText(tempPath, json);

            if (File.Exists(SavePath))
            {
                try
                {
                    // Swaps the temp file in as the save and moves the previous save to the .bak
                    // path; the final argument ignores metadata merge errors.
                    File.Replace(tempPath, SavePath, backupPath, true);
                }
                catch (PlatformNotSupportedException)
                {
                    CopyReplaceFallback(tempPath, backupPath);
                }
                catch (IOException)
                {
                    // The fallback keeps a backup first.
                    CopyReplaceFallback(tempPath, backupPath);
                }
            }
            else
            {
                // On the first save there is nothing to back up, so the temp file is simply
                // renamed.
                File.Move(tempPath, SavePath);
            }
        }
        catch (Exception error)
        {
            Debug.LogError("OrbitalShift Save: failed to write JSON save. " + error.Message);
        }
    }

    public static void Reload()
    {
        // Drops the cache so the next read comes from disk.
        loaded = false;
        data = null;
        EnsureLoaded();
    }

    private static void EnsureLoaded()
    {
        if (loaded)
        {
            return;
        }

        loaded = true;
        // Falls back to the backup when the main file is missing, unreadable or parses to null.
        data = TryLoad(SavePath);
        if (data == null)
        {
            data = TryLoad(Path.Combine(Application.persistentDataPath, BackupFileName));
        }

        // Neither file is usable: start from defaults, import legacy PlayerPrefs completions and
        // write a file immediately.
        if (data == null)
        {
            data = new SaveData();
            MigrateLegacyPlayerPrefs();
            Save();
            return;
        }

        SanitizeData();
    }

    private static SaveData TryLoad(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            string json = File.ReadAllText(path);
            // Malformed JSON throws and is caught below, returning null so the caller can try the
            // next source.
            SaveData parsed = JsonUtility.FromJson<SaveData>(json);
            if (parsed == null)
            {
                return null;
            }

            if (parsed.completedLevels == null)
            {
                parsed.completedLevels = new List<string>();
            }
            // The stored version is overwritten here, so every loaded file is treated as the
            // current format.
            parsed.version = CurrentVersion;
            return parsed;
        }
        catch (Exception error)
        {
            Debug.LogWarning("OrbitalShift Save: could not read " + path + ". " + error.Message);
            return null;
        }
    }

    private static void MigrateLegacyPlayerPrefs()
    {
        data.completedLevels.Clear();
        // Checks only build-list scenes whose file name starts with Level_ (any case), in build
        // order. lastCompletedLevel therefore ends up as the completed scene with the highest
        // build index.
        for (int i = 0; i < SceneManager.sceneCountInBuildSettings; i++)
        {
            string scenePath = SceneUtility.GetScenePathByBuildIndex(i);
            if (string.IsNullOrEmpty(scenePath))
            {
                continue;
            }

            string sceneName = Path.GetFileNameWithoutExtension(scenePath);
            if (!sceneName.StartsWith("Level_", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (PlayerPrefs.GetInt(LegacyCompletionPrefix + sceneName, 0) == 1 &&
                !data.completedLevels.Contains(sceneName))
            {
                data.completedLevels.Add(sceneName);
                data.lastCompletedLevel = sceneName;
            }
        }

        data.completedLevels.Sort(CompareLevelNames);
        if (data.completedLevels.Count > 0)
        {
            Debug.Log("OrbitalShift Save: imported " + data.completedLevels.Count +
                      " completed level(s) from the previous PlayerPrefs system.");
        }
    }

    private static void SanitizeData()
    {
        if (data.completedLevels == null)
        {
            data.completedLevels = new List<string>();
        }

        // Runs backwards so that RemoveAt does not shift entries not yet visited.
        for (int i = data.completedLevels.Count - 1; i >= 0; i--)
        {
            if (string.IsNullOrWhiteSpace(data.completedLevels[i]))
            {
                data.completedLevels.RemoveAt(i);
            }
        }

        // Example: [Level_1, level_1] keeps level_1, because the scan from the end keeps the last
        // occurrence of each name, ignoring case.
        var uniqueCheck = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = data.completedLevels.Count - 1; i >= 0; i--)
        {
            if (!uniqueCheck.Add(data.completedLevels[i]))
            {
                data.completedLevels.RemoveAt(i);
            }
        }

        data.completedLevels.Sort(CompareLevelNames);
        // A last level missing from the list (checked case-sensitively) is replaced by the highest
        // entry after sorting, or cleared when the list is empty.
        if (!string.IsNullOrEmpty(data.lastCompletedLevel) &&
            !data.completedLevels.Contains(data.lastCompletedLevel))
        {
            data.lastCompletedLevel = data.completedLevels.Count > 0
                ? data.completedLevels[data.completedLevels.Count - 1]
                : string.Empty;
        }
    }

    /// <summary>
    /// Example: Level_10 against Level_2 compares 10 with 2, so Level_2 sorts first. If either
    /// suffix is not an integer, the full names are compared ordinally, ignoring case.
    /// </summary>
    private static int CompareLevelNames(string left, string right)
    {
        const string prefix = "Level_";
        string leftNumber = left.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? left.Substring(prefix.Length)
            : left;
        string rightNumber = right.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? right.Substring(prefix.Length)
            : right;

        if (int.TryParse(leftNumber, out int leftValue) && int.TryParse(rightNumber, out int rightValue))
        {
            return leftValue.CompareTo(rightValue);
        }

        return StringComparer.OrdinalIgnoreCase.Compare(left, right);
    }

    /// <summary>
    /// Copies the old save to the backup, overwrites the save with the temp file, then deletes the
    /// temp file; unlike File.Replace, these are three separate steps.
    /// </summary>
    private static void CopyReplaceFallback(string tempPath, string backupPath)
    {
        if (File.Exists(SavePath))
        {
            File.Copy(SavePath, backupPath, true);
        }
        File.Copy(tempPath, SavePath, true);
        File.Delete(tempPath);
    }
}
