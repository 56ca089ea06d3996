// Starts the example world, then runs one command a line from standard input until "quit" or its end.
using System;
using Example;

Host.Start();
for (string line; (line = Console.ReadLine()) != null && line.Trim() != "quit";) Host.Run(line);
Host.Quit();
