// Writes the placeholder game folder (see PlaceholderGame.cs) into the given directory, by default
// ./placeholder.
namespace Golems.PlaceholderData;

internal static class Program
{
    private static void Main(string[] args)
    {
        var directoryPath = args.Length > 0 ? args[0] : "placeholder";
        PlaceholderGame.Write(directoryPath);
        Console.WriteLine($"Placeholder game data written to {Path.GetFullPath(directoryPath)}");
    }
}
