/*
 * One temporary directory is shared across the "home" test collection. It is created when the
 * fixture starts, and both HOME and USERPROFILE point at it. Reset wipes DataPaths.Root when it
 * exists, and Dispose deletes the whole directory.
 */
using UniversitySchedule.Core;

namespace UniversitySchedule.Core.Tests;

/// <summary>DataPaths 读用户目录：测试把 HOME 指到一个临时目录，用到它的测试串行跑。</summary>
[CollectionDefinition("home")]
public sealed class TempHome : ICollectionFixture<TempHome>, IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("us-home-").FullName;

    public TempHome()
    {
        Environment.SetEnvironmentVariable("HOME", Dir);
        // Both variables are set so the redirect holds whichever one the home lookup reads.
        Environment.SetEnvironmentVariable("USERPROFILE", Dir);
    }

    public void Reset()
    {
        if (Directory.Exists(DataPaths.Root)) Directory.Delete(DataPaths.Root, true);
    }

    public void Dispose() => Directory.Delete(Dir, true);
}
