/*
 * Holds the in-memory AppData and persists it as indented JSON in the data file. Load first
 * attempts the legacy migration, then reads and normalizes the file. If the file is missing,
 * deserializes to null or throws, Load falls back to defaults seeded with demo data, clears the
 * onboarding flag and tries to save. Save normalizes the data and writes it to a temporary file,
 * which is then moved over the data file.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UniversitySchedule.Core;

public sealed class ScheduleStore
{
    /// <summary>
    /// Case-insensitive matching lets keys with different casing still load. Relaxed escaping
    /// writes non-ASCII text such as Chinese course names without escaping it.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public AppData Data { get; private set; } = Defaults.Create();
    public string FilePath => DataPaths.DataFile;

    public void Load()
    {
        DataPaths.MigrateFromLegacy();
        try
        {
            if (File.Exists(DataPaths.DataFile))
            {
                var loaded = JsonSerializer.Deserialize<AppData>(
                    File.ReadAllText(DataPaths.DataFile, System.Text.Encoding.UTF8), JsonOptions);
                if (loaded is not null)
                {
                    loaded.Normalize();
                    Data = loaded;
                    return;
                }
            }
        }
        catch (Exception)
        {
            // A file that failed to load is copied aside as .bad before the defaults are saved
            // over it.
            try
            {
                if (File.Exists(DataPaths.DataFile))
                    File.Copy(DataPaths.DataFile, DataPaths.DataFile + ".bad", overwrite: true);
            }
            catch { }
        }

        Data = Defaults.Create();
        Defaults.SeedDemo(Data);
        Data.Settings.OnboardingDone = false;
        try { Save(); } catch (Exception) { } // 演示数据没写进去也照常启动；用户之后的保存会报错
    }

    public void Replace(AppData data)
    {
        Data = data;
        Data.Normalize();
    }

    public void Save()
    {
        Directory.CreateDirectory(DataPaths.Root);
        Data.Normalize();
        var json = JsonSerializer.Serialize(Data, JsonOptions);
        var tmp = DataPaths.DataFile + ".tmp";
        File.WriteAllText(tmp, json, new System.Text.UTF8Encoding(false));
        // Writing the temporary file first means a failed write leaves the previous data file in
        // place.
        File.Move(tmp, DataPaths.DataFile, overwrite: true);
    }

    public void Reset()
    {
        Data = Defaults.Create();
        Defaults.SeedDemo(Data);
        Save();
    }
}
