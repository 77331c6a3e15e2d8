// Stand-in for the ClassicUO game client, which can't be had here: it writes the command line
// and the working folder it was started with to launched.txt beside itself, then exits.
using System;
using System.IO;

static class Program
{
    static void Main(string[] args)
    {
        File.WriteAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launched.txt"),
            new[] { string.Join(" ", args), Environment.CurrentDirectory });
    }
}
