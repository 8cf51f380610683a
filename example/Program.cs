using System;
using System.Linq;
using MailPlatformer.example;

// The host: starts the game, then reads one command a line on stdin until it ends.
// --editor turns on the "editor" feature; --user DIR sets the folder user:// stands for.
int userIndex = Array.IndexOf(args, "--user");
var game = new Game(args.Contains("--editor"), userIndex >= 0 && userIndex + 1 < args.Length ? args[userIndex + 1] : null);
string line;
while ((line = Console.ReadLine()) != null)
{
    game.Run(line);
}
