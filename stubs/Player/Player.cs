// Stand-in for the Unity player executable (JalnoNor.exe): the host's part of a built player.
using System;

static class Player
{
    static int Main(string[] args)
    {
        foreach (string a in args) Console.WriteLine("arg: [" + a + "]");
        return 0;
    }
}
