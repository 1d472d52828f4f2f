// STAND-IN update feed (see LocalUpdateFeed.cs): dotnet run --project stubs/update-feed -- <folder> [port]
using Dalvidex.Stubs;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project stubs/update-feed -- <folder> [port]");
    return 2;
}

using var feed = new LocalUpdateFeed(args[0], args.Length > 1 ? int.Parse(args[1]) : 0);
Console.WriteLine($"Serving {Path.GetFullPath(args[0])} at {feed.Address}");
Console.WriteLine($"Point the app at it: DALVIDEX_UPDATE_FEED={feed.Address}manifest.json");
Console.WriteLine("Press Enter to stop.");
Console.ReadLine();
return 0;
