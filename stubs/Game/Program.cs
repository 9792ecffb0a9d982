// Stand-in for the game (see README): dotnet run --project stubs/Game -- <game folder>, then one
// command a line on standard input until "quit" or the end of input.
using System;
using Game;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: Game <game folder>");
    return 2;
}

using var game = new GameHost(args[0]);
game.Start();
string? line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim() == "quit")
        break;
    if (line.Trim().Length > 0)
        Console.WriteLine(game.Execute(line));
}
return 0;
