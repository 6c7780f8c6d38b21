/*
 * Reads commands one per line from the script named in the arguments, or from standard input, and
 * cuts each line at '#'. Each non-blank command is echoed with '>' and run on one Session, and
 * whatever it returns is printed. If the Session cannot start, the run ends with exit code 1,
 * while format, argument and index errors from a single command print with '!' and the loop goes
 * on.
 */
using System;
using System.IO;
using AoiTodo.Example;

// dotnet run --project example -- [--client] [SCRIPT]: one command a line, '#' starts a comment.
bool client = Array.IndexOf(args, "--client") >= 0;
// The first argument other than --client is the script; with none, Find returns null and input
// falls back to the console.
string script = Array.Find(args, a => a != "--client");
TextReader input = script != null ? new StreamReader(script) : Console.In;
Session session;
try
{
    session = new Session(client);
}
catch (InvalidOperationException exception)
{
    Console.WriteLine(exception.Message);
    return 1;
}
for (string line = input.ReadLine(); line != null; line = input.ReadLine())
{
    int hash = line.IndexOf('#');
    string command = (hash >= 0 ? line.Substring(0, hash) : line).Trim();
    if (command.Length == 0) continue;
    Console.WriteLine("> " + command);
    try
    {
        string output = session.Run(command);
        if (output != null) Console.Write(output);
    }
    catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is IndexOutOfRangeException)
    {
        Console.WriteLine("! " + exception.Message);
    }
}
return 0;
