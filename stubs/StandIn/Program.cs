// Stand-in for a program that the platform sells and starts: it writes the arguments it was
// started with, one a line, into args.txt beside itself, and ends.
using System;
using System.IO;

static class Program
{
    static void Main(string[] args)
    {
        string dir = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        File.WriteAllLines(Path.Combine(dir, "args.txt"), args);
    }
}
