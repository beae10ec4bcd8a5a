/*
 * Works out where the app keeps its data file and avatar under the user profile. It also copies
 * both once from the older local application data folder, but only when the new data file is
 * missing and the old one exists.
 */
namespace UniversitySchedule.Core;

public static class DataPaths
{
    public static string Root => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".UniversitySchedule");
    public static string DataFile => System.IO.Path.Combine(Root, "data.json");
    public static string AvatarFile => System.IO.Path.Combine(Root, "avatar.png");

    public static string LegacyRoot => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UniversitySchedule");

    public static bool MigrateFromLegacy()
    {
        try
        {
            var oldFile = System.IO.Path.Combine(LegacyRoot, "data.json");
            // The new data file is never overwritten. Any I/O failure in the copy is reported as
            // false, just like the case where there is nothing to migrate.
            if (System.IO.File.Exists(DataFile) || !System.IO.File.Exists(oldFile)) return false;
            System.IO.Directory.CreateDirectory(Root);
            System.IO.File.Copy(oldFile, DataFile, overwrite: false);
            var oldAvatar = System.IO.Path.Combine(LegacyRoot, "avatar.png");
            if (System.IO.File.Exists(oldAvatar) && !System.IO.File.Exists(AvatarFile))
                System.IO.File.Copy(oldAvatar, AvatarFile, overwrite: false);
            return true;
        }
        catch { return false; }
    }
}
