// Stand-in for the game client SFrame.exe, which is not to be had: it records that it was started, with the folder it was
// started in and its arguments, in SFrame.started in that folder, and exits.
using System;
using System.IO;

static class SFrame
{
	static void Main(string[] args)
	{
		File.AppendAllText("SFrame.started", Environment.CurrentDirectory + "|" + string.Join(" ", args) + Environment.NewLine);
	}
}
