// Stand-in for the game client Wow.exe (3.3.5a build 12340), a host program that can't be had
// here. It holds, once each, the auto-login module's name and the patched entry bytes that
// ClientAutoLoginService looks for, and prints the arguments it was started with.
using System;

internal static class Program
{
    private static readonly byte[] LoginModuleMarker = { (byte)'L', (byte)'o', (byte)'g', (byte)'i', (byte)'n', (byte)'.', (byte)'d', (byte)'l', (byte)'l', 0 };
    private static readonly byte[] ClientEntryPatch = { 0xE9, 0xDB, 0xA4, 0x0D, 0x00, 0x90, 0x90, 0x90 };

    private static void Main(string[] args)
    {
        Console.WriteLine("Wow.exe stand-in started with: " + string.Join(" ", args));
    }
}
