using System.Runtime.InteropServices;
using Xunit;

// The tests share the card file, the data folder and the stand-ins' process state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintCode.Tests;

/// <summary>
/// Puts a card on the stand-in reader by naming its file in WINSCARD_CARD. The native setenv is
/// needed because the stand-in reads the process environment, which Environment.SetEnvironmentVariable
/// does not change on Linux.
/// </summary>
internal static class TestCard
{
    public const string READER = "Virtual Contactless Reader";

    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);

    /// <summary>
    /// A card file from its lines: the first gives type and UID, any further ones its memory.
    /// </summary>
    public static string Place(params string[] lines)
    {
        var path = Path.Combine(Path.GetTempPath(), $"printcode-card-{Guid.NewGuid():N}.txt");
        File.WriteAllLines(path, lines);
        SetEnv("WINSCARD_CARD", path, 1);
        return path;
    }

    public static void Remove() => SetEnv("WINSCARD_CARD", "/nonexistent/card.txt", 1);

    public static string ErrorCode() => File.ReadAllLines("./data/error.dat")[0].Trim('\uFEFF');
}
