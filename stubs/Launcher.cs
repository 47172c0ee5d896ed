using System;
using System.Threading;

namespace HidStandIn
{
	/// <summary>
	/// Part of the stand-in for Windows' HID stack and the boards: plays Windows NT, plugs the
	/// boards named as PRODUCT:SERIAL (hex), runs the program given first on this thread, and
	/// takes "plug PRODUCT SERIAL" and "unplug SERIAL" lines from standard input. At the end of
	/// input it posts WM_QUIT to the window the library registered.
	/// </summary>
	sealed class Launcher
	{
		static int Main(string[] args)
		{
			HidHost.playWindowsNT();
			for(int i=1;i<args.Length;i++)
			{
				string[] board=args[i].Split(':');
				HidHost.plugBoard(Convert.ToInt32(board[0], 16), Convert.ToUInt32(board[1], 16));
			}
			Thread input=new Thread(new ThreadStart(readInput));
			input.IsBackground=true;
			input.Start();
			return AppDomain.CurrentDomain.ExecuteAssembly(args[0]);
		}
		static void readInput()
		{
			string line;
			while((line=Console.ReadLine())!=null)
			{
				string[] words=line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if(words.Length==3 && words[0]=="plug")
					HidHost.plugBoard(Convert.ToInt32(words[1], 16), Convert.ToUInt32(words[2], 16));
				else if(words.Length==2 && words[0]=="unplug")
					HidHost.unplugBoard(Convert.ToUInt32(words[1], 16));
			}
			// The program may not have opened the library yet: its window comes then.
			while(!HidHost.postMessage(HidHost.WM_QUIT, 0))
				Thread.Sleep(100);
		}
	}
}
